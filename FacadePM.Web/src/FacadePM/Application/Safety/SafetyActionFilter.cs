namespace FacadePM.Application.Safety;

/// <summary>
/// Follow-up actions of one observation (all observations when null). Archived actions are
/// included by default: the page lists them marked "(Archived)".
/// </summary>
public sealed class SafetyActionFilter
{
    public int? SafetyObservationId { get; set; }
    public bool IncludeArchived { get; set; } = true;
}
