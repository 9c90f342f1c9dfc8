/*
 * Stores a snapshot of an RFI at a status change: status and time, due, response and closed dates,
 * who acted, responsible party, response summary and comments. It holds both the RFI id and the
 * project id with navigations to each, and none of its ids carry range checks.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ProjectRfiHistory
{
    public int Id { get; set; }
    /// <summary>
    /// Both ids are set, so entries can be found by RFI or by project without a join.
    /// </summary>
    public int ProjectRfiId { get; set; }
    public int ProjectId { get; set; }

    public ProjectRfiStatus Status { get; set; } = ProjectRfiStatus.Open;
    public DateTime StatusDate { get; set; } = DateTime.UtcNow;
    public DateOnly? DueDate { get; set; }
    public DateOnly? ResponseDate { get; set; }
    public DateOnly? ClosedDate { get; set; }

    [StringLength(150)]
    public string? ActionBy { get; set; }

    [StringLength(150)]
    public string? ResponsibleParty { get; set; }

    [StringLength(4000)]
    public string? ResponseSummary { get; set; }

    [StringLength(2000)]
    public string? Comments { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public ProjectRfi? ProjectRfi { get; set; }
    public Project? Project { get; set; }
}
