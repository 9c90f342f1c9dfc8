/*
 * Models a construction project: identity, client and location, planned, must-finish and actual
 * dates, a schedule data date, status, archive flag and an optional working calendar. It owns the
 * project's buildings, activities, WBS nodes and log entries. Validate adds cross-field date rules
 * that the attributes cannot express.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class Project : IValidatableObject
{
    public int Id { get; set; }

    [Required]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    [Required]
    [StringLength(50)]
    public string ProjectNumber { get; set; } = string.Empty;

    [Required]
    [StringLength(200)]
    public string ClientName { get; set; } = string.Empty;

    [Required]
    [StringLength(250)]
    public string Location { get; set; } = string.Empty;

    public DateOnly PlannedStartDate { get; set; }

    public DateOnly PlannedFinishDate { get; set; }

    /// <summary>
    /// Optional; Validate only requires it to be on or after the planned start, not related to the
    /// planned finish.
    /// </summary>
    public DateOnly? MustFinishDate { get; set; }

    public DateOnly? ActualStartDate { get; set; }

    public DateOnly? ActualFinishDate { get; set; }

    public DateOnly? ScheduleDataDate { get; set; }

    public ProjectStatus Status { get; set; }

    [StringLength(2000)]
    public string? Notes { get; set; }

    public bool IsArchived { get; set; }

    public DateTime? ArchivedAt { get; set; }

    /// <summary>
    /// Null means no calendar is assigned to the project.
    /// </summary>
    public int? ProjectCalendarId { get; set; }

    public ProjectCalendar? ProjectCalendar { get; set; }

    public ICollection<Building> Buildings { get; set; } = new List<Building>();
    public ICollection<FacadeActivity> Activities { get; set; } = new List<FacadeActivity>();
    public ICollection<ProjectWbsNode> WbsNodes { get; set; } = new List<ProjectWbsNode>();
    public ICollection<ActivityLogEntry> ActivityLogEntries { get; set; } = new List<ActivityLogEntry>();

    /// <summary>
    /// Every rule runs and each failure yields its own result, so several errors can be reported
    /// together.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        if (PlannedFinishDate < PlannedStartDate)
        {
            yield return new ValidationResult(
                "Planned finish date must be on or after planned start date.",
                new[] { nameof(PlannedFinishDate) });
        }

        // Start 1 March with must-finish 28 February fails; a must-finish before the planned
        // finish still passes.
        if (MustFinishDate.HasValue && MustFinishDate.Value < PlannedStartDate)
        {
            yield return new ValidationResult(
                "Must finish date must be on or after planned start date.",
                new[] { nameof(MustFinishDate) });
        }

        // Checked only when both actual dates are set; equal dates pass.
        if (ActualStartDate.HasValue && ActualFinishDate.HasValue && ActualFinishDate < ActualStartDate)
        {
            yield return new ValidationResult(
                "Actual finish date must be on or after actual start date.",
                new[] { nameof(ActualFinishDate) });
        }
    }
}
