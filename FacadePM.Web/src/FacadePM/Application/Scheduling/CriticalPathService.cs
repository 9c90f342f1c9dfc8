/*
 * Turns a project schedule calculation from the scheduling engine into a report the critical path
 * page can show. GetReportAsync checks the near-critical threshold, asks
 * ProjectScheduleCalculationService to calculate with it, then passes the result to Build, which
 * needs no database. Build makes one row per engine activity result. Each row joins that result
 * with the input activity for code, name, planned dates and status, and with the engine's
 * relationships for predecessor and successor codes. Build then counts critical and near-critical
 * rows, converts diagnostics to warnings and orders the critical rows by the engine's path.
 */
using FacadePM.Application.Scheduling.Engine;
using FacadePM.Domain.Enums;

namespace FacadePM.Application.Scheduling;

/// <summary>
/// One activity of the report: planned dates from the input, early and late dates, float and flags
/// from the engine, and the codes of linked activities.
/// </summary>
public sealed class CriticalPathActivityRow
{
    public int ActivityId { get; init; }
    public string ActivityCode { get; init; } = string.Empty;
    public string ActivityName { get; init; } = string.Empty;
    public DateOnly PlannedStart { get; init; }
    public DateOnly PlannedFinish { get; init; }
    public DateOnly? EarliestStart { get; init; }
    public DateOnly? EarliestFinish { get; init; }
    public DateOnly? LatestStart { get; init; }
    public DateOnly? LatestFinish { get; init; }
    /// <summary>
    /// Counted from the early dates on the project's working days when the engine has both dates
    /// and a nonzero duration; otherwise the engine's duration, or 0.
    /// </summary>
    public int WorkingDayDuration { get; init; }
    public string FloatStatusLabel { get; init; } = string.Empty;
    public int? TotalFloatWorkingDays { get; init; }
    public int? FreeFloatWorkingDays { get; init; }
    public bool IsCritical { get; init; }
    public bool IsNearCritical { get; init; }
    /// <summary>
    /// Only links the engine marks as driving; PredecessorCodes lists every incoming link.
    /// </summary>
    public IReadOnlyList<string> DrivingPredecessorCodes { get; init; } = [];
    public IReadOnlyList<string> DrivenSuccessorCodes { get; init; } = [];
    public IReadOnlyList<string> PredecessorCodes { get; init; } = [];
    public IReadOnlyList<string> SuccessorCodes { get; init; } = [];
    public ActivityStatus Status { get; init; }
    /// <summary>
    /// True when the engine attached any diagnostic to this activity.
    /// </summary>
    public bool IsAffectedByWarning { get; init; }
    public string Explanation { get; init; } = string.Empty;
}

/// <summary>
/// Totals, warnings and rows for one project, plus the calculation report they were built from.
/// </summary>
public sealed class CriticalPathReport
{
    public int ProjectId { get; init; }
    public int ActivityCount { get; init; }
    public int DependencyCount { get; init; }
    public int CriticalActivityCount { get; init; }
    public int NearCriticalActivityCount { get; init; }
    /// <summary>
    /// Derived from Warnings, so it always matches the list's length.
    /// </summary>
    public int WarningCount => Warnings.Count;
    public int NotCalculatedActivityCount { get; init; }
    public string CalendarName { get; init; } = string.Empty;
    public DateOnly? ProjectEarliestFinish { get; init; }
    public IReadOnlyList<ScheduleWarning> Warnings { get; init; } = [];
    public IReadOnlyList<ScheduleWarningSummary> WarningSummaries { get; init; } = [];
    /// <summary>The critical rows in path order ("A10 -> A20").</summary>
    public IReadOnlyList<CriticalPathActivityRow> CriticalActivities { get; init; } = [];
    public IReadOnlyList<CriticalPathActivityRow> Activities { get; init; } = [];
    /// <summary>
    /// Build sets this on every report it makes.
    /// </summary>
    public ProjectScheduleCalculationReport Calculation { get; init; } = null!;
}

/// <summary>
/// The read-only critical path report of a project, from the scheduling engine. Throws
/// <see cref="InvalidOperationException"/> for an unknown or archived project or a threshold
/// outside 0..3650.
/// </summary>
public sealed class CriticalPathService(ProjectScheduleCalculationService calculationService, WorkingDayService workingDays)
{
    public async Task<CriticalPathReport> GetReportAsync(int projectId, int nearCriticalThreshold, CancellationToken ct = default)
    {
        // Rejecting the threshold first avoids running the engine for a request that would fail.
        ValidateThreshold(nearCriticalThreshold);
        var calculation = await calculationService.CalculateAsync(projectId, nearCriticalThresholdDays: nearCriticalThreshold, ct: ct);
        return Build(calculation, workingDays);
    }

    internal static void ValidateThreshold(int threshold)
    {
        // Bounds are inclusive: 0 and 3650 pass, -1 and 3651 throw.
        if (threshold is < 0 or > 3650) throw new InvalidOperationException("Near-critical threshold must be between 0 and 3650 working days.");
    }

