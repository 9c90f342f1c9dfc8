/*
 * A captured schedule baseline for a project, with a number, a capture stamp and author, an
 * archive flag, and the per-activity snapshots taken at capture held in ActivitySnapshots.
 */
using System.ComponentModel.DataAnnotations;

namespace FacadePM.Domain.Entities;

public class ScheduleBaseline
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    [Required]
    [StringLength(100)]
    public string BaselineNumber { get; set; } = string.Empty;

    /// <summary>
    /// CapturedAt and CreatedAt each default to the UTC time of construction; ArchivedAt and
    /// UpdatedAt stay null until set.
    /// </summary>
    public DateTime CapturedAt { get; set; } = DateTime.UtcNow;

    [Required]
    [StringLength(150)]
    public string CapturedBy { get; set; } = string.Empty;

    [StringLength(1000)]
    public string? Description { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public bool IsArchived { get; set; }

    public DateTime? ArchivedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    public Project? Project { get; set; }

    public ICollection<ScheduleBaselineActivitySnapshot> ActivitySnapshots { get; set; }
        = new List<ScheduleBaselineActivitySnapshot>();
}
