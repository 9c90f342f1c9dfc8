/*
 * Backs a page that builds a dashboard export pack from a chosen project, report date and set of
 * sections. OnInitializedAsync first checks the dashboard export licence feature for the current
 * user, whom GetActorAsync resolves. It redirects if the feature is off, and otherwise loads the
 * projects that are not archived. GenerateAsync turns the selection state into a filter for the
 * export service, while ToggleSection and ResetAsync change that state. A failed generation is
 * shown as a message instead of being thrown.
 */
using System.Security.Claims;
using FacadePM.Application.Admin;
using FacadePM.Application.Reporting;
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

public partial class DashboardExportPack
{
    [Inject]
    private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;

    [Inject]
    private ApplicationLicenceService LicenceService { get; set; } = null!;

    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = null!;

    [Inject]
    private DashboardExportPackService ExportPackService { get; set; } = null!;

    private List<Project> projects = new();
    /// <summary>
    /// Zero means no project chosen, and GenerateAsync sends it as a null ProjectId.
    /// </summary>
    private int selectedProjectId;
    private DateOnly reportDate = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// These are the four default sections, and ResetAsync rebuilds the same set, so the two lists
    /// must stay in step.
    /// </summary>
    private HashSet<DashboardExportPackType> selectedSections = new()
    {
        DashboardExportPackType.PortfolioSummary,
        DashboardExportPackType.CommercialDashboard,
        DashboardExportPackType.ScheduleDashboard,
        DashboardExportPackType.ProjectStatusPack
    };
    private readonly IReadOnlyList<(DashboardExportPackType Type, string Label)> sectionOptions =
    [
        (DashboardExportPackType.PortfolioSummary, "Portfolio summary"),
        (DashboardExportPackType.CommercialDashboard, "Commercial dashboard"),
        (DashboardExportPackType.ScheduleDashboard, "Schedule dashboard"),
        (DashboardExportPackType.ResourceDemand, "Resource demand"),
        (DashboardExportPackType.ResourcePlanningScenario, "Resource-aware planning review"),
        (DashboardExportPackType.DocumentControl, "Document control dashboard"),
        (DashboardExportPackType.ProjectStatusPack, "Project status pack")
    ];
    private DashboardExportPackReport? report;
    private string? errorMessage;

    protected override async Task OnInitializedAsync()
    {
        var actor = await GetActorAsync();
        var gate = await LicenceService.RequireFeatureAsync(
            "Reports.DashboardExport",
            actor.Id,
            actor.Name);
        if (!gate.IsEnabled)
        {
            // The arguments (forceLoad false, replace true) replace the history entry, and the
            // return skips loading projects.
            NavigationManager.NavigateTo("/feature-not-licensed", false, true);
            return;
        }

        await using var db = await DbFactory.CreateDbContextAsync();
        // Reads without change tracking, and the context is disposed when the method ends.
        projects = await db.Projects.AsNoTracking()
            .Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ToListAsync();
    }

    private async Task GenerateAsync()
    {
        // Only the error is cleared, so an earlier report stays until a new one succeeds.
        errorMessage = null;
        try
        {
            report = await ExportPackService.GenerateAsync(new DashboardExportPackFilter
            {
                ProjectId = selectedProjectId == 0 ? null : selectedProjectId,
                ReportDate = reportDate,
                SelectedSections = selectedSections.OrderBy(section => section).ToArray()
            });
        }
        catch (Exception ex)
        {
            // Only the message is kept, and any earlier report is left in place.
            errorMessage = ex.Message;
        }
    }

    private Task ResetAsync()
    {
        selectedProjectId = 0;
        reportDate = DateOnly.FromDateTime(DateTime.Today);
        selectedSections =
        [
            DashboardExportPackType.PortfolioSummary,
            DashboardExportPackType.CommercialDashboard,
            DashboardExportPackType.ScheduleDashboard,
            DashboardExportPackType.ProjectStatusPack
        ];
        report = null;
        errorMessage = null;
        return Task.CompletedTask;
    }

    private void ToggleSection(DashboardExportPackType type, ChangeEventArgs args)
    {
        // Only a boxed true adds the section; false, null or any other value removes it.
        if (args.Value is true)
        {
            selectedSections.Add(type);
            return;
        }

        selectedSections.Remove(type);
    }

    private async Task<(int? Id, string? Name)> GetActorAsync()
    {
        var authState = await AuthenticationStateProvider.GetAuthenticationStateAsync();
        var user = authState.User;
        // A missing or non-numeric identifier claim gives a null Id, so "42" becomes 42 but "abc"
        // becomes null.
        int? id = int.TryParse(
            user.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier),
            out var parsed)
            ? parsed
            : null;
        // Name is null when the user has no identity.
        return (id, user.Identity?.Name);
    }
}
