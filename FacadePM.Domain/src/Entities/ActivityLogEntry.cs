using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

/// <summary>
/// A note or feedback entry scoped to a project, and optionally to one activity or WBS node.
/// </summary>
public class ActivityLogEntry
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    public int? FacadeActivityId { get; set; }

    public int? WbsNodeId { get; set; }

    public ActivityLogEntryType EntryType { get; set; }

    [Required]
    [StringLength(4000)]
    public string Body { get; set; } = string.Empty;

    public int CreatedByUserId { get; set; }

    /// <summary>
    /// The author's display name as it was when the entry was written.
    /// </summary>
    [StringLength(200)]
    public string CreatedByName { get; set; } = string.Empty;

    public DateTime CreatedAtUtc { get; set; }

    public Project? Project { get; set; }
    public FacadeActivity? FacadeActivity { get; set; }
    public ProjectWbsNode? WbsNode { get; set; }
}
