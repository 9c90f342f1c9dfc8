/*
 * Records one review step of a project document: the revision label, the status and when it was
 * set, the review due date, the reviewer, the responsible party and comments. It carries both the
 * document id and the project id, each required to be at least 1, plus navigations to both.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ProjectDocumentReviewHistory
{
    public int Id { get; set; }

    [Range(1, int.MaxValue)]
    public int ProjectDocumentId { get; set; }

    [Range(1, int.MaxValue)]
    public int ProjectId { get; set; }

    /// <summary>
    /// Optional, so a history entry can exist without pointing at a specific revision row; the
    /// required Revision string still records the label.
    /// </summary>
    public int? ProjectDocumentRevisionId { get; set; }

    [Required, StringLength(50)]
    public string Revision { get; set; } = string.Empty;

    public ProjectDocumentStatus Status { get; set; } = ProjectDocumentStatus.Received;

    public DateTime StatusDate { get; set; } = DateTime.UtcNow;
    public DateOnly? ReviewDueDate { get; set; }

    [StringLength(150)]
    public string? ReviewedBy { get; set; }

    [StringLength(150)]
    public string? ResponsibleParty { get; set; }

    [StringLength(2000)]
    public string? Comments { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public ProjectDocument? ProjectDocument { get; set; }
    public Project? Project { get; set; }
    public ProjectDocumentRevision? ProjectDocumentRevision { get; set; }
}
