/*
 * Links a component resource into a crew resource with a quantity and an effective period.
 * Validate rejects a crew listed as its own member and an effective period that ends before it
 * starts.
 */
using System.ComponentModel.DataAnnotations;

namespace FacadePM.Domain.Entities;

public class ResourceCrewMember : IValidatableObject
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a crew resource.")]
    public int CrewResourceId { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a component resource.")]
    public int ComponentResourceId { get; set; }

    /// <summary>
    /// The lower bound of 0.01 makes zero invalid; the default of 1 lets a new link pass without
    /// being set.
    /// </summary>
    [Range(0.01, 999999999, ErrorMessage = "Quantity must be greater than zero.")]
    public decimal Quantity { get; set; } = 1m;

    [StringLength(120)]
    public string? Responsibility { get; set; }

    public DateOnly EffectiveFrom { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly? EffectiveTo { get; set; }
    public bool IsActive { get; set; } = true;

    [StringLength(1000)]
    public string? Notes { get; set; }

    public bool IsArchived { get; set; }
    public DateTime? ArchivedAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    public Resource? CrewResource { get; set; }
    public Resource? ComponentResource { get; set; }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // The id check stops two unset ids, both zero, from producing this message; the Range
        // attributes report those. Only a direct self-reference is caught here.
        if (CrewResourceId == ComponentResourceId && CrewResourceId > 0)
        {
            yield return new ValidationResult(
                "A crew cannot contain itself.",
                [nameof(ComponentResourceId)]);
        }

        // EffectiveFrom always has a value, so only a set EffectiveTo is compared; equal dates
        // pass.
        if (EffectiveTo is { } effectiveTo && effectiveTo < EffectiveFrom)
        {
            yield return new ValidationResult(
                "Effective-to date must be on or after effective-from date.",
                [nameof(EffectiveTo)]);
        }
    }
}
