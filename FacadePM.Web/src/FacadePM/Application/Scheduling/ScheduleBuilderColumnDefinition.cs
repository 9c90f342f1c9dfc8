namespace FacadePM.Application.Scheduling;

/// <summary>
/// A worksheet column of the schedule builder. <see cref="All"/> lists them in default order;
/// columns with CanHide false (Activity ID, Activity Name) are always shown.
/// </summary>
public sealed record ScheduleBuilderColumnDefinition(string Key, string Label, bool CanHide = true)
{
    public static IReadOnlyList<ScheduleBuilderColumnDefinition> All { get; } =
    [
        new("activity-id", "Activity ID", false),
        new("name", "Activity Name", false),
        new("type", "Type"),
        new("status", "Status"),
        new("planned-start", "Start"),
        new("planned-finish", "Finish"),
        new("actual-start", "Actual Start"),
        new("actual-finish", "Actual Finish"),
        new("duration-basis", "Duration Basis"),
        new("planned-duration", "Original Duration"),
        new("remaining-duration", "Remaining Duration"),
        new("at-completion-duration", "At Completion Duration"),
        new("actual-duration", "Actual Duration"),
        new("baseline-start", "Baseline Start"),
        new("baseline-finish", "Baseline Finish"),
        new("start-variance", "Start Variance"),
        new("finish-variance", "Finish Variance"),
        new("planned-quantity", "Planned Qty"),
        new("actual-quantity", "Actual Qty"),
        new("unit-of-measure", "Unit"),
        new("percent", "% Complete"),
        new("responsible-party", "Responsible Party"),
        new("predecessor-count", "Predecessors"),
        new("successor-count", "Successors"),
        new("required-resources", "Required Resources"),
        new("assigned-resources", "Assigned Resources"),
        new("unfilled-demand", "Unfilled Demand"),
        new("resource-warning-count", "Resource Warnings"),
        new("notes", "Notes")
    ];

    private static readonly string[] DefaultKeys =
        ["activity-id", "name", "type", "status", "planned-start", "planned-finish", "planned-duration", "percent", "responsible-party"];

    /// <summary>A new set (callers add and remove keys) of the columns shown by default.</summary>
    public static HashSet<string> DefaultVisibleKeys() => new(DefaultKeys, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps only known column keys, in their canonical spelling and once each (any case), and
    /// adds the columns that cannot be hidden.
    /// </summary>
    public static HashSet<string> NormalizeVisibleKeys(IEnumerable<string> keys)
    {
        var requested = (keys ?? []).Where(key => key is not null).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new HashSet<string>(
            All.Where(column => !column.CanHide || requested.Contains(column.Key)).Select(column => column.Key),
            StringComparer.OrdinalIgnoreCase);
    }
}
