/*
 * Produces the Gantt chart's summary-bar rollups, the SVG connector lines between related
 * activities, and the small formatting and select-list helpers used by the schedule builder page.
 * Summary rows collect the activities under a WBS node and all its descendants, or, for the
 * unassigned group, the activities with no WBS node shown in the outline. They average their
 * percent complete to drive the bar's tooltip, CSS class and fill width. Connector building stacks
 * the visible outline rows top to bottom to get each activity's vertical band and horizontal bar
 * extent. It then turns every visible predecessor-to-successor link into a path routed through a
 * vertical lane chosen to stay clear of other bars. The layout, row-centre and canvas-height
 * methods each repeat the same row-height accumulation, so they must change together or lines will
 * drift off their rows.
 */
using System.Globalization;
using FacadePM.Application.Activities;
using FacadePM.Application.Scheduling;
using FacadePM.Application.Scheduling.Engine;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.WebUtilities;

namespace FacadePM.Web.Components.Pages;

public partial class ScheduleBuilder : IAsyncDisposable
{
    /// <summary>
    /// For the unassigned group, returns activities with no WBS id or whose id matches no node in
    /// the outline. For a WBS row, returns activities in that node's subtree. Any other row without
    /// a node gets an empty list. Nothing is cached, so each progress lookup rebuilds this list.
    /// </summary>
    private IReadOnlyList<FacadeActivity> ActivitiesForSummary(ScheduleOutlineRow row)
    {
        if (row.RowType == ScheduleOutlineRowType.UnassignedGroup)
        {
            // Only nodes present as outline rows count as known, so an activity pointing at a node
            // missing from the outline falls into the unassigned group.
            var knownWbsIds = outlineRows
                .Where(item => item.WbsNode is not null)
                .Select(item => item.WbsNode!.Id)
                .ToHashSet();

            return activities
                .Where(activity => !activity.WbsNodeId.HasValue || !knownWbsIds.Contains(activity.WbsNodeId.Value))
                .ToList();
        }

        if (row.WbsNode is null)
        {
            return [];
        }

        var wbsIds = DescendantWbsNodeIds(row.WbsNode.Id);
        return activities
            .Where(activity => activity.WbsNodeId.HasValue && wbsIds.Contains(activity.WbsNodeId.Value))
            .ToList();
    }

    /// <summary>
    /// Finds the subtree by repeating full scans until a pass adds nothing, so children listed
    /// before their parents are still caught. For example, with root 1, node 3 (parent 2) listed
    /// before node 2 (parent 1), the first pass adds 2, the second adds 3, and the third changes
    /// nothing. The cost is passes times nodes.
    /// </summary>
    private HashSet<int> DescendantWbsNodeIds(int rootId)
    {
        var ids = new HashSet<int> { rootId };
        var changed = true;
        while (changed)
        {
            changed = false;
            foreach (var node in outlineRows.Where(row => row.WbsNode is not null).Select(row => row.WbsNode!))
            {
                // Add is checked last so it both inserts the id and reports growth. An id already
                // present returns false, which lets the loop end even if parent links form a
                // cycle.
                if (node.ParentId.HasValue
                    && ids.Contains(node.ParentId.Value)
                    && ids.Add(node.Id))
                {
                    changed = true;
                }
            }
        }

        return ids;
    }

    private string GanttSummaryTitle(ScheduleOutlineRow row, DateOnly start, DateOnly finish)
    {
        var progress = GanttSummaryProgressPercent(row);
        // Progress prints with no decimals, and a count of exactly 1 selects the singular
        // "activity".
        return $"{SummaryName(row)}: {FormatDate(start)} to {FormatDate(finish)}; {row.ActivityCount} activit{(row.ActivityCount == 1 ? "y" : "ies")}; {progress:0}% complete.";
    }

    private string GanttSummaryBarClass(ScheduleOutlineRow row)
    {
        var progress = GanttSummaryProgressPercent(row);
        var classes = new List<string> { "schedule-gantt-summary-bar" };
        // A progress of 100 marks the bar complete, 1 to 99 marks it in progress, and 0 marks it
        // planned. An empty rollup also gives 0, so it shows as planned.
        if (progress >= 100)
        {
            classes.Add("schedule-gantt-summary-complete");
        }
        else if (progress > 0)
        {
            classes.Add("schedule-gantt-summary-progress");
        }
        else
        {
            classes.Add("schedule-gantt-summary-planned");
        }

        return string.Join(" ", classes);
    }

