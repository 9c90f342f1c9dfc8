/*
 * Header record for applying a schedule change to a project. It holds who applied it and when, the
 * source proposal type, and the finish dates before the change and as proposed. It also holds the
 * working day improvement, counts of applied and skipped activities, and per-row detail in Rows.
 */
using System.ComponentModel.DataAnnotations;

namespace FacadePM.Domain.Entities;

public class ScheduleChangeApplyAudit
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    public DateTime AppliedAt { get; set; } = DateTime.UtcNow;

    [Required]
    [StringLength(150)]
    public string AppliedBy { get; set; } = "System/User";

    [Required]
    [StringLength(100)]
    public string SourceProposalType { get; set; } = "Schedule Change Proposal";

    public DateOnly? CurrentFinishBeforeApply { get; set; }

    public DateOnly? ProposedFinish { get; set; }

    /// <summary>
    /// Nullable, like the two finish dates above, so the audit can be saved without these figures.
    /// </summary>
    public int? WorkingDayImprovement { get; set; }

    public int ActivitiesApplied { get; set; }

    public int ActivitiesSkipped { get; set; }

    [StringLength(2000)]
    public string? Notes { get; set; }

    public Project? Project { get; set; }
    public ICollection<ScheduleChangeApplyAuditRow> Rows { get; set; } = new List<ScheduleChangeApplyAuditRow>();
}
