/*
 * Turns a freshly recomputed change proposal into a stored approval record, moves that record
 * through review states, and finally writes its proposed dates onto live activities. Each public
 * method opens its own short-lived context from the factory. ListAsync and GetAsync therefore
 * return untracked snapshots. ApplyApprovedAsync loads the record and the activities as tracked
 * entities in one context, so the new dates, the apply audit and the Applied status are saved
 * together or not at all. The apply loop and the guardrail report share
 * ScheduleGovernanceGuardrailService.RowState, so both judge rows by the same rule. Refusals come
 * back through Refused with warnings, and apply succeeds only after create and approve have run.
 */
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Scheduling;

/// <summary>The proposal assumptions plus what the record keeps about its creation.</summary>
public sealed class ScheduleChangeApprovalRequest : ScheduleChangeProposalRequest
{
    /// <summary>
    /// Copied onto the record at creation, then handed to RowState for every row during apply,
    /// where it takes part in deciding whether a row is skipped.
    /// </summary>
    public bool AllowNoFinishImpactChanges { get; set; }
    /// <summary>
    /// Actor turns null or blank into "System/User" and trims anything else, so leaving this
    /// default and sending a blank value store the same name.
    /// </summary>
    public string CreatedBy { get; set; } = "System/User";
    public string? Notes { get; set; }
}

/// <summary>
/// ProjectId and ApprovalRecordId must match the same record; an id from another project is
/// reported as not found. ConfirmApply must be true, and that check runs before status and
/// guardrails are looked at.
/// </summary>
public sealed class ScheduleChangeApprovalApplyRequest
{
    public int ProjectId { get; set; }
    public int ApprovalRecordId { get; set; }
    public bool ConfirmApply { get; set; }
    public string AppliedBy { get; set; } = "System/User";
    public string? Notes { get; set; }
}

/// <summary>What an apply wrote: the audit and how many rows were applied and skipped.</summary>
public sealed record ScheduleChangeApplyResult(int? AuditId, int AppliedCount, int SkippedCount);

/// <summary>An action's outcome; a refusal is Succeeded = false with Warnings saying why.</summary>
public sealed class ScheduleChangeApprovalResult
{
    public bool Succeeded { get; init; }
    /// <summary>
    /// Null only when the record was not found or creation was refused for having no rows; every
    /// other result carries the record.
    /// </summary>
    public ScheduleChangeApprovalRecord? Approval { get; init; }
    public IReadOnlyList<ScheduleWarning> Warnings { get; init; } = [];
    /// <summary>
    /// Set only by a successful ApplyApprovedAsync.
    /// </summary>
    public ScheduleChangeApplyResult? ApplyResult { get; init; }
}

/// <summary>
/// Governed schedule changes. A record (PendingReview) holds a proposal's assumptions, finish
/// dates and rows; it may be approved (from Draft or PendingReview), rejected or superseded (from
/// Draft, PendingReview or Approved); Rejected, Superseded and Applied are closed. Applying an
/// Approved record is the only writer of live planned dates: after confirmation, and when no
/// Blocking guardrail names the record, it sets each row's proposed dates on its activity unless
/// the activity moved since the proposal, is gone, or the row has No Finish Impact and the record
/// does not allow those; it writes an apply audit with one row per changed activity and marks
/// the record Applied. Only creation throws (for an unknown project or bad assumptions).
/// </summary>
public sealed class ScheduleChangeApprovalService(IDbContextFactory<FacadePmDbContext> dbFactory, ScheduleChangeProposalService proposalService, ScheduleGovernanceGuardrailService guardrails)
{
    /// <summary>
    /// Newest first. Records with the same CreatedAt are ordered by descending Id, so the order is
    /// stable. Rows are not loaded here.
    /// </summary>
    public async Task<IEnumerable<ScheduleChangeApprovalRecord>> ListAsync(int projectId, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        return await db.ScheduleChangeApprovalRecords.AsNoTracking().Where(record => record.ProjectId == projectId)
            .OrderByDescending(record => record.CreatedAt).ThenByDescending(record => record.Id).ToListAsync(ct);
    }

