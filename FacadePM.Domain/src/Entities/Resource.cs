/*
 * Describes a plannable resource: its identity, units, cost rate, availability and effective
 * period. Its collections link it to equipment details, allocations, availability exceptions,
 * rates, competencies, crew links, bookings and recorded usage. Validate adds two cross-field
 * rules on top of the attribute ranges: the effective window must not run backwards, and capacity
 * tracking requires a standard capacity per day.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class Resource : IValidatableObject
{
    public int Id { get; set; }

    /// <summary>
    /// Has a length limit but no Required attribute, so an empty code passes validation.
    /// </summary>
    [StringLength(50)]
    public string ResourceCode { get; set; } = string.Empty;

    [Required]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Set separately from ResourceKind below; nothing in this class checks that the two agree.
    /// </summary>
    public ResourceType ResourceType { get; set; }

    /// <summary>Selects which capability record should be used.</summary>
    public ResourceKind ResourceKind { get; set; }

    [Required]
    [StringLength(50)]
    public string UnitOfMeasure { get; set; } = string.Empty;

    [StringLength(1000)]
    public string? Description { get; set; }

    [StringLength(200)]
    public string? OwningOrganisation { get; set; }

    [StringLength(200)]
    public string? HomeLocation { get; set; }

    /// <summary>
    /// The integer Range bounds are applied to this decimal value, so any value from zero up to the
    /// upper bound is accepted, fractions included.
    /// </summary>
    [Range(0, 999999999, ErrorMessage = "Default availability cannot be negative.")]
    public decimal DefaultAvailabilityPerDay { get; set; }

    /// <summary>
    /// When true, Validate requires StandardCapacityPerDay to be set.
    /// </summary>
    public bool IsCapacityTracked { get; set; }

    [Range(0, 999999999, ErrorMessage = "Standard capacity/day cannot be negative.")]
    public decimal? StandardCapacityPerDay { get; set; }

    [Range(0, 24, ErrorMessage = "Standard hours/day must be between 0 and 24.")]
    public decimal? StandardHoursPerDay { get; set; }

    [Range(0, 999999999, ErrorMessage = "Cost rate cannot be negative.")]
    public decimal CostRate { get; set; }

    [Required]
    [StringLength(50)]
    public string CostRateUnit { get; set; } = string.Empty;

    [StringLength(2000)]
    public string? Notes { get; set; }

    public DateOnly? EffectiveFrom { get; set; }
    public DateOnly? EffectiveTo { get; set; }

    /// <summary>Optional ERP, supplier, chit, roster or meter reference.</summary>
    [StringLength(120)]
    public string? ExternalReference { get; set; }

    /// <summary>
    /// Starts active, and is kept separate from IsArchived and ArchivedAt, which validation never
    /// relates to one another.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public bool IsArchived { get; set; }

    public DateTime? ArchivedAt { get; set; }

    public ResourceEquipmentProfile? EquipmentProfile { get; set; }
    public ICollection<ResourceAllocation> Allocations { get; set; } = new List<ResourceAllocation>();
    public ICollection<ResourceAvailabilityException> AvailabilityExceptions { get; set; } = [];
    public ICollection<ResourceRate> Rates { get; set; } = [];
    public ICollection<ResourceCompetency> Competencies { get; set; } = [];
    /// <summary>
    /// Both collections hold ResourceCrewMember rows, one for each side of the crew link
    /// (CrewResourceId and ComponentResourceId), because a resource can be a crew and a member of
    /// other crews.
    /// </summary>
    public ICollection<ResourceCrewMember> CrewMembers { get; set; } = [];
    public ICollection<ResourceCrewMember> CrewMemberships { get; set; } = [];
    public ICollection<ResourceOperationalBooking> OperationalBookings { get; set; } = [];
    public ICollection<ResourceActualUsage> ActualUsages { get; set; } = [];

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // Only checked when both ends are set, so an open start or end is allowed; equal dates
        // pass.
        if (EffectiveFrom is { } effectiveFrom
            && EffectiveTo is { } effectiveTo
            && effectiveTo < effectiveFrom)
        {
            yield return new ValidationResult(
                "Effective-to date must be on or after effective-from date.",
                [nameof(EffectiveTo)]);
        }

        // A capacity of zero still satisfies this rule; only null fails it.
        if (IsCapacityTracked && StandardCapacityPerDay is null)
        {
            yield return new ValidationResult(
                "Standard capacity/day is required when capacity tracking is enabled.",
                [nameof(StandardCapacityPerDay)]);
        }
    }
}
