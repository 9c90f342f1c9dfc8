/*
 * Keeps a register of project submittals and their review workflow, shaped like the RFI service:
 * filter and row types for the list, request types for form edits and review responses, and
 * ProjectSubmittalService applying them. Each public method opens its own context from the
 * factory. Writes load the tracked submittal with FindAsync. Whole-form edits then go through
 * ApplyAsync, while responses, moves and closes end in SaveStepAsync, which validates, appends a
 * history snapshot and saves once. Validation and the text and date helpers come from
 * DocumentControlRules through the static using.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using static FacadePM.Application.Documents.DocumentControlRules;

namespace FacadePM.Application.Documents;

/// <summary>Submittal register filters; blank text and null values are not applied. Due = ReviewDueDate.</summary>
public sealed class ProjectSubmittalFilter
{
    /// <summary>
    /// A null ProjectId lists every project. Supplier, ResponsibleParty, SubmittedBy and SearchText
    /// are matched in memory after loading. The other filters become database-side conditions.
    /// </summary>
    public int? ProjectId { get; set; }
    public string? SearchText { get; set; }
    public string? Supplier { get; set; }
    public string? ResponsibleParty { get; set; }
    public string? SubmittedBy { get; set; }
    /// <summary>
    /// Both bounds are inclusive, and a submittal with no review due date drops out once either
    /// bound is set.
    /// </summary>
    public DateOnly? DueFrom { get; set; }
    public DateOnly? DueTo { get; set; }
    /// <summary>
    /// The default false hides archived submittals.
    /// </summary>
    public bool IncludeArchived { get; set; }
    public ProjectSubmittalType? SubmittalType { get; set; }
    public ProjectSubmittalStatus? Status { get; set; }
    public ProjectSubmittalPriority? Priority { get; set; }
}

/// <summary>
/// Flattened list row with project number and name from the included Project. DueStatusLabel is
/// computed from ReviewDueDate when the list is built. Unlike the RFI row, no linked document
/// number is carried.
/// </summary>
public sealed record ProjectSubmittalRow(int Id, int ProjectId, string ProjectNumber, string ProjectName, string SubmittalNumber, string Title,
    ProjectSubmittalType SubmittalType, ProjectSubmittalStatus Status, ProjectSubmittalPriority Priority, string? Discipline, string? Supplier,
    string SubmittedBy, string ResponsibleParty, DateOnly DateSubmitted, DateOnly? ReviewDueDate, DateOnly? ResponseDate, DateOnly? ClosedDate,
    string Revision, string? ResponseSummary, bool IsArchived, string DueStatusLabel);

/// <summary>
/// ActionBy and Comments belong to the history entry. The other fields copy the submittal at the
/// moment of the change.
/// </summary>
public sealed record ProjectSubmittalHistoryRow(DateTime StatusDate, ProjectSubmittalStatus Status, DateOnly? ReviewDueDate, DateOnly? ResponseDate,
    DateOnly? ClosedDate, string? ActionBy, string? ResponsibleParty, string? ResponseSummary, string? Comments);

/// <summary>
/// Form model for create and edit. Id is read only by UpdateAsync. ApplyAsync trims the text,
/// applies Clean to optional fields and calls Validate on the entity.
/// </summary>
public sealed class ProjectSubmittalRequest
{
    public int Id { get; set; }
    /// <summary>
    /// Starting the range at 1 rejects the default 0 left when no project is picked.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")] public int ProjectId { get; set; }
    [Required, StringLength(80)] public string SubmittalNumber { get; set; } = string.Empty;
    [Required, StringLength(250)] public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public ProjectSubmittalType SubmittalType { get; set; } = ProjectSubmittalType.General;
    /// <summary>
    /// A newly registered submittal starts as Draft unless the form says otherwise.
    /// </summary>
    public ProjectSubmittalStatus Status { get; set; } = ProjectSubmittalStatus.Draft;
    public ProjectSubmittalPriority Priority { get; set; } = ProjectSubmittalPriority.Normal;
    public string? Discipline { get; set; }
    public string? Supplier { get; set; }
    [Required, StringLength(150)] public string SubmittedBy { get; set; } = string.Empty;
    [Required, StringLength(150)] public string ResponsibleParty { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to DocumentControlRules.Today when the request object is built.
    /// </summary>
    public DateOnly DateSubmitted { get; set; } = Today;
    public DateOnly? ReviewDueDate { get; set; }
    public DateOnly? ResponseDate { get; set; }
    public DateOnly? ClosedDate { get; set; }
    /// <summary>
    /// Unlike the other optional text, ApplyAsync stores this trimmed with "" as the fallback
    /// rather than through Clean.
    /// </summary>
    public string? Revision { get; set; }
    public string? ResponseSummary { get; set; }
    public int? LinkedProjectDocumentId { get; set; }
    /// <summary>
    /// Must point to an RFI on the same project, which ApplyAsync checks against ProjectRfis.
    /// </summary>
    public int? LinkedProjectRfiId { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// ProjectSubmittalId and ProjectId must both match the stored submittal, otherwise FindAsync
/// reports it as not found. Status defaults to Approved.
/// </summary>
public sealed class ProjectSubmittalResponseRequest
{
    public int ProjectSubmittalId { get; set; }
    public int ProjectId { get; set; }
    public ProjectSubmittalStatus Status { get; set; } = ProjectSubmittalStatus.Approved;
    public DateOnly? ResponseDate { get; set; }
    public DateOnly? ReviewDueDate { get; set; }
    public DateOnly? ClosedDate { get; set; }
    public string? ActionBy { get; set; }
    public string? ResponsibleParty { get; set; }
    [Required(ErrorMessage = "Enter a response summary."), StringLength(4000)] public string? ResponseSummary { get; set; }
    public string? Comments { get; set; }
}

/// <summary>
/// Submittal register and review workflow, with the same history and move rules as RFIs: every
/// status change appends a snapshot; closed, cancelled and superseded submittals cannot move.
/// </summary>
public sealed class ProjectSubmittalService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>
    /// SQL does the exact and date-range filtering. Rows are then loaded with Project only, and the
    /// four text filters, ordering and projection run in memory. Numbers sort as strings, so "S-10"
    /// comes before "S-2".
    /// </summary>
    public async Task<IEnumerable<ProjectSubmittalRow>> ListAsync(ProjectSubmittalFilter filter)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var query = db.ProjectSubmittals.AsNoTracking().Include(submittal => submittal.Project).AsQueryable();
        if (filter.ProjectId is { } projectId) query = query.Where(submittal => submittal.ProjectId == projectId);
        if (!filter.IncludeArchived) query = query.Where(submittal => !submittal.IsArchived);
        if (filter.SubmittalType is { } type) query = query.Where(submittal => submittal.SubmittalType == type);
        if (filter.Status is { } status) query = query.Where(submittal => submittal.Status == status);
        if (filter.Priority is { } priority) query = query.Where(submittal => submittal.Priority == priority);
        if (filter.DueFrom is { } from) query = query.Where(submittal => submittal.ReviewDueDate >= from);
        if (filter.DueTo is { } to) query = query.Where(submittal => submittal.ReviewDueDate <= to);
        // Read once so every row is labelled against the same date.
        var today = Today;
        // A submittal is kept only when all four Matches calls accept it.
        return (await query.ToListAsync())
            .Where(s => Matches(filter.SearchText, s.SubmittalNumber, s.Title, s.Description, s.Discipline, s.Supplier, s.ResponseSummary, s.Notes)
                && Matches(filter.Supplier, s.Supplier) && Matches(filter.SubmittedBy, s.SubmittedBy) && Matches(filter.ResponsibleParty, s.ResponsibleParty))
            .OrderBy(s => s.Project!.ProjectNumber).ThenBy(s => s.SubmittalNumber)
            .Select(s => new ProjectSubmittalRow(s.Id, s.ProjectId, s.Project!.ProjectNumber, s.Project.Name, s.SubmittalNumber, s.Title, s.SubmittalType,
                s.Status, s.Priority, s.Discipline, s.Supplier, s.SubmittedBy, s.ResponsibleParty, s.DateSubmitted, s.ReviewDueDate, s.ResponseDate,
                s.ClosedDate, s.Revision, s.ResponseSummary, s.IsArchived, DueLabel(s.ReviewDueDate, IsOpen(s.Status, s.ClosedDate), today)))
            .ToList();
    }

    /// <summary>
    /// Untracked, without navigations, not checked against a project. Returns null for an unknown
    /// id.
    /// </summary>
    public async Task<ProjectSubmittal?> GetByIdAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.ProjectSubmittals.AsNoTracking().FirstOrDefaultAsync(submittal => submittal.Id == id);
    }

    /// <summary>
    /// ApplyAsync fills and validates the new entity before it is added, so a failed check saves
    /// nothing. The first history entry is linked by navigation and inserted in the same
    /// SaveChanges, with SubmittedBy as its ActionBy.
    /// </summary>
    public async Task CreateAsync(ProjectSubmittalRequest request)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var submittal = new ProjectSubmittal();
        await ApplyAsync(db, submittal, request);
        db.ProjectSubmittals.Add(submittal);
        db.ProjectSubmittalHistories.Add(Snapshot(submittal, submittal.SubmittedBy, "Submittal registered."));
        await db.SaveChangesAsync();
    }

    /// <summary>An edit that changes the status appends a history entry.</summary>
    public async Task UpdateAsync(ProjectSubmittalRequest request)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Found by id alone. ApplyAsync then copies request.ProjectId, so an edit can move the
        // submittal to another project, provided its links pass the project checks.
        var submittal = await FindAsync(db, request.Id, null);
        // Taken before ApplyAsync overwrites Status. Edits that keep the status add no history
        // entry.
        var previous = submittal.Status;
        await ApplyAsync(db, submittal, request);
        submittal.UpdatedAt = DateTime.UtcNow;
        if (submittal.Status != previous) db.ProjectSubmittalHistories.Add(Snapshot(submittal, null, $"Status changed from {previous} in the submittal editor."));
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Sets only the archived flag and timestamp. It writes no history and leaves the status as it
    /// is.
    /// </summary>
    public async Task ArchiveAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var submittal = await FindAsync(db, id, null);
        submittal.IsArchived = true;
        submittal.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Records a review response: status, dates, responsible party (kept when blank) and summary.
    /// A Closed response without a closed date closes today.
    /// </summary>
    public async Task AddResponseAsync(ProjectSubmittalResponseRequest request)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var submittal = await FindAsync(db, request.ProjectSubmittalId, request.ProjectId);
        (submittal.Status, submittal.ResponseDate, submittal.ReviewDueDate) = (request.Status, request.ResponseDate, request.ReviewDueDate);
        // The first non-null value wins: the request's date, then the stored closed date, then
        // today only when the new status is Closed. So an Approved response on a submittal with no
        // closed date keeps it null.
        submittal.ClosedDate = request.ClosedDate ?? submittal.ClosedDate ?? (request.Status == ProjectSubmittalStatus.Closed ? Today : null);
        submittal.ResponsibleParty = Clean(request.ResponsibleParty) ?? submittal.ResponsibleParty;
        submittal.ResponseSummary = Clean(request.ResponseSummary);
        await SaveStepAsync(db, submittal, request.ActionBy, request.Comments);
    }

    /// <summary>
    /// Moves the submittal to another status (the page offers Submitted and Under review). Refused
    /// when it already has that status or is closed, cancelled or superseded.
    /// </summary>
    public async Task UpdateStatusAsync(int projectId, int submittalId, ProjectSubmittalStatus status, string? actionBy, string? comments)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var submittal = await FindAsync(db, submittalId, projectId);
        // Checked before the terminal states, so asking a Closed submittal to become Closed
        // reports "already".
        if (submittal.Status == status)
            throw new InvalidOperationException($"Submittal {submittal.SubmittalNumber} is already {status}.");
        if (submittal.Status is ProjectSubmittalStatus.Closed or ProjectSubmittalStatus.Cancelled or ProjectSubmittalStatus.Superseded)
            throw new InvalidOperationException($"Submittal {submittal.SubmittalNumber} is {submittal.Status} and cannot move to {status}.");
        submittal.Status = status;
        await SaveStepAsync(db, submittal, actionBy, comments);
    }

    /// <summary>Closes the submittal on the given date, today when none is given.</summary>
    public async Task CloseAsync(int projectId, int submittalId, DateOnly? closedDate, string? actionBy, string? comments)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var submittal = await FindAsync(db, submittalId, projectId);
        // Only Closed is refused, so Cancelled or Superseded submittals can still be closed here.
        if (submittal.Status == ProjectSubmittalStatus.Closed)
            throw new InvalidOperationException($"Submittal {submittal.SubmittalNumber} is already closed.");
        (submittal.Status, submittal.ClosedDate) = (ProjectSubmittalStatus.Closed, closedDate ?? Today);
        await SaveStepAsync(db, submittal, actionBy, comments);
    }

    /// <summary>Newest entry first.</summary>
    public async Task<IEnumerable<ProjectSubmittalHistoryRow>> ListHistoryAsync(int projectId, int submittalId)
    {
        // Both ids must match. Entries with the same StatusDate are ordered by Id descending, so
        // the later insert comes first.
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.ProjectSubmittalHistories.AsNoTracking()
            .Where(entry => entry.ProjectId == projectId && entry.ProjectSubmittalId == submittalId)
            .OrderByDescending(entry => entry.StatusDate).ThenByDescending(entry => entry.Id)
            .Select(entry => new ProjectSubmittalHistoryRow(entry.StatusDate, entry.Status, entry.ReviewDueDate, entry.ResponseDate, entry.ClosedDate,
                entry.ActionBy, entry.ResponsibleParty, entry.ResponseSummary, entry.Comments))
            .ToListAsync();
    }

    /// <summary>
    /// Validate runs on the fully updated submittal before the snapshot is added. A throw leaves
    /// both unsaved when the context is disposed. Otherwise one SaveChanges writes the change and
    /// its history entry together.
    /// </summary>
    private static async Task SaveStepAsync(FacadePmDbContext db, ProjectSubmittal submittal, string? actionBy, string? comments)
    {
        submittal.UpdatedAt = DateTime.UtcNow;
        Validate(submittal);
        db.ProjectSubmittalHistories.Add(Snapshot(submittal, Clean(actionBy), Clean(comments)));
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Tracked so the caller's SaveChanges writes its edits. A null projectId drops the project
    /// condition.
    /// </summary>
    private static async Task<ProjectSubmittal> FindAsync(FacadePmDbContext db, int id, int? projectId) =>
        await db.ProjectSubmittals.FirstOrDefaultAsync(submittal => submittal.Id == id && (projectId == null || submittal.ProjectId == projectId))
        ?? throw new InvalidOperationException("Submittal was not found.");

    /// <summary>
    /// Copies values at call time, so callers take the snapshot only after all fields are set.
    /// </summary>
    private static ProjectSubmittalHistory Snapshot(ProjectSubmittal submittal, string? actionBy, string? comments) => new()
    {
        ProjectSubmittal = submittal, ProjectId = submittal.ProjectId, Status = submittal.Status, ReviewDueDate = submittal.ReviewDueDate,
        ResponseDate = submittal.ResponseDate, ClosedDate = submittal.ClosedDate, ActionBy = actionBy, ResponsibleParty = submittal.ResponsibleParty,
        ResponseSummary = submittal.ResponseSummary, Comments = comments
    };

    /// <summary>Copies the form, validates it and checks the linked document and RFI are on the same project.</summary>
    private static async Task ApplyAsync(FacadePmDbContext db, ProjectSubmittal submittal, ProjectSubmittalRequest request)
    {
        // Set first because both link checks below compare against this project.
        submittal.ProjectId = request.ProjectId;
        (submittal.SubmittalNumber, submittal.Title, submittal.Description) = (request.SubmittalNumber?.Trim() ?? "", request.Title?.Trim() ?? "", Clean(request.Description));
        (submittal.SubmittalType, submittal.Status, submittal.Priority) = (request.SubmittalType, request.Status, request.Priority);
        (submittal.Discipline, submittal.Supplier) = (Clean(request.Discipline), Clean(request.Supplier));
        (submittal.SubmittedBy, submittal.ResponsibleParty) = (request.SubmittedBy?.Trim() ?? "", request.ResponsibleParty?.Trim() ?? "");
        (submittal.DateSubmitted, submittal.ReviewDueDate, submittal.ResponseDate, submittal.ClosedDate) = (request.DateSubmitted, request.ReviewDueDate, request.ResponseDate, request.ClosedDate);
        (submittal.Revision, submittal.ResponseSummary, submittal.Notes) = (request.Revision?.Trim() ?? "", Clean(request.ResponseSummary), Clean(request.Notes));
        (submittal.LinkedProjectDocumentId, submittal.LinkedProjectRfiId) = (request.LinkedProjectDocumentId, request.LinkedProjectRfiId);
        // Field validation runs before either database query.
        Validate(submittal);
        // Fails when the document id does not exist or belongs to another project. Both cases give
        // the same message.
        if (submittal.LinkedProjectDocumentId is { } documentId && !await db.ProjectDocuments.AnyAsync(document => document.Id == documentId && document.ProjectId == submittal.ProjectId))
            throw new InvalidOperationException("The linked document must belong to the submittal's project.");
        // Same rule for the linked RFI, queried only when an id is given.
        if (submittal.LinkedProjectRfiId is { } rfiId && !await db.ProjectRfis.AnyAsync(rfi => rfi.Id == rfiId && rfi.ProjectId == submittal.ProjectId))
            throw new InvalidOperationException("The linked RFI must belong to the submittal's project.");
    }
}