    /// <summary>
    /// Unlike ListAsync this includes Rows. It returns null when the id exists but belongs to
    /// another project.
    /// </summary>
    public async Task<ScheduleChangeApprovalRecord?> GetAsync(int projectId, int approvalId, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        return await db.ScheduleChangeApprovalRecords.AsNoTracking().Include(record => record.Rows)
            .FirstOrDefaultAsync(record => record.Id == approvalId && record.ProjectId == projectId, ct);
    }

    /// <summary>Recomputes the proposal and saves it for review; refused when it has no rows.</summary>
    public async Task<ScheduleChangeApprovalResult> CreateAsync(ScheduleChangeApprovalRequest request, CancellationToken ct = default)
    {
        // The proposal is recomputed here from the request's assumptions, so the stored rows and
        // finish dates are what the data gives at the moment of creation.
        var proposal = await proposalService.GetReportAsync(request, ct);
        // Nothing is saved in this case; the proposal's own warnings are kept ahead of
        // NoProposalRows.
        if (proposal.Rows.Count == 0)
            return Refused(null, [.. proposal.Warnings, new("NoProposalRows", "The proposal has no date changes, so there is nothing to approve.")]);
        // A snapshot of the assumptions and proposal totals, starting as PendingReview so
        // ApproveAsync accepts it. Blank notes become null. Each row's risk notes are joined with
        // single spaces, and an empty list gives an empty string.
        var record = new ScheduleChangeApprovalRecord
        {
            ProjectId = proposal.ProjectId,
            ReportDate = proposal.ReportDate,
            RecoveryWorkingDays = request.RecoveryWorkingDays,
            NearCriticalThresholdWorkingDays = request.NearCriticalThresholdWorkingDays,
            ApplyToHighPriorityDelayedActivities = request.ApplyToHighPriorityDelayedActivities,
            ApplyOnlyToCriticalAndNearCriticalActivities = request.ApplyOnlyToCriticalAndNearCriticalActivities,
            IncludeBaselineWarning = request.IncludeBaselineWarning,
            AllowNoFinishImpactChanges = request.AllowNoFinishImpactChanges,
            CurrentCalculatedFinishDate = proposal.CurrentCalculatedProjectFinish,
            ProposedScenarioFinishDate = proposal.ProposedScenarioFinish,
            WorkingDayImprovement = proposal.WorkingDayImprovement,
            ProposedActivityChangeCount = proposal.ProposedActivityChangeCount,
            CriticalActivityCountAffected = proposal.CriticalActivityAffectedCount,
            NearCriticalActivityCountAffected = proposal.NearCriticalActivityAffectedCount,
            WarningCount = proposal.WarningCount,
            Status = ScheduleChangeApprovalStatus.PendingReview,
            CreatedBy = Actor(request.CreatedBy),
            Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim(),
            Rows = proposal.Rows.Select(row => new ScheduleChangeApprovalRow
            {
                ActivityId = row.ActivityId,
                ActivityCode = row.ActivityCode,
                ActivityName = row.ActivityName,
                ClassificationLabel = row.ProposalClassificationLabel,
                RecoveryPriorityLabel = row.RecoveryPriorityLabel,
                CurrentPlannedStart = row.CurrentPlannedStart,
                CurrentPlannedFinish = row.CurrentPlannedFinish,
                ProposedPlannedStart = row.ProposedStart,
                ProposedPlannedFinish = row.ProposedFinish,
                WorkingDayMovement = row.ProposedFinishMovementWorkingDays,
                Reason = row.Reason,
                WarningNotes = string.Join(" ", row.RiskNotes)
            }).ToList()
        };
        // The context is opened only after the proposal is built, so the only database write is
        // this one insert of the record together with its rows.
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        db.ScheduleChangeApprovalRecords.Add(record);
        await db.SaveChangesAsync(ct);
        // A successful create still passes on the proposal warnings so the caller can show them
        // beside the new record.
        return new ScheduleChangeApprovalResult { Succeeded = true, Approval = record, Warnings = proposal.Warnings };
    }

    /// <summary>
    /// The statuses after ct fill the params array of allowed source states; the verb only feeds
    /// the refusal message.
    /// </summary>
    public Task<ScheduleChangeApprovalResult> ApproveAsync(int projectId, int approvalId, string reviewedBy, string? reviewComments, CancellationToken ct = default) =>
        ReviewAsync(projectId, approvalId, reviewedBy, reviewComments, ScheduleChangeApprovalStatus.Approved, "approved", ct, ScheduleChangeApprovalStatus.Draft, ScheduleChangeApprovalStatus.PendingReview);

