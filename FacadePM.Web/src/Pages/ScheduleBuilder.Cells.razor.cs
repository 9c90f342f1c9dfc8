/*
 * Part of the schedule builder page that handles column and pane resizing and builds what each
 * schedule grid row shows. Resizing starts in JavaScript with a shared DotNetObjectReference, so
 * the script can call back into the JSInvokable setters, which clamp the new size, store it and
 * persist the layout. Cell rendering goes through ActivityDisplayCell, which draws rich markup for
 * a few column keys and uses the plain-text ActivityCell for the rest. Both read shared page
 * state: preview rows, relationship summaries, resource rows, visible column keys and feature
 * flags. The row class and badge helpers turn that same state into CSS classes, badges and
 * tooltips.
 */
using System.Security.Claims;
using System.Text.Json;
using FacadePM.Application.Activities;
using FacadePM.Application.Resources;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using FacadePM.Web.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;

namespace FacadePM.Web.Components.Pages;

public partial class ScheduleBuilder : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Sends the pane target as its enum name; SetSchedulePaneWidthFromJs parses that name back
    /// when the script reports the new size.
    /// </summary>
    private async Task StartPaneResizeAsync(SchedulePaneResizeTarget target, PointerEventArgs args)
    {
        // Creates the reference on first use and reuses it afterwards, so pane and column resizes
        // share one reference to this component.
        dotNetRef ??= DotNetObjectReference.Create(this);
        await Js.InvokeAsync<object?>(
            "facadePmScheduleBuilder.startPaneResize",
            dotNetRef,
            target.ToString(),
            args.ClientX,
            args.ClientY,
            args.PointerId);
    }

    /// <summary>
    /// Passes the column's current width as the starting width, so the drag can change size from
    /// the value already shown.
    /// </summary>
    private async Task StartColumnResizeAsync(string key, PointerEventArgs args)
    {
        dotNetRef ??= DotNetObjectReference.Create(this);
        await Js.InvokeAsync<object?>(
            "facadePmScheduleBuilder.startResize",
            dotNetRef,
            key,
            args.ClientX,
            args.ClientY,
            ColumnWidth(key),
            args.PointerId);
    }

    /// <summary>
    /// Clamps the width to MinColumnWidth–MaxColumnWidth before storing it, so a value from script
    /// outside that range is not kept, then persists the column layout.
    /// </summary>
    [JSInvokable]
    public async Task SetColumnWidthFromJs(string key, int width)
    {
        columnWidths[key] = Math.Clamp(width, MinColumnWidth, MaxColumnWidth);
        await PersistColumnLayoutPreferencesAsync();
    }

    /// <summary>
    /// Target names that do not parse are ignored and nothing is persisted. Enum.TryParse also
    /// accepts numeric text, and any parsed value other than Top or Bottom is handled by the final
    /// branch.
    /// </summary>
    [JSInvokable]
    public async Task SetSchedulePaneWidthFromJs(string target, int width)
    {
        if (!Enum.TryParse<SchedulePaneResizeTarget>(target, out var paneTarget))
        {
            return;
        }

        if (paneTarget == SchedulePaneResizeTarget.Top)
        {
            // Example: a Top drag reporting 2000 is stored as 1800, and one reporting 300 is
            // stored as 420.
            ganttTablePaneWidthPx = Math.Clamp(width, 420, 1800);
        }
        else if (paneTarget == SchedulePaneResizeTarget.Bottom)
        {
            relationshipMainPaneWidthPx = Math.Clamp(width, 360, 1600);
        }
        else
        {
            // In this branch the width argument is used as the height of the relationship bottom
            // pane, limited to 118–420.
            relationshipBottomPaneHeightPx = Math.Clamp(width, 118, 420);
        }

        await PersistGanttLayoutPreferencesAsync();
    }

    /// <summary>
    /// Keys with no stored width fall back to DefaultColumnWidth.
    /// </summary>
    private int ColumnWidth(string key)
        => columnWidths.GetValueOrDefault(key, DefaultColumnWidth);

    /// <summary>
    /// Pins the cell to its current width and also states the min and max bounds in the style.
    /// </summary>
    private string ColumnWidthStyle(string key)
        => $"width: {ColumnWidth(key)}px; min-width: {MinColumnWidth}px; max-width: {MaxColumnWidth}px;";

    /// <summary>
    /// Activity ID, name and the planned start and finish get richer markup here; every other key
    /// becomes the plain text from ActivityCell. Each branch returns after writing, so the repeated
    /// sequence numbers never appear together in one render.
    /// </summary>
    private RenderFragment ActivityDisplayCell(FacadeActivity activity, string columnKey)
        => builder =>
        {
            if (columnKey == "activity-id")
            {
                builder.OpenElement(0, "span");
                builder.AddAttribute(1, "class", "schedule-activity-id-cell");
                builder.AddContent(2, ExecutionMeter(activity));
                builder.OpenElement(3, "span");
                builder.AddAttribute(4, "class", "schedule-activity-id-text");
                builder.AddContent(5, activity.ActivityCode);
                builder.CloseElement();
                builder.CloseElement();
                return;
            }

            if (columnKey == "name")
            {
                builder.AddContent(0, activity.Name);
                builder.AddContent(1, RelationshipBadges(activity));
                builder.AddContent(2, PreviewBadges(activity));
                return;
            }

            // The planned columns show the current bar dates from ActivityDisplay, not the saved
            // planned dates; the saved dates appear only in the tooltip.
            if (columnKey == "planned-start" || columnKey == "planned-finish")
            {
                var display = ActivityDisplay(activity);
                var date = columnKey == "planned-start" ? display.CurrentStart : display.CurrentFinish;
                builder.OpenElement(0, "span");
                builder.AddAttribute(1, "title", display.DateTooltip);
                builder.AddContent(2, FormatScheduleDate(date));
                builder.CloseElement();
                return;
            }

            builder.AddContent(0, ActivityCell(activity, columnKey));
        };

    /// <summary>
    /// Unknown keys give an empty string. Resource columns are empty when no resource row exists
    /// for the activity. The "0.##" format drops trailing zeros, so 12.50 shows as "12.5", 3.456 as
    /// "3.46", and a percent of 40 as "40%".
    /// </summary>
    private string ActivityCell(FacadeActivity activity, string columnKey)
        => columnKey switch
        {
            "activity-id" => activity.ActivityCode,
            "name" => activity.Name,
            "type" => activity.ActivityType.ToString(),
            "status" => ExecutionStatusLabel(activity),
            "planned-start" => FormatScheduleDate(ActivityDisplay(activity).CurrentStart),
            "actual-start" => FormatScheduleDate(activity.ActualStartDate),
            "planned-finish" => FormatScheduleDate(ActivityDisplay(activity).CurrentFinish),
            "actual-finish" => FormatScheduleDate(activity.ActualFinishDate),
            "duration-basis" => FormatDurationBasis(activity.DurationBasis),
            "baseline-start" => BaselineStartText(activity),
            "baseline-finish" => BaselineFinishText(activity),
            "start-variance" => BaselineVarianceText(activity, start: true),
            "finish-variance" => BaselineVarianceText(activity, start: false),
            "planned-duration" => FormatDurationDays(ActivityDisplay(activity).PlannedDurationDays),
            "remaining-duration" => FormatDurationDays(ActivityDisplay(activity).RemainingDurationDays),
            "at-completion-duration" => FormatDurationDays(ActivityDisplay(activity).AtCompletionDurationDays),
            "actual-duration" => FormatDurationDays(ActivityDisplay(activity).ActualDurationDays),
            "planned-quantity" => activity.PlannedQuantity.ToString("0.##"),
            "actual-quantity" => activity.ActualQuantity.ToString("0.##"),
            "unit-of-measure" => activity.UnitOfMeasure,
            "percent" => $"{activity.PercentComplete:0.##}%",
            "responsible-party" => activity.ResponsibleParty,
            "predecessor-count" => RelationshipSummaryFor(activity.Id).PredecessorCount.ToString(),
            "successor-count" => RelationshipSummaryFor(activity.Id).SuccessorCount.ToString(),
            "required-resources" => ResourceColumn(activity.Id)?.RequiredResources ?? string.Empty,
            "assigned-resources" => ResourceColumn(activity.Id)?.AssignedResources ?? string.Empty,
            "unfilled-demand" => ResourceColumn(activity.Id)?.UnfilledDemand.ToString("0.##") ?? string.Empty,
            "resource-warning-count" => ResourceColumn(activity.Id)?.WarningCount.ToString() ?? string.Empty,
            "notes" => activity.Notes ?? string.Empty,
            _ => string.Empty
        };

    /// <summary>
    /// Returns null when the activity has no resource planning row; ActivityCell turns that null
    /// into empty text.
    /// </summary>
    private ResourcePlanningActivityRow? ResourceColumn(int activityId)
        => resourceColumnRows.TryGetValue(activityId, out var row) ? row : null;

    /// <summary>
    /// Returns false whenever canUseResourcesBasic is false, whatever columns are visible.
    /// </summary>
    private bool AnyResourceColumnVisible()
        => canUseResourcesBasic && (
            visibleColumnKeys.Contains("required-resources")
            || visibleColumnKeys.Contains("assigned-resources")
            || visibleColumnKeys.Contains("unfilled-demand")
            || visibleColumnKeys.Contains("resource-warning-count"));

    /// <summary>
    /// Checks the same four keys that AnyResourceColumnVisible tests.
    /// </summary>
    private static bool IsResourceColumn(string key)
        => key is "required-resources" or "assigned-resources" or "unfilled-demand" or "resource-warning-count";

    private bool AnyBaselineComparisonColumnVisible()
        => canUseChangeGovernance && (
            visibleColumnKeys.Contains("baseline-start")
            || visibleColumnKeys.Contains("baseline-finish")
            || visibleColumnKeys.Contains("start-variance")
            || visibleColumnKeys.Contains("finish-variance"));

    /// <summary>
    /// Gantt baseline bars need the comparison data even when no baseline column is shown;
    /// showGanttBaselineBars is not gated by canUseChangeGovernance here.
    /// </summary>
    private bool BaselineComparisonDataRequired()
        => showGanttBaselineBars || AnyBaselineComparisonColumnVisible();

    private static bool IsBaselineComparisonColumn(string key)
        => key is "baseline-start" or "baseline-finish" or "start-variance" or "finish-variance";

    /// <summary>
    /// Columns outside both groups are always allowed. Resource columns need canUseResourcesBasic,
    /// and baseline comparison columns need canUseChangeGovernance.
    /// </summary>
    private bool CanUseEmbeddedColumn(string key)
        => (!IsResourceColumn(key) || canUseResourcesBasic)
        && (!IsBaselineComparisonColumn(key) || canUseChangeGovernance);

    /// <summary>
    /// Flags are listed in a fixed order. Example: an overloaded period with unfilled demand 2
    /// gives "Overload, Unfilled". A period with no flags gives "OK".
    /// </summary>
    private static string PlanningFlags(ResourcePlanningPeriodRow period)
    {
        var flags = new List<string>();
        if (period.IsOverloaded)
        {
            flags.Add("Overload");
        }

        if (period.UnfilledDemand > 0)
        {
            flags.Add("Unfilled");
        }

        if (period.OverAssignedDemand > 0)
        {
            flags.Add("Over-assigned");
        }

        if (period.UnavailableConflictCount > 0)
        {
            flags.Add("Unavailable");
        }

        return flags.Count == 0 ? "OK" : string.Join(", ", flags);
    }

    /// <summary>
    /// Resolves the execution state as of GanttDataDate and fills segments in proportion to the
    /// normalized percent, rounding up. With 10 divisions, 25% gives ceiling(2.5) = 3 filled
    /// segments. The clamp keeps the count between 0 and the number of divisions.
    /// </summary>
    private RenderFragment ExecutionMeter(FacadeActivity activity)
        => builder =>
        {
            var execution = Application.Scheduling.ScheduleActivityExecutionStateResolver.Resolve(activity, GanttDataDate());
            var visual = GanttActivityVisual(activity);
            var divisions = ExecutionMeterDivisions;
            var filledDivisions = Math.Clamp((int)Math.Ceiling(execution.NormalizedPercentComplete / 100m * divisions), 0, divisions);
            // Milestones always get the milestone class, whatever their execution state.
            var stateClass = activity.ActivityType == FacadePM.Domain.Enums.ActivityType.Milestone
                ? "schedule-activity-id-meter-milestone"
                : execution.ExecutionState switch
                {
                    Application.Scheduling.ScheduleActivityExecutionState.Complete => "schedule-activity-id-meter-complete",
                    Application.Scheduling.ScheduleActivityExecutionState.InProgress => "schedule-activity-id-meter-progress",
                    _ => "schedule-activity-id-meter-not-started"
                };
            // The leading space lets this class be joined directly after stateClass in the
            // attribute below.
            var delayedClass = IsDelayedForGantt(activity, visual)
                ? " schedule-activity-id-meter-delayedish"
                : string.Empty;

            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", $"schedule-activity-id-meter {stateClass}{delayedClass}");
            builder.AddAttribute(2, "title", ExecutionMeterTitle(activity, execution, visual));

            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "schedule-activity-id-meter-body");
            // The loop reuses sequence numbers 5–8 on every pass, because they mark one position
            // in the source. Only filled segments get the --fill style; the others carry no style
            // attribute.
            for (var index = 0; index < divisions; index++)
            {
                builder.OpenElement(5, "span");
                builder.AddAttribute(6, "class", "schedule-activity-id-meter-segment");
                builder.AddAttribute(7, "aria-hidden", "true");
                if (index < filledDivisions)
                {
                    builder.AddAttribute(8, "style", "--fill: 100%;");
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        };

    /// <summary>
    /// Cancelled replaces the computed state entirely. On Hold and Delayed are added after it, for
    /// example "In Progress / On Hold". Any other status shows the computed state alone.
    /// </summary>
    private string ExecutionStatusLabel(FacadeActivity activity)
    {
        var execution = Application.Scheduling.ScheduleActivityExecutionStateResolver.Resolve(activity, GanttDataDate());
        return activity.Status switch
        {
            ActivityStatus.Cancelled => "Cancelled",
            ActivityStatus.OnHold => $"{ExecutionStateLabel(execution.ExecutionState)} / On Hold",
            ActivityStatus.Delayed => $"{ExecutionStateLabel(execution.ExecutionState)} / Delayed",
            _ => ExecutionStateLabel(execution.ExecutionState)
        };
    }

    /// <summary>
    /// Every state other than Complete and InProgress reads as "Not Started".
    /// </summary>
    private static string ExecutionStateLabel(Application.Scheduling.ScheduleActivityExecutionState state)
        => state switch
        {
            Application.Scheduling.ScheduleActivityExecutionState.Complete => "Complete",
            Application.Scheduling.ScheduleActivityExecutionState.InProgress => "In Progress",
            _ => "Not Started"
        };

    /// <summary>
    /// Builds text such as "A100 - in progress, 40%, delayed, critical", with delayed always listed
    /// before critical and nothing added when neither applies.
    /// </summary>
    private string ExecutionMeterTitle(
        FacadeActivity activity,
        Application.Scheduling.ScheduleActivityExecutionStateResult execution,
        Application.Scheduling.ScheduleBuilderGanttActivityVisual visual)
    {
        var labels = new List<string>();
        if (IsDelayedForGantt(activity, visual))
        {
            labels.Add("delayed");
        }

        if (visual.IsCritical)
        {
            labels.Add("critical");
        }

        var suffix = labels.Count > 0 ? ", " + string.Join(", ", labels) : string.Empty;
        return $"{activity.ActivityCode} - {ExecutionStateLabel(execution.ExecutionState).ToLowerInvariant()}, {execution.NormalizedPercentComplete:0.##}%{suffix}";
    }

    /// <summary>
    /// Values from the calculation preview row take priority. Without one, the duration comes from
    /// PlannedDurationDays, or else the inclusive day count between the planned dates: start day 10
    /// to finish day 14 gives 5, and a finish before the start gives 0. Start and finish always
    /// come from the Gantt visual.
    /// </summary>
    private ScheduleBuilderActivityDisplay ActivityDisplay(FacadeActivity activity)
    {
        var visual = GanttActivityVisual(activity);
        calculationPreviewRows.TryGetValue(activity.Id, out var previewRow);
        var duration = previewRow?.DurationDays
            ?? activity.PlannedDurationDays
            ?? Math.Max(0, activity.PlannedFinishDate.DayNumber - activity.PlannedStartDate.DayNumber + 1);
        var actualDuration = previewRow?.ActualDurationDays;
        // Without a preview row, a complete activity has 0 days remaining, an in-progress one gets
        // an estimate from its percent, and any other activity keeps the full duration.
        var remaining = previewRow?.RemainingDurationDays
            ?? (visual.IsComplete ? 0 : visual.IsInProgress ? RemainingDurationFallback(duration, activity.PercentComplete) : duration);
        // Without a preview row there is no actual duration, so it counts as 0 and at-completion
        // equals the remaining days.
        var atCompletion = previewRow?.AtCompletionDurationDays
            ?? Math.Max(0, (actualDuration ?? 0) + remaining);
        // The tooltip source is "actual" when the activity is complete, "calculated" when the
        // preview row was calculated, and otherwise "fallback".
        var source = visual.IsComplete ? "actual" : previewRow?.IsCalculated == true ? "calculated" : "fallback";
        var tooltip = $"Current schedule dates ({source}). Saved planned: {FormatScheduleDate(activity.PlannedStartDate)} to {FormatScheduleDate(activity.PlannedFinishDate)}.";

        return new ScheduleBuilderActivityDisplay(
            visual.BarStart,
            visual.BarFinish,
            duration,
            actualDuration,
            remaining,
            atCompletion,
            activity.DurationBasis,
            visual.IsCritical,
            visual.IsInProgress,
            visual.HasDateWarning,
            tooltip);
    }

    /// <summary>
    /// Caps the percent at 99.99, so an in-progress activity never estimates zero days left; the
    /// result is at least 1. Example: 10 days at 35% gives ceiling(6.5) = 7, and 10 days at 100%
    /// gives 1.
    /// </summary>
    private static int RemainingDurationFallback(int durationDays, decimal percentComplete)
    {
        if (durationDays <= 0)
        {
            return 0;
        }

        var percent = Math.Clamp(percentComplete, 0m, 99.99m);
        var remainingRatio = (100m - percent) / 100m;
        return Math.Max(1, (int)Math.Ceiling(durationDays * (double)remainingRatio));
    }

    /// <summary>
    /// A missing summary returns a new one holding only the ID, so callers never get null.
    /// </summary>
    private ActivityRelationshipVisualSummary RelationshipSummaryFor(int activityId)
        => relationshipVisualSummaries.TryGetValue(activityId, out var summary)
            ? summary
            : new ActivityRelationshipVisualSummary { ActivityId = activityId };

    /// <summary>
    /// The date-warning class is applied whether or not links are shown. Predecessor and successor
    /// highlighting needs links shown and an activity selected. A row in both sets gets both
    /// classes.
    /// </summary>
    private string RelationshipRowClass(int activityId)
    {
        var classes = new List<string>();
        var summary = RelationshipSummaryFor(activityId);
        if (summary.HasDateCheckIssues)
        {
            classes.Add("schedule-row-date-warning");
        }

        if (!showRelationshipLinks || !selectedActivityId.HasValue)
        {
            return string.Join(" ", classes);
        }

        if (SelectedPredecessorIds.Contains(activityId))
        {
            classes.Add("schedule-row-predecessor");
        }

        if (SelectedSuccessorIds.Contains(activityId))
        {
            classes.Add("schedule-row-successor");
        }

        return string.Join(" ", classes);
    }

    /// <summary>
    /// Critical, near-critical and excluded are exclusive and checked in that order. The warning
    /// class is added on top of whichever one applies.
    /// </summary>
    private string PreviewRowClass(int activityId)
    {
        if (!showCalculationPreview
            || !calculationPreviewRows.TryGetValue(activityId, out var row))
        {
            return string.Empty;
        }

        var classes = new List<string>();
        if (row.IsCritical)
        {
            classes.Add("schedule-row-preview-critical");
        }
        else if (row.IsNearCritical)
        {
            classes.Add("schedule-row-preview-near-critical");
        }
        else if (!row.IsCalculated || row.HasBlockingDiagnostics)
        {
            classes.Add("schedule-row-preview-excluded");
        }

        if (row.HasWarnings)
        {
            classes.Add("schedule-row-preview-warning");
        }

        return string.Join(" ", classes);
    }

    /// <summary>
    /// The sequence number is a running counter because the number of badges varies. The date-check
    /// badge appears even when relationship links are hidden. It shows "Date N" when there are
    /// warnings, otherwise "Date check".
    /// </summary>
    private RenderFragment RelationshipBadges(FacadeActivity activity)
        => builder =>
        {
            var summary = RelationshipSummaryFor(activity.Id);
            var sequence = 0;
            if (showRelationshipLinks && summary.PredecessorCount > 0)
            {
                builder.OpenElement(sequence++, "span");
                builder.AddAttribute(sequence++, "class", "schedule-link-badge schedule-link-badge-predecessor");
                builder.AddAttribute(sequence++, "title", RelationshipListTitle("Predecessors", summary.Predecessors));
                builder.AddContent(sequence++, $"P {summary.PredecessorCount}");
                builder.CloseElement();
            }

            if (showRelationshipLinks && summary.SuccessorCount > 0)
            {
                builder.OpenElement(sequence++, "span");
                builder.AddAttribute(sequence++, "class", "schedule-link-badge schedule-link-badge-successor");
                builder.AddAttribute(sequence++, "title", RelationshipListTitle("Successors", summary.Successors));
                builder.AddContent(sequence++, $"S {summary.SuccessorCount}");
                builder.CloseElement();
            }

            if (summary.HasDateCheckIssues)
            {
                builder.OpenElement(sequence++, "span");
                builder.AddAttribute(sequence++, "class", "schedule-link-badge schedule-date-warning-badge");
                builder.AddAttribute(sequence++, "title", DateCheckIssueTitle(summary));
                builder.AddContent(sequence++, summary.DateWarningCount > 0 ? $"Date {summary.DateWarningCount}" : "Date check");
                builder.CloseElement();
            }
        };

    /// <summary>
    /// Shows at most two labels, predecessors first, while the tooltip lists every direct link.
    /// </summary>
    private RenderFragment RelationshipInlineSummary(FacadeActivity activity)
        => builder =>
        {
            if (!showRelationshipLinks)
            {
                return;
            }

            var summary = RelationshipSummaryFor(activity.Id);
            var labels = summary.Predecessors.Select(link => "P:" + RelationshipLinkLabel(link))
                .Concat(summary.Successors.Select(link => "S:" + RelationshipLinkLabel(link)))
                .Take(2)
                .ToList();
            if (labels.Count == 0)
            {
                return;
            }

            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "schedule-link-inline");
            builder.AddAttribute(2, "title", RelationshipListTitle("Direct links", summary.Predecessors.Concat(summary.Successors)));
            builder.AddContent(3, string.Join(" ", labels));
            builder.CloseElement();
        };

    /// <summary>
    /// Nothing is rendered when the preview is hidden or the activity has no preview row. Otherwise
    /// the status badge always comes first and the warning badge is added after it.
    /// </summary>
    private RenderFragment PreviewBadges(FacadeActivity activity)
        => builder =>
        {
            if (!showCalculationPreview
                || !calculationPreviewRows.TryGetValue(activity.Id, out var row))
            {
                return;
            }

            var sequence = 0;
            builder.OpenElement(sequence++, "span");
            builder.AddAttribute(sequence++, "class", "schedule-preview-badge " + PreviewBadgeClass(row));
            builder.AddAttribute(sequence++, "title", PreviewRowTitle(row));
            builder.AddContent(sequence++, row.IsCalculated ? "Preview " + PreviewStatusLabel(row) : "Preview excluded");
            builder.CloseElement();

            if (row.HasWarnings)
            {
                builder.OpenElement(sequence++, "span");
                builder.AddAttribute(sequence++, "class", "schedule-preview-badge schedule-preview-warning-badge");
                builder.AddAttribute(sequence++, "title", PreviewWarningsTitle(activity.Id));
                builder.AddContent(sequence++, "Preview warning");
                builder.CloseElement();
            }
        };

    /// <summary>
    /// An empty link list gives text such as "Predecessors: none".
    /// </summary>
    private static string RelationshipListTitle(string label, IEnumerable<ActivityRelationshipVisualLink> links)
    {
        var values = links.Select(RelationshipLinkLabel).ToList();
        return values.Count == 0 ? label + ": none" : label + ": " + string.Join(", ", values);
    }

    /// <summary>
    /// Only zero or positive lags get an explicit "+"; negative lags already carry their minus
    /// sign. Lag 2 gives "+2d", 0 gives "+0d" and -3 gives "-3d".
    /// </summary>
    private static string RelationshipLinkLabel(ActivityRelationshipVisualLink link)
    {
        var sign = link.LagDays >= 0 ? "+" : string.Empty;
        return $"{link.ActivityCode} {FacadeActivityRelationshipService.LabelFor(link.RelationshipType)}{sign}{link.LagDays}d";
    }

    /// <summary>
    /// Only Warning and Error checks are listed. If none qualify, even when the summary reports
    /// issues, a fixed message is returned instead.
    /// </summary>
    private static string DateCheckIssueTitle(ActivityRelationshipVisualSummary summary)
    {
        var issues = summary.Predecessors.Concat(summary.Successors)
            .Where(link => link.DateCheck is { Severity: ActivityRelationshipDateCheckSeverity.Warning or ActivityRelationshipDateCheckSeverity.Error })
            .Select(DateCheckTitle)
            .ToList();

        return issues.Count == 0 ? "Relationship date checks only: no warnings." : string.Join(" ", issues);
    }

    /// <summary>
    /// A link without a date check gets a generic note. The required and current dates are added
    /// only when both are present.
    /// </summary>
    private static string DateCheckTitle(ActivityRelationshipVisualLink link)
    {
        var check = link.DateCheck;
        if (check is null)
        {
            return RelationshipLinkLabel(link) + ": relationship date checks only.";
        }

        var expectedText = check.RequiredDate is null || check.ActualDate is null
            ? string.Empty
            : $" Required {check.RequiredDate.Value}; current {check.ActualDate.Value}.";

        return $"{RelationshipLinkLabel(link)}: {check.Message}{expectedText}";
    }
}
