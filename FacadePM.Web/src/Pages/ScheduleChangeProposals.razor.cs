/*
 * Code-behind for a Blazor page that builds a schedule change proposal report for one non-archived
 * project. On first load it reads an optional projectId from the query string, loads the project
 * list from a fresh DbContext, and generates the report at once if a positive id was given. Form
 * values held in private fields feed a request to ScheduleChangeProposalService. ResetAsync
 * restores their defaults, and ApprovalLink passes the same values to the approvals page as query
 * parameters. Static helpers format nullable dates and working-day counts for display.
 */
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

public partial class ScheduleChangeProposals
{
    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }

    private List<Project> projects = new();
    private ScheduleChangeProposalReport? report;
    /// <summary>
    /// Working project id for the form, where zero means no selection. It is kept apart from the
    /// query-bound ProjectId, whose value is copied in only during initialization.
    /// </summary>
    private int projectId;
    private DateOnly reportDate = DateOnly.FromDateTime(DateTime.Today);
    private int recoveryWorkingDays = 1;
    private int nearCriticalThreshold = 2;
    private bool applyHighPriority = true;
    private bool criticalOnly = true;
    private bool includeBaselineWarning;
    private string? errorMessage;

    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = null!;

    [Inject]
    private ScheduleChangeProposalService ProposalService { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        // Zero or negative query values are ignored, which leaves projectId at 0 so no report is
        // requested.
        if (ProjectId.HasValue && ProjectId.Value > 0)
        {
            projectId = ProjectId.Value;
        }

        await LoadProjectsAsync();
        if (projectId > 0)
        {
            await LoadReportAsync();
        }
    }

    private async Task LoadProjectsAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();

        projects = await db.Projects
            .Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ToListAsync();
    }

    private async Task LoadReportAsync()
    {
        // Both are cleared before the call, so a failed request shows only the error and never a
        // stale report.
        errorMessage = null;
        report = null;

        try
        {
            if (projectId <= 0)
            {
                // Thrown here so the empty-selection case reaches the catch below and shows its
                // message. Other exception types from the service are not caught.
                throw new InvalidOperationException("Select a project before generating the proposal review.");
            }

            report = await ProposalService.GetReportAsync(new ScheduleChangeProposalRequest
            {
                ProjectId = projectId,
                ReportDate = reportDate,
                RecoveryWorkingDays = recoveryWorkingDays,
                NearCriticalThresholdWorkingDays = nearCriticalThreshold,
                ApplyToHighPriorityDelayedActivities = applyHighPriority,
                ApplyOnlyToCriticalAndNearCriticalActivities = criticalOnly,
                IncludeBaselineWarning = includeBaselineWarning
            });
        }
        catch (InvalidOperationException ex)
        {
            errorMessage = ex.Message;
        }
    }

    private async Task ResetAsync()
    {
        projectId = 0;
        ProjectId = null;
        reportDate = DateOnly.FromDateTime(DateTime.Today);
        recoveryWorkingDays = 1;
        nearCriticalThreshold = 2;
        applyHighPriority = true;
        criticalOnly = true;
        includeBaselineWarning = false;
        report = null;
        errorMessage = null;
        await Task.CompletedTask;
    }

    private string ApprovalLink()
    {
        // The date is written as yyyy-MM-dd and the booleans as True or False, so projectId 7
        // gives "projectId=7&reportDate=…".
        return $"schedule-change-approvals?projectId={projectId}&reportDate={reportDate:yyyy-MM-dd}&recoveryWorkingDays={recoveryWorkingDays}&nearCriticalThreshold={nearCriticalThreshold}&applyHighPriority={applyHighPriority}&criticalOnly={criticalOnly}&includeBaselineWarning={includeBaselineWarning}";
    }

    private static string DateText(DateOnly? date)
    {
        return date?.ToString() ?? "n/a";
    }

    private static string FloatText(int? value)
    {
        if (value is null)
        {
            return "n/a";
        }

        return $"{value.Value} working day(s)";
    }

    private static string MovementText(int? value)
    {
        if (value is null)
        {
            return "n/a";
        }

        // Positive values get an explicit sign: 3 gives "+3 working day(s)", -2 gives "-2 working
        // day(s)" and 0 gives "0 working day(s)".
        return value.Value > 0
            ? $"+{value.Value} working day(s)"
            : value.Value < 0
                ? $"{value.Value} working day(s)"
                : "0 working day(s)";
    }

    private static string VarianceText(int? value)
    {
        return MovementText(value);
    }

    private static string RiskText(IReadOnlyList<string> notes)
    {
        // An empty list gives a fixed sentence instead of an empty string.
        return notes.Count == 0 ? "No row-specific risk notes." : string.Join("; ", notes);
    }
}
