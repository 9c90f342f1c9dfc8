using System.ComponentModel.DataAnnotations;

namespace FacadePM.Domain.Entities;

/// <summary>
/// Lightweight apply history record for Resource Levelling. Stores summary information
/// about what was applied to live project allocations and when, without snapshotting
/// full live programme data or duplicating scenario rows.
/// </summary>
public class ResourceLevellingApplyAudit
{
    public int Id { get; set; }

    /// <summary>
    /// No custom message is given, so a missing scenario id fails with the default range message.
    /// </summary>
    [Range(1, int.MaxValue)]
    public int ResourceLevellingScenarioId { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    /// <summary>
    /// These counts are stored as given, with no range check, and do not have to match the number
    /// of Rows.
    /// </summary>
    public int RowsApplied { get; set; }

    public int RowsSkipped { get; set; }

    public DateTime AppliedAtUtc { get; set; } = DateTime.UtcNow;

    [Required]
    [StringLength(150)]
    public string AppliedBy { get; set; } = "System/User";

    /// <summary>
    /// Not nullable: an apply with no warnings stores an empty string rather than null.
    /// </summary>
    [StringLength(2000)]
    public string WarningSummary { get; set; } = string.Empty;

    [StringLength(2000)]
    public string? Notes { get; set; }

    public Project? Project { get; set; }

    public ResourceLevellingScenario? ResourceLevellingScenario { get; set; }

    public ICollection<ResourceLevellingApplyAuditRow> Rows { get; set; } = new List<ResourceLevellingApplyAuditRow>();
}
