/*
 * Holds a named qualification for a resource with optional issue and expiry dates. The helper
 * methods answer expiry questions against a supplied date, and Validate keeps expiry on or after
 * issue.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ResourceCompetency : IValidatableObject
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a resource.")]
    public int ResourceId { get; set; }

    [Required]
    [StringLength(150)]
    public string Name { get; set; } = string.Empty;

    [Required]
    [StringLength(80)]
    public string CompetencyType { get; set; } = string.Empty;

    [StringLength(120)]
    public string? Reference { get; set; }

    public DateOnly? IssueDate { get; set; }
    public DateOnly? ExpiryDate { get; set; }
    public ResourceCompetencyVerificationState VerificationState { get; set; }

    [StringLength(1000)]
    public string? Notes { get; set; }

    public Resource? Resource { get; set; }

    /// <summary>
    /// Strictly before asOf, so a competency whose expiry date is asOf itself still counts as
    /// valid; no expiry date means never expired.
    /// </summary>
    public bool IsExpired(DateOnly asOf)
    {
        return ExpiryDate is { } expiry && expiry < asOf;
    }

    /// <summary>
    /// Both ends are inclusive: with 30 days, expiries from asOf through asOf plus 30 match. An
    /// already expired item or one with no expiry date returns false, and a negative days value
    /// leaves an empty window.
    /// </summary>
    public bool ExpiresWithin(DateOnly asOf, int days)
    {
        return ExpiryDate is { } expiry && expiry >= asOf && expiry <= asOf.AddDays(days);
    }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        if (IssueDate is { } issue && ExpiryDate is { } expiry && expiry < issue)
        {
            yield return new ValidationResult(
                "Expiry date must be on or after issue date.",
                [nameof(ExpiryDate)]);
        }
    }
}
