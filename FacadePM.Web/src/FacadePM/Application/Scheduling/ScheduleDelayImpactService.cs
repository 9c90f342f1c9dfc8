/*
 * Reports how late one project is running as of a report date. GetReportAsync runs the schedule
 * calculation with that date as data date, then Assess compares each calculated early finish with
 * the planned finish in working days and uses driving relationships to mark delayed and affected
 * activities. FindBaselineAsync opens its own context to fetch the assigned baseline and its
 * finish for comparison with the calculated project finish. Calculation diagnostics become
 * warnings, a missing baseline adds one more, and only delayed, affected or not calculated rows
 * reach the report.
 */
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Scheduling;

/// <summary>
/// One activity as judged by Assess; the predecessor and successor lists hold activity codes of
/// direct driving links only.
/// </summary>
public sealed class ScheduleDelayImpactRow
{
    public int ActivityId { get; init; }
    public string ActivityCode { get; init; } = string.Empty;
    public string ActivityName { get; init; } = string.Empty;
    public ActivityStatus Status { get; init; }
    public DateOnly PlannedStart { get; init; }
    public DateOnly PlannedFinish { get; init; }
    public DateOnly? ActualStart { get; init; }
    public DateOnly? ActualFinish { get; init; }
    public decimal PercentComplete { get; init; }
    /// <summary>The calculated (early) finish as of the report date.</summary>
    public DateOnly? ForecastFinish { get; init; }
    public bool IsCalculated { get; init; }
    /// <summary>
    /// Set when the activity is calculated, not complete, and its working-day variance is above
    /// zero.
    /// </summary>
    public bool IsDelayed { get; init; }
    /// <summary>Affected: not delayed itself, but a driving predecessor is.</summary>
    public bool IsAffected { get; init; }
    /// <summary>Working days from planned finish to forecast finish; positive = late.</summary>
    public int? DelayVarianceWorkingDays { get; init; }
    /// <summary>High (delayed, critical), Medium (delayed, near critical), Low (delayed with float), Monitor (affected), None, Not calculated.</summary>
    public string RecoveryPriorityLabel { get; init; } = string.Empty;
    public string RecoveryReason { get; init; } = string.Empty;
    public string FloatStatusLabel { get; init; } = string.Empty;
    public int? FloatRemainingWorkingDays { get; init; }
    public int? RemainingDurationDays { get; init; }
    public bool IsCritical { get; init; }
    public bool IsNearCritical { get; init; }
    public IReadOnlyList<string> DrivenSuccessorCodes { get; init; } = [];
    public IReadOnlyList<string> DelayedDrivingPredecessorCodes { get; init; } = [];
    public IReadOnlyList<string> DrivingPredecessorCodes { get; init; } = [];
}

public sealed class ScheduleDelayImpactReport
{
    public int ProjectId { get; init; }
    public DateOnly ReportDate { get; init; }
    /// <summary>
    /// These counts are recomputed on each read and cover only the rows kept in Rows; every delayed
    /// row is kept, so the delayed counts are complete.
    /// </summary>
    public int DelayedActivityCount => Rows.Count(row => row.IsDelayed);
    public int HighPriorityRecoveryCount => Rows.Count(row => row.RecoveryPriorityLabel == ScheduleDelayImpactService.HighPriority);
    public int CriticalDelayedActivityCount => Rows.Count(row => row.IsDelayed && row.IsCritical);
    public int NearCriticalDelayedActivityCount => Rows.Count(row => row.IsDelayed && row.IsNearCritical);
    public int WarningCount => Warnings.Count;
    public DateOnly? CalculatedProjectFinish { get; init; }
    public string? BaselineName { get; init; }
    public DateOnly? BaselineFinish { get; init; }
    /// <summary>Working days from baseline finish to calculated finish; positive = late.</summary>
    public int? BaselineFinishVarianceWorkingDays { get; init; }
    public IReadOnlyList<ScheduleWarning> Warnings { get; init; } = [];
    public IReadOnlyList<ScheduleWarningSummary> WarningSummaries { get; init; } = [];
    /// <summary>Delayed, affected and excluded (not calculated) activities.</summary>
    public IReadOnlyList<ScheduleDelayImpactRow> Rows { get; init; } = [];
}