    /// <summary>
    /// Reject and Supersede also accept Approved, so an approved record can be withdrawn before it
    /// is applied. Applied appears in none of the three lists, so an applied record can never be
    /// reviewed again.
    /// </summary>
    public Task<ScheduleChangeApprovalResult> RejectAsync(int projectId, int approvalId, string reviewedBy, string? reviewComments, CancellationToken ct = default) =>
        ReviewAsync(projectId, approvalId, reviewedBy, reviewComments, ScheduleChangeApprovalStatus.Rejected, "rejected", ct, ScheduleChangeApprovalStatus.Draft, ScheduleChangeApprovalStatus.PendingReview, ScheduleChangeApprovalStatus.Approved);

    public Task<ScheduleChangeApprovalResult> SupersedeAsync(int projectId, int approvalId, string reviewedBy, string? reviewComments, CancellationToken ct = default) =>
        ReviewAsync(projectId, approvalId, reviewedBy, reviewComments, ScheduleChangeApprovalStatus.Superseded, "superseded", ct, ScheduleChangeApprovalStatus.Draft, ScheduleChangeApprovalStatus.PendingReview, ScheduleChangeApprovalStatus.Approved);

    /// <summary>Applies an Approved record in one save (activity dates, audit, record status).</summary>
    public async Task<ScheduleChangeApprovalResult> ApplyApprovedAsync(ScheduleChangeApprovalApplyRequest request, CancellationToken ct = default)
    {
        // One context for the whole apply; the record is loaded tracked so that its status change
        // and new audit are saved with the activity dates.
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var record = await db.ScheduleChangeApprovalRecords.Include(item => item.Rows).FirstOrDefaultAsync(item => item.Id == request.ApprovalRecordId && item.ProjectId == request.ProjectId, ct);
        if (record is null) return Refused(null, [new("ApprovalNotFound", "The approval record was not found in this project.")]);
        // The checks run in a fixed order (existence, confirmation, status, guardrails) and only
        // the first failure is reported. For example, an Approved but unconfirmed request returns
        // ConfirmApplyRequired without the guardrails being computed.
        if (!request.ConfirmApply) return Refused(record, [new("ConfirmApplyRequired", "Confirm that applying updates live planned activity dates.")]);
        if (record.Status != ScheduleChangeApprovalStatus.Approved) return Refused(record, [new("NotApproved", $"Only an Approved record can be applied; this one is {record.Status}.")]);
        // Only Blocking guardrail rows stop the apply, and each one becomes a warning with its own
        // code and message; rows of other severities are ignored here.
        var blocking = (await guardrails.GetReportAsync(record.ProjectId, record.Id, ct)).Rows.Where(row => row.Severity == ScheduleGovernanceGuardrailSeverity.Blocking).ToList();
        if (blocking.Count > 0) return Refused(record, blocking.Select(row => new ScheduleWarning(row.Code, row.Message)).ToList());

        var ids = record.Rows.Select(row => row.ActivityId).ToList();
        // Activities are loaded tracked, limited to this project and to activities that are not
        // archived. A missing, foreign or archived activity therefore looks up as null, and
        // RowState receives that null.
        var activities = await db.FacadeActivities.Where(activity => ids.Contains(activity.Id) && activity.ProjectId == record.ProjectId && !activity.IsArchived).ToDictionaryAsync(activity => activity.Id, ct);
        // Built before the loop so rows can be added to it; without notes it records "Approval
        // #id".
        var audit = new ScheduleChangeApplyAudit
        {
            ProjectId = record.ProjectId,
            AppliedBy = Actor(request.AppliedBy),
            CurrentFinishBeforeApply = record.CurrentCalculatedFinishDate,
            ProposedFinish = record.ProposedScenarioFinishDate,
            WorkingDayImprovement = record.WorkingDayImprovement,
            Notes = string.IsNullOrWhiteSpace(request.Notes) ? $"Approval #{record.Id}" : request.Notes.Trim()
        };
        var warnings = new List<ScheduleWarning>();
        // Rows are taken in ActivityCode order, so audit rows and skip warnings come out in code
        // order.
        foreach (var row in record.Rows.OrderBy(row => row.ActivityCode))
        {
            var activity = activities.GetValueOrDefault(row.ActivityId);
            // A non-null result from RowState means skip. The null-forgiving uses below rely on
            // RowState returning a skip whenever the activity is null or a proposed date is
            // missing.
            if (ScheduleGovernanceGuardrailService.RowState(row, record.AllowNoFinishImpactChanges, activity) is { } skip)
            {
                warnings.Add(new(skip.Code, "Skipped: " + skip.Message));
                continue;
            }

            // The audit row has to be built before the assignment below overwrites the activity;
            // reversed, Old and New would both hold the proposed dates and a later reversal would
            // restore nothing.
            audit.Rows.Add(new ScheduleChangeApplyAuditRow
            {
                ActivityId = row.ActivityId, ActivityCode = row.ActivityCode, ActivityName = row.ActivityName,
                ClassificationLabel = row.ClassificationLabel, RecoveryPriorityLabel = row.RecoveryPriorityLabel,
                OldPlannedStart = activity!.PlannedStartDate, OldPlannedFinish = activity.PlannedFinishDate,
                NewPlannedStart = row.ProposedPlannedStart!.Value, NewPlannedFinish = row.ProposedPlannedFinish!.Value, Reason = row.Reason
            });
            (activity.PlannedStartDate, activity.PlannedFinishDate) = (row.ProposedPlannedStart.Value, row.ProposedPlannedFinish.Value);
        }

        // When every row is skipped, SaveChangesAsync is never reached. No activity change is
        // stored and the record stays Approved.
        if (audit.Rows.Count == 0) return Refused(record, [.. warnings, new("NothingToApply", "No row can be applied, so nothing was changed.")]);
        (audit.ActivitiesApplied, audit.ActivitiesSkipped) = (audit.Rows.Count, record.Rows.Count - audit.Rows.Count);
        record.ScheduleChangeApplyAudit = audit;
        record.Status = ScheduleChangeApprovalStatus.Applied;
        // One save writes the activity dates, the audit with its rows and the Applied status
        // together.
        await db.SaveChangesAsync(ct);
        // audit.Id is read after the save, which is when the database key is filled in.
        return new ScheduleChangeApprovalResult
        {
            Succeeded = true, Approval = record, Warnings = warnings,
            ApplyResult = new ScheduleChangeApplyResult(audit.Id, audit.ActivitiesApplied, audit.ActivitiesSkipped)
        };
    }

