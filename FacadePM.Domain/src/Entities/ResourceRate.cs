/*
 * A resource's rate over a period running from EffectiveFrom to an optional EffectiveTo, with a
 * unit text that defaults to per day. Validate rejects an end date that falls before the start.
 */
using System.ComponentModel.DataAnnotations;

namespace FacadePM.Domain.Entities;

public class ResourceRate : IValidatableObject
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a resource.")]
    public int ResourceId { get; set; }

    public DateOnly EffectiveFrom { get; set; }

    /// <summary>
    /// A null EffectiveTo leaves the period open-ended and skips the date check.
    /// </summary>
    public DateOnly? EffectiveTo { get; set; }

    /// <summary>
    /// Range allows 0 to 999999999, so a zero rate passes.
    /// </summary>
    [Range(0, 999999999, ErrorMessage = "Rate cannot be negative.")]
    public decimal Rate { get; set; }

    [Required]
    [StringLength(50)]
    public string RateUnit { get; set; } = "per day";

    [StringLength(200)]
    public string? SourceReference { get; set; }

    [StringLength(1000)]
    public string? Notes { get; set; }

    public Resource? Resource { get; set; }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        if (EffectiveTo.HasValue && EffectiveTo.Value < EffectiveFrom)
        {
            yield return new ValidationResult("Effective-to date must be on or after effective-from date.", [nameof(EffectiveTo)]);
        }
    }
}
