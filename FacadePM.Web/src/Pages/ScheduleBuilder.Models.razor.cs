/*
 * Nested types for the ScheduleBuilder component: small records that carry Gantt geometry and
 * grid-cell identity, a mutable context-menu position, and two inline models that become
 * FacadeActivityRequest objects. Creating an activity fills a NewActivityInlineModel and calls
 * ToRequest. Editing an activity snapshots it with ActivityInlineEditModel.From, lets the page
 * change the settable properties, then calls ToRequest. That call compares the edited duration
 * against the snapshot to decide whether it counts as a manual override.
 * GanttScaleSegment.FromDates turns a date span into pixel offset and width strings for the
 * timeline scale.
 */
using FacadePM.Application.Activities;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using Microsoft.AspNetCore.Components;

namespace FacadePM.Web.Components.Pages;

public partial class ScheduleBuilder : ComponentBase, IAsyncDisposable
{
    private sealed partial record ScheduleBuilderActivityDisplay;

    /// <summary>
    /// Identifies one grid cell by activity id and column key. Record value equality means two
    /// instances with the same pair compare equal.
    /// </summary>
    private sealed record ScheduleBuilderEditingCell(int ActivityId, string ColumnKey);

    /// <summary>
    /// Per-activity coordinates: the vertical center, top and bottom, and the horizontal start and
    /// finish of its bar. Doubles keep fractional pixel positions.
    /// </summary>
    private sealed record GanttActivityConnectorLayout(
        int ActivityId,
        double CenterY,
        double TopY,
        double BottomY,
        double BarStartX,
        double BarFinishX);

    /// <summary>
    /// Describes one relationship line. Path holds the path string, and the label sits at integer
    /// LabelX/LabelY. SourceY and TargetY keep the two vertical endpoints as doubles.
    /// </summary>
    private sealed record GanttRelationshipConnector(
        string Path,
        string ClassName,
        string MarkerEnd,
        bool ShowLabel,
        string LabelClassName,
        string Label,
        int LabelX,
        int LabelY,
        double SourceY,
        double TargetY,
        string Title);

    /// <summary>
    /// Unlike the records, this is a mutable class, so a single instance can be moved in place by
    /// setting X, Y and FlyoutOnLeft.
    /// </summary>
    private sealed class ScheduleContextMenuPosition
    {
        public double X { get; set; }
        public double Y { get; set; }
        public bool FlyoutOnLeft { get; set; }
    }

    /// <summary>
    /// Seed for a new activity. The ids are init-only and fixed at construction. The type defaults
    /// to Task, the unit to "m2" and the responsible party to "Unassigned". Status starts at the
    /// enum's zero value unless it is set.
    /// </summary>
    private sealed class NewActivityInlineModel
    {
        public int ProjectId { get; init; }
        public int? ZoneId { get; init; }
        public int? BudgetItemId { get; init; }
        public int? WbsNodeId { get; init; }
        public string ActivityCode { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public ActivityType ActivityType { get; set; } = ActivityType.Task;
        public ActivityStatus Status { get; set; }
        public DateOnly PlannedStartDate { get; set; }
        public DateOnly PlannedFinishDate { get; set; }
        public int? PlannedDurationDays { get; set; }
        public decimal PlannedQuantity { get; set; }
        public string UnitOfMeasure { get; set; } = "m2";
        public string ResponsibleParty { get; set; } = "Unassigned";
        public string? Notes { get; set; }

        /// <summary>
        /// Always sends a WorkingDays basis and a Manual source, with actual quantity and percent
        /// complete at zero. The override flag follows whether a duration was entered. A null
        /// PlannedDurationDays gives false, and 10 gives true.
        /// </summary>
        public FacadeActivityRequest ToRequest()
        {
            return new FacadeActivityRequest
            {
                ProjectId = ProjectId,
                ZoneId = ZoneId,
                BudgetItemId = BudgetItemId,
                WbsNodeId = WbsNodeId,
                ActivityCode = ActivityCode,
                Name = Name,
                ActivityType = ActivityType,
                Status = Status,
                PlannedStartDate = PlannedStartDate,
                PlannedFinishDate = PlannedFinishDate,
                PlannedDurationDays = PlannedDurationDays,
                DurationBasis = ScheduleDurationBasis.WorkingDays,
                DurationSource = ScheduleDurationSource.Manual,
                IsDurationManuallyOverridden = PlannedDurationDays.HasValue,
                PlannedQuantity = PlannedQuantity,
                ActualQuantity = 0m,
                PercentComplete = 0m,
                UnitOfMeasure = UnitOfMeasure,
                ResponsibleParty = ResponsibleParty,
                Notes = Notes
            };
        }
    }

