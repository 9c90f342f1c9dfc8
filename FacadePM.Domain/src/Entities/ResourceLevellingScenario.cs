/*
 * A proposed resource levelling plan for one project over a DateFrom to DateTo window, with its
 * status and a source fingerprint. Stamps and ids track its path through submission, review,
 * application and reversal. Its proposed changes live in Rows, and nullable ids link it to the
 * apply audit, the reversal audit, and the schedule change approval and apply records.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ResourceLevellingScenario
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    [Required]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    public DateOnly DateFrom { get; set; }
    public DateOnly DateTo { get; set; }

    public ResourceLevellingScenarioStatus Status { get; set; }

    /// <summary>
    /// Defaults to the UTC time the object is constructed.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    [Required]
    [StringLength(150)]
    public string CreatedBy { get; set; } = "System/User";

    /// <summary>
    /// The submission, review, apply and reversal stamps are nullable and stay null until that step
    /// is recorded.
    /// </summary>
    public DateTime? SubmittedAtUtc { get; set; }

    [StringLength(150)]
    public string? SubmittedBy { get; set; }

    public DateTime? ReviewedAtUtc { get; set; }

    [StringLength(150)]
    public string? ReviewedBy { get; set; }

    [StringLength(2000)]
    public string? ReviewComments { get; set; }

    /// <summary>
    /// Required and limited to 300 characters; each scenario row carries a field of the same name
    /// with the same limit.
    /// </summary>
    [Required]
    [StringLength(300)]
    public string SourceFingerprint { get; set; } = string.Empty;

    public DateTime? AppliedAtUtc { get; set; }

    [StringLength(150)]
    public string? AppliedBy { get; set; }

    public DateTime? ReversedAtUtc { get; set; }

    [StringLength(150)]
    public string? ReversedBy { get; set; }

    /// <summary>
    /// Nullable links to the audit and approval records created by later steps; each is null until
    /// that record exists.
    /// </summary>
    public int? ResourceLevellingApplyAuditId { get; set; }
    public int? ResourceLevellingReversalAuditId { get; set; }
    public int? ScheduleChangeApprovalRecordId { get; set; }
    public int? ScheduleChangeApplyAuditId { get; set; }

    [StringLength(2000)]
    public string? Notes { get; set; }

    public Project? Project { get; set; }
    public ResourceLevellingApplyAudit? ResourceLevellingApplyAudit { get; set; }
    public ResourceLevellingReversalAudit? ResourceLevellingReversalAudit { get; set; }
    public ScheduleChangeApprovalRecord? ScheduleChangeApprovalRecord { get; set; }
    public ScheduleChangeApplyAudit? ScheduleChangeApplyAudit { get; set; }
    public ICollection<ResourceLevellingScenarioRow> Rows { get; set; } = new List<ResourceLevellingScenarioRow>();
}
