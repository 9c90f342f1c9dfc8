/*
 * One proposed change within a levelling scenario. It classifies a conflict by type and severity
 * and points, through nullable ids, at the activity, resource, requirement, allocation or booking
 * involved. It pairs before figures with proposed ones and a proposed action. Flags track whether
 * the user picked the row and whether it was applied or reversed, and ids link it to the matching
 * apply and reversal audit rows.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ResourceLevellingScenarioRow
{
    public int Id { get; set; }

    [Range(1, int.MaxValue)]
    public int ResourceLevellingScenarioId { get; set; }

    public ResourceLevellingConflictType ConflictType { get; set; }

    public ResourceLevellingConflictSeverity Severity { get; set; }

    public int? ActivityId { get; set; }
    public int? ResourceId { get; set; }
    /// <summary>
    /// ProposedResourceId sits beside ResourceId so a row can name a second resource; the two are
    /// backed by the Resource and ProposedResource references below.
    /// </summary>
    public int? ProposedResourceId { get; set; }
    public int? ActivityResourceRequirementId { get; set; }
    public int? ResourceAllocationId { get; set; }
    public int? ResourceOperationalBookingId { get; set; }

    [StringLength(50)]
    public string? UnitOfMeasure { get; set; }

    /// <summary>
    /// Each figure is nullable, so a row may leave any of them unset; UnitOfMeasure, up to 50
    /// characters, names their unit.
    /// </summary>
    public decimal? BeforeDemand { get; set; }
    public decimal? BeforeCapacity { get; set; }
    public decimal? ProposedDemand { get; set; }
    public decimal? ProposedCapacity { get; set; }

    /// <summary>
    /// New rows start as LeaveUnresolved until another action is assigned.
    /// </summary>
    public ResourceLevellingActionType ProposedActionType { get; set; } = ResourceLevellingActionType.LeaveUnresolved;

    public int? ScheduleImpactDays { get; set; }
    public decimal? CostImpact { get; set; }

    [StringLength(4000)]
    public string BeforeValues { get; set; } = string.Empty;

    [StringLength(4000)]
    public string ProposedValues { get; set; } = string.Empty;

    [StringLength(2000)]
    public string Rationale { get; set; } = string.Empty;

    [StringLength(2000)]
    public string Warning { get; set; } = string.Empty;

    /// <summary>
    /// IsUserSelected, IsApplied and IsReversed are independent flags; nothing here stops a row
    /// from having IsReversed set while IsApplied is false.
    /// </summary>
    public bool IsUserSelected { get; set; }
    public bool IsApplied { get; set; }
    public bool IsReversed { get; set; }

    public int? ResourceLevellingApplyAuditRowId { get; set; }
    public int? ResourceLevellingReversalAuditRowId { get; set; }
    public int? LinkedScheduleChangeApprovalRecordId { get; set; }

    [Required]
    [StringLength(300)]
    public string SourceFingerprint { get; set; } = string.Empty;

    public ResourceLevellingScenario? ResourceLevellingScenario { get; set; }
    public FacadeActivity? Activity { get; set; }
    public Resource? Resource { get; set; }
    public Resource? ProposedResource { get; set; }
    public ActivityResourceRequirement? ActivityResourceRequirement { get; set; }
    public ResourceAllocation? ResourceAllocation { get; set; }
    public ResourceOperationalBooking? ResourceOperationalBooking { get; set; }
    public ScheduleChangeApprovalRecord? LinkedScheduleChangeApprovalRecord { get; set; }
}
