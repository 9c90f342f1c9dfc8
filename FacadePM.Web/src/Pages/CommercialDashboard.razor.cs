/*
 * Shows dashboard metrics for either all projects or one, and lists the non-archived projects
 * ordered by project number. The projectId query value seeds selectedProjectId, which is state
 * shared by the metrics query, the label and the outgoing links. A value of 0 means no filter. The
 * projects are loaded before the metrics, so SelectedProjectLabel can find names in the list.
 * ResetProjectAsync returns to the unfiltered view and reloads only the metrics.
 */
using FacadePM.Application.Dashboard;
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

[Route("/commercial")]
public partial class CommercialDashboard
{
    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = null!;

    [Inject]
    private DashboardMetricsService MetricsService { get; set; } = null!;

    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }

    private DashboardMetrics? metrics;
    private List<Project> projects = [];
    private int selectedProjectId;

    protected override async Task OnInitializedAsync()
    {
        // A missing query value becomes 0, which is treated as unfiltered.
        selectedProjectId = ProjectId ?? 0;
        await LoadProjectsAsync();
        await LoadMetricsAsync();
    }

    private async Task LoadProjectsAsync()
    {
        // Creates a context from the factory for this one query and disposes it when the method
        // ends.
        await using FacadePmDbContext db = await DbFactory.CreateDbContextAsync();
        projects = await db.Projects
            .Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ToListAsync();
    }

    private async Task LoadMetricsAsync()
    {
        // Zero or a negative id maps to null, the unfiltered case: 0 gives null, and 7 gives 7.
        metrics = await MetricsService.GetMetricsAsync(
            selectedProjectId > 0 ? selectedProjectId : null);
    }

    private async Task ResetProjectAsync()
    {
        selectedProjectId = 0;
        await LoadMetricsAsync();
    }

    private string SelectedProjectLabel()
    {
        if (selectedProjectId <= 0)
        {
            return "all active projects";
        }

        // An id that isn't among the loaded non-archived projects, such as one supplied in the
        // query, falls back to the generic label.
        Project? project = projects.FirstOrDefault(item => item.Id == selectedProjectId);

        return project is null
            ? "the selected project"
            : $"{project.ProjectNumber} - {project.Name}";
    }

    /// <summary>
    /// For example, the path "/costs" with project 7 becomes
    /// "/costs?projectId=7&amp;source=dashboard", and with no project it stays "/costs".
    /// </summary>
    private string ProjectLink(string path) =>
        selectedProjectId <= 0
            ? path
            : $"{path}?projectId={selectedProjectId}&source=dashboard";

    /// <summary>
    /// "C0" is a currency format with no decimal places, using the current culture.
    /// </summary>
    private static string Money(decimal value) => value.ToString("C0");
}
