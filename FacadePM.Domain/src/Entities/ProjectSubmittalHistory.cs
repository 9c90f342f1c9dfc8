/*
 * Stores a snapshot of a submittal at a status change: status and time, review due, response and
 * closed dates, who acted, the responsible party, the response summary and comments. It keeps both
 * the submittal id and the project id with navigations to each.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ProjectSubmittalHistory
{
    public int Id { get; set; }
    public int ProjectSubmittalId { get; set; }
    public int ProjectId { get; set; }

    public ProjectSubmittalStatus Status { get; set; } = ProjectSubmittalStatus.Submitted;
    public DateTime StatusDate { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// These nullable dates copy the submittal's values at that moment, so later edits to the
    /// submittal do not change past entries.
    /// </summary>
    public DateOnly? ReviewDueDate { get; set; }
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

    public ProjectSubmittal? ProjectSubmittal { get; set; }
    public Project? Project { get; set; }
}