/// <summary>
/// Delay impact as of a report date: the engine runs with the report date as data date, and an
/// unfinished activity whose calculated finish is after its planned finish is delayed.
/// The baseline is the one assigned to the first filled slot (Project, Primary, Secondary,
/// Tertiary); its finish is the latest planned finish of its snapshots. Reads only.
/// </summary>
public sealed class ScheduleDelayImpactService(IDbContextFactory<FacadePmDbContext> dbFactory, ProjectScheduleCalculationService calculationService, WorkingDayService workingDays)
{
    /// <summary>
    /// Label shared by Assess and HighPriorityRecoveryCount; the count matches rows by this exact
    /// string.
    /// </summary>
    public const string HighPriority = "High";

    public async Task<ScheduleDelayImpactReport> GetReportAsync(int projectId, DateOnly reportDate, int nearCriticalThreshold, CancellationToken ct = default)
    {
        // The threshold is checked before any calculation runs.
        CriticalPathService.ValidateThreshold(nearCriticalThreshold);
        // The report date is passed as data date, so the engine forecasts from that date.
        var calculation = await calculationService.CalculateAsync(projectId, nearCriticalThresholdDays: nearCriticalThreshold, dataDate: reportDate, ct: ct);
        var rows = Assess(calculation, workingDays);
        // A null name means no usable assignment was found and also triggers the
        // NoBaselineAssigned warning below.
        var (baselineName, baselineFinish) = await FindBaselineAsync(dbFactory, projectId, ct);
        var finish = calculation.Calculation.ProjectEarlyFinish;
        var warnings = calculation.Calculation.Diagnostics.Select(ScheduleWarning.From).ToList();
        if (baselineName is null) warnings.Add(new("NoBaselineAssigned", "No baseline is assigned to this project, so there is no baseline finish to compare with."));
        // The baseline variance needs both a calculated finish and a baseline finish and uses the
        // calculation's working-day options; the row filter drops only calculated rows that are
        // neither delayed nor affected.
        return new ScheduleDelayImpactReport
        {
            ProjectId = projectId,
            ReportDate = reportDate,
            CalculatedProjectFinish = finish,
            BaselineName = baselineName,
            BaselineFinish = baselineFinish,
            BaselineFinishVarianceWorkingDays = finish is { } calculated && baselineFinish is { } baseline
                ? workingDays.GetWorkingDayVariance(baseline, calculated, calculation.Input.WorkingDays) : null,
            Warnings = warnings,
            WarningSummaries = ScheduleWarning.Summarize(warnings),
            Rows = rows.Where(row => row.IsDelayed || row.IsAffected || !row.IsCalculated).ToList()
        };
    }