    private string GanttSummaryProgressFillStyle(ScheduleOutlineRow row)
    {
        var progress = GanttSummaryProgressPercent(row);
        return $"width: {progress:0}%;";
    }

    /// <summary>
    /// Takes an unweighted mean of PercentComplete, rounds it to a whole number with decimal
    /// Math.Round's default to-even rule (12.5 becomes 12), and clamps to 0–100. For example, 40,
    /// 55 and 100 average to 65. An empty rollup gives 0 and never divides by zero.
    /// </summary>
    private decimal GanttSummaryProgressPercent(ScheduleOutlineRow row)
    {
        var rollup = ActivitiesForSummary(row);
        return rollup.Count == 0
            ? 0
            : Math.Clamp(Math.Round(rollup.Average(activity => activity.PercentComplete), 0), 0, 100);
    }

    /// <summary>
    /// Returns no connectors when relationship lines are switched off, no relationship summaries
    /// are loaded, or no visible row holds an activity. A link is drawn only when both of its
    /// activities are visible.
    /// </summary>
    private IReadOnlyList<GanttRelationshipConnector> GanttRelationshipConnectors()
    {
        if (!showGanttRelationshipLines || relationshipVisualSummaries.Count == 0)
        {
            return [];
        }

        // The full visible list, summary rows included, feeds the layout because summary rows take
        // vertical space. Only activity rows drive the outer loop.
        var visibleRows = VisibleOutlineRows.ToList();
        var rows = visibleRows
            .Where(row => row.Activity is not null)
            .ToList();
        if (rows.Count == 0)
        {
            return [];
        }

        // ToDictionary throws if the same activity id appears on two visible rows.
        var activityById = rows
            .Select(row => row.Activity!)
            .ToDictionary(activity => activity.Id);
        var rowLayouts = GanttActivityConnectorLayouts(visibleRows);
        var connectors = new List<GanttRelationshipConnector>();
        var seen = new HashSet<string>();

        foreach (var row in rows)
        {
            var predecessor = row.Activity!;
            if (!relationshipVisualSummaries.TryGetValue(predecessor.Id, out var summary))
            {
                continue;
            }

            foreach (var link in summary.Successors)
            {
                // Links whose successor is hidden, or whose ends have no layout entry, are skipped
                // rather than drawn to an off-screen point.
                if (!activityById.TryGetValue(link.ActivityId, out var successor)
                    || !rowLayouts.TryGetValue(predecessor.Id, out var predecessorLayout)
                    || !rowLayouts.TryGetValue(successor.Id, out var successorLayout))
                {
                    continue;
                }

                // Links with the same pair, type and lag collapse into one line. Two links that
                // differ only in lag still draw separately.
                var key = $"{predecessor.Id}:{successor.Id}:{link.RelationshipType}:{link.LagDays}";
                if (!seen.Add(key))
                {
                    continue;
                }

                var predecessorAnchorX = GanttRelationshipAnchorX(predecessor, link.RelationshipType, true);
                var successorAnchorX = GanttRelationshipAnchorX(successor, link.RelationshipType, false);
                // With an activity selected, its connectors are highlighted and labelled and all
                // others are dimmed. With nothing selected, every line stays neutral and
                // unlabelled.
                var isSelected = selectedActivityId.HasValue
                    && (selectedActivityId.Value == predecessor.Id || selectedActivityId.Value == successor.Id);
                var isDimmed = selectedActivityId.HasValue && !isSelected;
                var hasWarning = link.DateCheck?.Severity is ActivityRelationshipDateCheckSeverity.Error
                    or ActivityRelationshipDateCheckSeverity.Warning;
                // A link counts as critical only if the calculation preview marks it critical and
                // both endpoint bars are also critical. This keeps a red line from joining a
                // non-critical bar.
                var isCritical = ScheduleBuilderGanttVisualModel.IsCriticalRelationship(
                    link.RelationshipId,
                    predecessor.Id,
                    successor.Id,
                    calculationPreviewRows);
                if (isCritical && (!GanttActivityVisual(predecessor).IsCritical || !GanttActivityVisual(successor).IsCritical))
                {
                    isCritical = false;
                }

                var shouldLabel = isSelected;
                var label = shouldLabel
                    ? GanttRelationshipLabel(link.RelationshipType, link.LagDays)
                    : string.Empty;
                // The label sits midway between the two anchors, clamped to [8, width − 42]. The
                // Math.Max keeps the upper bound at least 8, because Math.Clamp throws when max is
                // below min on a very narrow timeline. For example, anchors at 100 and 300 give
                // 200.
                var labelX = shouldLabel
                    ? Math.Clamp((int)Math.Round((predecessorAnchorX + successorAnchorX) / 2), 8, Math.Max(8, GanttTimelineWidth - 42))
                    : 0;
                // The label is placed 5px above the midpoint of the two row centres, but never
                // above y = 12. For example, centres 20 and 80 give 45.
                var labelY = shouldLabel
                    ? Math.Max(12, (int)Math.Round((predecessorLayout.CenterY + successorLayout.CenterY) / 2) - 5)
                    : 0;
                var pathClasses = new List<string>
                {
                    "schedule-gantt-relationship-path",
                    $"schedule-gantt-relationship-{GanttRelationshipTypeClass(link.RelationshipType)}",
                };
                if (isSelected)
                {
                    pathClasses.Add("schedule-gantt-relationship-selected");
                }
                if (isDimmed)
                {
                    pathClasses.Add("schedule-gantt-relationship-dimmed");
                }
                if (hasWarning)
                {
                    pathClasses.Add("schedule-gantt-relationship-warning");
                }
                if (link.LagDays != 0)
                {
                    pathClasses.Add("schedule-gantt-relationship-lagged");
                }
                if (isCritical)
                {
                    pathClasses.Add("schedule-gantt-relationship-critical");
                }

                // The url(#…) value names an SVG marker by element id, so these ids must match the
                // arrowhead definitions in the page's markup.
                var marker = isCritical
                    ? "url(#schedule-gantt-relationship-arrow-critical)"
                    : "url(#schedule-gantt-relationship-arrow)";
                var title = GanttRelationshipTitle(predecessor, successor, link);
                // The path itself starts from the left edge of each bar via the layouts. The
                // anchor X values computed above only position the label.
                connectors.Add(new GanttRelationshipConnector(
                    GanttRelationshipPath(
                        predecessorAnchorX,
                        predecessorLayout.CenterY,
                        successorAnchorX,
                        successorLayout.CenterY,
                        predecessorLayout,
                        successorLayout,
                        rowLayouts.Values),
                    string.Join(' ', pathClasses),
                    marker,
                    shouldLabel,
                    "schedule-gantt-relationship-label" + (isSelected ? " schedule-gantt-relationship-label-selected" : string.Empty),
                    label,
                    labelX,
                    labelY,
                    predecessorLayout.CenterY,
                    successorLayout.CenterY,
                    title));
            }
        }

        return connectors;
    }

