/*
 * Records how much of a resource was actually used on one activity on one day, with idle and
 * overtime amounts beside it. Attribute ranges reject negative amounts and unset ids, and Validate
 * rejects an unset usage date.
 */
using System.ComponentModel.DataAnnotations;

namespace FacadePM.Domain.Entities;

public class ResourceActualUsage : IValidatableObject
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a resource.")]
    public int ResourceId { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select an activity.")]
    public int FacadeActivityId { get; set; }

    /// <summary>
    /// Has no initialiser, so it stays at DateOnly's default (its minimum value) until assigned.
    /// </summary>
    public DateOnly UsageDate { get; set; }

    [Range(0, 999999999, ErrorMessage = "Actual quantity cannot be negative.")]
    public decimal ActualQuantity { get; set; }

    [Range(0, 999999999, ErrorMessage = "Idle quantity cannot be negative.")]
    public decimal IdleQuantity { get; set; }

    [Range(0, 999999999, ErrorMessage = "Overtime cannot be negative.")]
    public decimal OvertimeQuantity { get; set; }

    [StringLength(200)]
    public string? DowntimeReason { get; set; }

    [StringLength(150)]
    public string? EnteredBy { get; set; }

    [StringLength(1000)]
    public string? Notes { get; set; }

    /// <summary>
    /// Both timestamps are set to UTC now at construction; nothing here refreshes UpdatedAtUtc on
    /// later edits.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    public Resource? Resource { get; set; }
    public FacadeActivity? FacadeActivity { get; set; }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // Treats the default date as missing, since a non-nullable DateOnly is never null and
        // Required alone would not catch it.
        if (UsageDate == default)
        {
            yield return new ValidationResult("Usage date is required.", [nameof(UsageDate)]);
        }
    }
}
