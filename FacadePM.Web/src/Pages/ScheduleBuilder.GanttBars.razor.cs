/*
 * Computes the CSS classes, inline styles, tooltips and SVG point lists that the schedule's Gantt
 * chart renders. It covers timescale header segments and grid lines, the today and data-date
 * markers, baseline comparison bars, actual-date spans, milestones, activity bars split into
 * progress and remaining segments, and a progress polyline. Most horizontal positions come from
 * GanttDateRange and GanttPixelsPerDay: a date's day offset from the range start, multiplied by
 * pixels per day, usually clamped to the range. Per-activity geometry comes from
 * ScheduleBuilderGanttActivityVisual values cached in ganttActivityVisuals, so the cache shows the
 * activities and calculation previews present when RebuildGanttActivityVisuals last ran. Baseline
 * helpers read ganttBaselineSnapshots, keyed by activity id.
 */
using FacadePM.Application;
using FacadePM.Application.Scheduling;
using FacadePM.Application.Scheduling.Engine;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;

namespace FacadePM.Web.Components.Pages;

public partial class ScheduleBuilder
{
    /// <summary>
    /// Only years 1900 to 2200 count as plottable. GanttSummaryRange uses this to skip activities
    /// whose bar dates are unset or extreme, such as a default DateOnly in year 1.
    /// </summary>
    private static bool IsUsableGanttDate(DateOnly value) => value.Year is >= 1900 and <= 2200;

    private IReadOnlyList<ScheduleBuilderTimescaleSegment> GanttMonthSegments() => GanttTimescaleLayout().UpperSegments;

    private IReadOnlyList<ScheduleBuilderTimescaleSegment> GanttTicks() => GanttTimescaleLayout().LowerSegments;

    /// <summary>
    /// Each layout grid line becomes a pixel left offset plus a CSS class that marks it as major or
    /// minor.
    /// </summary>
    private IReadOnlyList<GanttGridLine> GanttTimeGridLines() =>
        GanttTimescaleLayout().GridLines
            .Select(line =>
            {
                var cssClass = line.IsMajor
                    ? "schedule-gantt-grid-line schedule-gantt-grid-line-major"
                    : "schedule-gantt-grid-line schedule-gantt-grid-line-minor";
                return new GanttGridLine($"{line.Left}px", cssClass);
            })
            .ToList();

    private static string GanttScaleSegmentClass(ScheduleBuilderTimescaleSegment segment, bool upper)
        => "schedule-gantt-scale-segment " + (upper ? "schedule-gantt-month-segment" : "schedule-gantt-tick-segment") + " " + (segment.IsMajor ? "schedule-gantt-scale-major" : "schedule-gantt-scale-minor");

    private static string GanttScaleSegmentStyle(ScheduleBuilderTimescaleSegment segment)
        => $"left: {segment.Left}px; width: {segment.Width}px;";

    /// <summary>
    /// Segments store an exclusive end, so one day is subtracted to show the last covered day. A
    /// segment that starts on the 1st of a month and ends exclusively on the 1st of the next is
    /// shown as ending on the last day of the first month.
    /// </summary>
    private static string GanttScaleSegmentTitle(ScheduleBuilderTimescaleSegment segment)
        => $"{segment.Label}: {segment.Start:dd MMM yyyy} to {segment.EndExclusive.AddDays(-1):dd MMM yyyy}";

    private string? GanttTodayLineStyle()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var (rangeStart, rangeEnd) = GanttDateRange();

        // Both range ends count as inside. When today is outside the range no line is drawn, so
        // the raw offset below needs no clamping.
        if (today < rangeStart || today > rangeEnd)
        {
            return null;
        }

