/*
 * Models one scheduled piece of facade work within a project: code, type, unit and quantities,
 * planned and actual dates, duration settings, a scheduling constraint, responsible party, status
 * and archive flag. It links to an optional zone, budget item and WBS node, and owns resource
 * requirements and allocations, progress updates, log entries and dependency links in both
 * directions. CalculatePercentComplete derives progress from quantities and
 * RecalculatePercentComplete stores it. Validate adds cross-field date, duration and constraint
 * checks that the attributes cannot express.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class FacadeActivity : IValidatableObject
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    /// <summary>
    /// Optional; an activity may belong to the project without a zone.
    /// </summary>
    public int? ZoneId { get; set; }

    [Required]
    [StringLength(50)]
    public string ActivityCode { get; set; } = string.Empty;

    [Required]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    public ActivityType ActivityType { get; set; } = ActivityType.Other;

    public int? BudgetItemId { get; set; }
    public int? WbsNodeId { get; set; }

    [Required]
    [StringLength(50)]
    public string UnitOfMeasure { get; set; } = string.Empty;

    public DateOnly PlannedStartDate { get; set; }

    public DateOnly PlannedFinishDate { get; set; }

    /// <summary>
    /// Null is allowed; the same 0 to 36500 range is checked again in Validate.
    /// </summary>
    [Range(0, 36500, ErrorMessage = "Planned duration must be between 0 and 36500 days.")]
    public int? PlannedDurationDays { get; set; }

    public ScheduleDurationBasis DurationBasis { get; set; }

    public ScheduleDurationSource DurationSource { get; set; }

    public bool IsDurationManuallyOverridden { get; set; }

    public ScheduleConstraintType ConstraintType { get; set; }

    public DateOnly? ConstraintDate { get; set; }

    public DateOnly? ActualStartDate { get; set; }

    public DateOnly? ActualFinishDate { get; set; }

    [Range(0, 999999999, ErrorMessage = "Planned quantity cannot be negative.")]
    public decimal PlannedQuantity { get; set; }

    [Range(0, 999999999, ErrorMessage = "Actual quantity cannot be negative.")]
    public decimal ActualQuantity { get; set; }

    /// <summary>
    /// Stored directly; it changes with the quantities only when RecalculatePercentComplete is
    /// called.
    /// </summary>
    [Range(0, 100, ErrorMessage = "Percent complete must be between 0 and 100.")]
    public decimal PercentComplete { get; set; }

    [Required]
    [StringLength(150)]
    public string ResponsibleParty { get; set; } = string.Empty;

    public ActivityStatus Status { get; set; }

    [StringLength(2000)]
    public string? Notes { get; set; }

    public bool IsArchived { get; set; }

    public DateTime? ArchivedAt { get; set; }

    public Project? Project { get; set; }
    public Zone? Zone { get; set; }
    public BudgetItem? BudgetItem { get; set; }
    public ProjectWbsNode? WbsNode { get; set; }
    public ICollection<ActivityResourceRequirement> ResourceRequirements { get; set; } = new List<ActivityResourceRequirement>();
    public ICollection<ResourceAllocation> ResourceAllocations { get; set; } = new List<ResourceAllocation>();
    public ICollection<ProgressUpdate> ProgressUpdates { get; set; } = new List<ProgressUpdate>();
    public ICollection<FacadeActivityRelationship> PredecessorRelationships { get; set; } = new List<FacadeActivityRelationship>();
    public ICollection<FacadeActivityRelationship> SuccessorRelationships { get; set; } = new List<FacadeActivityRelationship>();
    public ICollection<ActivityLogEntry> ActivityLogEntries { get; set; } = new List<ActivityLogEntry>();

    public decimal CalculatePercentComplete()
    {
        // A zero or negative planned quantity returns 0 instead of dividing by zero.
        if (PlannedQuantity <= 0)
        {
            return 0m;
        }

        // Rounds to two places before clamping: 45 of 120 units gives 37.5, 130 of 100 gives 100,
        // and a negative actual gives 0.
        return decimal.Clamp(decimal.Round((ActualQuantity / PlannedQuantity) * 100m, 2), 0m, 100m);
    }

    /// <summary>
    /// Overwrites PercentComplete with the quantity-based value, replacing any manually entered
    /// figure.
    /// </summary>
    public void RecalculatePercentComplete()
    {
        PercentComplete = CalculatePercentComplete();
    }

    /// <summary>
    /// Every rule runs and each failure yields its own result tied to one member, so several errors
    /// can be shown at once.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // Equal start and finish dates pass.
        if (PlannedFinishDate < PlannedStartDate)
        {
            yield return new ValidationResult(
                "Planned finish date must be on or after planned start date.",
                new[] { nameof(PlannedFinishDate) });
        }

        // A null duration does not match the pattern and so passes.
        if (PlannedDurationDays is < 0 or > 36500)
        {
            yield return new ValidationResult(
                "Planned duration must be between 0 and 36500 days.",
                new[] { nameof(PlannedDurationDays) });
        }

        // Together with the next check, this makes the constraint date present exactly when the
        // constraint type is not None.
        if (ConstraintType == ScheduleConstraintType.None && ConstraintDate.HasValue)
        {
            yield return new ValidationResult(
                "Constraint date must be empty when constraint type is None.",
                new[] { nameof(ConstraintDate) });
        }

        if (ConstraintType != ScheduleConstraintType.None && ConstraintDate is null)
        {
            yield return new ValidationResult(
                "Constraint date is required when a scheduling constraint is selected.",
                new[] { nameof(ConstraintDate) });
        }

        // Checked only when both actual dates are set; a start without a finish is valid.
        if (ActualStartDate.HasValue && ActualFinishDate.HasValue && ActualFinishDate < ActualStartDate)
        {
            yield return new ValidationResult(
                "Actual finish date must be on or after actual start date.",
                new[] { nameof(ActualFinishDate) });
        }
    }
}
