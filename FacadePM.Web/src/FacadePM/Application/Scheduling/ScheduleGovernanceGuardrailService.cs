/*
 * Checks one project's schedule change approvals, apply audits and reversal audits against each
 * other and against the live activities, and returns each finding as a severity-tagged row plus a
 * plain-text review. GetReportAsync loads everything untracked up front, walks open approvals,
 * then overlapping activities, then Applied records, then each audit with its reversals. RowState
 * decides per approval row whether apply could still use it, and Row builds every finding. An
 * optional approval id filters the finished list, and only then are the rows sorted and the text
 * built, so the text always matches the returned rows.
 */
using System.Text;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Scheduling;

/// <summary>
/// Member order matters: the report sorts rows by descending severity, so Blocking rows come first,
/// then Warning, then Info.
/// </summary>
public enum ScheduleGovernanceGuardrailSeverity
{
    Info,
    Warning,
    Blocking
}

/// <summary>
/// One finding. Code is a fixed identifier per check; the id fields tie the finding to the records
/// it concerns and drive both filtering and sorting.
/// </summary>
public sealed record ScheduleGovernanceGuardrailRow
{
    public ScheduleGovernanceGuardrailSeverity Severity { get; init; }
    public string Code { get; init; } = string.Empty;
    /// <summary>Approvals, Controlled apply or Reversal.</summary>
    public string Area { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string RecommendedAction { get; init; } = string.Empty;
    public int? ApprovalRecordId { get; init; }
    public int? ApplyAuditId { get; init; }
    public int? ReversalAuditId { get; init; }
    public int? ActivityId { get; init; }
    public string? ActivityNumber { get; init; }
}

/// <summary>
/// The three counts are computed from Rows on each read, so they always agree with whatever rows
/// the report was built with.
/// </summary>
public sealed class ScheduleGovernanceGuardrailReport
{
    public int ProjectId { get; init; }
    public int InfoCount => Rows.Count(row => row.Severity == ScheduleGovernanceGuardrailSeverity.Info);
    public int WarningCount => Rows.Count(row => row.Severity == ScheduleGovernanceGuardrailSeverity.Warning);
    public int BlockingCount => Rows.Count(row => row.Severity == ScheduleGovernanceGuardrailSeverity.Blocking);
    public string ReviewText { get; init; } = string.Empty;
    public IReadOnlyList<ScheduleGovernanceGuardrailRow> Rows { get; init; } = [];
}

/// <summary>
/// Read-only consistency checks over a project's approvals, controlled applies and reversals.
/// Blocking rows stop an apply of the approval they name: an Approved record with no row that
/// could be applied, an Applied record without its audit, an audit whose row count disagrees
/// with its header, more than one reversal of one audit. Warnings: rows whose activity moved or
/// went since the proposal (apply skips them), an activity in several open approvals, an audit
/// no approval points at, a reversal whose counts disagree with its audit. Info: records
/// waiting for review or apply, reversed applies, applied dates changed since.
/// </summary>
public sealed class ScheduleGovernanceGuardrailService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>Throws for an unknown project; approvalRecordId keeps the rows of that record, its audit and reversal.</summary>
    public async Task<ScheduleGovernanceGuardrailReport> GetReportAsync(int projectId, int? approvalRecordId = null, CancellationToken ct = default)
    {
        // A fresh context per call; every query below is AsNoTracking, so the report never changes
        // data.
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // A non-positive id skips the query and lands on the same exception as an unknown project.
        var project = projectId <= 0 ? null : await db.Projects.AsNoTracking().FirstOrDefaultAsync(item => item.Id == projectId, ct);
        if (project is null) throw new InvalidOperationException("Select a project to review schedule governance guardrails.");
        var records = await db.ScheduleChangeApprovalRecords.AsNoTracking().Include(record => record.Rows).Where(record => record.ProjectId == projectId).OrderBy(record => record.Id).ToListAsync(ct);
        var audits = await db.ScheduleChangeApplyAudits.AsNoTracking().Include(audit => audit.Rows).Where(audit => audit.ProjectId == projectId).OrderBy(audit => audit.Id).ToListAsync(ct);
        var reversals = await db.ScheduleChangeReversalAudits.AsNoTracking().Where(reversal => reversal.ProjectId == projectId).OrderBy(reversal => reversal.Id).ToListAsync(ct);
        // Archived activities are left out, so RowState and the applied-dates check treat them
        // exactly like deleted ones.
        var activities = await db.FacadeActivities.AsNoTracking().Where(activity => activity.ProjectId == projectId && !activity.IsArchived).ToDictionaryAsync(activity => activity.Id, ct);

        var rows = new List<ScheduleGovernanceGuardrailRow>();
        // Area labels shared by the rows below; the review text prints them in parentheses.
        const string approvals = "Approvals", apply = "Controlled apply", reversal = "Reversal";
        // Open means Draft, PendingReview or Approved; only these get per-row checks and overlap
        // detection.
        var open = records.Where(record => record.Status is ScheduleChangeApprovalStatus.Draft or ScheduleChangeApprovalStatus.PendingReview or ScheduleChangeApprovalStatus.Approved).ToList();
        foreach (var record in open)
        {
            // Draft and PendingReview records both report under the PendingReview code.
            rows.Add(record.Status == ScheduleChangeApprovalStatus.Approved
                ? Row(ScheduleGovernanceGuardrailSeverity.Info, "ApprovedNotApplied", approvals, $"Approval #{record.Id} was approved {record.ReviewedAt:yyyy-MM-dd} and has not been applied.", "Apply it, or supersede it if the plan has moved on.", record.Id)
                : Row(ScheduleGovernanceGuardrailSeverity.Info, "PendingReview", approvals, $"Approval #{record.Id} has waited for review since {record.CreatedAt:yyyy-MM-dd}.", "Approve, reject or supersede it.", record.Id));
            // Counts rows RowState finds usable; only an Approved record with a count of zero
            // becomes blocking.
            var applicable = 0;
            // Code order keeps a record's activity warnings in code order, and the final sort is
            // stable, so they stay that way.
            foreach (var item in record.Rows.OrderBy(item => item.ActivityCode))
            {
                // A missing or archived activity arrives as null, which RowState reports as
                // ActivityMissing.
                var state = RowState(item, record.AllowNoFinishImpactChanges, activities.GetValueOrDefault(item.ActivityId));
                if (state is null) { applicable++; continue; }
                // NoProposedDates and NoFinishImpactSkipped add no row of their own; they only
                // keep the row out of the applicable count. Example: an Approved record with one
                // dateless row and two moved activities gets two ActivityMoved warnings plus
                // NoApplicableRows.
                if (state.Value.Code is "ActivityMoved" or "ActivityMissing")
                    rows.Add(Row(ScheduleGovernanceGuardrailSeverity.Warning, state.Value.Code, approvals, $"Approval #{record.Id}: {state.Value.Message}",
                        "Apply skips this activity; supersede the record and create a fresh proposal to include it.", record.Id, activityId: item.ActivityId, activityNumber: item.ActivityCode));
            }

            if (record.Status == ScheduleChangeApprovalStatus.Approved && applicable == 0)
                rows.Add(Row(ScheduleGovernanceGuardrailSeverity.Blocking, "NoApplicableRows", approvals, $"Approval #{record.Id} has no row that could be applied.", "Supersede it and create a new proposal from the current plan.", record.Id));
        }

        // Flattens every open record's rows to (record id, activity) and keeps activities that
        // appear more than once. Example: activity X in records #4 and #7 gives a warning for #4
        // and one for #7, each naming "#4, #7".
        foreach (var group in open.SelectMany(record => record.Rows.Select(item => (record.Id, item.ActivityId, item.ActivityCode))).GroupBy(item => (item.ActivityId, item.ActivityCode)).Where(group => group.Count() > 1))
        {
            // Distinct because one record may list the same activity twice; that case yields a
            // single warning naming only that record.
            var ids = group.Select(item => item.Id).Distinct().ToList();
            foreach (var id in ids)
                rows.Add(Row(ScheduleGovernanceGuardrailSeverity.Warning, "OverlappingOpenApprovals", approvals, $"{group.Key.ActivityCode} is in open approvals {string.Join(", ", ids.Select(other => "#" + other))}; applying one makes the others skip it.",
                    "Supersede the approvals that should not go ahead.", id, activityId: group.Key.ActivityId, activityNumber: group.Key.ActivityCode));
        }

        var auditIds = audits.Select(audit => audit.Id).ToHashSet();
        // Blocking when an Applied record has no audit id, or its id is not among this project's
        // audits.
        foreach (var record in records.Where(record => record.Status == ScheduleChangeApprovalStatus.Applied && (record.ScheduleChangeApplyAuditId is not { } id || !auditIds.Contains(id))))
            rows.Add(Row(ScheduleGovernanceGuardrailSeverity.Blocking, "AppliedWithoutAudit", apply, $"Approval #{record.Id} is Applied but its apply audit is missing.", "Investigate the change history before applying further changes.", record.Id, record.ScheduleChangeApplyAuditId));

        // Maps each audit id to the ids of the records pointing at it, in record id order.
        var byAudit = records.Where(record => record.ScheduleChangeApplyAuditId.HasValue).ToLookup(record => record.ScheduleChangeApplyAuditId!.Value, record => record.Id);
        // Reversals grouped by the audit they undo, in reversal id order.
        var reversalsByAudit = reversals.ToLookup(item => item.ScheduleChangeApplyAuditId);
        foreach (var audit in audits)
        {
            // The cast makes an audit with no linked record give null instead of 0; with several
            // records, the lowest id is used.
            int? approvalId = byAudit[audit.Id].Cast<int?>().FirstOrDefault();
            if (approvalId is null)
                rows.Add(Row(ScheduleGovernanceGuardrailSeverity.Warning, "AuditWithoutApproval", apply, $"Apply audit #{audit.Id} of {audit.AppliedAt:yyyy-MM-dd} is not linked to an approval record.", "Check who applied it and record the approval.", null, audit.Id));
            // Compares the audit header count with the rows it actually holds.
            if (audit.ActivitiesApplied != audit.Rows.Count)
                rows.Add(Row(ScheduleGovernanceGuardrailSeverity.Blocking, "AuditRowCountMismatch", apply, $"Apply audit #{audit.Id} reports {audit.ActivitiesApplied} applied activities but holds {audit.Rows.Count} rows.", "Investigate the audit before reversing it or applying further changes.", approvalId, audit.Id));
            var auditReversals = reversalsByAudit[audit.Id].ToList();
            // Only the latest reversal id goes on this row; its message gives the full count.
            if (auditReversals.Count > 1)
                rows.Add(Row(ScheduleGovernanceGuardrailSeverity.Blocking, "DuplicateReversal", reversal, $"Apply audit #{audit.Id} was reversed {auditReversals.Count} times.", "Investigate the reversal audits; an apply may be reversed once.", approvalId, audit.Id, auditReversals[^1].Id));
            // Checked against the audit's actual row count, not its header, and once per reversal.
            foreach (var item in auditReversals.Where(item => item.ActivitiesReversed + item.ActivitiesSkipped != audit.Rows.Count))
                rows.Add(Row(ScheduleGovernanceGuardrailSeverity.Warning, "ReversalCountMismatch", reversal, $"Reversal #{item.Id} counts {item.ActivitiesReversed} reversed and {item.ActivitiesSkipped} skipped for {audit.Rows.Count} applied rows.", "Check the reversal audit against the apply rows.", approvalId, audit.Id, item.Id));
            // A reversed audit reports its first reversal and skips the applied-dates check below.
            if (auditReversals.Count > 0)
                rows.Add(Row(ScheduleGovernanceGuardrailSeverity.Info, "ReversedApply", reversal, $"Apply audit #{audit.Id} was reversed {auditReversals[0].ReversedAt:yyyy-MM-dd} by {auditReversals[0].ReversedBy} ({auditReversals[0].ActivitiesReversed} restored, {auditReversals[0].ActivitiesSkipped} skipped).", "Create a new proposal if the recovery is still wanted.", approvalId, audit.Id, auditReversals[0].Id));
            else
            {
                // An applied row counts as changed when its activity is gone or archived, or when
                // either live date differs from the dates the apply wrote.
                var moved = audit.Rows.Where(item => activities.GetValueOrDefault(item.ActivityId) is not { } live || live.PlannedStartDate != item.NewPlannedStart || live.PlannedFinishDate != item.NewPlannedFinish).Select(item => item.ActivityCode).ToList();
                if (moved.Count > 0)
                    rows.Add(Row(ScheduleGovernanceGuardrailSeverity.Info, "AppliedDatesChanged", reversal, $"Since apply audit #{audit.Id}, {string.Join(", ", moved)} changed or went; a reversal would skip them.", "Review the change history before reversing.", approvalId, audit.Id));
            }
        }

        // Keeps rows naming the record itself, plus rows on its apply audit; an unknown record id
        // leaves only rows carrying that id, which is none.
        if (approvalRecordId is { } only)
        {
            var auditId = records.FirstOrDefault(record => record.Id == only)?.ScheduleChangeApplyAuditId;
            rows = rows.Where(row => row.ApprovalRecordId == only || (auditId.HasValue && row.ApplyAuditId == auditId)).ToList();
        }

        // Blocking first; within a severity, rows with no approval id sort before numbered ones.
        // The sort is stable, so insertion order breaks remaining ties.
        rows = rows.OrderByDescending(row => row.Severity).ThenBy(row => row.ApprovalRecordId).ThenBy(row => row.ApplyAuditId).ToList();
        // The header names the approval id only when the report is filtered.
        var text = new StringBuilder($"Schedule governance guardrails for {project.ProjectNumber} - {project.Name}{(approvalRecordId is { } one ? $", approval #{one}" : "")}: ");
        // Counts are taken after filtering, so they match the rows below.
        text.AppendLine($"{rows.Count(row => row.Severity == ScheduleGovernanceGuardrailSeverity.Blocking)} blocking, {rows.Count(row => row.Severity == ScheduleGovernanceGuardrailSeverity.Warning)} warning, {rows.Count(row => row.Severity == ScheduleGovernanceGuardrailSeverity.Info)} info.");
        if (rows.Count == 0) text.AppendLine("No guardrail issues found.");
        foreach (var row in rows) text.AppendLine($"[{row.Severity}] {row.Code} ({row.Area}): {row.Message} Action: {row.RecommendedAction}");
        return new ScheduleGovernanceGuardrailReport { ProjectId = projectId, ReviewText = text.ToString(), Rows = rows };
    }

    /// <summary>Why an approval row cannot be applied now, or null when it can.</summary>
    internal static (string Code, string Message)? RowState(ScheduleChangeApprovalRow row, bool allowNoFinishImpact, FacadeActivity? live)
    {
        // Checks run in this order and the first failing one wins, so a dateless row whose
        // activity also vanished reports only NoProposedDates.
        if (row.ProposedPlannedStart is null || row.ProposedPlannedFinish is null) return ("NoProposedDates", $"{row.ActivityCode} has no proposed dates.");
        if (row.ClassificationLabel == ScheduleChangeProposalService.NoFinishImpact && !allowNoFinishImpact)
            return ("NoFinishImpactSkipped", $"{row.ActivityCode} has no finish impact and the record does not allow such changes.");
        // Null covers both archived and missing activities, because the caller's dictionary holds
        // only live ones.
        if (live is null) return ("ActivityMissing", $"{row.ActivityCode} is archived or no longer exists.");
        // Moved means either live date differs from the dates recorded when the proposal was made.
        if (live.PlannedStartDate != row.CurrentPlannedStart || live.PlannedFinishDate != row.CurrentPlannedFinish)
            return ("ActivityMoved", $"{row.ActivityCode} planned dates changed since the proposal ({row.CurrentPlannedStart:yyyy-MM-dd} to {row.CurrentPlannedFinish:yyyy-MM-dd} then, {live.PlannedStartDate:yyyy-MM-dd} to {live.PlannedFinishDate:yyyy-MM-dd} now).");
        return null;
    }

    /// <summary>
    /// Optional ids default to null, which the approval filter and the sort treat as "not linked".
    /// </summary>
    private static ScheduleGovernanceGuardrailRow Row(ScheduleGovernanceGuardrailSeverity severity, string code, string area, string message, string action,
        int? approvalId = null, int? auditId = null, int? reversalId = null, int? activityId = null, string? activityNumber = null) => new()
    {
        Severity = severity, Code = code, Area = area, Message = message, RecommendedAction = action,
        ApprovalRecordId = approvalId, ApplyAuditId = auditId, ReversalAuditId = reversalId, ActivityId = activityId, ActivityNumber = activityNumber
    };
}
