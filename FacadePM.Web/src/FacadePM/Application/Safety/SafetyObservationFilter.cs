using FacadePM.Domain.Enums;

namespace FacadePM.Application.Safety;

/// <summary>Observation register filter; a null value applies no filter, archived rows only on request.</summary>
public sealed class SafetyObservationFilter
{
    public int? ProjectId { get; set; }
    public int? BuildingId { get; set; }
    public int? ElevationId { get; set; }
    public int? ZoneId { get; set; }
    public int? FacadeActivityId { get; set; }
    public string? SearchText { get; set; }
    public bool IncludeArchived { get; set; }
    public SafetyObservationType? ObservationType { get; set; }
    public SafetyObservationStatus? Status { get; set; }
    public SafetySeverity? Severity { get; set; }
}