    /// <summary>
    /// Stacks rows from y = 0. An activity row adds the activity row height, plus the feedback
    /// height when that row shows feedback. Every other row, including an activity-typed row
    /// without an activity, adds the summary row height. CenterY is the middle of the activity band
    /// itself and excludes the feedback strip below it.
    /// </summary>
    private Dictionary<int, GanttActivityConnectorLayout> GanttActivityConnectorLayouts(IReadOnlyList<ScheduleOutlineRow> rows)
    {
        var layouts = new Dictionary<int, GanttActivityConnectorLayout>();
        var currentTop = 0d;
        foreach (var row in rows)
        {
            if (row.RowType == ScheduleOutlineRowType.Activity && row.Activity is not null)
            {
                var activity = row.Activity;
                var barStartX = GanttActivityBarStartX(activity);
                var barFinishX = GanttActivityBarFinishX(activity);
                layouts[activity.Id] = new GanttActivityConnectorLayout(
                    activity.Id,
                    currentTop + GanttActivityRowHeight / 2d,
                    currentTop,
                    currentTop + GanttActivityRowHeight,
                    Math.Min(barStartX, barFinishX),
                    Math.Max(barStartX, barFinishX));
                currentTop += GanttActivityRowHeight;
                if (HasRowFeedback(activity.Id))
                {
                    currentTop += GanttFeedbackRowHeight;
                }

                continue;
            }

            currentTop += GanttSummaryRowHeight;
        }

        return layouts;
    }

