/*
 * Records a non-conformance against contractor work, always tied to a project and optionally
 * narrowed to a building, elevation, zone, activity or source inspection. Attribute rules check
 * required text and lengths, and Validate adds cross-field date rules, each attaching its message
 * to the date field that failed.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

/// <summary>
/// Non-conformance with contractor work. Mirrors R1-QM-01-06-QUAL-DEF-TEMPLATE: always linked to a project,
/// optionally scoped to building / elevation / zone, activity, and a source inspection.
/// </summary>
public class QualityDefect : IValidatableObject
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    public int? BuildingId { get; set; }
    public int? ElevationId { get; set; }
    public int? ZoneId { get; set; }
    public int? FacadeActivityId { get; set; }

    /// <summary>Inspection that recorded or triggered this defect (optional).</summary>
    public int? QualityInspectionId { get; set; }

    [Required]
    [StringLength(50)]
    public string DefectNumber { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to the local calendar date when the object is created, while CreatedAt uses UTC
    /// time, so near midnight the two can fall on different days.
    /// </summary>
    public DateOnly DefectDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    [Required]
    [StringLength(100)]
    public string DefectType { get; set; } = string.Empty;

    public QualityDefectSeverity Severity { get; set; } = QualityDefectSeverity.Medium;
    /// <summary>
    /// No initialiser, so a new defect starts at the enum's default value.
    /// </summary>
    public QualityDefectStatus Status { get; set; }

    [Required]
    [StringLength(2000)]
    public string Description { get; set; } = string.Empty;

    [StringLength(200)]
    public string? LocationReference { get; set; }

    [Required]
    [StringLength(150)]
    public string RaisedBy { get; set; } = string.Empty;

    [Required]
    [StringLength(150)]
    public string ResponsibleParty { get; set; } = string.Empty;

    public DateOnly? TargetCloseDate { get; set; }
    public DateOnly? ClosedDate { get; set; }

    [StringLength(2000)]
    public string? CorrectiveAction { get; set; }

    [StringLength(2000)]
    public string? Notes { get; set; }

    public bool IsArchived { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }

    public Project? Project { get; set; }
    public Building? Building { get; set; }
    public Elevation? Elevation { get; set; }
    public Zone? Zone { get; set; }
    public FacadeActivity? FacadeActivity { get; set; }
    public QualityInspection? QualityInspection { get; set; }

    /// <summary>
    /// Yields each failing rule separately, so a defect with both dates before DefectDate gets two
    /// errors.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // A null target date skips the check, and a date equal to DefectDate passes; a defect
        // raised on the 10th with a target of the 9th fails. Status is not compared with
        // ClosedDate here.
        if (TargetCloseDate.HasValue && TargetCloseDate.Value < DefectDate)
        {
            yield return new ValidationResult(
                "Target close date must be on or after the defect date.",
                [nameof(TargetCloseDate)]);
        }

        if (ClosedDate.HasValue && ClosedDate.Value < DefectDate)
        {
            yield return new ValidationResult(
                "Closed date must be on or after the defect date.",
                [nameof(ClosedDate)]);
        }
    }
}
