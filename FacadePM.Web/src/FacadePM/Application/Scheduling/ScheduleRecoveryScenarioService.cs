/*
 * Runs a what-if recovery: the current schedule is calculated once, its delay assessment picks the
 * activities to shorten, and the same loaded input is calculated again with those reductions.
 * Current and scenario early dates are then compared per activity, and only chosen or shifted
 * activities are reported. The warnings combine calculation diagnostics with notices for no
 * candidates and, on request, for a missing baseline. The only database access besides loading the
 * input is that optional baseline check.
 */
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Scheduling;

/// <summary>
/// The recovery assumptions (values arrive unchecked; the service validates them). Other
/// requests with the same assumptions derive from this class.
/// </summary>
public class ScheduleRecoveryScenarioRequest
{
    /// <summary>
    /// The default report date is the local date when the request is built, not when it is run.
    /// </summary>
    public int ProjectId { get; set; }
    public DateOnly ReportDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// GetReportAsync accepts 1 to 365 and throws otherwise.
    /// </summary>
    public int RecoveryWorkingDays { get; set; } = 1;
    /// <summary>
    /// Passed to CriticalPathService.ValidateThreshold before anything is loaded, then into the
    /// calculation.
    /// </summary>
    public int NearCriticalThresholdWorkingDays { get; set; } = 2;
    /// <summary>
    /// Both filters are ANDed; turning both off leaves every calculated activity with more than one
    /// day remaining.
    /// </summary>
    public bool ApplyToHighPriorityDelayedActivities { get; set; } = true;
    public bool ApplyOnlyToCriticalAndNearCriticalActivities { get; set; } = true;
    /// <summary>
    /// Turning this on costs one extra query for a live baseline.
    /// </summary>
    public bool IncludeBaselineWarning { get; set; }
}

public sealed class ScheduleRecoveryScenarioRow
{
    /// <summary>
    /// Plain and current dates come from the calculation, planned dates from the activity record.
    /// </summary>
    public int ActivityId { get; init; }
    public string ActivityCode { get; init; } = string.Empty;
    public string ActivityName { get; init; } = string.Empty;
    public DateOnly CurrentPlannedStart { get; init; }
    public DateOnly CurrentPlannedFinish { get; init; }
    /// <summary>Calculated early dates now and in the scenario.</summary>
    public DateOnly? CurrentStart { get; init; }
    public DateOnly? CurrentFinish { get; init; }
    public DateOnly? ScenarioStart { get; init; }
    public DateOnly? ScenarioFinish { get; init; }
    public int? CurrentFloatWorkingDays { get; init; }
    public int? ScenarioFloatWorkingDays { get; init; }
    public string CurrentRecoveryPriorityLabel { get; init; } = string.Empty;
    public bool IsCurrentlyCritical { get; init; }
    public bool IsCurrentlyNearCritical { get; init; }
    /// <summary>
    /// True only for activities in the reduction map; other rows appear because their dates moved.
    /// </summary>
    public bool RecoveryApplied { get; init; }
    /// <summary>On the current critical path and finishing earlier in the scenario.</summary>
    public bool ImprovesDrivingPath { get; init; }
    public string Explanation { get; init; } = string.Empty;
}

public sealed class ScheduleRecoveryScenarioReport
{
    /// <summary>
    /// Calculated finishes come from the project early finish of each run.
    /// </summary>
    public int ProjectId { get; init; }
    public DateOnly ReportDate { get; init; }
    public DateOnly? CurrentCalculatedProjectFinish { get; init; }
    public DateOnly? ScenarioCalculatedProjectFinish { get; init; }
    /// <summary>Working days from scenario finish to current finish; positive = earlier; null if either is null.</summary>
    public int? WorkingDayImprovement { get; init; }
    /// <summary>
    /// Both counts cover only the reported rows, not every critical activity in the project.
    /// </summary>
    public int AffectedCriticalActivityCount => Rows.Count(row => row.IsCurrentlyCritical);
    public int AffectedNearCriticalActivityCount => Rows.Count(row => row.IsCurrentlyNearCritical);
    public int WarningCount => Warnings.Count;
    public IReadOnlyList<ScheduleWarning> Warnings { get; init; } = [];
    public IReadOnlyList<ScheduleWarningSummary> WarningSummaries { get; init; } = [];
    /// <summary>Activities recovery was applied to, or whose calculated dates move.</summary>
    public IReadOnlyList<ScheduleRecoveryScenarioRow> Rows { get; init; } = [];
}