    private double GanttActivityBarStartX(FacadeActivity activity)
    {
        var range = GanttDateRange();
        var visual = GanttActivityVisual(activity);
        // Days from the chart's first day times pixels per day, clamped to the timeline. At 20
        // px/day, a bar starting three days after the range start sits at x = 60.
        var start = (visual.BarStart.DayNumber - range.Start.DayNumber) * GanttPixelsPerDay;
        return Math.Clamp(start, 0, GanttTimelineWidth);
    }

    private double GanttActivityBarFinishX(FacadeActivity activity)
    {
        var range = GanttDateRange();
        var visual = GanttActivityVisual(activity);
        // The +1 places the finish at the end of the finish day, so a one-day bar on the first day
        // spans 0 to 1 × pixels per day rather than having zero width.
        var finish = (visual.BarFinish.DayNumber - range.Start.DayNumber + 1) * GanttPixelsPerDay;
        return Math.Clamp(finish, 0, GanttTimelineWidth);
    }

    /// <summary>
    /// Uses the same stacking rule as GanttActivityConnectorLayouts but keeps only the centres. The
    /// two must keep the same row heights to agree.
    /// </summary>
    private Dictionary<int, double> GanttActivityRowCenters(IReadOnlyList<ScheduleOutlineRow> rows)
    {
        var centers = new Dictionary<int, double>();
        var currentTop = 0d;
        foreach (var row in rows)
        {
            if (row.RowType == ScheduleOutlineRowType.Activity && row.Activity is not null)
            {
                centers[row.Activity.Id] = currentTop + GanttActivityRowHeight / 2d;
                currentTop += GanttActivityRowHeight;
                if (HasRowFeedback(row.Activity.Id))
                {
                    currentTop += GanttFeedbackRowHeight;
                }

                continue;
            }

            currentTop += GanttSummaryRowHeight;
        }

        return centers;
    }

    /// <summary>
    /// Sums the same row heights over the visible rows and returns at least 1, so the connector
    /// canvas never has zero height.
    /// </summary>
    private int GanttConnectorCanvasHeight()
    {
        var height = 0;
        foreach (var row in VisibleOutlineRows)
        {
            if (row.RowType == ScheduleOutlineRowType.Activity && row.Activity is not null)
            {
                height += GanttActivityRowHeight;
                if (HasRowFeedback(row.Activity.Id))
                {
                    height += GanttFeedbackRowHeight;
                }

                continue;
            }

            height += GanttSummaryRowHeight;
        }

        return Math.Max(height, 1);
    }

    private double GanttRelationshipAnchorX(
        FacadeActivity activity,
        ActivityRelationshipType relationshipType,
        bool isPredecessor)
    {
        var range = GanttDateRange();
        var visual = GanttActivityVisual(activity);
        // Finish-to-start anchors the predecessor's finish and the successor's start.
        // Start-to-start uses both starts, finish-to-finish uses both finishes, and
        // start-to-finish uses the predecessor's start and the successor's finish. Any other type
        // behaves like finish-to-start.
        var useFinish = relationshipType switch
        {
            ActivityRelationshipType.FinishToStart => isPredecessor,
            ActivityRelationshipType.StartToStart => false,
            ActivityRelationshipType.FinishToFinish => true,
            ActivityRelationshipType.StartToFinish => !isPredecessor,
            _ => isPredecessor,
        };
        var date = useFinish ? visual.BarFinish : visual.BarStart;
        // The +1 on finish dates matches GanttActivityBarFinishX, so anchors land exactly on bar
        // edges.
        var dayOffset = date.DayNumber - range.Start.DayNumber + (useFinish ? 1 : 0);
        return Math.Clamp(dayOffset * GanttPixelsPerDay, 0, GanttTimelineWidth);
    }