        // For example, today 10 days after rangeStart with 4 pixels per day gives a left offset of
        // 40px.
        var left = (today.DayNumber - rangeStart.DayNumber) * GanttPixelsPerDay;
        return $"left: {left}px;";
    }

    private string GanttHeaderDateLabelClass(bool today)
    {
        var (rangeStart, _) = GanttDateRange();
        // MarkerLayout takes today, the data date and the range start, and assigns a lane to each
        // header label. When the two dates match or nearly collide, both labels get the collision
        // class, and each label takes its own lane.
        var markerLayout = ScheduleBuilderTimescale.MarkerLayout(DateOnly.FromDateTime(DateTime.Today), GanttDataDate(), rangeStart, GanttPixelsPerDay);
        var lane = today ? markerLayout.TodayLane : markerLayout.DataDateLane;
        var collisionClass = markerLayout.SharesDate || markerLayout.IsNearCollision ? " schedule-gantt-header-date-label-collision" : string.Empty;

        return $"schedule-gantt-header-date-label {(today ? "schedule-gantt-header-today-label" : "schedule-gantt-header-data-date-label")} schedule-gantt-header-date-label-lane-{lane}{collisionClass}";
    }

    private bool HasGanttBaseline => ganttBaselineSnapshots.Count > 0;

    /// <summary>
    /// Three states: "Baseline None" when no snapshots are loaded, otherwise On or Off following
    /// showGanttBaselineBars.
    /// </summary>
    private string GanttBaselineToggleLabel => HasGanttBaseline
        ? "Baseline " + (showGanttBaselineBars ? "On" : "Off")
        : "Baseline None";

    /// <summary>
    /// Falls back to the selected slot's label when there is no baseline or its number is blank.
    /// </summary>
    private string GanttBaselineName => string.IsNullOrWhiteSpace(ganttBaseline?.BaselineNumber)
        ? BaselineAssignmentSlotLabel()
        : ganttBaseline.BaselineNumber;

    private string? GanttBaselineMessage => ganttBaselineMessage;

    /// <summary>
    /// The slot string is parsed as an enum member name. If parsing fails, the result is null,
    /// which the slot label shows as "No baseline display".
    /// </summary>
    private ScheduleBaselineAssignmentType? SelectedBaselineAssignmentType()
        => Enum.TryParse<ScheduleBaselineAssignmentType>(selectedBaselineComparisonSlot, out var type)
            ? type
            : null;

    private string BaselineAssignmentSlotLabel()
    {
        var selected = SelectedBaselineAssignmentType();
        return selected is null
            ? "No baseline display"
            : ScheduleBaselineAssignmentService.SlotLabel(selected.Value);
    }

    private static string BaselineAssignmentOptionLabel(ScheduleBaselineAssignmentRow assignment)
        => assignment.ScheduleBaselineId is null
            ? assignment.SlotLabel + " - Unassigned"
            : assignment.SlotLabel + " - " + assignment.BaselineName;

    private ScheduleBaselineActivitySnapshot? BaselineSnapshotFor(FacadeActivity activity)
        => ganttBaselineSnapshots.TryGetValue(activity.Id, out var snapshot) ? snapshot : null;

    private string BaselineStartText(FacadeActivity activity)
    {
        var snapshot = BaselineSnapshotFor(activity);
        return snapshot is null ? "Not baselined" : FormatDate(snapshot.PlannedStart);
    }

    private string BaselineFinishText(FacadeActivity activity)
    {
        var snapshot = BaselineSnapshotFor(activity);
        return snapshot is null ? "Not baselined" : FormatDate(snapshot.PlannedFinish);
    }

    /// <summary>
    /// Without a snapshot the text is "Not baselined". If either the current or the baseline date
    /// is the default DateOnly, it is "n/a". Otherwise WorkingDayService counts working days from
    /// the baseline date to the current date using ganttBaselineWorkingDayOptions.
    /// </summary>
    private string BaselineVarianceText(FacadeActivity activity, bool start)
    {
        var snapshot = BaselineSnapshotFor(activity);
        if (snapshot is null)
        {
            return "Not baselined";
        }

        var current = start ? activity.PlannedStartDate : activity.PlannedFinishDate;
        var baseline = start ? snapshot.PlannedStart : snapshot.PlannedFinish;
        if (current == default || baseline == default)
        {
            return "n/a";
        }

        var variance = WorkingDayService.GetWorkingDayVariance(baseline, current, ganttBaselineWorkingDayOptions);
        // The "wd default" suffix shows that the count did not use the project calendar.
        var suffix = ganttBaselineUsesProjectCalendar ? "wd" : "wd default";
        // Positive counts get an explicit plus sign; negative counts already carry a minus and
        // zero has no sign, e.g. "+3 wd", "-2 wd", "0 wd".
        return variance > 0 ? $"+{variance} {suffix}" : $"{variance} {suffix}";
    }

    private string? GanttDataDateLineStyle()
    {
        // No line is drawn when the toggle is off or when GanttDataDate is null because no project
        // is selected.
        if (!showGanttDataDate || GanttDataDate() is not { } dataDate)
        {
            return null;
        }

        var (rangeStart, rangeEnd) = GanttDateRange();
        if (dataDate < rangeStart || dataDate > rangeEnd)
        {
            return null;
        }

        // The date is already inside the range here, so the clamping boundary helper gives the
        // same offset as the raw day difference.
        var left = GanttDateBoundaryX(dataDate);
        return $"left: {left}px;";
    }

    /// <summary>
    /// The tooltip separates a persisted project status date from the fallback to today that
    /// GanttDataDate applies.
    /// </summary>
    private string GanttDataDateTitle => SelectedProject?.ScheduleDataDate is { } projectDataDate
        ? "Data date: " + FormatDate(projectDataDate) + ". Persisted project schedule status date."
        : "Data date: " + FormatDate(GanttDataDate()) + ". Defaults to today until a project status date is saved.";

    private DateOnly? GanttDataDate()
    {
        // A non-positive id means no project is selected, so there is no data date.
        if (selectedProjectId <= 0)
        {
            return null;
        }

        return SelectedProject?.ScheduleDataDate ?? DateOnly.FromDateTime(DateTime.Today);
    }

    private DateOnly? GanttProgressLineDate(FacadeActivity activity)
    {
        if (GanttDataDate() is not { } dataDate)
        {
            return null;
        }

        var visual = GanttActivityVisual(activity);
        // Completed activities plot at their progress finish, or at the data date when none is
        // set. All other activities plot at the data date.
        return visual.IsComplete ? visual.ProgressFinish ?? dataDate : dataDate;
    }

    private string? GanttProgressLinePoints()
    {
        if (!showGanttProgressLine)
        {
            return null;
        }

        // Row centers are computed from the same visible rows, so each point's y lines up with its
        // rendered activity row.
        var rows = VisibleOutlineRows.ToList();
        var rowCenters = GanttActivityRowCenters(rows);
        var points = new List<string>();

        foreach (var row in rows.Where(row => row.RowType == ScheduleOutlineRowType.Activity && row.Activity is not null))
        {
            var activity = row.Activity!;
            // Activities without a computed row center are skipped instead of breaking the line.
            if (!rowCenters.TryGetValue(activity.Id, out var y) || GanttProgressLineDate(activity) is not { } progressDate)
            {
                continue;
            }

            // Invariant culture keeps the decimal point as "." so it cannot be confused with the
            // comma that separates x and y. The y value keeps at most one decimal, e.g.
            // "120,37.5".
            points.Add(string.Create(CultureInfo.InvariantCulture, $"{GanttDateBoundaryX(progressDate)},{y:0.#}"));
        }

        // A polyline needs at least two vertices, so with zero or one point nothing is drawn.
        return points.Count >= 2 ? string.Join(" ", points) : null;
    }

    private string GanttProgressLineTitle => GanttDataDate() is { } dataDate
        ? "Progress line overlay. Ongoing and not-started activities use the data-date boundary " + FormatDate(dataDate) + "; completed activities use actual finish."
        : "Progress line overlay.";

    private int GanttDateToX(DateOnly value) => GanttDateBoundaryX(value);

    /// <summary>
    /// The date is clamped into the range before conversion. Dates before the start map to 0, and
    /// dates after the end map to the pixel position of rangeEnd.
    /// </summary>
    private int GanttDateBoundaryX(DateOnly value)
    {
        var (rangeStart, rangeEnd) = GanttDateRange();
        var effective = value < rangeStart ? rangeStart : value;
        effective = effective > rangeEnd ? rangeEnd : effective;
        return Math.Max(0, (effective.DayNumber - rangeStart.DayNumber) * GanttPixelsPerDay);
    }

    private string? GanttBaselineBarStyle(FacadeActivity activity)
    {
        // Nothing is drawn when baseline bars are hidden or the activity has no snapshot.
        if (!showGanttBaselineBars || !ganttBaselineSnapshots.TryGetValue(activity.Id, out var snapshot))
        {
            return null;
        }

        // An inverted baseline, with finish before start, collapses to a one-day bar at its start.
        var finish = snapshot.PlannedFinish < snapshot.PlannedStart ? snapshot.PlannedStart : snapshot.PlannedFinish;
        var (rangeStart, rangeEnd) = GanttDateRange();
        // Bars lying entirely outside the visible range are omitted; partly visible bars are
        // clipped by GanttBarStyle.
        if (finish < rangeStart || snapshot.PlannedStart > rangeEnd)
        {
            return null;
        }

        return GanttBarStyle(snapshot.PlannedStart, finish);
    }

    private string GanttBaselineBarClass(FacadeActivity activity)
    {
        var classes = new List<string> { "schedule-gantt-baseline-bar" };
        if (ganttBaselineSnapshots.TryGetValue(activity.Id, out var snapshot))
        {
            // Variance here is counted in calendar days through DayNumber differences, unlike
            // BaselineVarianceText, which counts working days. Any nonzero start or finish shift
            // adds the variance class.
            var startVariance = activity.PlannedStartDate.DayNumber - snapshot.PlannedStart.DayNumber;
            var finishVariance = activity.PlannedFinishDate.DayNumber - snapshot.PlannedFinish.DayNumber;
            if (startVariance != 0 || finishVariance != 0)
            {
                classes.Add("schedule-gantt-baseline-variance");
            }
        }

        return string.Join(" ", classes);
    }

    private string GanttBaselineTitle(FacadeActivity activity)
    {
        if (!ganttBaselineSnapshots.TryGetValue(activity.Id, out var snapshot))
        {
            return "No baseline snapshot for this activity.";
        }

        var startVariance = activity.PlannedStartDate.DayNumber - snapshot.PlannedStart.DayNumber;
        var finishVariance = activity.PlannedFinishDate.DayNumber - snapshot.PlannedFinish.DayNumber;
        // The format "+#;-#;0" renders 3 as "+3", -2 as "-2" and 0 as "0".
        var variance = startVariance == 0 && finishVariance == 0
            ? "No planned date variance from current plan."
            : $"Current variance: start {startVariance:+#;-#;0} calendar day(s), finish {finishVariance:+#;-#;0} calendar day(s).";
        return $"{GanttBaselineName}: {snapshot.ActivityCode} baseline {FormatDate(snapshot.PlannedStart)} to {FormatDate(snapshot.PlannedFinish)}. {variance}";
    }

    private string GanttActivityLabel(FacadeActivity activity)
    {
        // The activity code is preferred; the name is used when the code is blank.
        var activityId = string.IsNullOrWhiteSpace(activity.ActivityCode) ? activity.Name : activity.ActivityCode;
        var percentComplete = Math.Clamp(activity.PercentComplete, 0, 100);
        // Percent is clamped to 0..100 and appended only when above zero and the zoom is not
        // Month.
        return percentComplete > 0 && ganttZoom != ScheduleGanttZoom.Month
            ? $"{activityId} {percentComplete:0}%"
            : activityId;
    }

    private bool IsGanttMilestone(FacadeActivity activity)
    {
        var visual = GanttActivityVisual(activity);
        // A milestone is any activity whose displayed bar starts and finishes on the same date.
        return visual.BarStart == visual.BarFinish;
    }

    private void RebuildGanttActivityVisuals()
    {
        // When no project is selected, today is the data date for every visual.
        var dataDate = GanttDataDate() ?? DateOnly.FromDateTime(DateTime.Today);
        // ToDictionary throws if two activities share an Id. When an activity has no preview row,
        // calculated stays at its default and is passed on as is.
        ganttActivityVisuals = activities.ToDictionary(
            activity => activity.Id,
            activity =>
            {
                calculationPreviewRows.TryGetValue(activity.Id, out var calculated);
                return ScheduleBuilderGanttVisualModel.BuildActivity(activity, dataDate, calculated);
            });
    }

    private ScheduleBuilderGanttActivityVisual GanttActivityVisual(FacadeActivity activity)
    {
        // On a cache miss a visual is built for this call only and is not stored, so repeated
        // misses rebuild it each time.
        if (ganttActivityVisuals.TryGetValue(activity.Id, out var visual))
        {
            return visual;
        }

        calculationPreviewRows.TryGetValue(activity.Id, out var calculated);
        return ScheduleBuilderGanttVisualModel.BuildActivity(activity, GanttDataDate() ?? DateOnly.FromDateTime(DateTime.Today), calculated);
    }

    private string GanttActivityTitle(FacadeActivity activity)
    {
        var visual = GanttActivityVisual(activity);
        var actualDates = activity.ActualStartDate is null && activity.ActualFinishDate is null
            ? string.Empty
            : $" Actual: {FormatDate(activity.ActualStartDate)} to {FormatDate(activity.ActualFinishDate)}.";
        var critical = visual.IsCritical ? " Critical." : string.Empty;
        var delayed = IsDelayedForGantt(activity, visual) ? " Delayed." : string.Empty;
        // The status phrase explains the red remaining colour. It names both causes when the
        // activity is both critical and delayed, otherwise whichever one applies.
        var status = visual.IsCritical && IsDelayedForGantt(activity, visual)
            ? " Red remaining work indicates critical and delayed."
            : visual.IsCritical
                ? " Red remaining work indicates critical."
                : IsDelayedForGantt(activity, visual)
                    ? " Red remaining work indicates delayed."
                    : string.Empty;
        var warning = visual.HasDateWarning ? " Display geometry used a safe date fallback." : string.Empty;
        return $"{activity.ActivityCode} - {activity.Name}: saved planned {FormatDate(activity.PlannedStartDate)} to {FormatDate(activity.PlannedFinishDate)}; "
             + $"displayed {FormatDate(visual.BarStart)} to {FormatDate(visual.BarFinish)}; status {ExecutionStatusLabel(activity)}; {activity.PercentComplete:0.##}% complete."
             + actualDates + critical + delayed + status + warning;
    }

    private string GanttActualTitle(FacadeActivity activity) =>
        $"{activity.ActivityCode} actual: {FormatDate(activity.ActualStartDate)} to {FormatDate(activity.ActualFinishDate ?? DateOnly.FromDateTime(DateTime.Today))}.";

    private string GanttActivityBarClass(FacadeActivity activity)
    {
        var visual = GanttActivityVisual(activity);
        var classes = new List<string>
        {
            "schedule-gantt-bar"
        };
        // The status class comes from the execution state resolved against the data date. Any
        // state other than Complete or InProgress falls back to not-started.
        var executionState = ScheduleActivityExecutionStateResolver.Resolve(activity, GanttDataDate());

        classes.Add(executionState.ExecutionState switch
        {
            ScheduleActivityExecutionState.Complete => "schedule-gantt-status-complete",
            ScheduleActivityExecutionState.InProgress => "schedule-gantt-status-in-progress",
            _ => "schedule-gantt-status-not-started"
        });

        // Exactly one fill class is added: complete takes precedence over progress, and progress
        // over planned.
        if (visual.IsComplete)
        {
            classes.Add("schedule-gantt-bar-complete");
        }
        else if (visual.HasProgressSegment)
        {
            classes.Add("schedule-gantt-bar-progress");
        }
        else
        {
            classes.Add("schedule-gantt-bar-planned");
        }

        if (activity.ActualStartDate is not null)
        {
            classes.Add("schedule-gantt-has-actual-start");
        }

        if (activity.ActualFinishDate is not null)
        {
            classes.Add("schedule-gantt-has-actual-finish");
        }

        if (IsDelayedForGantt(activity, visual))
        {
            classes.Add("schedule-gantt-status-delayed");
        }

        // The warning class appears for relationship date-check issues or for a visual that needed
        // a date fallback.
        if (RelationshipSummaryFor(activity.Id).HasDateCheckIssues || visual.HasDateWarning)
        {
            classes.Add("schedule-gantt-bar-date-warning");
        }

        if (visual.IsCritical)
        {
            classes.Add("schedule-gantt-bar-critical");
        }

        return string.Join(" ", classes);
    }

    private string GanttActivityBarStyle(FacadeActivity activity)
    {
        var visual = GanttActivityVisual(activity);
        return GanttBarStyle(visual.BarStart, visual.BarFinish) + " --schedule-gantt-remaining-color: " + GanttRemainingColor(activity, visual) + ";";
    }

    private string GanttRemainingColor(FacadeActivity activity, ScheduleBuilderGanttActivityVisual visual)
    {
        // Critical or delayed activities are red. Otherwise the colour depends only on whether the
        // visual is complete.
        if (visual.IsCritical || IsDelayedForGantt(activity, visual))
        {
            return "#dc2626";
        }

        return visual.IsComplete ? "#475569" : "#38bdf8";
    }

    private static bool IsDelayedForGantt(FacadeActivity activity, ScheduleBuilderGanttActivityVisual visual)
    {
        // An activity counts as delayed when its status says so or when its visual was pushed past
        // the data date, even if the status is not Delayed.
        return activity.Status == ActivityStatus.Delayed || visual.WasShiftedAfterDataDate;
    }

    private string GanttProgressSegmentStyle(FacadeActivity activity)
        => $"left: 0px; width: {GanttProgressSegmentWidth(activity):0.##}px;";

    private string GanttRemainingSegmentStyle(FacadeActivity activity)
    {
        var left = GanttProgressSegmentWidth(activity);
        var width = GanttRemainingSegmentWidth(activity);
        var visual = GanttActivityVisual(activity);
        return $"left: {left:0.##}px; width: {width:0.##}px; background-color: {GanttRemainingColor(activity, visual)};";
    }

    private double GanttRemainingSegmentWidth(FacadeActivity activity)
    {
        var visual = GanttActivityVisual(activity);
        // Completed bars have no remaining part; otherwise the remaining part is the bar width
        // minus the progress width, floored at zero.
        if (visual.IsComplete)
        {
            return 0;
        }

        return Math.Max(0, GanttActivityBarWidth(activity) - GanttProgressSegmentWidth(activity));
    }

    private double GanttProgressSegmentWidth(FacadeActivity activity)
    {
        var visual = GanttActivityVisual(activity);
        if (!visual.HasProgressSegment)
        {
            return 0;
        }

        // Progress dates are clipped to the bar's dates. If the clipped finish falls before the
        // clipped start, there is no overlap and the width is zero.
        var completedStart = visual.ProgressStart.Value < visual.BarStart ? visual.BarStart : visual.ProgressStart.Value;
        var completedFinishBoundaryDate = visual.ProgressFinish.Value > visual.BarFinish ? visual.BarFinish : visual.ProgressFinish.Value;
        if (completedFinishBoundaryDate < completedStart)
        {
            return 0;
        }

        // A complete activity fills to the bar's finish x. Otherwise the progress ends at the
        // boundary x of its clipped finish date.
        var completedFinish = visual.IsComplete ? GanttActivityBarFinishX(activity) : GanttDateBoundaryX(completedFinishBoundaryDate);
        var barStart = GanttActivityBarStartX(activity);
        var barFinish = GanttActivityBarFinishX(activity);
        // The result stays between zero and the bar width. For example, a bar from x=40 to x=120
        // with progress ending at x=80 gives a width of 40.
        return Math.Clamp(completedFinish - barStart, 0, Math.Max(0, barFinish - barStart));
    }

    private double GanttActivityBarWidth(FacadeActivity activity)
    {
        return Math.Max(0, GanttActivityBarFinishX(activity) - GanttActivityBarStartX(activity));
    }

    private string? GanttActualSpanStyle(FacadeActivity activity)
    {
        if (activity.ActualStartDate is null && activity.ActualFinishDate is null)
        {
            return null;
        }

        // With only an actual finish, the span starts there. An open span, with no actual finish,
        // runs to today. A span whose finish is before its start collapses to a single day.
        var actualStart = activity.ActualStartDate ?? activity.ActualFinishDate!.Value;
        var actualFinish = activity.ActualFinishDate ?? DateOnly.FromDateTime(DateTime.Today);
        if (actualFinish < actualStart)
        {
            actualFinish = actualStart;
        }

        var (rangeStart, rangeEnd) = GanttDateRange();
        if (actualFinish < rangeStart || actualStart > rangeEnd)
        {
            return null;
        }

        return GanttBarStyle(actualStart, actualFinish);
    }

    private string GanttMilestoneStyle(FacadeActivity activity)
    {
        var (rangeStart, _) = GanttDateRange();
        var visual = GanttActivityVisual(activity);
        // The marker is shifted 6px left of its date's position and can go below zero at the range
        // start. Its start is not clamped to rangeEnd.
        var left = Math.Max(0, (visual.BarStart.DayNumber - rangeStart.DayNumber) * GanttPixelsPerDay) - 6;
        return $"left: {left}px; --schedule-gantt-remaining-color: {GanttRemainingColor(activity, visual)};";
    }

    private string GanttBarStyle(DateOnly start, DateOnly finish)
    {
        var (rangeStart, rangeEnd) = GanttDateRange();
        // The start is clamped to rangeStart, the finish is kept no earlier than the start, and
        // then the finish is clamped to rangeEnd. A start after rangeEnd leaves the finish before
        // it, and the one-day floor below still applies.
        var effectiveStart = start < rangeStart ? rangeStart : start;
        var effectiveFinish = finish < effectiveStart ? effectiveStart : finish;
        effectiveFinish = effectiveFinish > rangeEnd ? rangeEnd : effectiveFinish;

        var left = Math.Max(0, (effectiveStart.DayNumber - rangeStart.DayNumber) * GanttPixelsPerDay);
        // The day count is inclusive, so start equal to finish is one day. The width is at least
        // 8px: three days at 2px per day would be 6px, so 8px is used.
        var days = Math.Max(1, effectiveFinish.DayNumber - effectiveStart.DayNumber + 1);
        var width = Math.Max(8, days * GanttPixelsPerDay);
        return $"left: {left}px; width: {width}px;";
    }

    private (DateOnly Start, DateOnly Finish)? GanttSummaryRange(ScheduleOutlineRow row)
    {
        // Only activities whose bar start and finish both pass IsUsableGanttDate count toward the
        // summary span.
        var dated = ActivitiesForSummary(row)
            .Where(activity => IsUsableGanttDate(GanttActivityVisual(activity).BarStart) && IsUsableGanttDate(GanttActivityVisual(activity).BarFinish))
            .ToList();

        if (dated.Count == 0)
        {
            return null;
        }

        // The summary spans the earliest bar start to the latest bar finish of the dated
        // activities. It is null when none have usable dates.
        var visuals = dated.Select(GanttActivityVisual).ToList();
        var start = visuals.Min(visual => visual.BarStart);
        var finish = visuals.Max(visual => visual.BarFinish);
        return (start, finish);
    }
}
