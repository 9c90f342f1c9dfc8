using FacadePM.Domain.Enums;

namespace FacadePM.Application.Activities;

/// <summary>
/// An activity's direct links for the schedule builder. HasDateCheckIssues is true for any date
/// check (Info, Warning or Error), so it can be true while DateWarningCount, which counts only
/// Warnings, is 0.
/// </summary>
public sealed class ActivityRelationshipVisualSummary
{
    public int ActivityId { get; init; }
    public IReadOnlyList<ActivityRelationshipVisualLink> Predecessors { get; init; } = [];
    public IReadOnlyList<ActivityRelationshipVisualLink> Successors { get; init; } = [];
    public int PredecessorCount { get; init; }
    public int SuccessorCount { get; init; }
    public int DateWarningCount { get; init; }
    public bool HasDateCheckIssues { get; init; }
}

/// <summary>One link seen from an activity: ActivityId and ActivityCode name the other end.</summary>
public sealed class ActivityRelationshipVisualLink
{
    public int RelationshipId { get; init; }
    public int ActivityId { get; init; }
    public string ActivityCode { get; init; } = string.Empty;
    public ActivityRelationshipType RelationshipType { get; init; }
    public int LagDays { get; init; }
    public ActivityRelationshipDateCheck? DateCheck { get; init; }
}

/// <summary>
/// A planned-date check of a link: RequiredDate is the date the link implies, ActualDate the
/// successor's current planned date.
/// </summary>
public sealed class ActivityRelationshipDateCheck
{
    public ActivityRelationshipDateCheckSeverity Severity { get; init; }
    public string Message { get; init; } = string.Empty;
    public DateOnly? RequiredDate { get; init; }
    public DateOnly? ActualDate { get; init; }
}

public enum ActivityRelationshipDateCheckSeverity
{
    Info,
    Warning,
    Error
}