    private string GanttRelationshipPath(
        double sourceX,
        double sourceY,
        double targetX,
        double targetY,
        GanttActivityConnectorLayout sourceLayout,
        GanttActivityConnectorLayout targetLayout,
        IEnumerable<GanttActivityConnectorLayout> rowLayouts)
    {
        // Route ends are kept at x ≥ 4 so a bar starting at the timeline edge still leaves room
        // for a lane to its left.
        var sourceRouteX = Math.Max(4, sourceLayout.BarStartX);
        var targetRouteX = Math.Max(4, targetLayout.BarStartX);
        var laneX = GanttRelationshipRouteLaneX(
            sourceRouteX,
            targetRouteX,
            sourceY,
            targetY,
            rowLayouts,
            sourceLayout.ActivityId,
            targetLayout.ActivityId);

        // Draws an orthogonal path: move to the source, go horizontally to the lane, vertically to
        // the target row, then horizontally to the target. Source (120, 46), lane 92 and target
        // (200, 106) give "M 120 46 H 92 V 106 H 200". Coordinates are rounded to integers.
        return $"M {(int)Math.Round(sourceRouteX)} {(int)Math.Round(sourceY)} H {(int)Math.Round(laneX)} V {(int)Math.Round(targetY)} H {(int)Math.Round(targetRouteX)}";
    }

    private double GanttRelationshipRouteLaneX(
        double sourceX,
        double targetX,
        double sourceRouteY,
        double targetRouteY,
        IEnumerable<GanttActivityConnectorLayout> rowLayouts,
        int sourceActivityId,
        int targetActivityId)
    {
        // Candidate lanes lie left of the nearer bar start. Each is clamped to [2, nearest − 6],
        // and any within 1px of an earlier one is dropped. With nearest = 100, the candidates are
        // 72, 84, 60, 44 and 2. With nearest = 10, every candidate clamps to 2, so only one
        // remains.
        var nearestBarStart = Math.Min(sourceX, targetX);
        var maxLaneX = Math.Max(2, nearestBarStart - 6);
        var preferredLane = Math.Max(2, nearestBarStart - 28);
        var candidates = new[]
        {
            preferredLane,
            nearestBarStart - 16,
            nearestBarStart - 28,
            nearestBarStart - 40,
            nearestBarStart - 56,
            2,
        };
        var uniqueCandidates = new List<double>();
        foreach (var candidate in candidates)
        {
            var clamped = Math.Clamp(candidate, 2, maxLaneX);
            if (!uniqueCandidates.Any(existing => Math.Abs(existing - clamped) < 1))
            {
                uniqueCandidates.Add(clamped);
            }
        }

        var minY = Math.Min(sourceRouteY, targetRouteY);
        var maxY = Math.Max(sourceRouteY, targetRouteY);
        // The lane with the lowest penalty wins. Ties go to the lane closest to the preferred one,
        // and any remaining ties keep candidate order.
        return uniqueCandidates
            .OrderBy(candidate => GanttRelationshipLanePenalty(candidate, minY, maxY, rowLayouts, sourceActivityId, targetActivityId))
            .ThenBy(candidate => Math.Abs(candidate - preferredLane))
            .First();
    }

    /// <summary>
    /// Scores a lane only against other activities' rows that overlap the connector's vertical
    /// span. A lane inside a bar padded by 8px on each side costs 10000. A lane within 12px outside
    /// that padding costs (12 − distance) × 75. For example, a bar at 100–180 pads to 92–188, so a
    /// lane at 85 is 7px away and costs 375.
    /// </summary>
    private static double GanttRelationshipLanePenalty(
        double laneX,
        double minY,
        double maxY,
        IEnumerable<GanttActivityConnectorLayout> rowLayouts,
        int sourceActivityId,
        int targetActivityId)
    {
        var penalty = 0d;
        foreach (var activity in rowLayouts)
        {
            if (activity.ActivityId == sourceActivityId || activity.ActivityId == targetActivityId)
            {
                continue;
            }

            // The overlap test is inclusive, so a row whose bottom edge exactly meets the span
            // still counts.
            if (activity.BottomY < minY || activity.TopY > maxY)
            {
                continue;
            }

            var barLeft = activity.BarStartX - 8;
            var barRight = activity.BarFinishX + 8;
            if (laneX >= barLeft && laneX <= barRight)
            {
                penalty += 10000;
                continue;
            }

            var distance = laneX < barLeft ? barLeft - laneX : laneX - barRight;
            if (distance < 12)
            {
                penalty += (12 - distance) * 75;
            }
        }

        return penalty;
    }

