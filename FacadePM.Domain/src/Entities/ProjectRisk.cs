/*
 * Describes a project risk: its text, category, status and treatment, three probability and impact
 * pairs with their scores, owner, dates and an exposure window. The risk may attach to a WBS node
 * and a facade activity, and it keeps treatment actions and review history. The scores and
 * exposure duration are derived on read and never stored in fields. Validate checks date order,
 * the closed-status date, and what each exposure date source needs. Defaults give inherent 3x3,
 * residual 2x2 and target 1x2.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ProjectRisk : IValidatableObject
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    public int? WbsNodeId { get; set; }
    public int? FacadeActivityId { get; set; }

    [Required, StringLength(50)]
    public string RiskNumber { get; set; } = string.Empty;

    [Required, StringLength(250)]
    public string Title { get; set; } = string.Empty;

    [Required, StringLength(4000)]
    public string Description { get; set; } = string.Empty;

    [StringLength(2000)]
    public string? Cause { get; set; }

    [StringLength(2000)]
    public string? Consequence { get; set; }

    public RiskCategory Category { get; set; } = RiskCategory.Other;
    public RiskStatus Status { get; set; } = RiskStatus.Open;
    public RiskTreatmentStrategy TreatmentStrategy { get; set; } = RiskTreatmentStrategy.Reduce;

    /// <summary>
    /// Each probability and impact value must be between 1 and 5, so every derived score lies
    /// between 1 and 25.
    /// </summary>
    [Range(1, 5)]
    public int InherentProbability { get; set; } = 3;

    [Range(1, 5)]
    public int InherentImpact { get; set; } = 3;

    [Range(1, 5)]
    public int ResidualProbability { get; set; } = 2;

    [Range(1, 5)]
    public int ResidualImpact { get; set; } = 2;

    [Range(1, 5)]
    public int TargetProbability { get; set; } = 1;

    [Range(1, 5)]
    public int TargetImpact { get; set; } = 2;

    [Required, StringLength(150)]
    public string RiskOwner { get; set; } = string.Empty;

    [StringLength(150)]
    public string? AccountableManager { get; set; }

    public DateOnly IdentifiedDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly? ReviewDueDate { get; set; }
    public DateOnly? ClosedDate { get; set; }
    public RiskExposureDateSource ExposureDateSource { get; set; }
    public DateOnly? ExposureStartDate { get; set; }
    public DateOnly? ExposureFinishDate { get; set; }

    /// <summary>
    /// Counts days inclusively from start to finish, so the same day gives 1, and day numbers 100
    /// and 102 give 3. It is null unless both dates are set, and NotMapped keeps it out of the
    /// mapped columns.
    /// </summary>
    [NotMapped]
    public int? ExposureDurationDays => ExposureStartDate is not null && ExposureFinishDate is not null
        ? ExposureFinishDate.Value.DayNumber - ExposureStartDate.Value.DayNumber + 1
        : null;

    [StringLength(1000)]
    public string? ExposureOverrideReason { get; set; }

    [StringLength(4000)]
    public string? TreatmentPlan { get; set; }

    [StringLength(2000)]
    public string? ContingencyPlan { get; set; }

    public bool IsArchived { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAtUtc { get; set; }

    /// <summary>
    /// Probability times impact. With the defaults, the inherent score is 3x3=9, the residual score
    /// is 2x2=4 and the target score is 1x2=2.
    /// </summary>
    public int InherentScore => InherentProbability * InherentImpact;

    public int ResidualScore => ResidualProbability * ResidualImpact;

    public int TargetScore => TargetProbability * TargetImpact;

    public Project? Project { get; set; }
    public ProjectWbsNode? WbsNode { get; set; }
    public FacadeActivity? FacadeActivity { get; set; }
    public ICollection<RiskTreatmentAction> TreatmentActions { get; set; } = new List<RiskTreatmentAction>();
    public ICollection<ProjectRiskReviewHistory> ReviewHistory { get; set; } = new List<ProjectRiskReviewHistory>();

    /// <summary>
    /// Lazily yields each broken rule, so several results can come back at once. Checks on optional
    /// dates are skipped when those dates are null.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        if (ReviewDueDate is not null && ReviewDueDate < IdentifiedDate)
        {
            yield return new ValidationResult(
                "Review due date cannot be before the identified date.",
                new[] { nameof(ReviewDueDate) });
        }

        if (ClosedDate is not null && ClosedDate < IdentifiedDate)
        {
            yield return new ValidationResult(
                "Closed date cannot be before the identified date.",
                new[] { nameof(ClosedDate) });
        }

        if (Status == RiskStatus.Closed && ClosedDate is null)
        {
            yield return new ValidationResult(
                "Closed risks require a closed date.",
                new[] { nameof(ClosedDate) });
        }

        // Runs only when both ends are set; a finish before the start would otherwise make
        // ExposureDurationDays zero or negative.
        if (ExposureStartDate is not null && ExposureFinishDate is not null && ExposureFinishDate < ExposureStartDate)
        {
            yield return new ValidationResult(
                "Exposure finish cannot be before exposure start.",
                new[] { nameof(ExposureFinishDate) });
        }

        // A LinkedActivity source needs FacadeActivityId. The class only checks that the id is
        // set, not that the activity exists.
        if (ExposureDateSource == RiskExposureDateSource.LinkedActivity && FacadeActivityId is null)
        {
            yield return new ValidationResult(
                "Linked-activity exposure requires a related activity.",
                new[] { nameof(FacadeActivityId) });
        }

        // A ManualOverride source needs a start date and a reason that is not blank; whitespace
        // counts as missing. The finish date stays optional, so ExposureDurationDays can be null
        // under a manual override.
        if (ExposureDateSource == RiskExposureDateSource.ManualOverride)
        {
            if (ExposureStartDate is null)
            {
                yield return new ValidationResult(
                    "Manual exposure requires an exposure start date.",
                    new[] { nameof(ExposureStartDate) });
            }

            if (string.IsNullOrWhiteSpace(ExposureOverrideReason))
            {
                yield return new ValidationResult(
                    "Manual exposure requires an override reason.",
                    new[] { nameof(ExposureOverrideReason) });
            }
        }
    }
}
