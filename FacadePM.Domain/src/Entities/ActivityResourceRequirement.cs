/*
 * Holds one activity's demand for a resource, checked by data annotations and by one cross-field
 * rule that the planned window is not reversed.
 */
using System.ComponentModel.DataAnnotations;

namespace FacadePM.Domain.Entities;

/// <summary>
/// What an activity needs of one resource over its planned window, before any allocation is made.
/// Inactive requirements are kept for history.
/// </summary>
public class ActivityResourceRequirement : IValidatableObject
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select an activity.")]
    public int FacadeActivityId { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a resource.")]
    public int ResourceId { get; set; }

    /// <summary>
    /// Zero passes the range, so a requirement may carry no quantity or daily rate. Only negative
    /// values are rejected.
    /// </summary>
    [Range(0, 999999999, ErrorMessage = "Required quantity cannot be negative.")]
    public decimal RequiredQuantity { get; set; }

    [Range(0, 999999999, ErrorMessage = "Units per day cannot be negative.")]
    public decimal UnitsPerDay { get; set; }

    public DateOnly PlannedStartDate { get; set; }
    public DateOnly PlannedFinishDate { get; set; }

    public bool IsPrimary { get; set; }

    public bool IsActive { get; set; } = true;

    [StringLength(2000)]
    public string? Notes { get; set; }

    public Project? Project { get; set; }
    public FacadeActivity? FacadeActivity { get; set; }
    public Resource? Resource { get; set; }

    /// <summary>
    /// The data-annotation Validator calls this only after every property attribute has passed. The
    /// date error is therefore not reported while, for example, a project is unselected.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // Equal dates pass, so a one-day window is valid. The error is tied to PlannedFinishDate
        // so a form can show it beside that field.
        if (PlannedFinishDate < PlannedStartDate)
        {
            yield return new ValidationResult(
                "Planned finish date must be on or after planned start date.",
                [nameof(PlannedFinishDate)]);
        }
    }
}
