/*
 * Previews and carries out the undo of one apply audit. PreviewAsync and ReverseAsync both call
 * LoadAsync, which reads the audit and any earlier reversal untracked, loads the affected
 * activities tracked, and builds one row per audit row saying whether it can be restored. Preview
 * and reversal therefore judge rows the same way, as long as the data does not change between the
 * two calls. ReverseAsync saves the restored dates and a new reversal audit with a single
 * SaveChangesAsync. The approval record's status is not changed by this code.
 */
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Scheduling;

public sealed class ScheduleChangeReversalRequest
{
    public int ProjectId { get; set; }
    public int ScheduleChangeApplyAuditId { get; set; }
    public bool ConfirmReversal { get; set; }
    public string ReversedBy { get; set; } = "System/User";
    public string? Notes { get; set; }
}

/// <summary>One apply row: its live dates now and the old dates a reversal restores.</summary>
public sealed record ScheduleChangeReversalRow(int ActivityId, string ActivityCode, string ActivityName, DateOnly? CurrentPlannedStart, DateOnly? CurrentPlannedFinish,
    DateOnly RestorePlannedStart, DateOnly RestorePlannedFinish, string ClassificationLabel, string RecoveryPriorityLabel, bool CanReverse, string ResultMessage);

public sealed class ScheduleChangeReversalPreview
{
    public IReadOnlyList<ScheduleChangeReversalRow> Rows { get; init; } = [];
    /// <summary>
    /// Both lists are rebuilt from Rows on every read.
    /// </summary>
    public IReadOnlyList<ScheduleChangeReversalRow> ReversibleRows => Rows.Where(row => row.CanReverse).ToList();
    public IReadOnlyList<ScheduleChangeReversalRow> SkippedRows => Rows.Where(row => !row.CanReverse).ToList();
    public bool AlreadyReversed { get; init; }
    public DateTime? ReversedAt { get; init; }
    public string? ReversedBy { get; init; }
    public IReadOnlyList<ScheduleWarning> Warnings { get; init; } = [];
}

public sealed class ScheduleChangeReversalResult
{
    public bool Reversed { get; init; }
    public int? ReversalAuditId { get; init; }
    /// <summary>
    /// Both counts come from the row lists, so a result built with only warnings reports 0
    /// reversed.
    /// </summary>
    public int ReversedCount => ReversedRows.Count;
    public int SkippedCount => SkippedRows.Count;
    public IReadOnlyList<ScheduleWarning> Warnings { get; init; } = [];
    public IReadOnlyList<ScheduleChangeReversalRow> ReversedRows { get; init; } = [];
    public IReadOnlyList<ScheduleChangeReversalRow> SkippedRows { get; init; } = [];
}

