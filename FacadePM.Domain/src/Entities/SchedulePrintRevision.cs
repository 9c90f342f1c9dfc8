/*
 * Describes one issued revision of a project's printed schedule, with its code, issue and data
 * dates, the names of who prepared, checked and approved it, and an archive flag.
 */
using System.ComponentModel.DataAnnotations;

namespace FacadePM.Domain.Entities;

public class SchedulePrintRevision
{
    public int Id { get; set; }
    [Range(1, int.MaxValue)] public int ProjectId { get; set; }
    [Required, StringLength(30)] public string RevisionCode { get; set; } = string.Empty;
    [Required, StringLength(300)] public string Description { get; set; } = string.Empty;
    public DateOnly IssueDate { get; set; }
    public DateOnly? DataDate { get; set; }
    /// <summary>
    /// New revisions start with the free-text status "For Review"; any string up to 80 characters
    /// is accepted.
    /// </summary>
    [Required, StringLength(80)] public string IssueStatus { get; set; } = "For Review";
    [StringLength(120)] public string? PreparedBy { get; set; }
    [StringLength(120)] public string? CheckedBy { get; set; }
    [StringLength(120)] public string? ApprovedBy { get; set; }
    public bool IsArchived { get; set; }
    public DateTime? ArchivedAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    public Project? Project { get; set; }
}
