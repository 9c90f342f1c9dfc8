/*
 * Loads the non-archived projects, ordered by project number, and a document-control report for
 * the page. On initialization, the projectId query value seeds the selection, then projects load
 * and the report is generated for today's date.
 */
using FacadePM.Application.Documents;
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

public partial class DocumentControlDashboard
{
    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }

    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;
    [Inject] private DocumentControlDashboardService DashboardService { get; set; } = default!;

    private List<Project> projects = [];
    private DocumentControlDashboardReport? report;
    private int selectedProjectId;
    private DateOnly asOfDate = DateOnly.FromDateTime(DateTime.Today);

    protected override async Task OnInitializedAsync()
    {
        // A missing projectId becomes 0, which LoadReportAsync turns into no project filter.
        selectedProjectId = ProjectId ?? 0;
        await LoadProjectsAsync();
        await LoadReportAsync();
    }

    private async Task LoadProjectsAsync()
    {
        // Each load gets its own context from the factory, disposed when the method returns.
        await using var db = await DbFactory.CreateDbContextAsync();
        projects = await db.Projects
            .AsNoTracking()
            .Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ToListAsync();
    }

    private async Task LoadReportAsync()
    {
        // Ids above 0 pass through (7 stays 7); 0 or less passes null.
        report = await DashboardService.GenerateAsync(selectedProjectId > 0 ? selectedProjectId : null, asOfDate);
    }
}
