/*
 * Records a dependency link between two activities in one project: which activity precedes and
 * which follows, the relationship type, a lag in days measured on a chosen lag basis, notes, an
 * archive flag and audit timestamps.
 */
using System.ComponentModel.DataAnnotations;
using System.Numerics;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class FacadeActivityRelationship
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a predecessor activity.")]
    public int PredecessorActivityId { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a successor activity.")]
    public int SuccessorActivityId { get; set; }

    public ActivityRelationshipType RelationshipType { get; set; }

    /// <summary>
    /// Negative lag down to -3650 days is allowed, letting a successor overlap its predecessor.
    /// </summary>
    [Range(-3650, 3650, ErrorMessage = "Lag must be between -3650 and 3650 days.")]
    public int LagDays { get; set; }

    public ScheduleLagBasis LagBasis { get; set; }

    [StringLength(2000)]
    public string? Notes { get; set; }

    /// <summary>Archived links stay in the dependency register and are skipped by every schedule reader.</summary>
    public bool IsArchived { get; set; }

    public DateTime? ArchivedAt { get; set; }

    /// <summary>
    /// Has no default here, so it stays DateTime.MinValue unless set.
    /// </summary>
    public DateTime CreatedUtc { get; set; }

    public DateTime? UpdatedUtc { get; set; }

    public Project? Project { get; set; }
    public FacadeActivity? PredecessorActivity { get; set; }
    public FacadeActivity? SuccessorActivity { get; set; }
}
