/*
 * Snapshots one activity changed by a schedule-change apply: its old and new planned start and
 * finish, with the code, name, labels and reason copied as they stood, so the row reads on its
 * own.
 */
using System.ComponentModel.DataAnnotations;

namespace FacadePM.Domain.Entities;

public class ScheduleChangeApplyAuditRow
{
    public int Id { get; set; }
    [Range(1, int.MaxValue)] public int ScheduleChangeApplyAuditId { get; set; }
    [Range(1, int.MaxValue)] public int ActivityId { get; set; }
    /// <summary>
    /// Required rejects empty strings by default, so these empty defaults fail validation until
    /// they are set.
    /// </summary>
    [Required, StringLength(50)] public string ActivityCode { get; set; } = string.Empty;
    [Required, StringLength(200)] public string ActivityName { get; set; } = string.Empty;
    [Required, StringLength(100)] public string ClassificationLabel { get; set; } = string.Empty;
    [Required, StringLength(100)] public string RecoveryPriorityLabel { get; set; } = string.Empty;
    public DateOnly OldPlannedStart { get; set; }
    public DateOnly OldPlannedFinish { get; set; }
    public DateOnly NewPlannedStart { get; set; }
    public DateOnly NewPlannedFinish { get; set; }
    [StringLength(2000)] public string Reason { get; set; } = string.Empty;

    public ScheduleChangeApplyAudit? ScheduleChangeApplyAudit { get; set; }
    public FacadeActivity? Activity { get; set; }
}
