/*
 * A frozen copy of one activity as it stood when a baseline was captured. It holds the code, name
 * and location names as text, planned and actual dates, status, progress, durations and a
 * predecessor summary. Names are copied as text rather than linked, and only the baseline has a
 * reference here.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ScheduleBaselineActivitySnapshot
{
    public int Id { get; set; }

    [Range(1, int.MaxValue)]
    public int ScheduleBaselineId { get; set; }

    [Range(1, int.MaxValue)]
    public int ProjectId { get; set; }

    [Range(1, int.MaxValue)]
    public int ActivityId { get; set; }

    [Required]
    [StringLength(50)]
    public string ActivityCode { get; set; } = string.Empty;

    [Required]
    [StringLength(200)]
    public string ActivityName { get; set; } = string.Empty;

    [StringLength(150)]
    public string? BuildingName { get; set; }

    [StringLength(150)]
    public string? ElevationName { get; set; }

    [StringLength(150)]
    public string? ZoneName { get; set; }

    public DateOnly PlannedStart { get; set; }
    public DateOnly PlannedFinish { get; set; }
    public DateOnly? ActualStart { get; set; }
    public DateOnly? ActualFinish { get; set; }

    public ActivityStatus Status { get; set; }

    /// <summary>
    /// Range limits progress to 0 through 100 inclusive.
    /// </summary>
    [Range(0, 100)]
    public decimal ProgressPercent { get; set; }

    /// <summary>
    /// Calendar and working day durations are stored separately, with no check between them or
    /// against the dates.
    /// </summary>
    public int CalendarDayDuration { get; set; }
    public int WorkingDayDuration { get; set; }

    [StringLength(2000)]
    public string? PredecessorSummary { get; set; }

    public bool IsBlockedAtCapture { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public ScheduleBaseline? ScheduleBaseline { get; set; }
}
