/*
 * Holds a formal inspection record for a project, with the same optional building, elevation, zone
 * and activity links as a defect. It has no Validate method, so only the attribute rules apply.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

/// <summary>
/// Formal QUAL record (R1-QM-01-05), scoped to project with optional building / elevation / zone / activity links.
/// </summary>
public class QualityInspection
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    public int? BuildingId { get; set; }
    public int? ElevationId { get; set; }
    public int? ZoneId { get; set; }
    public int? FacadeActivityId { get; set; }

    [Required]
    [StringLength(50)]
    public string InspectionNumber { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to the local calendar date at construction, while CreatedAt is taken in UTC.
    /// </summary>
    public DateOnly InspectionDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    [Required]
    [StringLength(100)]
    public string InspectionType { get; set; } = string.Empty;

    [Required]
    [StringLength(150)]
    public string InspectorName { get; set; } = string.Empty;

    /// <summary>
    /// Status and Result have no initialiser and start at their enums' default values until set.
    /// </summary>
    public QualityInspectionStatus Status { get; set; }

    public QualityInspectionResult Result { get; set; }

    [StringLength(200)]
    public string? LocationReference { get; set; }

    [StringLength(1000)]
    public string? Description { get; set; }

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
}
