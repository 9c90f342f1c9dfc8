/*
 * An action raised against a project risk, with a number, description, owner, status, due and
 * completed dates, and an archive flag. Validate enforces one rule: a Completed action must carry
 * a completed date.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class RiskTreatmentAction : IValidatableObject
{
    public int Id { get; set; }

    public int ProjectRiskId { get; set; }

    [Required]
    [StringLength(50)]
    public string ActionNumber { get; set; } = string.Empty;

    [Required]
    [StringLength(2000)]
    public string Description { get; set; } = string.Empty;

    [Required]
    [StringLength(150)]
    public string ActionOwner { get; set; } = string.Empty;

    public int ProjectId { get; set; }

    public RiskActionStatus Status { get; set; }

    public DateOnly? DueDate { get; set; }

    public DateOnly? CompletedDate { get; set; }

    [StringLength(2000)]
    public string? EvidenceOrNotes { get; set; }

    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    public bool IsArchived { get; set; }

    /// <summary>
    /// Nullable with no default, unlike CreatedAtUtc, which is stamped when the object is
    /// constructed.
    /// </summary>
    public DateTime? UpdatedAtUtc { get; set; }

    public ProjectRisk? ProjectRisk { get; set; }
    public Project? Project { get; set; }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // Only the Completed status is checked. Other statuses may hold or omit CompletedDate, and
        // DueDate is never compared.
        if (Status == RiskActionStatus.Completed)
        {
            if (!CompletedDate.HasValue)
            {
                yield return new ValidationResult("Completed actions require a completed date.", [nameof(CompletedDate)]);
            }
        }
    }
}
