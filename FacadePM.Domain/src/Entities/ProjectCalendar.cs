/*
 * Defines a named working calendar: which weekdays are worked, its exceptions, whether it is the
 * default, archive and audit timestamps, and the projects that use it.
 */
using System.ComponentModel.DataAnnotations;

namespace FacadePM.Domain.Entities;

public class ProjectCalendar
{
    public int Id { get; set; }

    [Required]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    [StringLength(1000)]
    public string? Description { get; set; }

    public bool IsDefault { get; set; }

    public bool IsArchived { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? ArchivedAt { get; set; }

    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Bit mask of working weekdays, starting at the WeekdayMask.MondayToFriday constant.
    /// </summary>
    public int WorkingDaysMask { get; set; } = WeekdayMask.MondayToFriday;

    public ICollection<ProjectCalendarException> Exceptions { get; set; } = new List<ProjectCalendarException>();
    public ICollection<Project> Projects { get; set; } = new List<Project>();
}
