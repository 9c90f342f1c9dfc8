/*
 * Records one row of applying a resource levelling scenario. It ties a parent apply audit to the
 * scenario row it came from and names the action taken. It keeps before and after value text, a
 * flag for whether the action took effect, and an outcome message.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ResourceLevellingApplyAuditRow
{
    public int Id { get; set; }

    [Range(1, int.MaxValue)]
    public int ResourceLevellingApplyAuditId { get; set; }

    [Range(1, int.MaxValue)]
    public int ResourceLevellingScenarioRowId { get; set; }

    public ResourceLevellingActionType ActionType { get; set; }

    /// <summary>
    /// Nullable ids of the allocation, availability exception or operational booking this row
    /// refers to; each is null when the row does not point at that kind of record.
    /// </summary>
    public int? ResourceAllocationId { get; set; }
    public int? ResourceAvailabilityExceptionId { get; set; }
    public int? ResourceOperationalBookingId { get; set; }

    [StringLength(4000)]
    public string BeforeValues { get; set; } = string.Empty;

    [StringLength(4000)]
    public string AfterValues { get; set; } = string.Empty;

    /// <summary>
    /// Applied records whether this row's action took effect; ResultMessage holds up to 1000
    /// characters of outcome text.
    /// </summary>
    public bool Applied { get; set; }

    [StringLength(1000)]
    public string ResultMessage { get; set; } = string.Empty;

    public ResourceLevellingApplyAudit? ResourceLevellingApplyAudit { get; set; }
    public ResourceLevellingScenarioRow? ResourceLevellingScenarioRow { get; set; }
}
