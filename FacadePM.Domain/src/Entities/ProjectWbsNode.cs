using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

/// <summary>
/// Formal Work Breakdown Structure node. The WBS hierarchy is the backbone of a
/// professional programme. Unlike Building, Elevation or Zone — which are analytical
/// breakdowns — the WBS describes *what work* the project must produce, structured so
/// that even a 30-storey facade produces a clean, executive-ready activity set.
/// </summary>
public class ProjectWbsNode
{
    /// <summary>
    /// Self-referencing hierarchy: a null ParentId makes this a root node, otherwise the node sits
    /// under Parent and appears in its Children.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// The range rejects the int default of 0, so an unselected project fails validation with this
    /// message.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    public int? ParentId { get; set; }

    /// <summary>
    /// Length is capped at 50 characters here; nothing in this class checks that codes are unique
    /// or follow the parent's code.
    /// </summary>
    [Required]
    [StringLength(50)]
    public string Code { get; set; } = string.Empty;

    [Required]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    [StringLength(1000)]
    public string? Description { get; set; }

    public int SortOrder { get; set; }

    public bool ManualCode { get; set; }

    public int? ResponsibleEmployeeId { get; set; }

    /// <summary>
    /// Archiving is a flag rather than a deletion, so children, activities and log entries remain
    /// linked.
    /// </summary>
    public bool IsArchived { get; set; }

    public DateTime CreatedUtc { get; set; }
    public DateTime? UpdatedUtc { get; set; }

    public Project? Project { get; set; }
    public ProjectWbsNode? Parent { get; set; }
    public Employee? ResponsibleEmployee { get; set; }
    public ICollection<ProjectWbsNode> Children { get; set; } = new List<ProjectWbsNode>();
    public ICollection<FacadeActivity> Activities { get; set; } = new List<FacadeActivity>();

    public ICollection<ActivityLogEntry> ActivityLogEntries { get; set; } = new List<ActivityLogEntry>();
}
