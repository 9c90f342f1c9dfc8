using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

/// <summary>
/// Edits one cost code, linked from the cost code list. Codes are unique through the database
/// index only, so a duplicate is reported after the save fails.
/// </summary>
[Route("/cost-codes/{Id:int}/edit")]
public partial class EditCostCode : ComponentBase
{
    [Parameter] public int Id { get; set; }
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    private CostCode? item;
    private string? errorMessage;

    protected override async Task OnInitializedAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        // Detached once the context is disposed; a missing Id leaves item null (not-found message).
        item = await db.CostCodes.FindAsync(Id);
    }

    private async Task SaveAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        db.CostCodes.Update(item!);
        try
        {
            await db.SaveChangesAsync();
        }
        catch (DbUpdateException)
        {
            errorMessage = "Cost code must be unique.";
            return;
        }

        Navigation.NavigateTo("cost-codes");
    }
}
