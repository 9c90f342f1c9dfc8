using FacadePM.Application.Scheduling.Engine;

namespace FacadePM.Application.Scheduling;

/// <summary>A report warning; reports list them and group them by Code.</summary>
public sealed record ScheduleWarning(string Code, string Message)
{
    public static ScheduleWarning From(SchedulingDiagnostic diagnostic) => new(diagnostic.Code, diagnostic.Message);

    /// <summary>One line per code with its count, in order of first appearance.</summary>
    public static IReadOnlyList<ScheduleWarningSummary> Summarize(IEnumerable<ScheduleWarning> warnings) =>
        warnings.GroupBy(warning => warning.Code).Select(group => new ScheduleWarningSummary(group.Key, group.Count())).ToList();
}

public sealed record ScheduleWarningSummary(string Code, int Count);
