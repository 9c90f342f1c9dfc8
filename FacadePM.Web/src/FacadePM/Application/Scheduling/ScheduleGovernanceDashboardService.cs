/*
 * Builds a read-only governance report for one project from its schedule change approval records,
 * controlled apply audits and reversal audits. The guardrail report is fetched first; then one
 * context loads the project label and the three record sets, narrowed to one approval record, its
 * apply audit and that audit's reversals when approvalRecordId is given. From these come status
 * counts, stale approvals, skipped-activity totals, warnings and a fixed list of risk indicators.
 * The three sets merge into one event timeline, newest first, rendered as summary text and as CSV.
 * The clock is read once, so the stale cut-off and every generated timestamp agree.
 */
using System.Globalization;
using System.Text;
using FacadePM.Application.Reporting;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Scheduling;

/// <summary>A governance risk; Severity is "OK" when Count is 0.</summary>
public sealed record ScheduleGovernanceRiskIndicator(string Label, string Detail, int Count, string Severity);

/// <summary>
/// One event of the timeline: "Approval created", "Approval reviewed", "Controlled apply" or
/// "Reversal". AffectedActivityCount is the proposed, applied or reversed activities; WarningCount
/// the proposal warnings, or the activities an apply or reversal skipped.
/// </summary>
public sealed record ScheduleGovernanceEventRow
{
    public string EventType { get; init; } = string.Empty;
    public DateTime EventDateUtc { get; init; }
    public string Status { get; init; } = string.Empty;
    /// <summary>
    /// For a Reversal row the two dates are swapped relative to its apply: the current finish is
    /// the apply's proposed finish and the proposed finish is the finish before the apply.
    /// </summary>
    public DateOnly? CurrentFinishDate { get; init; }
    public DateOnly? ProposedFinishDate { get; init; }
    public int? WorkingDayImprovement { get; init; }
    public int AffectedActivityCount { get; init; }
    public int WarningCount { get; init; }
    /// <summary>
    /// On apply and reversal rows this is the lowest record id linked to the apply audit, or null
    /// when no loaded record links to it.
    /// </summary>
    public int? ApprovalRecordId { get; init; }
    public int? ApplyAuditId { get; init; }
    public int? ReversalAuditId { get; init; }
    public string? Notes { get; init; }
}

public sealed class ScheduleGovernanceDashboardReport
{
    public int ProjectId { get; init; }
    public string ReadOnlyNote { get; init; } = string.Empty;
    public int PendingReviewCount { get; init; }
    public int ApprovedNotAppliedCount { get; init; }
    public int AppliedApprovalCount { get; init; }
    public int RejectedCount { get; init; }
    public int SupersededCount { get; init; }
    public int ControlledApplyAuditCount { get; init; }
    public int ReversalAuditCount { get; init; }
    /// <summary>
    /// Counts distinct apply audits with at least one reversal, so it is lower than
    /// ReversalAuditCount when an audit is reversed more than once.
    /// </summary>
    public int ReversedApplyOperationCount { get; init; }
    public int StalePendingApprovalCount { get; init; }
    public int WarningCount => Warnings.Count;
    /// <summary>
    /// The guardrail counts are derived from Guardrails each time they are read.
    /// </summary>
    public int GuardrailBlockingCount => Guardrails.Count(row => row.Severity == ScheduleGovernanceGuardrailSeverity.Blocking);
    public int GuardrailWarningCount => Guardrails.Count(row => row.Severity == ScheduleGovernanceGuardrailSeverity.Warning);
    public int GuardrailInfoCount => Guardrails.Count(row => row.Severity == ScheduleGovernanceGuardrailSeverity.Info);
    public DateTime? LatestApprovalDate { get; init; }
    public DateTime? LatestApplyDate { get; init; }
    public DateTime? LatestReversalDate { get; init; }
    public DateTime GeneratedAtUtc { get; init; }
    public IReadOnlyList<ScheduleGovernanceRiskIndicator> RiskIndicators { get; init; } = [];
    public IReadOnlyList<ScheduleWarning> Warnings { get; init; } = [];
    public IReadOnlyList<ScheduleGovernanceGuardrailRow> Guardrails { get; init; } = [];
    public string SummaryText { get; init; } = string.Empty;
    public string CsvText { get; init; } = string.Empty;
    /// <summary>The event timeline, newest first.</summary>
    public IReadOnlyList<ScheduleGovernanceEventRow> Rows { get; init; } = [];
}

