/*
 * Keeps a register of project RFIs in the database, with filter and row types feeding ListAsync
 * and request types carrying form and response input into ProjectRfiService. Each public method
 * opens its own short-lived context from the factory, so no tracked state is shared between calls.
 * Writes load the tracked entity through FindAsync. Whole-form edits then go through ApplyAsync,
 * while responses, moves and closes set a few fields and finish in SaveStepAsync. Validation and
 * the text and date helpers come from DocumentControlRules through the static using.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using static FacadePM.Application.Documents.DocumentControlRules;

namespace FacadePM.Application.Documents;

/// <summary>RFI register filters; blank text and null values are not applied.</summary>
public sealed class ProjectRfiFilter
{
    /// <summary>
    /// A null ProjectId lists every project. Each value set on the filter adds one database-side
    /// Where in ListAsync, except the three text fields, which are matched in memory after loading.
    /// </summary>
    public int? ProjectId { get; set; }
    public string? SearchText { get; set; }
    public string? ResponsibleParty { get; set; }
    public string? RaisedBy { get; set; }
    /// <summary>
    /// DueFrom and DueTo are inclusive bounds on DueDate, so an RFI with no due date drops out once
    /// either bound is set.
    /// </summary>
    public DateOnly? DueFrom { get; set; }
    public DateOnly? DueTo { get; set; }
    /// <summary>
    /// The default false hides archived RFIs.
    /// </summary>
    public bool IncludeArchived { get; set; }
    public ProjectRfiStatus? Status { get; set; }
    public ProjectRfiPriority? Priority { get; set; }
}

/// <summary>
/// Flattened list row: project number and name come from the included Project,
/// LinkedProjectDocumentNumber is null when no document is linked, and DueStatusLabel is worked out
/// at list time rather than stored.
/// </summary>
public sealed record ProjectRfiRow(int Id, int ProjectId, string ProjectNumber, string ProjectName, string RfiNumber, string Title, ProjectRfiStatus Status,
    ProjectRfiPriority Priority, string? Discipline, string RaisedBy, string ResponsibleParty, DateOnly DateRaised, DateOnly? DueDate, DateOnly? ResponseDate,
    DateOnly? ClosedDate, string? ResponseSummary, string? LinkedProjectDocumentNumber, bool IsArchived, string DueStatusLabel);

/// <summary>
/// ActionBy and Comments belong to the history entry itself. The other fields are the RFI's values
/// at the moment the entry was made.
/// </summary>
public sealed record ProjectRfiHistoryRow(DateTime StatusDate, ProjectRfiStatus Status, DateOnly? DueDate, DateOnly? ResponseDate, DateOnly? ClosedDate,
    string? ActionBy, string? ResponsibleParty, string? ResponseSummary, string? Comments);

/// <summary>
/// Form model for both create and edit. Id is only read by UpdateAsync to find the row. ApplyAsync
/// trims the text and calls Validate on the entity as well.
/// </summary>
public sealed class ProjectRfiRequest
{
    public int Id { get; set; }
    /// <summary>
    /// Starting the range at 1 rejects the default 0 left when no project is picked.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")] public int ProjectId { get; set; }
    [Required, StringLength(80)] public string RfiNumber { get; set; } = string.Empty;
    [Required, StringLength(250)] public string Title { get; set; } = string.Empty;
    [Required, StringLength(4000)] public string Question { get; set; } = string.Empty;
    public ProjectRfiStatus Status { get; set; } = ProjectRfiStatus.Open;
    public ProjectRfiPriority Priority { get; set; } = ProjectRfiPriority.Normal;
    public string? Discipline { get; set; }
    [Required, StringLength(150)] public string RaisedBy { get; set; } = string.Empty;
    [Required, StringLength(150)] public string ResponsibleParty { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to DocumentControlRules.Today at the moment the request object is built.
    /// </summary>
    public DateOnly DateRaised { get; set; } = Today;
    public DateOnly? DueDate { get; set; }
    public DateOnly? ResponseDate { get; set; }
    public DateOnly? ClosedDate { get; set; }
    public string? ResponseSummary { get; set; }
    public int? LinkedProjectDocumentId { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// ProjectRfiId and ProjectId must both match the stored RFI, otherwise FindAsync reports it as not
/// found.
/// </summary>
public sealed class ProjectRfiResponseRequest
{
    public int ProjectRfiId { get; set; }
    public int ProjectId { get; set; }
    public ProjectRfiStatus Status { get; set; } = ProjectRfiStatus.Answered;
    public DateOnly? ResponseDate { get; set; }
    public DateOnly? DueDate { get; set; }
    public DateOnly? ClosedDate { get; set; }
    public string? ActionBy { get; set; }
    public string? ResponsibleParty { get; set; }
    [Required(ErrorMessage = "Enter a response summary."), StringLength(4000)] public string? ResponseSummary { get; set; }
    public string? Comments { get; set; }
}

/// <summary>
/// RFI register and workflow. Every status change (create, edit, response, move, close) appends a
/// history snapshot. Closed, cancelled and superseded RFIs cannot be moved again.
/// </summary>
public sealed class ProjectRfiService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>
    /// Filtering runs in two stages. Exact and date-range filters become SQL, then the rows are
    /// loaded with Project and linked document. Text matching, ordering and projection run in
    /// memory. Ordering compares project and RFI numbers as strings, so "RFI-10" comes before
    /// "RFI-2".
    /// </summary>
    public async Task<IEnumerable<ProjectRfiRow>> ListAsync(ProjectRfiFilter filter)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var query = db.ProjectRfis.AsNoTracking().Include(rfi => rfi.Project).Include(rfi => rfi.LinkedProjectDocument).AsQueryable();
        if (filter.ProjectId is { } projectId) query = query.Where(rfi => rfi.ProjectId == projectId);
        if (!filter.IncludeArchived) query = query.Where(rfi => !rfi.IsArchived);
        if (filter.Status is { } status) query = query.Where(rfi => rfi.Status == status);
        if (filter.Priority is { } priority) query = query.Where(rfi => rfi.Priority == priority);
        if (filter.DueFrom is { } from) query = query.Where(rfi => rfi.DueDate >= from);
        if (filter.DueTo is { } to) query = query.Where(rfi => rfi.DueDate <= to);
        // Read once so every row's due label uses the same date.
        var today = Today;
        // A row is kept only when all three Matches calls accept it.
        return (await query.ToListAsync())
            .Where(rfi => Matches(filter.SearchText, rfi.RfiNumber, rfi.Title, rfi.Question, rfi.Discipline, rfi.ResponseSummary, rfi.Notes)
                && Matches(filter.RaisedBy, rfi.RaisedBy) && Matches(filter.ResponsibleParty, rfi.ResponsibleParty))
            .OrderBy(rfi => rfi.Project!.ProjectNumber).ThenBy(rfi => rfi.RfiNumber)
            .Select(rfi => new ProjectRfiRow(rfi.Id, rfi.ProjectId, rfi.Project!.ProjectNumber, rfi.Project.Name, rfi.RfiNumber, rfi.Title, rfi.Status, rfi.Priority,
                rfi.Discipline, rfi.RaisedBy, rfi.ResponsibleParty, rfi.DateRaised, rfi.DueDate, rfi.ResponseDate, rfi.ClosedDate, rfi.ResponseSummary,
                rfi.LinkedProjectDocument?.DocumentNumber, rfi.IsArchived, DueLabel(rfi.DueDate, IsOpen(rfi.Status, rfi.ClosedDate), today)))
            .ToList();
    }

    /// <summary>
    /// Untracked and without navigations. Returns null for an unknown id and does not check the
    /// project.
    /// </summary>
    public async Task<ProjectRfi?> GetByIdAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.ProjectRfis.AsNoTracking().FirstOrDefaultAsync(rfi => rfi.Id == id);
    }

    /// <summary>
    /// ApplyAsync fills and validates the new entity before it is added, so a throw leaves the
    /// context empty and nothing is saved. The snapshot references the entity by navigation, so one
    /// SaveChanges inserts the RFI and its first history entry together. RaisedBy is recorded as
    /// the entry's ActionBy.
    /// </summary>
    public async Task CreateAsync(ProjectRfiRequest request)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var rfi = new ProjectRfi();
        await ApplyAsync(db, rfi, request);
        db.ProjectRfis.Add(rfi);
        db.ProjectRfiHistories.Add(Snapshot(rfi, rfi.RaisedBy, "RFI raised."));
        await db.SaveChangesAsync();
    }

    /// <summary>An edit that changes the status appends a history entry.</summary>
    public async Task UpdateAsync(ProjectRfiRequest request)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Looked up by id alone. ApplyAsync then copies request.ProjectId, so an edit can reassign
        // the RFI to another project.
        var rfi = await FindAsync(db, request.Id, null);
        // Captured before ApplyAsync overwrites Status. An edit that keeps the status adds no
        // entry.
        var previous = rfi.Status;
        await ApplyAsync(db, rfi, request);
        rfi.UpdatedAt = DateTime.UtcNow;
        if (rfi.Status != previous) db.ProjectRfiHistories.Add(Snapshot(rfi, null, $"Status changed from {previous} in the RFI editor."));
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Sets only the flag and timestamp. No history entry is written and the status is left as it
    /// is.
    /// </summary>
    public async Task ArchiveAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var rfi = await FindAsync(db, id, null);
        rfi.IsArchived = true;
        rfi.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Records a response: status, dates, responsible party (kept when blank) and summary. A Closed
    /// response without a closed date closes today.
    /// </summary>
    public async Task AddResponseAsync(ProjectRfiResponseRequest request)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var rfi = await FindAsync(db, request.ProjectRfiId, request.ProjectId);
        (rfi.Status, rfi.ResponseDate, rfi.DueDate) = (request.Status, request.ResponseDate, request.DueDate);
        // The first non-null value wins: the request's date, then any closed date already stored,
        // then today only when the new status is Closed. So an Answered response on an RFI closed
        // earlier keeps that earlier date.
        rfi.ClosedDate = request.ClosedDate ?? rfi.ClosedDate ?? (request.Status == ProjectRfiStatus.Closed ? Today : null);
        rfi.ResponsibleParty = Clean(request.ResponsibleParty) ?? rfi.ResponsibleParty;
        rfi.ResponseSummary = Clean(request.ResponseSummary);
        await SaveStepAsync(db, rfi, request.ActionBy, request.Comments);
    }

    /// <summary>
    /// Moves the RFI to another status (the page offers Submitted and Under review). Refused when
    /// it already has that status or is closed, cancelled or superseded.
    /// </summary>
    public async Task UpdateStatusAsync(int projectId, int rfiId, ProjectRfiStatus status, string? actionBy, string? comments)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var rfi = await FindAsync(db, rfiId, projectId);
        // This check runs first, so asking a Closed RFI to become Closed reports "already" rather
        // than "cannot move".
        if (rfi.Status == status)
            throw new InvalidOperationException($"RFI {rfi.RfiNumber} is already {status}.");
        if (rfi.Status is ProjectRfiStatus.Closed or ProjectRfiStatus.Cancelled or ProjectRfiStatus.Superseded)
            throw new InvalidOperationException($"RFI {rfi.RfiNumber} is {rfi.Status} and cannot move to {status}.");
        rfi.Status = status;
        await SaveStepAsync(db, rfi, actionBy, comments);
    }

    /// <summary>Closes the RFI on the given date, today when none is given.</summary>
    public async Task CloseAsync(int projectId, int rfiId, DateOnly? closedDate, string? actionBy, string? comments)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var rfi = await FindAsync(db, rfiId, projectId);
        // Only Closed is refused, so a Cancelled or Superseded RFI can still be closed here.
        if (rfi.Status == ProjectRfiStatus.Closed)
            throw new InvalidOperationException($"RFI {rfi.RfiNumber} is already closed.");
        (rfi.Status, rfi.ClosedDate) = (ProjectRfiStatus.Closed, closedDate ?? Today);
        await SaveStepAsync(db, rfi, actionBy, comments);
    }

    /// <summary>Newest entry first.</summary>
    public async Task<IEnumerable<ProjectRfiHistoryRow>> ListHistoryAsync(int projectId, int rfiId)
    {
        // Both ids must match. When two entries share a StatusDate, the higher Id (the later
        // insert) comes first.
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.ProjectRfiHistories.AsNoTracking()
            .Where(entry => entry.ProjectId == projectId && entry.ProjectRfiId == rfiId)
            .OrderByDescending(entry => entry.StatusDate).ThenByDescending(entry => entry.Id)
            .Select(entry => new ProjectRfiHistoryRow(entry.StatusDate, entry.Status, entry.DueDate, entry.ResponseDate, entry.ClosedDate,
                entry.ActionBy, entry.ResponsibleParty, entry.ResponseSummary, entry.Comments))
            .ToListAsync();
    }

    /// <summary>
    /// Shared last step of response, move and close. Validate runs on the fully updated entity
    /// before anything is written. If it throws, the context is disposed unsaved. Otherwise one
    /// SaveChanges writes the change and its snapshot together.
    /// </summary>
    private static async Task SaveStepAsync(FacadePmDbContext db, ProjectRfi rfi, string? actionBy, string? comments)
    {
        rfi.UpdatedAt = DateTime.UtcNow;
        Validate(rfi);
        db.ProjectRfiHistories.Add(Snapshot(rfi, Clean(actionBy), Clean(comments)));
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Tracked on purpose, so changes made by the caller are written by its SaveChanges. A null
    /// projectId skips the project check.
    /// </summary>
    private static async Task<ProjectRfi> FindAsync(FacadePmDbContext db, int id, int? projectId) =>
        await db.ProjectRfis.FirstOrDefaultAsync(rfi => rfi.Id == id && (projectId == null || rfi.ProjectId == projectId))
        ?? throw new InvalidOperationException("RFI was not found.");

    /// <summary>
    /// Copies the field values at call time, so it must be called after every change to the entity
    /// has been made.
    /// </summary>
    private static ProjectRfiHistory Snapshot(ProjectRfi rfi, string? actionBy, string? comments) => new()
    {
        ProjectRfi = rfi, ProjectId = rfi.ProjectId, Status = rfi.Status, DueDate = rfi.DueDate, ResponseDate = rfi.ResponseDate, ClosedDate = rfi.ClosedDate,
        ActionBy = actionBy, ResponsibleParty = rfi.ResponsibleParty, ResponseSummary = rfi.ResponseSummary, Comments = comments
    };

    /// <summary>Copies the form, validates it and checks the linked document is on the same project.</summary>
    private static async Task ApplyAsync(FacadePmDbContext db, ProjectRfi rfi, ProjectRfiRequest request)
    {
        // Assigned first because the link check below compares against the new project.
        rfi.ProjectId = request.ProjectId;
        (rfi.RfiNumber, rfi.Title, rfi.Question) = (request.RfiNumber?.Trim() ?? "", request.Title?.Trim() ?? "", request.Question?.Trim() ?? "");
        (rfi.Status, rfi.Priority, rfi.Discipline) = (request.Status, request.Priority, Clean(request.Discipline));
        (rfi.RaisedBy, rfi.ResponsibleParty) = (request.RaisedBy?.Trim() ?? "", request.ResponsibleParty?.Trim() ?? "");
        (rfi.DateRaised, rfi.DueDate, rfi.ResponseDate, rfi.ClosedDate) = (request.DateRaised, request.DueDate, request.ResponseDate, request.ClosedDate);
        (rfi.ResponseSummary, rfi.LinkedProjectDocumentId, rfi.Notes) = (Clean(request.ResponseSummary), request.LinkedProjectDocumentId, Clean(request.Notes));
        // Runs before the database check, so field errors are raised without a query.
        Validate(rfi);
        // Passes only when a document with that id exists on the RFI's project. A missing id and
        // another project's document give the same error.
        if (rfi.LinkedProjectDocumentId is { } documentId && !await db.ProjectDocuments.AnyAsync(document => document.Id == documentId && document.ProjectId == rfi.ProjectId))
            throw new InvalidOperationException("The linked document must belong to the RFI's project.");
    }
}
