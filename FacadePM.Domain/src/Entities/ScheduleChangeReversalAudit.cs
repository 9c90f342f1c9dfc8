/*
 * Logs one reversal of a schedule-change apply for a project: how many activities were put back
 * and how many were skipped, with a warning summary and who reversed it and when.
 */
using System.ComponentModel.DataAnnotations;

namespace FacadePM.Domain.Entities;

public class ScheduleChangeReversalAudit
{
    public int Id { get; set; }
    [Range(1, int.MaxValue)] public int ScheduleChangeApplyAuditId { get; set; }
    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")] public int ProjectId { get; set; }
    public int ActivitiesReversed { get; set; }
    public int ActivitiesSkipped { get; set; }
    [StringLength(2000)] public string WarningSummary { get; set; } = string.Empty;
    [StringLength(2000)] public string? Notes { get; set; }
    /// <summary>
    /// Defaults to the UTC time at construction.
    /// </summary>
    public DateTime ReversedAt { get; set; } = DateTime.UtcNow;
    [Required, StringLength(150)] public string ReversedBy { get; set; } = "System/User";

    public ScheduleChangeApplyAudit? ScheduleChangeApplyAudit { get; set; }
    public Project? Project { get; set; }
}