/// <summary>
/// Undoes one controlled apply, once: each row's old planned dates are restored where the live
/// activity still has the dates the apply set; moved, archived or missing activities are skipped
/// with a message. Only planned dates change. A reversal audit records the counts, the skipped
/// rows (WarningSummary) and the notes. Refusals (no confirmation, already reversed, nothing
/// reversible, unknown audit) come back as Reversed = false with warnings.
/// </summary>
public sealed class ScheduleChangeReversalService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>Null when the audit is not in the project; never throws on that.</summary>
    public async Task<ScheduleChangeReversalPreview?> PreviewAsync(ScheduleChangeReversalRequest request, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var state = await LoadAsync(db, request, ct);
        if (state is null) return null;
        var (_, reversal, rows) = state.Value;
        var warnings = new List<ScheduleWarning>();
        // The time shown uses the server's local time zone and the current culture's short
        // date-time format.
        if (reversal is not null) warnings.Add(new("AlreadyReversed", $"This apply was reversed {reversal.ReversedAt.ToLocalTime():g} by {reversal.ReversedBy}; it cannot be reversed again."));
        // After a reversal every row carries "Already reversed." and is not reversible, so each
        // row also gets its own RowSkipped warning.
        warnings.AddRange(rows.Where(row => !row.Row.CanReverse).Select(row => new ScheduleWarning("RowSkipped", $"{row.Row.ActivityCode}: {row.Row.ResultMessage}")));
        return new ScheduleChangeReversalPreview
        {
            Rows = rows.Select(row => row.Row).ToList(),
            AlreadyReversed = reversal is not null,
            ReversedAt = reversal?.ReversedAt,
            ReversedBy = reversal?.ReversedBy,
            Warnings = warnings
        };
    }

    public async Task<ScheduleChangeReversalResult> ReverseAsync(ScheduleChangeReversalRequest request, CancellationToken ct = default)
    {
        // Confirmation is checked before any database access, so an unconfirmed request never
        // loads anything.
        if (!request.ConfirmReversal) return Refused("ConfirmReversalRequired", "Confirm that the reversal restores live planned activity dates.");
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var state = await LoadAsync(db, request, ct);
        if (state is null) return Refused("ApplyAuditNotFound", "The apply audit was not found in this project.");
        var (audit, existing, rows) = state.Value;
        // Any earlier reversal of this audit refuses the request outright, which keeps each apply
        // reversible only once.
        if (existing is not null) return Refused("AlreadyReversed", $"This apply was already reversed {existing.ReversedAt.ToLocalTime():g} by {existing.ReversedBy}.");
        var reversed = rows.Where(row => row.Row.CanReverse).ToList();
        var skipped = rows.Where(row => !row.Row.CanReverse).Select(row => row.Row).ToList();
        // No activity date changes and no audit is written, but the skipped rows are still
        // returned so the caller can see why each one failed.
        if (reversed.Count == 0) return new() { Warnings = [new("NothingToReverse", "No activity still has the applied dates, so nothing can be reversed.")], SkippedRows = skipped };

        // These are the tracked activities from LoadAsync, so setting the dates is enough for the
        // save. The null-forgiving operator relies on CanReverse being true only for a live
        // activity.
        foreach (var (row, activity) in reversed)
            (activity!.PlannedStartDate, activity.PlannedFinishDate) = (row.RestorePlannedStart, row.RestorePlannedFinish);
        // Lists every skipped row as "code: message"; a summary of 2,350 characters keeps its
        // first 2,000 in the audit.
        var summary = string.Join(" ", skipped.Select(row => $"{row.ActivityCode}: {row.ResultMessage}"));
        var entry = new ScheduleChangeReversalAudit
        {
            ScheduleChangeApplyAuditId = audit.Id,
            ProjectId = audit.ProjectId,
            ActivitiesReversed = reversed.Count,
            ActivitiesSkipped = skipped.Count,
            WarningSummary = summary.Length > 2000 ? summary[..2000] : summary,
            Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim(),
            ReversedBy = ScheduleChangeApprovalService.Actor(request.ReversedBy)
        };
        db.ScheduleChangeReversalAudits.Add(entry);
        await db.SaveChangesAsync(ct);
        // Reversed rows get a fresh "Restored to ..." message through a record copy; skipped rows
        // keep the message LoadAsync gave them.
        return new ScheduleChangeReversalResult
        {
            Reversed = true,
            ReversalAuditId = entry.Id,
            ReversedRows = reversed.Select(row => row.Row with { ResultMessage = $"Restored to {row.Row.RestorePlannedStart:yyyy-MM-dd} - {row.Row.RestorePlannedFinish:yyyy-MM-dd}." }).ToList(),
            SkippedRows = skipped,
            Warnings = skipped.Select(row => new ScheduleWarning("RowSkipped", $"{row.ActivityCode}: {row.ResultMessage}")).ToList()
        };
    }

    /// <summary>
    /// Returns null when the audit is not in the requested project; otherwise the audit, its
    /// earliest reversal if any, and each audit row paired with its activity, or null when that
    /// activity no longer exists.
    /// </summary>
    private static async Task<(ScheduleChangeApplyAudit Audit, ScheduleChangeReversalAudit? Reversal, List<(ScheduleChangeReversalRow Row, FacadeActivity? Activity)> Rows)?> LoadAsync(
        FacadePmDbContext db, ScheduleChangeReversalRequest request, CancellationToken ct)
    {
        var audit = await db.ScheduleChangeApplyAudits.AsNoTracking().Include(item => item.Rows)
            .FirstOrDefaultAsync(item => item.Id == request.ScheduleChangeApplyAuditId && item.ProjectId == request.ProjectId, ct);
        if (audit is null) return null;
        // The earliest reversal by ReversedAt is taken; any reversal at all makes every row
        // non-reversible.
        var reversal = await db.ScheduleChangeReversalAudits.AsNoTracking().Where(item => item.ScheduleChangeApplyAuditId == audit.Id)
            .OrderBy(item => item.ReversedAt).FirstOrDefaultAsync(ct);
        var ids = audit.Rows.Select(row => row.ActivityId).ToList();
        // This query is not limited by project or archive state and is tracked, so ReverseAsync
        // can change these activities; archived ones are screened out row by row below.
        var activities = await db.FacadeActivities.Where(activity => ids.Contains(activity.Id)).ToDictionaryAsync(activity => activity.Id, ct);
        var rows = audit.Rows.OrderBy(row => row.ActivityCode).Select(row =>
        {
            var activity = activities.GetValueOrDefault(row.ActivityId);
            var live = activity is { IsArchived: false };
            // Both live dates must still equal exactly what the apply set. If the finish was later
            // moved by even one day, the row is left alone.
            var unchanged = live && activity!.PlannedStartDate == row.NewPlannedStart && activity.PlannedFinishDate == row.NewPlannedFinish;
            // Message precedence: an earlier reversal first, then a missing or archived activity,
            // then changed dates, otherwise restorable.
            var message = reversal is not null ? "Already reversed."
                : !live ? "Activity is archived or no longer exists."
                : !unchanged ? $"Planned dates changed since the apply ({row.NewPlannedStart:yyyy-MM-dd} - {row.NewPlannedFinish:yyyy-MM-dd} applied); left as they are."
                : "Still has the applied dates; the old dates can be restored.";
            // The current dates are null when the activity is not live. CanReverse needs no
            // earlier reversal and unchanged dates, and the restore dates are the old dates kept
            // in the audit.
            return (new ScheduleChangeReversalRow(row.ActivityId, row.ActivityCode, row.ActivityName, live ? activity!.PlannedStartDate : null, live ? activity!.PlannedFinishDate : null,
                row.OldPlannedStart, row.OldPlannedFinish, row.ClassificationLabel, row.RecoveryPriorityLabel, reversal is null && unchanged, message), activity);
        }).ToList();
        return (audit, reversal, rows);
    }

    /// <summary>
    /// A refusal carries a single warning and leaves Reversed false and both row lists empty.
    /// </summary>
    private static ScheduleChangeReversalResult Refused(string code, string message) => new() { Warnings = [new(code, message)] };
}