/// <summary>
/// In-memory what-if: the remaining duration of the chosen activities (in their own duration
/// basis, never below 1 day) is shortened by RecoveryWorkingDays and the project recalculated
/// as of the report date. Chosen: unfinished activities with more than 1 day left that are
/// High-priority delayed (when ApplyToHighPriorityDelayedActivities) and critical or near
/// critical (when ApplyOnlyToCriticalAndNearCriticalActivities). Nothing is saved.
/// </summary>
public sealed class ScheduleRecoveryScenarioService(IDbContextFactory<FacadePmDbContext> dbFactory, ProjectScheduleCalculationService calculationService, WorkingDayService workingDays)
{
    /// <summary>
    /// Validation comes first, so bad assumptions throw before any data is loaded.
    /// </summary>
    public async Task<ScheduleRecoveryScenarioReport> GetReportAsync(ScheduleRecoveryScenarioRequest request, CancellationToken ct = default)
    {
        if (request.RecoveryWorkingDays is < 1 or > 365) throw new InvalidOperationException("Recovery working days must be between 1 and 365.");
        CriticalPathService.ValidateThreshold(request.NearCriticalThresholdWorkingDays);
        // Loads the project and a calculation input as of the report date; the same input feeds
        // both runs.
        var (project, input) = await calculationService.LoadInputAsync(request.ProjectId, request.ReportDate, request.NearCriticalThresholdWorkingDays, ct: ct);
        var current = ProjectScheduleCalculationService.Report(project, input);
        // Keyed by activity id so each row below can look up its priority label.
        var assessment = ScheduleDelayImpactService.Assess(current, workingDays).ToDictionary(row => row.ActivityId);
        // Maps each chosen activity id to the same reduction. Example: with 3 recovery days, a
        // High-priority critical activity with 5 days left is shortened, while one with exactly 1
        // day left is never chosen.
        var chosen = assessment.Values.Where(row => row.IsCalculated && row.RemainingDurationDays > 1
                && (!request.ApplyToHighPriorityDelayedActivities || row.RecoveryPriorityLabel == ScheduleDelayImpactService.HighPriority)
                && (!request.ApplyOnlyToCriticalAndNearCriticalActivities || row.IsCritical || row.IsNearCritical))
            .ToDictionary(row => row.ActivityId, _ => request.RecoveryWorkingDays);
        // The with expression copies the input record and changes only DurationReductions, so the
        // current report is not touched.
        var scenario = ProjectScheduleCalculationService.Report(project, input with { DurationReductions = chosen });
        // Each current activity is looked up here by id, so both runs are expected to contain the
        // same activities.
        var scenarioRows = scenario.Calculation.Activities.ToDictionary(item => item.ActivityId);
        var activities = input.Activities.ToDictionary(activity => activity.Id);
        // A row is kept when recovery was applied to it or either early date shifted; untouched
        // activities are left out.
        var rows = current.Calculation.Activities
            .Where(item => chosen.ContainsKey(item.ActivityId) || scenarioRows[item.ActivityId].EarlyStart != item.EarlyStart || scenarioRows[item.ActivityId].EarlyFinish != item.EarlyFinish)
            .Select(item =>
            {
                var after = scenarioRows[item.ActivityId];
                var applied = chosen.ContainsKey(item.ActivityId);
                // Only activities critical in the current run can count as pulling the driving
                // path in.
                var improves = item.IsCritical && after.EarlyFinish < item.EarlyFinish;
                return new ScheduleRecoveryScenarioRow
                {
                    ActivityId = item.ActivityId,
                    ActivityCode = item.ActivityCode,
                    ActivityName = activities[item.ActivityId].Name,
                    CurrentPlannedStart = activities[item.ActivityId].PlannedStartDate,
                    CurrentPlannedFinish = activities[item.ActivityId].PlannedFinishDate,
                    CurrentStart = item.EarlyStart,
                    CurrentFinish = item.EarlyFinish,
                    ScenarioStart = after.EarlyStart,
                    ScenarioFinish = after.EarlyFinish,
                    CurrentFloatWorkingDays = item.TotalFloatDays,
                    ScenarioFloatWorkingDays = after.TotalFloatDays,
                    CurrentRecoveryPriorityLabel = assessment[item.ActivityId].RecoveryPriorityLabel,
                    IsCurrentlyCritical = item.IsCritical,
                    IsCurrentlyNearCritical = item.IsNearCritical,
                    RecoveryApplied = applied,
                    ImprovesDrivingPath = improves,
                    Explanation = (applied ? $"Remaining duration {item.RemainingDurationDays} -> {after.RemainingDurationDays} day(s)." : $"Moves with recovered predecessors.")
                        + $" Finish {item.EarlyFinish:yyyy-MM-dd} -> {after.EarlyFinish:yyyy-MM-dd}" + (improves ? "; pulls the driving path in." : ".")
                };
            }).ToList();

        // Diagnostics come from the current run only, not the scenario.
        var warnings = current.Calculation.Diagnostics.Select(ScheduleWarning.From).ToList();
        // With no candidates the scenario equals the current run, so no rows appear and this
        // warning explains why.
        if (chosen.Count == 0) warnings.Add(new("NoRecoveryCandidates", "No activity matched the recovery assumptions, so the scenario equals the current schedule."));
        if (request.IncludeBaselineWarning)
        {
            // A separate short-lived context, opened only when the baseline warning is wanted.
            await using var db = await dbFactory.CreateDbContextAsync(ct);
            if (!await db.ScheduleBaselines.AnyAsync(baseline => baseline.ProjectId == project.Id && !baseline.IsArchived, ct))
                warnings.Add(new("NoBaseline", "The project has no schedule baseline to measure the recovery against."));
        }

        // Either finish may be null, and the improvement is then null too.
        var currentFinish = current.Calculation.ProjectEarlyFinish;
        var scenarioFinish = scenario.Calculation.ProjectEarlyFinish;
        return new ScheduleRecoveryScenarioReport
        {
            ProjectId = project.Id,
            ReportDate = input.DataDate,
            CurrentCalculatedProjectFinish = currentFinish,
            ScenarioCalculatedProjectFinish = scenarioFinish,
            WorkingDayImprovement = currentFinish is { } now && scenarioFinish is { } then ? workingDays.GetWorkingDayVariance(then, now, input.WorkingDays) : null,
            Warnings = warnings,
            WarningSummaries = ScheduleWarning.Summarize(warnings),
            Rows = rows
        };
    }
}
