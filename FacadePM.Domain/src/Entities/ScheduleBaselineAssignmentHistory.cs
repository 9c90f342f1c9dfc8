/*
 * One log entry for a change to a project's baseline assignment. It records the assignment type,
 * the previous and new baseline ids and names, the change type, when the change happened, who made
 * it and why.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ScheduleBaselineAssignmentHistory
{
    public int Id { get; set; }

    [Range(1, int.MaxValue)]
    public int ProjectId { get; set; }

    public ScheduleBaselineAssignmentType AssignmentType { get; set; }

    /// <summary>
    /// Either side may be null, as when there is no previous baseline or no new one.
    /// </summary>
    public int? PreviousScheduleBaselineId { get; set; }

    [StringLength(100)]
    public string? PreviousBaselineName { get; set; }

    public int? NewScheduleBaselineId { get; set; }

    [StringLength(100)]
    public string? NewBaselineName { get; set; }

    public ScheduleBaselineAssignmentChangeType ChangeType { get; set; }

    public DateTime ChangedAt { get; set; } = DateTime.UtcNow;

    public int? ChangedByUserId { get; set; }

    [StringLength(150)]
    public string? ChangedBy { get; set; }

    [StringLength(1000)]
    public string? Reason { get; set; }

    public Project? Project { get; set; }
    public ScheduleBaseline? PreviousScheduleBaseline { get; set; }
    public ScheduleBaseline? NewScheduleBaseline { get; set; }
}
