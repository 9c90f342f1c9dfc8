/*
 * Represents one revision of a project document, with its label, review status, status date,
 * reviewer, comments and a flag for whether it is the current revision. It keeps both document and
 * project ids, each required to be at least 1, and collects review history entries that refer to
 * it.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ProjectDocumentRevision
{
    public int Id { get; set; }

    [Range(1, int.MaxValue)]
    public int ProjectDocumentId { get; set; }

    [Range(1, int.MaxValue)]
    public int ProjectId { get; set; }

    [Required, StringLength(50)]
    public string Revision { get; set; } = string.Empty;

    public ProjectDocumentStatus Status { get; set; } = ProjectDocumentStatus.Received;
    public DateOnly? ReviewDueDate { get; set; }

    [StringLength(150)]
    public string? ReviewedBy { get; set; }

    [StringLength(150)]
    public string? ResponsibleParty { get; set; }

    [StringLength(2000)]
    public string? Comments { get; set; }

    public DateTime StatusDate { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Marks this revision as the current one; the class places no limit on how many revisions of a
    /// document carry the flag.
    /// </summary>
    public bool IsCurrentRevision { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }

    public ProjectDocument? ProjectDocument { get; set; }
    public Project? Project { get; set; }
    public ICollection<ProjectDocumentReviewHistory> ReviewHistory { get; set; } = new List<ProjectDocumentReviewHistory>();
}
