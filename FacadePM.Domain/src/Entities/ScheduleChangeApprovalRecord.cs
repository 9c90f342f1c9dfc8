/*
 * Holds a proposed set of schedule changes for one project and report date, awaiting review. It
 * carries summary counts and finish dates, the options the proposal was generated under, the
 * review outcome, and one ScheduleChangeApprovalRow per affected activity. A record can link to a
 * ScheduleChangeApplyAudit through a nullable id. Each row links back through its parent id and
 * also to its activity.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ScheduleChangeApprovalRecord
{
    public int Id { get; set; }
    /// <summary>
    /// Because the Range starts at 1, an unset id of 0 fails validation with the given message.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")] public int ProjectId { get; set; }
    public DateOnly ReportDate { get; set; }
    public bool IncludeBaselineWarning { get; set; }
    public bool AllowNoFinishImpactChanges { get; set; }
    public DateOnly? CurrentCalculatedFinishDate { get; set; }
    public DateOnly? ProposedScenarioFinishDate { get; set; }
    public int? WorkingDayImprovement { get; set; }
    public int ProposedActivityChangeCount { get; set; }
    public int CriticalActivityCountAffected { get; set; }
    public int NearCriticalActivityCountAffected { get; set; }
    public int WarningCount { get; set; }
    /// <summary>
    /// New records start as PendingReview rather than Draft, which is the enum's zero value, so a
    /// draft only results when Status is set explicitly.
    /// </summary>
    public ScheduleChangeApprovalStatus Status { get; set; } = ScheduleChangeApprovalStatus.PendingReview;
    public int NearCriticalThresholdWorkingDays { get; set; } = 2;
    public int RecoveryWorkingDays { get; set; } = 1;
    public bool ApplyToHighPriorityDelayedActivities { get; set; } = true;
    public bool ApplyOnlyToCriticalAndNearCriticalActivities { get; set; } = true;
    [StringLength(2000)] public string? Notes { get; set; }
    [StringLength(2000)] public string? ReviewComments { get; set; }
    public DateTime? ReviewedAt { get; set; }
    [StringLength(150)] public string? ReviewedBy { get; set; }
    public int? ScheduleChangeApplyAuditId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    [Required, StringLength(150)] public string CreatedBy { get; set; } = "System/User";

    public Project? Project { get; set; }
    public ScheduleChangeApplyAudit? ScheduleChangeApplyAudit { get; set; }
    /// <summary>
    /// Starts as an empty list, so rows can be added to a new record without a null check.
    /// </summary>
    public ICollection<ScheduleChangeApprovalRow> Rows { get; set; } = new List<ScheduleChangeApprovalRow>();
}

public class ScheduleChangeApprovalRow
{
    public int Id { get; set; }
    [Range(1, int.MaxValue)] public int ScheduleChangeApprovalRecordId { get; set; }
    [Range(1, int.MaxValue)] public int ActivityId { get; set; }
    [Required, StringLength(50)] public string ActivityCode { get; set; } = string.Empty;
    [Required, StringLength(200)] public string ActivityName { get; set; } = string.Empty;
    [Required, StringLength(100)] public string ClassificationLabel { get; set; } = string.Empty;
    [Required, StringLength(100)] public string RecoveryPriorityLabel { get; set; } = string.Empty;
    public DateOnly CurrentPlannedStart { get; set; }
    public DateOnly CurrentPlannedFinish { get; set; }
    /// <summary>
    /// The proposed dates and the movement are nullable, so a row can exist with no proposed dates
    /// or movement filled in.
    /// </summary>
    public DateOnly? ProposedPlannedStart { get; set; }
    public DateOnly? ProposedPlannedFinish { get; set; }
    public int? WorkingDayMovement { get; set; }
    [StringLength(2000)] public string Reason { get; set; } = string.Empty;
    [StringLength(2000)] public string WarningNotes { get; set; } = string.Empty;

    public ScheduleChangeApprovalRecord? ScheduleChangeApprovalRecord { get; set; }
    public FacadeActivity? Activity { get; set; }
}
