/*
 * Backs a Blazor page that shows a resource-aware planning review report. On start it reads an
 * optional projectId query value, loads non-archived projects ordered by project number, then asks
 * the review service for a report. The markup binds the filter fields, and each run writes the
 * report's resolved dates back into them.
 */
using FacadePM.Application.Resources;
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

public partial class ResourceAwarePlanningReview
{
    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    [Inject]
    private ResourceAwarePlanningReviewService ReviewService { get; set; } = default!;

    private List<Project> projects = [];
    private ResourceAwarePlanningReviewReport? report;
    private int projectId;
    private DateOnly? dateFrom;
    private DateOnly? dateTo;
    private ResourceDemandPeriodType periodType = ResourceDemandPeriodType.Weekly;
    private string? errorMessage;
    private readonly ResourceDemandPeriodType[] periodTypes = Enum.GetValues<ResourceDemandPeriodType>();

    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }

    protected override async Task OnInitializedAsync()
    {
        // Zero means no project chosen; the filter then sends null.
        projectId = ProjectId ?? 0;
        await LoadProjectsAsync();
        await GenerateAsync();
    }

    private async Task LoadProjectsAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        projects = await db.Projects
            .AsNoTracking()
            .Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ToListAsync();
    }

    private async Task GenerateAsync()
    {
        errorMessage = null;
        try
        {
            report = await ReviewService.GenerateAsync(new ResourceAwarePlanningFilter
            {
                ProjectId = projectId > 0 ? projectId : null,
                DateFrom = dateFrom,
                DateTo = dateTo,
                PeriodType = periodType
            });
            // Fills the inputs with the dates the service settled on, so an empty range shows what
            // was used.
            dateFrom = report.DateFrom;
            dateTo = report.DateTo;
        }
        catch (InvalidOperationException exception)
        {
            // Clears the previous report so it is not shown next to the error.
            report = null;
            errorMessage = exception.Message;
        }
    }

    private async Task ResetAsync()
    {
        // Returns to the query-string project, not to all projects.
        projectId = ProjectId ?? 0;
        dateFrom = null;
        dateTo = null;
        periodType = ResourceDemandPeriodType.Weekly;
        await GenerateAsync();
    }

    /// <summary>
    /// Up to two decimals, no trailing zeros: 2.50 gives "2.5", 3 gives "3".
    /// </summary>
    private static string Quantity(decimal value) => $"{value:0.##}";
}
