/*
 * Header record for undoing an applied levelling scenario. It points to the scenario, the apply
 * audit being reversed and the project, and stamps who did the reversal and when. It counts rows
 * reversed and rows skipped, and its per-row detail is held in Rows.
 */
using System.ComponentModel.DataAnnotations;

namespace FacadePM.Domain.Entities;

public class ResourceLevellingReversalAudit
{
    public int Id { get; set; }

    [Range(1, int.MaxValue)]
    public int ResourceLevellingScenarioId { get; set; }

    [Range(1, int.MaxValue)]
    public int ResourceLevellingApplyAuditId { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    /// <summary>
    /// Defaults to the UTC time the object is constructed, so a caller that never sets it records
    /// the construction time.
    /// </summary>
    public DateTime ReversedAtUtc { get; set; } = DateTime.UtcNow;

    [Required]
    [StringLength(150)]
    public string ReversedBy { get; set; } = "System/User";

    /// <summary>
    /// RowsReversed and RowsSkipped are plain counts with no range check.
    /// </summary>
    public int RowsReversed { get; set; }

    public int RowsSkipped { get; set; }

    [StringLength(2000)]
    public string WarningSummary { get; set; } = string.Empty;

    [StringLength(2000)]
    public string? Notes { get; set; }

    public Project? Project { get; set; }
    public ResourceLevellingScenario? ResourceLevellingScenario { get; set; }
    public ResourceLevellingApplyAudit? ResourceLevellingApplyAudit { get; set; }
    public ICollection<ResourceLevellingReversalAuditRow> Rows { get; set; } = new List<ResourceLevellingReversalAuditRow>();
}
