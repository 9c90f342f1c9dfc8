/*
 * Creates a progress claim: projects are loaded once for selection, a draft claim is pre-filled
 * with default dates, and saving computes its net amount, inserts it with a short-lived database
 * context, then navigates to the claim's page.
 */
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

public partial class CreateProgressClaim : ComponentBase
{
    /// <summary>
    /// Defaults are set when the component is created: the period covers the last 30 days and
    /// payment falls due 14 days after today.
    /// </summary>
    private readonly ProgressClaim claim = new()
    {
        ClaimPeriodStart = DateOnly.FromDateTime(DateTime.Today.AddDays(-30)),
        ClaimPeriodEnd = DateOnly.FromDateTime(DateTime.Today),
        ClaimDate = DateOnly.FromDateTime(DateTime.Today),
        DueDate = DateOnly.FromDateTime(DateTime.Today.AddDays(14))
    };

    private List<Project> projects = [];
    private readonly ClaimStatus[] statuses = Enum.GetValues<ClaimStatus>();

    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        projects = await db.Projects.OrderBy(p => p.ProjectNumber).ToListAsync();
    }

    private async Task SaveAsync()
    {
        // Computed just before saving so the stored amount reflects the latest edits.
        claim.NetClaimAmount = claim.CalculateNetClaimAmount();

        await using var db = await DbFactory.CreateDbContextAsync();
        db.ProgressClaims.Add(claim);
        await db.SaveChangesAsync();
        // Id is read after SaveChangesAsync, so any store-generated key is already set.
        Navigation.NavigateTo($"progress-claims/{claim.Id}");
    }
}
