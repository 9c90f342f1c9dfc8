/*
 * Describes a project submittal: its number, title, type, status, priority, who submitted it, who
 * is responsible, the supplier, revision and key dates. It may link to one project document and
 * one RFI, and it keeps history entries. Attribute checks require the text fields and a ProjectId
 * of at least 1. Validate keeps the later dates from falling before DateSubmitted and requires a
 * ClosedDate when the status is Closed. A new submittal starts as a General, Submitted,
 * Normal-priority item.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ProjectSubmittal : IValidatableObject
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    [Required, StringLength(80)]
    public string SubmittalNumber { get; set; } = string.Empty;

    [Required, StringLength(250)]
    public string Title { get; set; } = string.Empty;

    [StringLength(4000)]
    public string? Description { get; set; }

    public ProjectSubmittalType SubmittalType { get; set; } = ProjectSubmittalType.General;
    public ProjectSubmittalStatus Status { get; set; } = ProjectSubmittalStatus.Submitted;
    public ProjectSubmittalPriority Priority { get; set; } = ProjectSubmittalPriority.Normal;

    [StringLength(150)]
    public string? Discipline { get; set; }

    [Required, StringLength(150)]
    public string SubmittedBy { get; set; } = string.Empty;

    [Required, StringLength(150)]
    public string ResponsibleParty { get; set; } = string.Empty;

    [StringLength(150)]
    public string? Supplier { get; set; }

    /// <summary>
    /// Defaults to the local date at construction; every date rule in Validate is measured against
    /// this value.
    /// </summary>
    public DateOnly DateSubmitted { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly? ReviewDueDate { get; set; }
    public DateOnly? ResponseDate { get; set; }
    public DateOnly? ClosedDate { get; set; }

    /// <summary>
    /// Not Required, so an empty revision string is accepted; only its length is limited.
    /// </summary>
    [StringLength(50)]
    public string Revision { get; set; } = string.Empty;

    [StringLength(4000)]
    public string? ResponseSummary { get; set; }

    /// <summary>
    /// Both links are optional and independent, so a submittal may point at a document, an RFI,
    /// both, or neither.
    /// </summary>
    public int? LinkedProjectDocumentId { get; set; }
    public int? LinkedProjectRfiId { get; set; }

    [StringLength(2000)]
    public string? Notes { get; set; }

    public bool IsArchived { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }

    public Project? Project { get; set; }
    public ProjectDocument? LinkedProjectDocument { get; set; }
    public ProjectRfi? LinkedProjectRfi { get; set; }
    public ICollection<ProjectSubmittalHistory> History { get; set; } = new List<ProjectSubmittalHistory>();

    /// <summary>
    /// Lazily yields each broken rule. Each of the three optional dates is compared with
    /// DateSubmitted only when it is set, so a submittal can return up to four results.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        if (ReviewDueDate is not null && ReviewDueDate < DateSubmitted)
        {
            yield return new ValidationResult(
                "Review due date must be on or after the submitted date.",
                new[] { nameof(ReviewDueDate) });
        }

        if (ResponseDate is not null && ResponseDate < DateSubmitted)
        {
            yield return new ValidationResult(
                "Response date must be on or after the submitted date.",
                new[] { nameof(ResponseDate) });
        }

        if (ClosedDate is not null && ClosedDate < DateSubmitted)
        {
            yield return new ValidationResult(
                "Closed date must be on or after the submitted date.",
                new[] { nameof(ClosedDate) });
        }

        // Only Closed status requires a date here; unlike ProjectRfi, no status requires a
        // ResponseDate.
        if (Status == ProjectSubmittalStatus.Closed && ClosedDate is null)
        {
            yield return new ValidationResult(
                "Closed submittals should have a closed date.",
                new[] { nameof(ClosedDate) });
        }
    }
}
