using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

/// <summary>
/// A planning dependency between two activities of one project as the dependency register shows it:
/// a view of a <see cref="FacadeActivityRelationship"/>, with the same id and type values; not a table.
/// </summary>
public class ActivityDependency
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a predecessor activity.")]
    public int PredecessorActivityId { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a successor activity.")]
    public int SuccessorActivityId { get; set; }

    public ActivityDependencyType DependencyType { get; set; }

    [Range(-3650, 3650, ErrorMessage = "Lag must be between -3650 and 3650 days.")]
    public int LagDays { get; set; }

    [StringLength(1000)]
    public string? Notes { get; set; }

    public bool IsArchived { get; set; }

    public DateTime? ArchivedAt { get; set; }

    public DateTime CreatedUtc { get; set; }
    public DateTime? UpdatedUtc { get; set; }

    public Project? Project { get; set; }
    public FacadeActivity? PredecessorActivity { get; set; }
    public FacadeActivity? SuccessorActivity { get; set; }
}