    internal static CriticalPathReport Build(ProjectScheduleCalculationReport calculation, WorkingDayService workingDays)
    {
        var result = calculation.Calculation;
        // Keyed by id, so every activity and link end in the result must be an input activity or
        // the lookup throws.
        var activities = calculation.Input.Activities.ToDictionary(activity => activity.Id);
        var code = (int id) => activities[id].ActivityCode;
        // The links are grouped by each end once; an activity without links gets an empty group
        // rather than an error.
        var bySuccessor = result.Relationships.ToLookup(link => link.SuccessorActivityId);
        var byPredecessor = result.Relationships.ToLookup(link => link.PredecessorActivityId);
        var rows = result.Activities.Select(item =>
        {
            var activity = activities[item.ActivityId];
            var incoming = bySuccessor[item.ActivityId].ToList();
            var outgoing = byPredecessor[item.ActivityId].ToList();
            // A milestone with duration 0 keeps 0; a row missing an early date uses the engine
            // duration, with null read as 0.
            var duration = item.DurationDays == 0 || item.EarlyStart is not { } start || item.EarlyFinish is not { } finish
                ? item.DurationDays ?? 0
                : workingDays.CountWorkingDays(start, finish, calculation.Input.WorkingDays);
            return new CriticalPathActivityRow
            {
                ActivityId = item.ActivityId,
                ActivityCode = activity.ActivityCode,
                ActivityName = activity.Name,
                PlannedStart = activity.PlannedStartDate,
                PlannedFinish = activity.PlannedFinishDate,
                EarliestStart = item.EarlyStart,
                EarliestFinish = item.EarlyFinish,
                LatestStart = item.LateStart,
                LatestFinish = item.LateFinish,
                WorkingDayDuration = duration,
                FloatStatusLabel = FloatStatusLabel(item),
                TotalFloatWorkingDays = item.TotalFloatDays,
                FreeFloatWorkingDays = item.FreeFloatDays,
                IsCritical = item.IsCritical,
                IsNearCritical = item.IsNearCritical,
                DrivingPredecessorCodes = incoming.Where(link => link.IsDriving).Select(link => code(link.PredecessorActivityId)).Distinct().ToList(),
                DrivenSuccessorCodes = outgoing.Where(link => link.IsDriving).Select(link => code(link.SuccessorActivityId)).Distinct().ToList(),
                PredecessorCodes = incoming.Select(link => code(link.PredecessorActivityId)).Distinct().ToList(),
                SuccessorCodes = outgoing.Select(link => code(link.SuccessorActivityId)).Distinct().ToList(),
                Status = activity.Status,
                IsAffectedByWarning = item.Diagnostics.Count > 0,
                Explanation = Explain(item, incoming, code)
            };
        }).ToList();
        // Maps the engine's critical path ids back to rows so CriticalActivities keeps path order.
        var byId = rows.ToDictionary(row => row.ActivityId);
        // Each engine diagnostic becomes one warning, and WarningSummaries is built from this same
        // list.
        var warnings = result.Diagnostics.Select(ScheduleWarning.From).ToList();
        return new CriticalPathReport
        {
            ProjectId = calculation.ProjectId,
            ActivityCount = rows.Count,
            DependencyCount = calculation.RelationshipCount,
            CriticalActivityCount = rows.Count(row => row.IsCritical),
            NearCriticalActivityCount = rows.Count(row => row.IsNearCritical),
            NotCalculatedActivityCount = result.ExcludedActivityCount,
            CalendarName = calculation.CalendarName,
            ProjectEarliestFinish = result.ProjectEarlyFinish,
            Warnings = warnings,
            WarningSummaries = ScheduleWarning.Summarize(warnings),
            CriticalActivities = result.CriticalPathActivityIds.Select(id => byId[id]).ToList(),
            Activities = rows,
            Calculation = calculation
        };
    }

    /// <summary>Not calculated, Complete, Critical (wins over near critical), Near critical or Float available.</summary>
    public static string FloatStatusLabel(SchedulingActivityResult item) =>
        !item.IsCalculated ? "Not calculated" : item.IsComplete ? "Complete" : item.IsCritical ? "Critical" : item.IsNearCritical ? "Near critical" : "Float available";

    private static string Explain(SchedulingActivityResult item, List<SchedulingRelationship> incoming, Func<int, string> code)
    {
        // An excluded activity shows the first diagnostic that blocks calculation, or a generic
        // text when none does.
        if (!item.IsCalculated)
            return "Excluded: " + (item.Diagnostics.FirstOrDefault(diagnostic => diagnostic.BlocksCalculation)?.Message ?? "not calculated.");
        // Completed activities get no float explanation.
        if (item.IsComplete) return "Complete; actual dates are fixed.";
        // Each driving link reads as code, type and signed lag: SS with 2 working days gives "A10
        // (SS+2wd)", FF with -3 calendar days gives "A10 (FF-3cd)", and zero lag gives just "A10
        // (FS)".
        var drivers = incoming.Where(link => link.IsDriving).Select(link => $"{code(link.PredecessorActivityId)} ({Abbreviation(link.RelationshipType)}{(link.LagDays == 0 ? "" : $"{link.LagDays:+0;-0}{(link.LagBasis == ScheduleLagBasis.WorkingDays ? "wd" : "cd")}")})").ToList();
        // Without a driving link, the text names the other sources the start can come from.
        var drivenBy = drivers.Count > 0 ? "driven by " + string.Join(", ", drivers) : "starts at the project start, data date or its constraint";
        // Example: "Near critical: 3 working day(s) total float, 1 free; driven by A10 (FS)."
        return $"{FloatStatusLabel(item)}: {item.TotalFloatDays} working day(s) total float, {item.FreeFloatDays} free; {drivenBy}.";
    }

    /// <summary>
    /// Any type not listed, FinishToStart included, maps to FS.
    /// </summary>
    public static string Abbreviation(ActivityRelationshipType type) => type switch
    {
        ActivityRelationshipType.StartToStart => "SS",
        ActivityRelationshipType.FinishToFinish => "FF",
        ActivityRelationshipType.StartToFinish => "SF",
        _ => "FS"
    };
}
