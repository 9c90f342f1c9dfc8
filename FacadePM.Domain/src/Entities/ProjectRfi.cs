/*
 * Describes a request for information on a project: number, title, question, status, priority, who
 * raised it, who must answer, and key dates. It may link to one project document and keeps a list
 * of history entries. Attribute checks require the text fields and a ProjectId of at least 1, and
 * Validate enforces date order and the dates that the Answered and Closed statuses need. A new RFI
 * starts Open with Normal priority.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ProjectRfi : IValidatableObject
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    [Required, StringLength(80)]
    public string RfiNumber { get; set; } = string.Empty;

    [Required, StringLength(250)]
    public string Title { get; set; } = string.Empty;

    [Required, StringLength(4000)]
    public string Question { get; set; } = string.Empty;

    public ProjectRfiStatus Status { get; set; } = ProjectRfiStatus.Open;
    public ProjectRfiPriority Priority { get; set; } = ProjectRfiPriority.Normal;

    [StringLength(150)]
    public string? Discipline { get; set; }

    [Required, StringLength(150)]
    public string RaisedBy { get; set; } = string.Empty;

    [Required, StringLength(150)]
    public string ResponsibleParty { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to the local calendar date when the object is built, while CreatedAt uses UTC, so
    /// near midnight the two can fall on different days.
    /// </summary>
    public DateOnly DateRaised { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly? DueDate { get; set; }
    public DateOnly? ResponseDate { get; set; }
    public DateOnly? ClosedDate { get; set; }

    [StringLength(4000)]
    public string? ResponseSummary { get; set; }

    public int? LinkedProjectDocumentId { get; set; }

    [StringLength(2000)]
    public string? Notes { get; set; }

    public bool IsArchived { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }

    public Project? Project { get; set; }
    public ProjectDocument? LinkedProjectDocument { get; set; }
    public ICollection<ProjectRfiHistory> History { get; set; } = new List<ProjectRfiHistory>();

    /// <summary>
    /// Lazily yields each broken rule. The first three compare an optional date with DateRaised and
    /// are skipped when that date is null; the last two require a date for a given status. One RFI
    /// can produce several results.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        if (DueDate is not null && DueDate < DateRaised)
        {
            yield return new ValidationResult(
                "Due date must be on or after the raised date.",
                new[] { nameof(DueDate) });
        }

        if (ResponseDate is not null && ResponseDate < DateRaised)
        {
            yield return new ValidationResult(
                "Response date must be on or after the raised date.",
                new[] { nameof(ResponseDate) });
        }

        if (ClosedDate is not null && ClosedDate < DateRaised)
        {
            yield return new ValidationResult(
                "Closed date must be on or after the raised date.",
                new[] { nameof(ClosedDate) });
        }

        // An Answered RFI needs a ResponseDate, and a Closed one needs a ClosedDate. A Closed RFI
        // without a response date is accepted, because only Answered status checks it.
        if (Status == ProjectRfiStatus.Answered && ResponseDate is null)
        {
            yield return new ValidationResult(
                "Answered RFIs should have a response date.",
                new[] { nameof(ResponseDate) });
        }

        if (Status == ProjectRfiStatus.Closed && ClosedDate is null)
        {
            yield return new ValidationResult(
                "Closed RFIs should have a closed date.",
                new[] { nameof(ClosedDate) });
        }
    }
}
