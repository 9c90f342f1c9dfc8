/*
 * A booking of one resource against a project activity, optionally tied to a resource requirement.
 * It holds a status, booking dates and optional planned mobilisation and demobilisation dates.
 * IsActiveBooking is derived from the status, and Validate adds date-order checks that the
 * attribute rules cannot express.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ResourceOperationalBooking : IValidatableObject
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select an activity.")]
    public int FacadeActivityId { get; set; }

    /// <summary>
    /// Optional; the project, activity and resource ids must each be at least 1 to pass validation,
    /// but this one may be null.
    /// </summary>
    public int? ActivityResourceRequirementId { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a resource.")]
    public int ResourceId { get; set; }

    public ResourceBookingStatus BookingStatus { get; set; }

    public DateOnly? PlannedMobilisationDate { get; set; }

    public DateOnly? PlannedDemobilisationDate { get; set; }

    public DateOnly BookingStartDate { get; set; }

    public DateOnly BookingFinishDate { get; set; }

    [StringLength(200)]
    public string? ShiftOrWorkingHours { get; set; }

    [StringLength(150)]
    public string? ResponsiblePerson { get; set; }

    [StringLength(200)]
    public string? SupplierReference { get; set; }

    [StringLength(1000)]
    public string? Notes { get; set; }

    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    public Project? Project { get; set; }
    public FacadeActivity? FacadeActivity { get; set; }
    public ActivityResourceRequirement? ActivityResourceRequirement { get; set; }
    public Resource? Resource { get; set; }

    /// <summary>
    /// True for any status other than Cancelled or Completed, so every other status, including any
    /// new one, counts as active.
    /// </summary>
    public bool IsActiveBooking => BookingStatus is not ResourceBookingStatus.Cancelled and not ResourceBookingStatus.Completed;

    /// <summary>
    /// Yields up to two errors, each tied to the member that is out of order. Equal dates pass, so
    /// a booking that starts and finishes on the same day gives no error.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        if (BookingFinishDate < BookingStartDate)
        {
            yield return new ValidationResult("Booking finish must be on or after booking start.", [nameof(BookingFinishDate)]);
        }

        // Mobilisation order is checked only when both planned dates are set; if either is null,
        // the check is skipped.
        if (PlannedMobilisationDate.HasValue && PlannedDemobilisationDate.HasValue && PlannedDemobilisationDate < PlannedMobilisationDate)
        {
            yield return new ValidationResult("Planned demobilisation must be on or after mobilisation.", [nameof(PlannedDemobilisationDate)]);
        }
    }
}
