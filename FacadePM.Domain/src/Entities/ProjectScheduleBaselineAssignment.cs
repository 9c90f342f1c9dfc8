/*
 * Records that a schedule baseline was assigned to a project, with the assignment type (Project by
 * default), when and by whom it was made, and an optional reason. Both the project id and the
 * baseline id must be at least 1.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ProjectScheduleBaselineAssignment
{
    public int Id { get; set; }

    [Range(1, int.MaxValue)]
    public int ProjectId { get; set; }

    public ScheduleBaselineAssignmentType AssignmentType { get; set; } =
        ScheduleBaselineAssignmentType.Project;

    [Range(1, int.MaxValue)]
    public int ScheduleBaselineId { get; set; }

    public DateTime AssignedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// The assigner can be stored as a user id, as a name, or both; each is optional.
    /// </summary>
    public int? AssignedByUserId { get; set; }

    [StringLength(150)]
    public string? AssignedBy { get; set; }

    [StringLength(1000)]
    public string? Reason { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }

    public Project? Project { get; set; }
    public ScheduleBaseline? ScheduleBaseline { get; set; }
}