/// <summary>
/// Read-only governance view of a project's approvals, applies and reversals. A PendingReview
/// record is stale when created more than stalePendingThresholdDays days ago (the value is used as
/// given). Throws <see cref="InvalidOperationException"/> for an unknown project (through the
/// guardrail service). approvalRecordId narrows everything to one record, its audit and reversal.
/// </summary>
public sealed class ScheduleGovernanceDashboardService(IDbContextFactory<FacadePmDbContext> dbFactory, ScheduleGovernanceGuardrailService guardrailService)
{
    public async Task<ScheduleGovernanceDashboardReport> GetReportAsync(int projectId, int? approvalRecordId, int stalePendingThresholdDays, CancellationToken ct = default)
    {
        // Called before this service opens its own context; its rows are returned unchanged as
        // Guardrails and its counts feed warnings, risks and the summary.
        var guardrails = await guardrailService.GetReportAsync(projectId, approvalRecordId, ct);
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // FirstAsync also throws when the project row is absent.
        var project = await db.Projects.AsNoTracking().Where(item => item.Id == projectId).Select(item => item.ProjectNumber + " - " + item.Name).FirstAsync(ct);
        var records = await db.ScheduleChangeApprovalRecords.AsNoTracking().Where(record => record.ProjectId == projectId && (approvalRecordId == null || record.Id == approvalRecordId)).ToListAsync(ct);
        // Null means no narrowing. When narrowed, the list holds the apply audit id of the
        // selected record, and is empty when that record has no audit or does not exist, which
        // leaves audits and reversals empty too.
        var auditFilter = approvalRecordId is null ? null : records.Select(record => record.ScheduleChangeApplyAuditId).OfType<int>().ToList();
        var audits = await db.ScheduleChangeApplyAudits.AsNoTracking().Where(audit => audit.ProjectId == projectId && (auditFilter == null || auditFilter.Contains(audit.Id))).ToListAsync(ct);
        // Reversals are narrowed by the apply audit they undo, not by their own id.
        var reversals = await db.ScheduleChangeReversalAudits.AsNoTracking().Where(item => item.ProjectId == projectId && (auditFilter == null || auditFilter.Contains(item.ScheduleChangeApplyAuditId))).ToListAsync(ct);

        var generated = DateTime.UtcNow;
        int Count(ScheduleChangeApprovalStatus status) => records.Count(record => record.Status == status);
        // A pending record is stale when created before now minus the threshold: with 14, one
        // created 15 days ago is stale and one created 13 days ago is not.
        var stale = records.Where(record => record.Status == ScheduleChangeApprovalStatus.PendingReview && record.CreatedAt < generated.AddDays(-stalePendingThresholdDays)).ToList();
        // Several records can point at one apply audit; the smallest record id is kept, and the
        // map labels apply and reversal events with that id.
        var approvalByAudit = records.Where(record => record.ScheduleChangeApplyAuditId.HasValue).GroupBy(record => record.ScheduleChangeApplyAuditId!.Value).ToDictionary(group => group.Key, group => group.Min(record => record.Id));
        var reversedAudits = reversals.Select(item => item.ScheduleChangeApplyAuditId).Distinct().Count();
        // Apply skips and reversal skips are added, so an activity skipped by both is counted
        // twice.
        var skipped = audits.Sum(audit => audit.ActivitiesSkipped) + reversals.Sum(item => item.ActivitiesSkipped);

        var warnings = new List<ScheduleWarning>();
        // Up to four warnings, added in this fixed order; the same list later goes into the
        // summary text.
        if (records.Count == 0) warnings.Add(new("NoApprovalRecords", "No schedule change approval records exist for this project."));
        if (stale.Count > 0) warnings.Add(new("StalePendingApprovals", $"{stale.Count} approval(s) pending review for more than {stalePendingThresholdDays} day(s): {string.Join(", ", stale.Select(record => "#" + record.Id))}."));
        if (guardrails.BlockingCount > 0) warnings.Add(new("GuardrailBlocking", $"{guardrails.BlockingCount} blocking guardrail(s) need attention before further applies."));
        // Grammar follows the count: 1 gives 1 activity was skipped, 3 gives 3 activities were
        // skipped.
        if (skipped > 0) warnings.Add(new("SkippedActivities", $"{skipped} activit{(skipped == 1 ? "y was" : "ies were")} skipped by applies or reversals."));

        // All six indicators are always present in this order; Risk turns the given severity into
        // OK whenever the count is zero.
        var risks = new List<ScheduleGovernanceRiskIndicator>
        {
            Risk("Stale pending approvals", $"Pending review for more than {stalePendingThresholdDays} day(s).", stale.Count, "Warning"),
            Risk("Approved but not applied", "Approved records whose changes are not yet in the live plan.", Count(ScheduleChangeApprovalStatus.Approved), "Info"),
            Risk("Blocking guardrails", "Consistency problems that stop an apply.", guardrails.BlockingCount, "Blocking"),
            Risk("Guardrail warnings", "Rows an apply would skip and other inconsistencies.", guardrails.WarningCount, "Warning"),
            Risk("Reversed applies", "Controlled applies that were undone.", reversedAudits, "Info"),
            Risk("Skipped activities", "Activities skipped by applies and reversals because they had moved.", skipped, "Warning")
        };

        var rows = new List<ScheduleGovernanceEventRow>();
        // Each record yields a creation event and, once reviewed, a review event.
        foreach (var record in records)
        {
            // Notes are trimmed, so with empty notes the text ends at the creator's name and its
            // full stop.
            var created = new ScheduleGovernanceEventRow
            {
                EventType = "Approval created", EventDateUtc = record.CreatedAt, Status = record.Status.ToString(),
                CurrentFinishDate = record.CurrentCalculatedFinishDate, ProposedFinishDate = record.ProposedScenarioFinishDate, WorkingDayImprovement = record.WorkingDayImprovement,
                AffectedActivityCount = record.ProposedActivityChangeCount, WarningCount = record.WarningCount,
                ApprovalRecordId = record.Id, ApplyAuditId = record.ScheduleChangeApplyAuditId, Notes = $"By {record.CreatedBy}. {record.Notes}".Trim()
            };
            rows.Add(created);
            // A copy of the creation row, so it keeps the same status, finish dates, counts and
            // ids and changes only type, date and notes.
            if (record.ReviewedAt is { } reviewed)
                rows.Add(created with { EventType = "Approval reviewed", EventDateUtc = reviewed, Notes = $"By {record.ReviewedBy}. {record.ReviewComments}".Trim() });
        }

        // Lets a reversal read the finish dates of the apply it undoes; if that apply is not among
        // the loaded audits, both reversal dates stay null.
        var auditsById = audits.ToDictionary(audit => audit.Id);
        rows.AddRange(audits.Select(audit => new ScheduleGovernanceEventRow
        {
            EventType = "Controlled apply", EventDateUtc = audit.AppliedAt, Status = "Applied",
            CurrentFinishDate = audit.CurrentFinishBeforeApply, ProposedFinishDate = audit.ProposedFinish, WorkingDayImprovement = audit.WorkingDayImprovement,
            AffectedActivityCount = audit.ActivitiesApplied, WarningCount = audit.ActivitiesSkipped,
            ApprovalRecordId = approvalByAudit.TryGetValue(audit.Id, out var approvalId) ? approvalId : null, ApplyAuditId = audit.Id, Notes = $"By {audit.AppliedBy}. {audit.Notes}".Trim()
        }));
        rows.AddRange(reversals.Select(item => new ScheduleGovernanceEventRow
        {
            EventType = "Reversal", EventDateUtc = item.ReversedAt, Status = "Reversed",
            CurrentFinishDate = auditsById.GetValueOrDefault(item.ScheduleChangeApplyAuditId)?.ProposedFinish, ProposedFinishDate = auditsById.GetValueOrDefault(item.ScheduleChangeApplyAuditId)?.CurrentFinishBeforeApply,
            AffectedActivityCount = item.ActivitiesReversed, WarningCount = item.ActivitiesSkipped,
            ApprovalRecordId = approvalByAudit.TryGetValue(item.ScheduleChangeApplyAuditId, out var approvalId) ? approvalId : null, ApplyAuditId = item.ScheduleChangeApplyAuditId, ReversalAuditId = item.Id,
            Notes = $"By {item.ReversedBy}. {item.Notes} {item.WarningSummary}".Trim()
        }));
        // The LINQ sort is stable, so events with equal timestamps keep insertion order: record
        // events, then applies, then reversals.
        rows = rows.OrderByDescending(row => row.EventDateUtc).ToList();

        // The status counts are computed once and shared by the summary text and the report
        // fields.
        var approvalCounts = new
        {
            Pending = Count(ScheduleChangeApprovalStatus.PendingReview), Approved = Count(ScheduleChangeApprovalStatus.Approved), Applied = Count(ScheduleChangeApprovalStatus.Applied),
            Rejected = Count(ScheduleChangeApprovalStatus.Rejected), Superseded = Count(ScheduleChangeApprovalStatus.Superseded)
        };
        // The header names the approval record when the report is narrowed to one.
        var summary = new StringBuilder().AppendLine($"Schedule governance - {project}{(approvalRecordId is { } one ? $" (approval #{one})" : "")}")
            .AppendLine($"Generated (UTC): {generated:yyyy-MM-dd HH:mm}")
            .AppendLine($"Approvals: {approvalCounts.Pending} pending review ({stale.Count} stale), {approvalCounts.Approved} approved not applied, {approvalCounts.Applied} applied, {approvalCounts.Rejected} rejected, {approvalCounts.Superseded} superseded.")
            .AppendLine($"Controlled applies: {audits.Count} ({audits.Sum(audit => audit.ActivitiesApplied)} activities changed); reversals: {reversals.Count} ({reversedAudits} applies reversed).")
            .AppendLine($"Guardrails: {guardrails.BlockingCount} blocking, {guardrails.WarningCount} warning, {guardrails.InfoCount} info.");
        warnings.ForEach(warning => summary.AppendLine($"Warning {warning.Code}: {warning.Message}"));
        summary.AppendLine("Read-only: nothing was approved, applied, reversed or changed.");
        // The header has twelve columns in the order of the values written per row; dates use
        // fixed formats in invariant culture, and every value goes through ReportPackText.Quote
        // before joining.
        var csv = new StringBuilder().AppendLine("EventType,EventDateUtc,Status,CurrentFinish,ProposedFinish,WorkingDayImprovement,AffectedActivities,Warnings,ApprovalRecordId,ApplyAuditId,ReversalAuditId,Notes");
        foreach (var row in rows)
            csv.AppendLine(string.Join(",", new[] { row.EventType, row.EventDateUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), row.Status,
                row.CurrentFinishDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "", row.ProposedFinishDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                row.WorkingDayImprovement?.ToString(CultureInfo.InvariantCulture) ?? "", row.AffectedActivityCount.ToString(CultureInfo.InvariantCulture), row.WarningCount.ToString(CultureInfo.InvariantCulture),
                row.ApprovalRecordId?.ToString() ?? "", row.ApplyAuditId?.ToString() ?? "", row.ReversalAuditId?.ToString() ?? "", row.Notes ?? "" }.Select(ReportPackText.Quote)));

        // The Latest dates are null for an empty list, since Max on an empty sequence of DateTime
        // would throw.
        return new ScheduleGovernanceDashboardReport
        {
            ProjectId = projectId,
            ReadOnlyNote = "Read-only review of approvals, controlled applies and reversals. Use Change approvals and Change history to act on them.",
            PendingReviewCount = approvalCounts.Pending,
            ApprovedNotAppliedCount = approvalCounts.Approved,
            AppliedApprovalCount = approvalCounts.Applied,
            RejectedCount = approvalCounts.Rejected,
            SupersededCount = approvalCounts.Superseded,
            ControlledApplyAuditCount = audits.Count,
            ReversalAuditCount = reversals.Count,
            ReversedApplyOperationCount = reversedAudits,
            StalePendingApprovalCount = stale.Count,
            LatestApprovalDate = records.Count == 0 ? null : records.Max(record => record.CreatedAt),
            LatestApplyDate = audits.Count == 0 ? null : audits.Max(audit => audit.AppliedAt),
            LatestReversalDate = reversals.Count == 0 ? null : reversals.Max(item => item.ReversedAt),
            GeneratedAtUtc = generated,
            RiskIndicators = risks,
            Warnings = warnings,
            Guardrails = guardrails.Rows,
            SummaryText = summary.ToString(),
            CsvText = csv.ToString(),
            Rows = rows
        };
    }

    /// <summary>
    /// A zero count always reads OK, so a clean indicator never shows its warning level.
    /// </summary>
    private static ScheduleGovernanceRiskIndicator Risk(string label, string detail, int count, string severity) => new(label, detail, count, count == 0 ? "OK" : severity);
}
