using FacadePM.Domain.Enums;

namespace FacadePM.Application.Scheduling.Engine;

/// <summary>
/// One finding of the engine. A blocking diagnostic excludes its activity from the calculation;
/// the others are warnings. ActivityId is null for project-level findings.
/// </summary>
public sealed record SchedulingDiagnostic(string Code, string Message, bool BlocksCalculation, int? ActivityId = null);

/// <summary>
/// The calculated dates of one activity. Early and late dates, floats and durations are null
/// when <see cref="IsCalculated"/> is false; the first blocking diagnostic gives the reason.
/// Floats are in working days of the project calendar; durations in the activity's own basis.
/// </summary>
public sealed class SchedulingActivityResult
{
    public int ActivityId { get; init; }
    public string ActivityCode { get; init; } = string.Empty;
    public bool IsCalculated { get; init; }
    public bool IsComplete { get; init; }
    public bool IsInProgress { get; init; }
    public bool IsCritical { get; init; }
    public bool IsNearCritical { get; init; }
    public bool HasBlockingDiagnostics => Diagnostics.Any(diagnostic => diagnostic.BlocksCalculation);
    public bool HasWarnings => Diagnostics.Any(diagnostic => !diagnostic.BlocksCalculation);
    public IReadOnlyList<SchedulingDiagnostic> Diagnostics { get; init; } = [];
    public int? TotalFloatDays { get; init; }
    public int? FreeFloatDays { get; init; }
    /// <summary>The stored planned dates, echoed; null when a stored date is unusable.</summary>
    public DateOnly? SavedPlannedStart { get; init; }
    public DateOnly? SavedPlannedFinish { get; init; }
    public DateOnly? EarlyStart { get; init; }
    public DateOnly? EarlyFinish { get; init; }
    public DateOnly? LateStart { get; init; }
    public DateOnly? LateFinish { get; init; }
    public int? DurationDays { get; init; }
    public int? ActualDurationDays { get; init; }
    public int? RemainingDurationDays { get; init; }
    public int? AtCompletionDurationDays { get; init; }
    /// <summary>Ids of the incoming relationships that set this activity's early dates.</summary>
    public IReadOnlyList<int> DrivingRelationshipIds { get; init; } = [];
}

/// <summary>
/// A canonical relationship the calculation used (archived or cross-project ends, self-links,
/// duplicates and invalid rows are left out). IsDriving: it set the successor's early dates.
/// FreeSlackDays: working days the predecessor side could slip before moving the successor.
/// </summary>
public sealed record SchedulingRelationship(
    int Id,
    int PredecessorActivityId,
    int SuccessorActivityId,
    ActivityRelationshipType RelationshipType,
    int LagDays,
    ScheduleLagBasis LagBasis,
    bool IsDriving,
    int? FreeSlackDays);

/// <summary>
/// The whole calculation: one row per active activity (in input order), the canonical
/// relationships and every diagnostic (activity-level ones included).
/// </summary>
public sealed class SchedulingCalculationResult
{
    public IReadOnlyList<SchedulingActivityResult> Activities { get; init; } = [];
    public IReadOnlyList<SchedulingRelationship> Relationships { get; init; } = [];
    public IReadOnlyList<SchedulingDiagnostic> Diagnostics { get; init; } = [];
    public int CalculatedActivityCount => Activities.Count(activity => activity.IsCalculated);
    public int ExcludedActivityCount => Activities.Count(activity => !activity.IsCalculated);
    /// <summary>Working days from the early finish to the must-finish date; null without one.</summary>
    public int? ProjectTotalFloatDays { get; init; }
    public DateOnly? ProjectEarlyFinish { get; init; }
    public DateOnly? MustFinishDate { get; init; }
    public DateOnly DataDate { get; init; }
    public int NearCriticalThresholdDays { get; init; }
    /// <summary>Critical activities in path order (early start, early finish, logic order).</summary>
    public IReadOnlyList<int> CriticalPathActivityIds { get; init; } = [];
}
