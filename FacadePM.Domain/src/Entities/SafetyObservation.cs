/*
 * A recorded safety observation on a project, optionally placed at a building, elevation, zone or
 * activity. It holds a type, severity, status, reporter, responsible party and dates. Follow-up
 * items hang off it in Actions, and Validate checks that the due and closed dates do not fall
 * before the observation date.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class SafetyObservation : IValidatableObject
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    /// <summary>
    /// The location and activity ids are optional and have no range check; null means the
    /// observation is not tied to that item.
    /// </summary>
    public int? BuildingId { get; set; }

    public int? ElevationId { get; set; }

    public int? ZoneId { get; set; }

    public int? FacadeActivityId { get; set; }

    [Required]
    [StringLength(50)]
    public string ObservationNumber { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to today's date from DateTime.Today, which is local time, while CreatedAt below
    /// uses UTC.
    /// </summary>
    public DateOnly ObservationDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    public SafetyObservationType ObservationType { get; set; }

    /// <summary>
    /// Severity starts at Medium unless it is set.
    /// </summary>
    public SafetySeverity Severity { get; set; } = SafetySeverity.Medium;

    public SafetyObservationStatus Status { get; set; }

    [Required]
    [StringLength(2000)]
    public string Description { get; set; } = string.Empty;

    [StringLength(200)]
    public string? LocationReference { get; set; }

    [Required]
    [StringLength(150)]
    public string ReportedBy { get; set; } = string.Empty;

    [Required]
    [StringLength(150)]
    public string ResponsibleParty { get; set; } = string.Empty;

    public DateOnly? DueDate { get; set; }

    public DateOnly? ClosedDate { get; set; }

    [StringLength(2000)]
    public string? Notes { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public bool IsArchived { get; set; }

    public DateTime? UpdatedAt { get; set; }

    public Project? Project { get; set; }
    public Building? Building { get; set; }
    public Elevation? Elevation { get; set; }
    public Zone? Zone { get; set; }
    public FacadeActivity? FacadeActivity { get; set; }

    public ICollection<SafetyAction> Actions { get; set; } = new List<SafetyAction>();

    /// <summary>
    /// Each date is compared only when it is set. Equal dates pass, so closing on the observation
    /// day gives no error, and both errors can be yielded together.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        if (DueDate.HasValue)
        {
            if (DueDate.Value < ObservationDate)
            {
                yield return new ValidationResult("Due date must be on or after the observation date.", [nameof(DueDate)]);
            }
        }

        if (ClosedDate.HasValue)
        {
            if (ClosedDate.Value < ObservationDate)
            {
                yield return new ValidationResult("Closed date must be on or after the observation date.", [nameof(ClosedDate)]);
            }
        }
    }
}