    /// <summary>The delay assessment of every activity of a calculation.</summary>
    internal static List<ScheduleDelayImpactRow> Assess(ProjectScheduleCalculationReport calculation, WorkingDayService workingDays)
    {
        var result = calculation.Calculation;
        // Every activity id in the results and in the relationships must be in the input, and
        // input ids must be unique, or the dictionary build or a later lookup throws.
        var activities = calculation.Input.Activities.ToDictionary(activity => activity.Id);
        // Working-day variance per activity, null when the engine did not calculate it or gave no
        // early finish; a null never counts as late below.
        var variance = result.Activities.ToDictionary(item => item.ActivityId, item =>
            item.IsCalculated && item.EarlyFinish is { } finish ? workingDays.GetWorkingDayVariance(activities[item.ActivityId].PlannedFinishDate, finish, calculation.Input.WorkingDays) : (int?)null);
        var driving = result.Relationships.Where(link => link.IsDriving).ToList();
        // Two views of the driving links: drivers maps a successor to its driving predecessor ids,
        // driven maps a predecessor to the codes of the successors it drives. A missing key yields
        // an empty group.
        var drivers = driving.ToLookup(link => link.SuccessorActivityId, link => link.PredecessorActivityId);
        var driven = driving.ToLookup(link => link.PredecessorActivityId, link => activities[link.SuccessorActivityId].ActivityCode);
        // Completed activities are never delayed, whatever their variance.
        var delayed = result.Activities.Where(item => item.IsCalculated && !item.IsComplete && variance[item.ActivityId] > 0).Select(item => item.ActivityId).ToHashSet();
        return result.Activities.Select(item =>
        {
            var activity = activities[item.ActivityId];
            // Distinct, so a pair joined by several driving links is listed once.
            var drivingIds = drivers[item.ActivityId].Distinct().ToList();
            var delayedDrivers = drivingIds.Where(delayed.Contains).ToList();
            var isDelayed = delayed.Contains(item.ActivityId);
            // Affected looks only one link back: if A is delayed and drives B, which drives C, B
            // is affected but C is not, because B is not itself delayed.
            var isAffected = !isDelayed && item.IsCalculated && !item.IsComplete && delayedDrivers.Count > 0;
            // Priority follows the criticality of the delayed activity itself: critical is High,
            // near critical Medium, otherwise Low; an affected one is Monitor.
            var priority = !item.IsCalculated ? "Not calculated"
                : isDelayed ? (item.IsCritical ? HighPriority : item.IsNearCritical ? "Medium" : "Low")
                : isAffected ? "Monitor" : "None";
            // An excluded activity shows the message of its first diagnostic that blocks
            // calculation, or a fallback; a delayed one states both dates, its variance and its
            // float position; an affected one names its delayed drivers.
            var reason = !item.IsCalculated ? "Excluded: " + (item.Diagnostics.FirstOrDefault(diagnostic => diagnostic.BlocksCalculation)?.Message ?? "not calculated.")
                : isDelayed ? $"Forecast finish {item.EarlyFinish:yyyy-MM-dd} is {variance[item.ActivityId]} working day(s) after the planned finish {activity.PlannedFinishDate:yyyy-MM-dd}{(item.IsCritical ? " on the critical path" : item.IsNearCritical ? " with little float" : $" within {item.TotalFloatDays} day(s) of float")}."
                : isAffected ? $"Driven by delayed {string.Join(", ", delayedDrivers.Select(id => activities[id].ActivityCode))}."
                : "On or ahead of plan.";
            return new ScheduleDelayImpactRow
            {
                ActivityId = item.ActivityId,
                ActivityCode = activity.ActivityCode,
                ActivityName = activity.Name,
                Status = activity.Status,
                PlannedStart = activity.PlannedStartDate,
                PlannedFinish = activity.PlannedFinishDate,
                ActualStart = activity.ActualStartDate,
                ActualFinish = activity.ActualFinishDate,
                PercentComplete = activity.PercentComplete,
                ForecastFinish = item.EarlyFinish,
                IsCalculated = item.IsCalculated,
                IsDelayed = isDelayed,
                IsAffected = isAffected,
                DelayVarianceWorkingDays = variance[item.ActivityId],
                RecoveryPriorityLabel = priority,
                RecoveryReason = reason,
                FloatStatusLabel = CriticalPathService.FloatStatusLabel(item),
                FloatRemainingWorkingDays = item.TotalFloatDays,
                RemainingDurationDays = item.RemainingDurationDays,
                IsCritical = item.IsCritical,
                IsNearCritical = item.IsNearCritical,
                DrivenSuccessorCodes = driven[item.ActivityId].Distinct().ToList(),
                DelayedDrivingPredecessorCodes = delayedDrivers.Select(id => activities[id].ActivityCode).ToList(),
                DrivingPredecessorCodes = drivingIds.Select(id => activities[id].ActivityCode).ToList()
            };
        }).ToList();
    }

    /// <summary>The assigned baseline of the first filled slot, and its latest planned finish.</summary>
    internal static async Task<(string? Name, DateOnly? Finish)> FindBaselineAsync(IDbContextFactory<FacadePmDbContext> dbFactory, int projectId, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // OrderBy on the assignment type decides which slot wins, and archived baselines are
        // filtered out first, so an archived baseline in the first slot lets the next slot's
        // baseline through.
        var baseline = await db.ProjectScheduleBaselineAssignments.AsNoTracking()
            .Where(assignment => assignment.ProjectId == projectId && !assignment.ScheduleBaseline!.IsArchived)
            .OrderBy(assignment => assignment.AssignmentType).Select(assignment => assignment.ScheduleBaseline).FirstOrDefaultAsync(ct);
        if (baseline is null) return (null, null);
        // The baseline finish is the latest snapshot planned finish, null when the baseline has no
        // snapshots; the name returned is the baseline number.
        var finishes = await db.ScheduleBaselineActivitySnapshots.AsNoTracking().Where(snapshot => snapshot.ScheduleBaselineId == baseline.Id).Select(snapshot => snapshot.PlannedFinish).ToListAsync(ct);
        return (baseline.BaselineNumber, finishes.Count == 0 ? null : finishes.Max());
    }
}