    /// <summary>
    /// Appends the lag in days to the type label, adding "+" only for positive values. A lag of 3
    /// gives label + "+3d", a lag of −2 gives label + "-2d", and a zero lag shows the bare label.
    /// </summary>
    private static string GanttRelationshipLabel(ActivityRelationshipType relationshipType, int lagDays)
    {
        var type = FacadeActivityRelationshipService.LabelFor(relationshipType);
        if (lagDays == 0)
        {
            return type;
        }

        var sign = lagDays > 0 ? "+" : string.Empty;
        return $"{type}{sign}{lagDays}d";
    }

    /// <summary>
    /// The suffix picks a CSS class per relationship type. Unrecognised types share the "other"
    /// class.
    /// </summary>
    private static string GanttRelationshipTypeClass(ActivityRelationshipType relationshipType) => relationshipType switch
    {
        ActivityRelationshipType.FinishToStart => "fs",
        ActivityRelationshipType.StartToStart => "ss",
        ActivityRelationshipType.FinishToFinish => "ff",
        ActivityRelationshipType.StartToFinish => "sf",
        _ => "other",
    };

    private static string GanttRelationshipTitle(
        FacadeActivity predecessor,
        FacadeActivity successor,
        ActivityRelationshipVisualLink link)
    {
        var title = $"{predecessor.ActivityCode} to {successor.ActivityCode}: {GanttRelationshipLabel(link.RelationshipType, link.LagDays)}";
        // Appends the date-check message only when it is non-empty. A null DateCheck or an empty
        // message leaves the bare title.
        return link.DateCheck switch
        {
            { Message: { Length: > 0 } message } => title + ". " + message,
            _ => title,
        };
    }

    /// <summary>
    /// Float is shown in working days: −3 gives "-3 wd (late)", 0 gives "0 wd", 2 gives "+2 wd",
    /// and null gives "n/a".
    /// </summary>
    private static string FormatProjectFloat(int? days) => days switch
    {
        null => "n/a",
        < 0 => $"{days} wd (late)",
        0 => "0 wd",
        > 0 => $"+{days} wd",
    };

    /// <summary>
    /// A null date, such as one not yet calculated by the engine, prints as "not calculated".
    /// </summary>
    private static string FormatDate(DateOnly? value) => value?.ToString("yyyy-MM-dd") ?? "not calculated";

    private static string DateInputValue(DateOnly value) => value.ToString("yyyy-MM-dd");

    /// <summary>
    /// Invariant culture keeps "." as the decimal separator whatever the user's locale.
    /// </summary>
    private static string InvariantNumber(decimal value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Shows at most two decimals and drops trailing zeros, so 2.50 prints "2.5" and 3 prints "3".
    /// It follows the current culture's separator.
    /// </summary>
    private static string FormatQuantity(decimal value) => value.ToString("0.##");

    private static string RoleLabel(bool isPrimary) => isPrimary ? "(primary)" : "(supporting)";

    /// <summary>
    /// Invariant culture keeps the month abbreviation the same for every user.
    /// </summary>
    private static string FormatScheduleDate(DateOnly value) => value.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);

    private static string FormatScheduleDate(DateOnly? value) => value.HasValue
        ? FormatScheduleDate(value.Value)
        : string.Empty;

    /// <summary>
    /// Negative durations display as "0 d". A null duration gives an empty string.
    /// </summary>
    private static string FormatDurationDays(int? value) => value.HasValue
        ? $"{Math.Max(0, value.Value)} d"
        : string.Empty;

    /// <summary>
    /// Any basis other than the two named ones is labelled as working days.
    /// </summary>
    private static string FormatDurationBasis(ScheduleDurationBasis basis) => basis switch
    {
        ScheduleDurationBasis.WorkingDays => "Working Days",
        ScheduleDurationBasis.CalendarDays => "Calendar Days",
        _ => "Working Days",
    };

