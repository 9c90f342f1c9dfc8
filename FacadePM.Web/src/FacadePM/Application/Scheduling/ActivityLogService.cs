/*
 * Stores and lists three kinds of free-text entries in one table, told apart by which of
 * FacadeActivityId and WbsNodeId are set. Each post first trims and length-checks the body. It
 * then resolves the owning project from the activity, the WBS node or the project id, and hands
 * the new entry to AddAsync, which stamps author and time and saves it. Each list builds a
 * filtered query and passes it to ToRowsAsync, which projects untracked rows newest first. A fresh
 * context is created per call, and the optional cancellation token flows into every database call.
 */
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Scheduling;

/// <summary>
/// One log entry or note as the panels show it, with the author's name as it was when posted.
/// </summary>
public sealed record ActivityLogEntryRow(int Id, DateTime CreatedAtUtc, string CreatedByDisplayName, ActivityLogEntryType EntryType, string Body);

/// <summary>
/// Activity logs, project notes and WBS notes, all stored as <see cref="ActivityLogEntry"/> rows.
/// An activity entry carries its activity, a project note neither activity nor WBS node, a WBS
/// note only its node. Lists are newest first. Every refusal is an InvalidOperationException whose
/// message the panels show.
/// </summary>
public sealed class ActivityLogService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>
    /// Applied to the trimmed text: 4,000 characters pass, 4,001 are refused.
    /// </summary>
    public const int MaxBodyLength = 4000;

    /// <summary>A null type lists every type, Imported included.</summary>
    public async Task<IReadOnlyList<ActivityLogEntryRow>> ListAsync(int activityId, ActivityLogEntryType? type, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        // Only entries tied to this activity; project and WBS notes never match because their
        // activity id is null.
        var query = db.ActivityLogEntries.Where(e => e.FacadeActivityId == activityId);
        if (type is not null)
            query = query.Where(e => e.EntryType == type);
        return await ToRowsAsync(query, cancellationToken);
    }

    public async Task<IReadOnlyList<ActivityLogEntryRow>> ListProjectNotesAsync(int projectId, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        // Both ids must be null, so activity entries and WBS notes of the same project stay out of
        // the project note list.
        return await ToRowsAsync(db.ActivityLogEntries.Where(e => e.ProjectId == projectId && e.FacadeActivityId == null && e.WbsNodeId == null), cancellationToken);
    }

    public async Task<IReadOnlyList<ActivityLogEntryRow>> ListWbsNotesAsync(int wbsNodeId, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        // Requiring a null activity id keeps any entry that also carries an activity out of the
        // WBS panel.
        return await ToRowsAsync(db.ActivityLogEntries.Where(e => e.WbsNodeId == wbsNodeId && e.FacadeActivityId == null), cancellationToken);
    }

    /// <summary>Users post Information, Feedback, ActivityUpdate or Discussion; Imported is refused.</summary>
    public async Task PostAsync(int activityId, ActivityLogEntryType type, string body, int actorUserId, CancellationToken cancellationToken = default)
    {
        // Checked before the body, so an Imported post is refused even when its text is valid.
        if (type == ActivityLogEntryType.Imported)
            throw new InvalidOperationException("Imported entries cannot be posted by hand.");
        var text = CheckBody(body, "Enter activity log text before posting.");
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        // Projecting to int? makes a missing activity yield null instead of 0, which the ?? turns
        // into the not-found error; a found activity supplies the entry's project id.
        var projectId = await db.FacadeActivities.Where(a => a.Id == activityId).Select(a => (int?)a.ProjectId).FirstOrDefaultAsync(cancellationToken)
            ?? throw new InvalidOperationException("The activity could not be found.");
        await AddAsync(db, new ActivityLogEntry { ProjectId = projectId, FacadeActivityId = activityId, EntryType = type, Body = text }, actorUserId, cancellationToken);
    }

    public async Task PostProjectNoteAsync(int projectId, string body, int actorUserId, CancellationToken cancellationToken = default)
    {
        var text = CheckBody(body, "Enter note text before posting.");
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        // An existence check only; nothing is read from the project.
        if (!await db.Projects.AnyAsync(p => p.Id == projectId, cancellationToken))
            throw new InvalidOperationException("The project could not be found.");
        await AddAsync(db, new ActivityLogEntry { ProjectId = projectId, EntryType = ActivityLogEntryType.Note, Body = text }, actorUserId, cancellationToken);
    }

    public async Task PostWbsNoteAsync(int wbsNodeId, string body, int actorUserId, CancellationToken cancellationToken = default)
    {
        var text = CheckBody(body, "Enter note text before posting.");
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        // Same int? projection as for activities: an unknown node gives null and throws, a found
        // one supplies the project id.
        var projectId = await db.ProjectWbsNodes.Where(n => n.Id == wbsNodeId).Select(n => (int?)n.ProjectId).FirstOrDefaultAsync(cancellationToken)
            ?? throw new InvalidOperationException("The WBS item could not be found.");
        await AddAsync(db, new ActivityLogEntry { ProjectId = projectId, WbsNodeId = wbsNodeId, EntryType = ActivityLogEntryType.Note, Body = text }, actorUserId, cancellationToken);
    }

    private static string CheckBody(string? body, string blankMessage)
    {
        // Null, empty and whitespace-only bodies all end up with length 0 and throw the caller's
        // blank message.
        var text = body?.Trim() ?? string.Empty;
        if (text.Length == 0)
            throw new InvalidOperationException(blankMessage);
        if (text.Length > MaxBodyLength)
            throw new InvalidOperationException($"Text must be {MaxBodyLength} characters or fewer.");
        return text;
    }

    /// <summary>The author's display name (or user name) is copied from the user record onto the entry.</summary>
    private static async Task AddAsync(FacadePmDbContext db, ActivityLogEntry entry, int actorUserId, CancellationToken cancellationToken)
    {
        // An empty display name falls back to the user name; an unknown user id returns null and
        // throws before anything is added.
        var author = await db.LocalUsers.Where(u => u.Id == actorUserId)
            .Select(u => u.DisplayName != "" ? u.DisplayName : u.UserName).FirstOrDefaultAsync(cancellationToken)
            ?? throw new InvalidOperationException("Your signed-in user identity could not be verified.");
        entry.CreatedByUserId = actorUserId;
        // The name is copied onto the entry, so renaming the user later leaves posted entries as
        // they were.
        entry.CreatedByName = author;
        entry.CreatedAtUtc = DateTime.UtcNow;
        db.ActivityLogEntries.Add(entry);
        // One save per post; the entry is stored only once this completes.
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Ties on CreatedAtUtc are broken by descending Id, so of two entries with the same timestamp
    /// the later insert shows first.
    /// </summary>
    private static async Task<IReadOnlyList<ActivityLogEntryRow>> ToRowsAsync(IQueryable<ActivityLogEntry> query, CancellationToken cancellationToken) =>
        await query.AsNoTracking()
            .OrderByDescending(e => e.CreatedAtUtc).ThenByDescending(e => e.Id)
            .Select(e => new ActivityLogEntryRow(e.Id, e.CreatedAtUtc, e.CreatedByName, e.EntryType, e.Body))
            .ToListAsync(cancellationToken);
}