    /// <summary>
    /// Loads the record tracked but without its rows, because only the status and review fields
    /// change.
    /// </summary>
    private async Task<ScheduleChangeApprovalResult> ReviewAsync(int projectId, int approvalId, string reviewedBy, string? comments, ScheduleChangeApprovalStatus target, string verb,
        CancellationToken ct, params ScheduleChangeApprovalStatus[] from)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var record = await db.ScheduleChangeApprovalRecords.FirstOrDefaultAsync(item => item.Id == approvalId && item.ProjectId == projectId, ct);
        if (record is null) return Refused(null, [new("ApprovalNotFound", "The approval record was not found in this project.")]);
        // For example, approving a Rejected record #7 returns "Approval #7 is Rejected and cannot
        // be approved." and leaves the record unchanged.
        if (!from.Contains(record.Status)) return Refused(record, [new("StatusTransitionRefused", $"Approval #{record.Id} is {record.Status} and cannot be {verb}.")]);
        (record.Status, record.ReviewedAt, record.ReviewedBy) = (target, DateTime.UtcNow, Actor(reviewedBy));
        record.ReviewComments = string.IsNullOrWhiteSpace(comments) ? null : comments.Trim();
        await db.SaveChangesAsync(ct);
        return new ScheduleChangeApprovalResult { Succeeded = true, Approval = record };
    }

    private static ScheduleChangeApprovalResult Refused(ScheduleChangeApprovalRecord? record, IReadOnlyList<ScheduleWarning> warnings) =>
        new() { Succeeded = false, Approval = record, Warnings = warnings };

    /// <summary>
    /// Internal so the reversal service stores actors the same way; "  planner " becomes "planner".
    /// </summary>
    internal static string Actor(string? name) => string.IsNullOrWhiteSpace(name) ? "System/User" : name.Trim();
}
