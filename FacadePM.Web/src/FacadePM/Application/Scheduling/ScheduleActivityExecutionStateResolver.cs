using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;

namespace FacadePM.Application.Scheduling;

public enum ScheduleActivityExecutionState
{
    NotStarted,
    InProgress,
    Complete
}

/// <summary>The execution state of an activity and its percent complete held to 0..100.</summary>
public sealed record ScheduleActivityExecutionStateResult(ScheduleActivityExecutionState ExecutionState, decimal NormalizedPercentComplete);

/// <summary>Reads where an activity's work stands at the data date.</summary>
public static class ScheduleActivityExecutionStateResolver
{
    /// <summary>
    /// Complete: status Complete, an actual finish or 100 % (shown as 100 %). In progress: an actual
    /// start (even at 0 %), more than 0 % or status InProgress. Otherwise not started. Actual dates
    /// after the data date are not counted yet.
    /// </summary>
    public static ScheduleActivityExecutionStateResult Resolve(FacadeActivity activity, DateOnly? dataDate)
    {
        var percent = Math.Clamp(activity.PercentComplete, 0m, 100m);
        bool Reported(DateOnly? date) => date is { } value && (dataDate is null || value <= dataDate);
        if (activity.Status == ActivityStatus.Complete || Reported(activity.ActualFinishDate) || percent >= 100m)
            return new(ScheduleActivityExecutionState.Complete, 100m);
        return Reported(activity.ActualStartDate) || percent > 0m || activity.Status == ActivityStatus.InProgress
            ? new(ScheduleActivityExecutionState.InProgress, percent)
            : new(ScheduleActivityExecutionState.NotStarted, percent);
    }
}