    /// <summary>
    /// Builds the relationship-type dropdown by hand. The select's value is the current type's
    /// name, so the option whose value matches is shown as chosen. Changes are passed to
    /// UpdateTypeAsync with this relationship captured.
    /// </summary>
    private RenderFragment RelationshipTypeSelect(FacadeActivityRelationship relationship) => builder =>
    {
        var sequence = 0;
        builder.OpenElement(sequence++, "select");
        builder.AddAttribute(sequence++, "value", relationship.RelationshipType.ToString());
        builder.AddAttribute(sequence++, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(
            this,
            args => UpdateTypeAsync(relationship, args)));

        foreach (var type in relationshipTypes)
        {
            builder.OpenElement(sequence++, "option");
            builder.AddAttribute(sequence++, "value", type.ToString());
            builder.AddContent(sequence++, FacadeActivityRelationshipService.LabelFor(type));
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>
    /// Works like the type dropdown but for lag basis. WorkingDays is labelled "Working days", and
    /// every other basis is labelled "Calendar days".
    /// </summary>
    private RenderFragment RelationshipLagBasisSelect(FacadeActivityRelationship relationship) => builder =>
    {
        var sequence = 0;
        builder.OpenElement(sequence++, "select");
        builder.AddAttribute(sequence++, "value", relationship.LagBasis.ToString());
        builder.AddAttribute(sequence++, "aria-label", "Relationship lag basis");
        builder.AddAttribute(sequence++, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(
            this,
            args => UpdateLagBasisAsync(relationship, args)));

        foreach (var basis in relationshipLagBases)
        {
            builder.OpenElement(sequence++, "option");
            builder.AddAttribute(sequence++, "value", basis.ToString());
            builder.AddContent(sequence++, basis == ScheduleLagBasis.WorkingDays ? "Working days" : "Calendar days");
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>
    /// Fixed widths are set for the known keys. TryAdd then gives every other defined column the
    /// default width without overriding the fixed ones.
    /// </summary>
    private static Dictionary<string, int> DefaultColumnWidths()
    {
        var widths = new Dictionary<string, int>
        {
            [SelectionColumnKey] = 48,
            ["activity-id"] = DefaultColumnWidth,
            ["name"] = 260,
            ["type"] = DefaultColumnWidth,
            ["status"] = DefaultColumnWidth,
            ["planned-start"] = DefaultColumnWidth,
            ["planned-finish"] = DefaultColumnWidth,
            ["baseline-start"] = DefaultColumnWidth,
            ["baseline-finish"] = DefaultColumnWidth,
            ["start-variance"] = DefaultColumnWidth,
            ["finish-variance"] = DefaultColumnWidth,
            ["percent"] = 96,
            ["responsible-party"] = 180,
            ["notes"] = 260,
        };

        foreach (var column in ScheduleBuilderColumnDefinition.All)
        {
            widths.TryAdd(column.Key, DefaultColumnWidth);
        }

        return widths;
    }

    /// <summary>
    /// A null or whitespace search returns every activity. Otherwise the trimmed term is matched
    /// case-insensitively against code, name, type, status, responsible party and the WBS node's
    /// code and name. An activity without a WBS node simply fails those last two checks. Results
    /// are always ordered by activity code using the default string comparer.
    /// </summary>
    private static IReadOnlyList<FacadeActivity> FilterActivities(IEnumerable<FacadeActivity> source, string? search)
    {
        IEnumerable<FacadeActivity> filtered = source;
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            filtered = filtered.Where(activity =>
                activity.ActivityCode.Contains(term, StringComparison.OrdinalIgnoreCase)
                || activity.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
                || activity.ActivityType.ToString().Contains(term, StringComparison.OrdinalIgnoreCase)
                || activity.Status.ToString().Contains(term, StringComparison.OrdinalIgnoreCase)
                || activity.ResponsibleParty.Contains(term, StringComparison.OrdinalIgnoreCase)
                || (activity.WbsNode?.Code.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)
                || (activity.WbsNode?.Name.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        return filtered
            .OrderBy(activity => activity.ActivityCode)
            .ToList();
    }
}
