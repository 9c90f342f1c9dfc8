/*
 * Describes a project document: its number, title, type, status, revision, parties and key dates,
 * and links to revisions, review history and RFIs. Attribute checks cover required text, length
 * limits and a ProjectId of at least 1. Validate adds rules that span several fields. When the
 * standard Validator runs this object, it calls Validate only after the attribute checks pass. A
 * new instance starts as a General document in Received status, with UTC creation time and empty
 * lists.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ProjectDocument : IValidatableObject
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    [Required, StringLength(80)]
    public string DocumentNumber { get; set; } = string.Empty;

    [Required, StringLength(250)]
    public string Title { get; set; } = string.Empty;

    public ProjectDocumentType DocumentType { get; set; } = ProjectDocumentType.General;

    public ProjectDocumentStatus Status { get; set; } = ProjectDocumentStatus.Received;

    [StringLength(150)]
    public string? Discipline { get; set; }

    [StringLength(150)]
    public string? Originator { get; set; }

    [StringLength(150)]
    public string? ResponsibleParty { get; set; }

    /// <summary>
    /// Not marked Required, so an empty revision string passes validation; only the 50-character
    /// limit applies.
    /// </summary>
    [StringLength(50)]
    public string Revision { get; set; } = string.Empty;

    public DateOnly? DateReceived { get; set; }
    public DateOnly? DateIssued { get; set; }
    public DateOnly? DueDate { get; set; }
    public DateOnly? ClosedDate { get; set; }

    [StringLength(2000)]
    public string? Notes { get; set; }

    public bool IsArchived { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }

    public Project? Project { get; set; }
    public ICollection<ProjectDocumentRevision> Revisions { get; set; } = new List<ProjectDocumentRevision>();
    public ICollection<ProjectDocumentReviewHistory> ReviewHistory { get; set; } = new List<ProjectDocumentReviewHistory>();
    public ICollection<ProjectRfi> LinkedRfis { get; set; } = new List<ProjectRfi>();

    /// <summary>
    /// Lazily yields every rule the document breaks, so one call can return several results, each
    /// tied to the property it names. It returns nothing when all dates agree with the status.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // Only Closed status requires a date; a ClosedDate on a document in any other status is
        // accepted.
        if (Status == ProjectDocumentStatus.Closed && ClosedDate is null)
        {
            yield return new ValidationResult(
                "Closed documents should have a closed date.",
                new[] { nameof(ClosedDate) });
        }

        // The received and issued dates are checked separately, so a due date before both yields
        // two errors. For example, a due date one day earlier than both the received and issued
        // dates fails both checks.
        if (DueDate is not null && DateReceived is not null && DueDate < DateReceived)
        {
            yield return new ValidationResult(
                "Due date must be on or after the received date.",
                new[] { nameof(DueDate) });
        }

        if (DueDate is not null && DateIssued is not null && DueDate < DateIssued)
        {
            yield return new ValidationResult(
                "Due date must be on or after the issued date.",
                new[] { nameof(DueDate) });
        }
    }
}