    /// <summary>
    /// Edit buffer for an existing activity. Alongside the editable fields it keeps the activity
    /// code and planned duration as they were when loaded, and ToRequest reads those snapshots.
    /// </summary>
    private sealed class ActivityInlineEditModel
    {
        public int Id { get; init; }
        public int ProjectId { get; init; }
        public int? ZoneId { get; init; }
        public int? BudgetItemId { get; init; }
        public int? WbsNodeId { get; init; }
        public string ActivityCode { get; set; } = string.Empty;
        /// <summary>
        /// Init-only snapshot of the loaded code. ToRequest sends this value rather than
        /// ActivityCode, so edits to ActivityCode do not reach the request.
        /// </summary>
        public string OriginalActivityCode { get; init; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public ActivityType ActivityType { get; set; }
        public ActivityStatus Status { get; set; }
        public DateOnly PlannedStartDate { get; set; }
        public DateOnly PlannedFinishDate { get; set; }
        public int? PlannedDurationDays { get; set; }
        /// <summary>
        /// Settable, unlike OriginalActivityCode, so the duration baseline that ToRequest compares
        /// against can be moved after loading.
        /// </summary>
        public int? OriginalPlannedDurationDays { get; set; }
        public ScheduleDurationBasis DurationBasis { get; set; }
        public ScheduleDurationSource DurationSource { get; set; }
        public bool IsDurationManuallyOverridden { get; set; }
        public ScheduleConstraintType ConstraintType { get; set; }
        public DateOnly? ConstraintDate { get; set; }
        public DateOnly? ActualStartDate { get; set; }
        public DateOnly? ActualFinishDate { get; set; }
        public decimal PlannedQuantity { get; set; }
        public decimal ActualQuantity { get; set; }
        public decimal PercentComplete { get; set; }
        public string UnitOfMeasure { get; set; } = string.Empty;
        public string ResponsibleParty { get; set; } = string.Empty;
        public string? Notes { get; set; }
        public bool IsDirty { get; set; }

        /// <summary>
        /// Copies every activity field and seeds both snapshots from the same values. A fresh model
        /// therefore reports no duration change, and IsDirty starts false.
        /// </summary>
        public static ActivityInlineEditModel From(FacadeActivity activity)
        {
            return new ActivityInlineEditModel
            {
                Id = activity.Id,
                ProjectId = activity.ProjectId,
                ZoneId = activity.ZoneId,
                BudgetItemId = activity.BudgetItemId,
                WbsNodeId = activity.WbsNodeId,
                ActivityCode = activity.ActivityCode,
                OriginalActivityCode = activity.ActivityCode,
                Name = activity.Name,
                ActivityType = activity.ActivityType,
                Status = activity.Status,
                PlannedStartDate = activity.PlannedStartDate,
                PlannedFinishDate = activity.PlannedFinishDate,
                PlannedDurationDays = activity.PlannedDurationDays,
                OriginalPlannedDurationDays = activity.PlannedDurationDays,
                DurationBasis = activity.DurationBasis,
                DurationSource = activity.DurationSource,
                IsDurationManuallyOverridden = activity.IsDurationManuallyOverridden,
                ConstraintType = activity.ConstraintType,
                ConstraintDate = activity.ConstraintDate,
                ActualStartDate = activity.ActualStartDate,
                ActualFinishDate = activity.ActualFinishDate,
                PlannedQuantity = activity.PlannedQuantity,
                ActualQuantity = activity.ActualQuantity,
                PercentComplete = activity.PercentComplete,
                UnitOfMeasure = activity.UnitOfMeasure,
                ResponsibleParty = activity.ResponsibleParty,
                Notes = activity.Notes
            };
        }

        public FacadeActivityRequest ToRequest()
        {
            // True only when the duration differs from the snapshot and is not null. Snapshot 5,
            // edited 8: true, so the source becomes Manual and the override flag is set. Snapshot
            // null, edited 3: true. Snapshot 5, edited null: false, so the stored source and
            // override flag pass through unchanged. Once the override flag is true it stays true.
            var durationChanged = PlannedDurationDays != OriginalPlannedDurationDays && PlannedDurationDays.HasValue;
            return new FacadeActivityRequest
            {
                Id = Id,
                ProjectId = ProjectId,
                ZoneId = ZoneId,
                BudgetItemId = BudgetItemId,
                WbsNodeId = WbsNodeId,
                ActivityCode = OriginalActivityCode,
                Name = Name,
                ActivityType = ActivityType,
                Status = Status,
                PlannedStartDate = PlannedStartDate,
                PlannedFinishDate = PlannedFinishDate,
                PlannedDurationDays = PlannedDurationDays,
                DurationBasis = DurationBasis,
                DurationSource = durationChanged ? ScheduleDurationSource.Manual : DurationSource,
                IsDurationManuallyOverridden = durationChanged || IsDurationManuallyOverridden,
                ConstraintType = ConstraintType,
                ConstraintDate = ConstraintDate,
                ActualStartDate = ActualStartDate,
                ActualFinishDate = ActualFinishDate,
                PlannedQuantity = PlannedQuantity,
                ActualQuantity = ActualQuantity,
                PercentComplete = PercentComplete,
                UnitOfMeasure = UnitOfMeasure,
                ResponsibleParty = ResponsibleParty,
                Notes = Notes
            };
        }
    }

    private sealed partial record GanttScaleSegment(string Label, string LeftPx, string WidthPx)
    {
        /// <summary>
        /// Converts a date span into pixel strings relative to rangeStart, using integer day
        /// arithmetic on DayNumber.
        /// </summary>
        public static GanttScaleSegment FromDates(DateOnly start, DateOnly endExclusive, DateOnly rangeStart, int pixelsPerDay, string label)
        {
            // Offset is days from rangeStart times pixelsPerDay, clamped at 0. Example: start 3
            // days after rangeStart at 20 px per day gives "60px". A start before rangeStart pins
            // to "0px", but the width is not shortened to match.
            var left = Math.Max(0, (start.DayNumber - rangeStart.DayNumber) * pixelsPerDay);
            // The end is exclusive, so a span of 7 days at 20 px gives "140px". An empty or
            // reversed span is held at "1px" so the segment still has a visible width.
            var width = Math.Max(1, (endExclusive.DayNumber - start.DayNumber) * pixelsPerDay);
            return new GanttScaleSegment(label, $"{left}px", $"{width}px");
        }
    }
}
