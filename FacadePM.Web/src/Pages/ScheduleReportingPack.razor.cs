/*
 * Backs a page that builds a schedule reporting pack for one project. On start it takes a positive
 * projectId from the query string, loads the non-archived projects ordered by project number, and
 * generates a report at once if a project was chosen. GenerateAsync copies the form fields into a
 * request for ReportingPackService and shows any InvalidOperationException message in place of a
 * report. ResetAsync restores every field to its starting default.
 */
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

public partial class ScheduleReportingPack : ComponentBase
{
    private List<Project> projects = new();
    private ScheduleReportingPackReport? report;
    private int projectId;
    private ScheduleReportingPackReportType reportType = ScheduleReportingPackReportType.CriticalPath;
    private DateOnly reportDate = DateOnly.FromDateTime(DateTime.Today);
    private int nearCriticalThreshold = 2;
    private int recoveryWorkingDays = 1;
    private bool applyHighPriority = true;
    private bool criticalOnly = true;
    private bool includeBaselineWarning;
    private string? errorMessage;

    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = null!;
    [Inject] private ScheduleReportingPackService ReportingPackService { get; set; } = null!;
    /// <summary>
    /// Null, zero and negative values are ignored, so the page then opens with no project selected.
    /// </summary>
    [SupplyParameterFromQuery(Name = "projectId")] public int? ProjectId { get; set; }

    protected override async Task OnInitializedAsync()
    {
        if (ProjectId is > 0)
        {
            projectId = ProjectId.Value;
        }

        // Projects load before generation, so the list is filled even when generation fails.
        await LoadProjectsAsync();
        if (projectId > 0)
        {
            await GenerateAsync();
        }
    }

    private async Task LoadProjectsAsync()
    {
        // The factory gives each call its own short-lived context, which is disposed when the
        // method returns.
        await using var db = await DbFactory.CreateDbContextAsync();
        projects = await db.Projects
            .Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ToListAsync();
    }

    private async Task GenerateAsync()
    {
        // Clearing both results first keeps a failed run from showing the previous report.
        errorMessage = null;
        report = null;
        try
        {
            if (projectId <= 0)
            {
                // Thrown rather than returned, so the catch below turns it into the on-page error
                // message.
                throw new InvalidOperationException("Select a project before generating the reporting pack.");
            }

            report = await ReportingPackService.GenerateAsync(new ScheduleReportingPackRequest
            {
                ProjectId = projectId,
                ReportType = reportType,
                ReportDate = reportDate,
                NearCriticalThresholdWorkingDays = nearCriticalThreshold,
                RecoveryWorkingDays = recoveryWorkingDays,
                ApplyToHighPriorityDelayedActivities = applyHighPriority,
                ApplyOnlyToCriticalAndNearCriticalActivities = criticalOnly,
                IncludeBaselineWarning = includeBaselineWarning
            });
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is caught here; any other exception reaches the
            // caller.
            errorMessage = ex.Message;
        }
    }

    private async Task ResetAsync()
    {
        projectId = 0;
        ProjectId = null;
        reportType = ScheduleReportingPackReportType.CriticalPath;
        reportDate = DateOnly.FromDateTime(DateTime.Today);
        nearCriticalThreshold = 2;
        recoveryWorkingDays = 1;
        applyHighPriority = true;
        criticalOnly = true;
        includeBaselineWarning = false;
        report = null;
        errorMessage = null;
        // Awaiting a completed task keeps the method async, although all of its work is
        // synchronous.
        await Task.CompletedTask;
    }
}
