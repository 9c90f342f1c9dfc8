/*
 * Holds one dated entry of a project calendar, flagged by IsWorkingDay as working or non-working,
 * with a required name of up to 200 characters, optional notes, and timestamps whose CreatedAt
 * defaults to UTC.
 */
using System.ComponentModel.DataAnnotations;

namespace FacadePM.Domain.Entities;

public class ProjectCalendarException
{
    public int Id { get; set; }

    public int ProjectCalendarId { get; set; }
    public ProjectCalendar? ProjectCalendar { get; set; }

    public DateOnly Date { get; set; }

    public bool IsWorkingDay { get; set; }

    [Required, StringLength(200)]
    public string Name { get; set; } = string.Empty;

    [StringLength(1000)]
    public string? Notes { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }
}
