/*
 * Tracks one inspection-and-test-plan or handover item for a project: its number, type, title, who
 * requires it, who is responsible, status, target and completed dates, an evidence reference and
 * notes. The item can optionally point at a building, elevation, zone, activity, quality
 * inspection or quality defect. Validate adds one date rule beyond the attributes.
 */
using System.ComponentModel.DataAnnotations;
using System.Numerics;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ItpHandoverItem : IValidatableObject
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    /// <summary>
    /// These six location and source links are all optional, so an item may hang off any of them or
    /// only the project.
    /// </summary>
    public int? BuildingId { get; set; }

    public int? ElevationId { get; set; }

    public int? ZoneId { get; set; }

    public int? FacadeActivityId { get; set; }

    public int? QualityInspectionId { get; set; }

    public int? QualityDefectId { get; set; }

    [Required]
    [StringLength(50)]
    public string ItemNumber { get; set; } = string.Empty;

    /// <summary>
    /// New items default to the ItpChecklist type.
    /// </summary>
    public ItpHandoverItemType ItemType { get; set; } = ItpHandoverItemType.ItpChecklist;

    [Required]
    [StringLength(200)]
    public string Title { get; set; } = string.Empty;

    [Required]
    [StringLength(150)]
    public string RequiredBy { get; set; } = string.Empty;

    [Required]
    [StringLength(150)]
    public string ResponsibleParty { get; set; } = string.Empty;

    public ItpHandoverStatus Status { get; set; }

    public DateOnly? TargetDate { get; set; }

    public DateOnly? CompletedDate { get; set; }

    [StringLength(300)]
    public string? EvidenceReference { get; set; }

    [StringLength(2000)]
    public string? Description { get; set; }

    [StringLength(2000)]
    public string? Notes { get; set; }

    /// <summary>
    /// CreatedAt defaults to UTC now, while UpdatedAt stays null until set.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public bool IsArchived { get; set; }

    public DateTime? UpdatedAt { get; set; }

    public Project? Project { get; set; }
    public Building? Building { get; set; }
    public Elevation? Elevation { get; set; }
    public Zone? Zone { get; set; }
    public FacadeActivity? FacadeActivity { get; set; }
    public QualityInspection? QualityInspection { get; set; }
    public QualityDefect? QualityDefect { get; set; }

    /// <summary>
    /// Compares only when both dates are set; equal dates pass, and a missing target or completion
    /// date is never an error.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        if (TargetDate.HasValue && CompletedDate.HasValue && CompletedDate.Value < TargetDate.Value)
        {
            yield return new ValidationResult(
                "Completed date should be on or after the target date.",
                new[] { nameof(CompletedDate) });
        }
    }
}
