/*
 * Overrides a resource's usual capacity for a date range, either as a period at the default
 * exception type or as a reduced or additional capacity. Validate checks the range order and, for
 * every type except the default one, requires a positive capacity per day.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ResourceAvailabilityException : IValidatableObject
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a resource.")]
    public int ResourceId { get; set; }

    public ResourceAvailabilityExceptionType ExceptionType { get; set; }

    public DateOnly StartDate { get; set; }
    public DateOnly FinishDate { get; set; }

    /// <summary>Per-day capacity. Null uses the resource <c>StandardCapacityPerDay</c>; 0 means unavailable; positive adjusts/additional capacity.</summary>
    [Range(0, 999999999, ErrorMessage = "Capacity/day cannot be negative.")]
    public decimal? CapacityPerDay { get; set; }

    [StringLength(200)]
    public string? Reason { get; set; }

    [StringLength(1000)]
    public string? Notes { get; set; }

    public Resource? Resource { get; set; }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        if (FinishDate < StartDate)
        {
            yield return new ValidationResult(
                "Finish date must be on or after start date.",
                [nameof(FinishDate)]);
        }

        // The default enum value is exempt; every other exception type must carry a capacity.
        if (ExceptionType != default(ResourceAvailabilityExceptionType))
        {
            // Null and zero both fail, so for these types the zero that the property comment
            // describes as unavailable is rejected; only the default type may leave capacity null
            // or zero.
            if (CapacityPerDay is null or <= 0)
            {
                yield return new ValidationResult(
                    "Capacity/day is required for reduced or additional capacity periods.",
                    [nameof(CapacityPerDay)]);
            }
        }
    }
}
