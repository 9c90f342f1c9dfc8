/*
 * Assigns a resource to an activity with planned and actual quantities and dates, optionally
 * through a planning requirement. RemainingQuantity is a stored value, not computed on read:
 * callers change PlannedQuantity or ActualQuantity, then call RecalculateRemainingQuantity to
 * refresh it. Validate checks that planned and actual date ranges do not run backwards.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ResourceAllocation : IValidatableObject
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select an activity.")]
    public int FacadeActivityId { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a resource.")]
    public int ResourceId { get; set; }

    /// <summary>Optional planning-requirement link. Null means fully direct allocation.</summary>
    public int? ActivityResourceRequirementId { get; set; }

    public ResourceAssignmentStatus AssignmentStatus { get; set; }

    [Range(0, 999999999, ErrorMessage = "Planned quantity cannot be negative.")]
    public decimal PlannedQuantity { get; set; }

    [Range(0, 999999999, ErrorMessage = "Actual quantity cannot be negative.")]
    public decimal ActualQuantity { get; set; }

    /// <summary>Maintained by the business rules/resource-applyer, not conceptually independent.</summary>
    [Range(0, 999999999, ErrorMessage = "Remaining quantity cannot be negative.")]
    public decimal RemainingQuantity { get; set; }

    public DateOnly PlannedStartDate { get; set; }
    public DateOnly PlannedFinishDate { get; set; }
    public DateOnly? ActualStartDate { get; set; }
    public DateOnly? ActualFinishDate { get; set; }

    [Range(0, 999999999, ErrorMessage = "Units per day cannot be negative.")]
    public decimal UnitsPerDay { get; set; }

    public bool IsPrimary { get; set; }

    [StringLength(2000)]
    public string? Notes { get; set; }

    public FacadeActivity? FacadeActivity { get; set; }
    public Resource? Resource { get; set; }
    public ActivityResourceRequirement? ActivityResourceRequirement { get; set; }

    /// <summary>
    /// Subtracts actual from planned and clamps at zero: planned 100 and actual 40 give 60, while
    /// actual 120 gives 0, never -20.
    /// </summary>
    public decimal CalculateRemainingQuantity()
    {
        var remaining = PlannedQuantity - ActualQuantity;
        return remaining < decimal.Zero ? decimal.Zero : remaining;
    }

    /// <summary>
    /// Must be called after either quantity changes, because setting those properties does not
    /// update the stored remaining value.
    /// </summary>
    public void RecalculateRemainingQuantity()
    {
        RemainingQuantity = CalculateRemainingQuantity();
    }

    /// <summary>
    /// Strictly greater, so meeting the plan exactly returns false; it reports the overrun that the
    /// clamp in CalculateRemainingQuantity hides.
    /// </summary>
    public bool ActualQuantityExceedsPlanned()
    {
        return ActualQuantity > PlannedQuantity;
    }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // Both planned dates are non-nullable, so this check always runs; two unset dates are
        // equal and pass.
        if (PlannedFinishDate < PlannedStartDate)
        {
            yield return new ValidationResult(
                "Planned finish date must be on or after planned start date.",
                [nameof(PlannedFinishDate)]);
        }

        // Runs only when both actual dates are set, so an allocation that has started but not
        // finished is accepted.
        if (ActualStartDate is { } actualStart
            && ActualFinishDate is { } actualFinish
            && actualFinish < actualStart)
        {
            yield return new ValidationResult(
                "Actual finish date must be on or after actual start date.",
                [nameof(ActualFinishDate)]);
        }
    }
}
