using FacadePM.Application.Scheduling.Engine;
using FacadePM.Domain.Entities;

namespace FacadePM.Application.Scheduling;

/// <summary>
/// How one activity is drawn on the Gantt (finish dates inclusive). The progress segment is the
/// done part of the bar; WasShiftedAfterDataDate marks unfinished work the calculation moved from
/// before the data date to on or after it; HasDateWarning marks saved dates replaced by a fallback.
/// </summary>
public sealed record ScheduleBuilderGanttActivityVisual
{
    public DateOnly BarStart { get; init; }
    public DateOnly BarFinish { get; init; }
    public DateOnly? ProgressStart { get; init; }
    public DateOnly? ProgressFinish { get; init; }
    public bool HasProgressSegment { get; init; }
    public bool IsComplete { get; init; }
    public bool IsInProgress { get; init; }
    public bool IsCritical { get; init; }
    public bool HasDateWarning { get; init; }
    public bool WasShiftedAfterDataDate { get; init; }
}

/// <summary>Builds the Gantt geometry of activities from saved data and the engine result.</summary>
public static class ScheduleBuilderGanttVisualModel
{
    /// <summary>
    /// Bar dates: the actual dates of complete work, else the calculated early dates of a
    /// calculated row, else the saved planned dates. Unusable saved dates (default, outside
    /// 1900-2200, finish before start) fall back to the other date or the data date. The done part
    /// of in-progress work runs from the actual start to the data date (by percent complete when
    /// there is no actual start); complete work is done over the whole bar.
    /// </summary>
    public static ScheduleBuilderGanttActivityVisual BuildActivity(FacadeActivity activity, DateOnly dataDate, SchedulingActivityResult? calculated)
    {
        var state = ScheduleActivityExecutionStateResolver.Resolve(activity, dataDate);
        var complete = state.ExecutionState == ScheduleActivityExecutionState.Complete;
        var inProgress = state.ExecutionState == ScheduleActivityExecutionState.InProgress;
        var (savedStart, savedFinish, warning) = SafeRange(activity.PlannedStartDate, activity.PlannedFinishDate, dataDate);

        DateOnly start, finish;
        var fromCalculation = false;
        if (complete && (activity.ActualStartDate is not null || activity.ActualFinishDate is not null))
        {
            start = activity.ActualStartDate is { } actualStart && Usable(actualStart) ? actualStart : savedStart;
            finish = activity.ActualFinishDate is { } actualFinish && Usable(actualFinish) ? actualFinish : savedFinish;
            if (finish < start)
                finish = start;
        }
        else if (calculated is { IsCalculated: true, EarlyStart: { } early, EarlyFinish: { } earlyFinish } && Usable(early) && Usable(earlyFinish))
        {
            (start, finish, fromCalculation) = (early, earlyFinish < early ? early : earlyFinish, true);
        }
        else
        {
            (start, finish) = (savedStart, savedFinish);
        }

        DateOnly? progressStart = null, progressFinish = null;
        if (complete)
        {
            (progressStart, progressFinish) = (start, finish);
        }
        else if (inProgress)
        {
            progressStart = activity.ActualStartDate is { } actual && actual > start && actual <= finish ? actual : start;
            var days = finish.DayNumber - start.DayNumber + 1;
            progressFinish = activity.ActualStartDate is not null
                ? dataDate
                : start.AddDays((int)Math.Round(days * state.NormalizedPercentComplete / 100m));
        }

        return new ScheduleBuilderGanttActivityVisual
        {
            BarStart = start,
            BarFinish = finish,
            ProgressStart = progressStart,
            ProgressFinish = progressFinish,
            HasProgressSegment = progressStart is not null && progressFinish > progressStart,
            IsComplete = complete,
            IsInProgress = inProgress,
            IsCritical = calculated?.IsCritical == true,
            HasDateWarning = warning,
            WasShiftedAfterDataDate = !complete && fromCalculation
                && ((savedStart < dataDate && start >= dataDate) || (savedFinish < dataDate && finish >= dataDate))
        };
    }

    /// <summary>
    /// True when the link drove the successor's early dates and both activities are critical.
    /// </summary>
    public static bool IsCriticalRelationship(int relationshipId, int predecessorId, int successorId, IReadOnlyDictionary<int, SchedulingActivityResult> rows)
        => rows.TryGetValue(successorId, out var successor) && rows.TryGetValue(predecessorId, out var predecessor)
           && successor.IsCritical && predecessor.IsCritical && successor.DrivingRelationshipIds.Contains(relationshipId);

    private static (DateOnly Start, DateOnly Finish, bool Warning) SafeRange(DateOnly start, DateOnly finish, DateOnly fallback)
    {
        var startUsable = Usable(start);
        var finishUsable = Usable(finish);
        if (startUsable && finishUsable)
            return finish < start ? (start, start, true) : (start, finish, false);
        if (startUsable)
            return (start, start, true);
        return finishUsable ? (finish, finish, true) : (fallback, fallback, true);
    }

    private static bool Usable(DateOnly date) => date.Year is >= 1900 and <= 2200;
}
