/*
 * A follow-up action raised from a safety observation, holding its number, description,
 * responsible party, status, due and completed dates, and an archive flag. It has no Validate
 * method, so only the attribute rules apply, including that the observation and project ids each
 * be at least 1.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class SafetyAction
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a safety observation.")]
    public int SafetyObservationId { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    [Required]
    [StringLength(50)]
    public string ActionNumber { get; set; } = string.Empty;

    [Required]
    [StringLength(2000)]
    public string Description { get; set; } = string.Empty;

    [Required]
    [StringLength(150)]
    public string ResponsibleParty { get; set; } = string.Empty;

    public SafetyActionStatus Status { get; set; }

    public DateOnly? DueDate { get; set; }

    public DateOnly? CompletedDate { get; set; }

    [StringLength(2000)]
    public string? Notes { get; set; }

    /// <summary>
    /// Defaults to the UTC time of construction; UpdatedAt stays null until it is set.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public bool IsArchived { get; set; }

    public DateTime? UpdatedAt { get; set; }

    public SafetyObservation? SafetyObservation { get; set; }

    public Project? Project { get; set; }
}
