/*
 * Keeps a metadata-only register of project documents with revisions and review history. Writing
 * methods load tracked entities through FindAsync, which throws when the document id (and the
 * project id, when given) does not match. They then change those entities, run Validate and save
 * once, so a failed validation leaves the database unchanged. CreateRevisionAsync and
 * MarkRevisionCurrentAsync move the current-revision flag and copy the label onto the document.
 * Follow copies status, due date and responsible party onto it, and History builds the entries
 * that creation, new revisions and status updates append. The list methods compute due labels
 * against today's date.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using static FacadePM.Application.Documents.DocumentControlRules;

namespace FacadePM.Application.Documents;

/// <summary>
/// Register filters; blank text and null values are not applied. The due range applies to DueDate.
/// </summary>
public sealed class ProjectDocumentFilter
{
    public int? ProjectId { get; set; }
    public string? SearchText { get; set; }
    public string? ResponsibleParty { get; set; }
    public string? Originator { get; set; }
    public DateOnly? DueFrom { get; set; }
    public DateOnly? DueTo { get; set; }
    public bool IncludeArchived { get; set; }
    public ProjectDocumentType? DocumentType { get; set; }
    public ProjectDocumentStatus? Status { get; set; }
}

public sealed record ProjectDocumentRow(int Id, int ProjectId, string ProjectNumber, string ProjectName, string DocumentNumber, string Title,
    string Revision, ProjectDocumentType DocumentType, ProjectDocumentStatus Status, string? Discipline, string? Originator, string? ResponsibleParty,
    DateOnly? DateReceived, DateOnly? DateIssued, DateOnly? DueDate, DateOnly? ClosedDate, string? Notes, bool IsArchived, string DueStatusLabel);

public sealed record ProjectDocumentRevisionRow(int Id, string Revision, bool IsCurrentRevision, ProjectDocumentStatus Status, DateTime StatusDate,
    DateOnly? ReviewDueDate, string ReviewDueStatusLabel, string? ReviewedBy, string? ResponsibleParty, string? Comments);

public sealed record ProjectDocumentReviewHistoryRow(string Revision, ProjectDocumentStatus Status, DateTime StatusDate, DateOnly? ReviewDueDate,
    string? ReviewedBy, string? ResponsibleParty, string? Comments);

/// <summary>Document metadata as the create/edit form holds it; Id 0 on create.</summary>
public sealed class ProjectDocumentRequest
{
    public int Id { get; set; }
    /// <summary>
    /// The default 0 falls outside this range, so a request whose project was never picked fails
    /// validation.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")] public int ProjectId { get; set; }
    [Required, StringLength(80)] public string? DocumentNumber { get; set; }
    [Required, StringLength(250)] public string? Title { get; set; }
    public ProjectDocumentType DocumentType { get; set; } = ProjectDocumentType.General;
    /// <summary>
    /// Optional. On create, a label that is non-blank after trimming also creates the first current
    /// revision.
    /// </summary>
    [StringLength(50)] public string? Revision { get; set; }
    public ProjectDocumentStatus Status { get; set; } = ProjectDocumentStatus.Received;
    public string? Discipline { get; set; }
    public string? Originator { get; set; }
    public string? ResponsibleParty { get; set; }
    public DateOnly? DateReceived { get; set; }
    public DateOnly? DateIssued { get; set; }
    public DateOnly? DueDate { get; set; }
    /// <summary>
    /// Any closed date marks the document finished whatever its status, since IsOpen checks it
    /// first.
    /// </summary>
    public DateOnly? ClosedDate { get; set; }
    public string? Notes { get; set; }
}

public sealed class ProjectDocumentRevisionRequest
{
    public int ProjectDocumentId { get; set; }
    /// <summary>
    /// Checked together with ProjectDocumentId; a document of another project is reported as not
    /// found.
    /// </summary>
    public int ProjectId { get; set; }
    [Required, StringLength(50)] public string? Revision { get; set; }
    public ProjectDocumentStatus Status { get; set; } = ProjectDocumentStatus.UnderReview;
    public DateOnly? ReviewDueDate { get; set; }
    public string? ReviewedBy { get; set; }
    public string? ResponsibleParty { get; set; }
    public string? Comments { get; set; }
}

/// <summary>A null ProjectDocumentRevisionId means the document's current revision.</summary>
public sealed class ProjectDocumentStatusUpdateRequest
{
    public int ProjectDocumentId { get; set; }
    public int ProjectId { get; set; }
    public int? ProjectDocumentRevisionId { get; set; }
    public ProjectDocumentStatus Status { get; set; }
    public DateOnly? ReviewDueDate { get; set; }
    public string? ReviewedBy { get; set; }
    public string? ResponsibleParty { get; set; }
    public string? Comments { get; set; }
}

/// <summary>
/// Document control register: metadata only (no files), revisions with exactly one current
/// revision per document, and an append-only review history. Each call uses its own context.
/// </summary>
public sealed class ProjectDocumentService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>
    /// Project, archive, type, status and due bounds run in the database. A document without a due
    /// date drops out as soon as either due bound is set.
    /// </summary>
    public async Task<IEnumerable<ProjectDocumentRow>> ListAsync(ProjectDocumentFilter filter)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var query = db.ProjectDocuments.AsNoTracking().Include(document => document.Project).AsQueryable();
        if (filter.ProjectId is { } projectId) query = query.Where(document => document.ProjectId == projectId);
        if (!filter.IncludeArchived) query = query.Where(document => !document.IsArchived);
        if (filter.DocumentType is { } type) query = query.Where(document => document.DocumentType == type);
        if (filter.Status is { } status) query = query.Where(document => document.Status == status);
        if (filter.DueFrom is { } from) query = query.Where(document => document.DueDate >= from);
        if (filter.DueTo is { } to) query = query.Where(document => document.DueDate <= to);
        // Text filters run in memory after loading, as case-insensitive substring tests through
        // Matches. SearchText covers six fields, while Originator and ResponsibleParty each test
        // their own field. Today is read once, so every row's due label uses the same date.
        var today = Today;
        return (await query.ToListAsync())
            .Where(document => Matches(filter.SearchText, document.DocumentNumber, document.Title, document.Discipline, document.Originator, document.ResponsibleParty, document.Notes)
                && Matches(filter.Originator, document.Originator) && Matches(filter.ResponsibleParty, document.ResponsibleParty))
            .OrderBy(document => document.Project!.ProjectNumber).ThenBy(document => document.DocumentNumber)
            .Select(document => new ProjectDocumentRow(document.Id, document.ProjectId, document.Project!.ProjectNumber, document.Project.Name,
                document.DocumentNumber, document.Title, document.Revision, document.DocumentType, document.Status, document.Discipline,
                document.Originator, document.ResponsibleParty, document.DateReceived, document.DateIssued, document.DueDate, document.ClosedDate,
                document.Notes, document.IsArchived, DueLabel(document.DueDate, IsOpen(document.Status, document.ClosedDate), today)))
            .ToList();
    }

    /// <summary>
    /// Untracked and without its project; returns null rather than throwing when the id is unknown.
    /// </summary>
    public async Task<ProjectDocument?> GetByIdAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.ProjectDocuments.AsNoTracking().FirstOrDefaultAsync(document => document.Id == id);
    }

    /// <summary>
    /// A revision label given on create becomes the first current revision, with its history entry.
    /// </summary>
    public async Task CreateAsync(ProjectDocumentRequest request)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var document = new ProjectDocument();
        // Apply and Validate run before Add, and Validate throws, so an invalid document never
        // reaches the context.
        Apply(document, request);
        Validate(document);
        db.ProjectDocuments.Add(document);
        // Apply has already trimmed the label, so a blank one creates no revision. Revision and
        // history link to the document by navigation because its Id is still 0 here. The single
        // SaveChangesAsync inserts all three.
        if (!string.IsNullOrEmpty(document.Revision))
        {
            var revision = new ProjectDocumentRevision { ProjectDocument = document, ProjectId = document.ProjectId, Revision = document.Revision,
                Status = document.Status, ReviewDueDate = document.DueDate, ResponsibleParty = document.ResponsibleParty, IsCurrentRevision = true };
            db.ProjectDocumentRevisions.Add(revision);
            db.ProjectDocumentReviewHistories.Add(History(document, revision, revision.Revision, document.Status, document.DueDate, null, document.ResponsibleParty, "Document registered."));
        }
        await db.SaveChangesAsync();
    }

    public async Task UpdateAsync(ProjectDocumentRequest request)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // FindAsync is given no project, so any document id is accepted. Apply overwrites every
        // metadata field, including the revision label and status, while revision records and
        // history stay as they are.
        var document = await FindAsync(db, request.Id, null);
        Apply(document, request);
        document.UpdatedAt = DateTime.UtcNow;
        Validate(document);
        await db.SaveChangesAsync();
    }

    public async Task ArchiveAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var document = await FindAsync(db, id, null);
        // Archiving only flags the document. ListAsync hides it unless IncludeArchived is set, the
        // dashboard skips it, and its revisions remain.
        document.IsArchived = true;
        document.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Adds a revision as the only current one (the others become superseded), moves the document's
    /// revision, status, due date and responsible party to it and appends the review history. A
    /// Closed status without a closed date closes the document today.
    /// </summary>
    public async Task CreateRevisionAsync(ProjectDocumentRevisionRequest request)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var document = await FindAsync(db, request.ProjectDocumentId, request.ProjectId);
        // The trimmed label is stored on both the revision and the document. The revision is
        // validated before any existing revision is touched.
        var label = request.Revision?.Trim() ?? string.Empty;
        var revision = new ProjectDocumentRevision { ProjectDocumentId = document.Id, ProjectId = document.ProjectId, Revision = label, Status = request.Status,
            ReviewDueDate = request.ReviewDueDate, ReviewedBy = Clean(request.ReviewedBy), ResponsibleParty = Clean(request.ResponsibleParty),
            Comments = Clean(request.Comments), IsCurrentRevision = true };
        Validate(revision);
        // Only tracked current revisions are read here, and the new one is added afterwards, so it
        // is not among them. With Rev A current, adding Rev B clears A's flag and leaves B as the
        // only current revision. The status of the older revisions is left unchanged.
        await foreach (var other in db.ProjectDocumentRevisions.Where(other => other.ProjectDocumentId == document.Id && other.IsCurrentRevision).AsAsyncEnumerable())
        {
            other.IsCurrentRevision = false;
            other.UpdatedAt = DateTime.UtcNow;
        }
        document.Revision = label;
        // The request's review due date replaces the document's due date even when null, which
        // clears it.
        Follow(document, request.Status, request.ReviewDueDate, revision.ResponsibleParty);
        Validate(document);
        db.ProjectDocumentRevisions.Add(revision);
        // The entry reuses the revision's cleaned values, so blank text is stored as null in both.
        db.ProjectDocumentReviewHistories.Add(History(document, revision, label, request.Status, request.ReviewDueDate, revision.ReviewedBy, revision.ResponsibleParty, revision.Comments));
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Appends a review history entry for the chosen revision (the current one when none is chosen)
    /// and sets that revision's status. The document's status, due date and responsible party
    /// follow when the entry concerns its current revision, or when it has no revisions yet.
    /// </summary>
    public async Task UpdateStatusAsync(ProjectDocumentStatusUpdateRequest request)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var document = await FindAsync(db, request.ProjectDocumentId, request.ProjectId);
        var revisions = db.ProjectDocumentRevisions.Where(revision => revision.ProjectDocumentId == document.Id);
        // An explicit revision id must belong to this document or the call throws. Without one,
        // the current revision is used, or null when the document has no revision records.
        var revision = request.ProjectDocumentRevisionId is { } revisionId
            ? await revisions.FirstOrDefaultAsync(candidate => candidate.Id == revisionId) ?? throw new InvalidOperationException("Document revision was not found.")
            : await revisions.FirstOrDefaultAsync(candidate => candidate.IsCurrentRevision);
        // With no revision record, the document's own label is used. A document registered without
        // a label and never revised throws here, e.g. on a first status update before any
        // revision.
        var label = revision?.Revision ?? document.Revision;
        if (string.IsNullOrWhiteSpace(label))
            throw new InvalidOperationException("Create a revision before recording a status update.");
        var responsible = Clean(request.ResponsibleParty);
        // Every review field of the revision is overwritten, so a blank ReviewedBy or Comments
        // clears the stored value.
        if (revision is not null)
        {
            (revision.Status, revision.StatusDate, revision.ReviewDueDate, revision.UpdatedAt) = (request.Status, DateTime.UtcNow, request.ReviewDueDate, DateTime.UtcNow);
            (revision.ReviewedBy, revision.ResponsibleParty, revision.Comments) = (Clean(request.ReviewedBy), responsible, Clean(request.Comments));
            Validate(revision);
        }
        // Updating an older, non-current revision records history and changes that revision only;
        // the document's own status stays as it was.
        if (revision is null || revision.IsCurrentRevision)
        {
            Follow(document, request.Status, request.ReviewDueDate, responsible);
            Validate(document);
        }
        // The entry is linked to the revision when there is one and always carries the label, so
        // history stays readable when the revision link is null.
        var entry = History(document, revision, label, request.Status, request.ReviewDueDate, Clean(request.ReviewedBy), responsible, Clean(request.Comments));
        Validate(entry);
        db.ProjectDocumentReviewHistories.Add(entry);
        await db.SaveChangesAsync();
    }

    /// <summary>Makes the revision the only current one; the document's revision label follows.</summary>
    public async Task MarkRevisionCurrentAsync(int projectId, int documentId, int revisionId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var document = await FindAsync(db, documentId, projectId);
        var revisions = await db.ProjectDocumentRevisions.Where(revision => revision.ProjectDocumentId == document.Id).ToListAsync();
        var chosen = revisions.FirstOrDefault(revision => revision.Id == revisionId) ?? throw new InvalidOperationException("Document revision was not found.");
        // Reference comparison with chosen selects only revisions whose flag must change. With A
        // current and B chosen, A is cleared and B set, while C keeps its UpdatedAt.
        foreach (var revision in revisions.Where(revision => revision.IsCurrentRevision != (revision == chosen)))
        {
            revision.IsCurrentRevision = revision == chosen;
            revision.UpdatedAt = DateTime.UtcNow;
        }
        // Only the label moves to the document; its status, due date and responsible party stay as
        // they are.
        document.Revision = chosen.Revision;
        document.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    /// <summary>Newest revision first.</summary>
    public async Task<IEnumerable<ProjectDocumentRevisionRow>> ListRevisionHistoryAsync(int projectId, int documentId)
    {
        // Filtering on both ids returns an empty list when the document belongs to another
        // project. Only the current revision can show a due status; every other revision is
        // treated as not open and labelled "Complete".
        await using var db = await dbFactory.CreateDbContextAsync();
        var today = Today;
        return (await db.ProjectDocumentRevisions.AsNoTracking()
                .Where(revision => revision.ProjectId == projectId && revision.ProjectDocumentId == documentId)
                .OrderByDescending(revision => revision.Id).ToListAsync())
            .Select(revision => new ProjectDocumentRevisionRow(revision.Id, revision.Revision, revision.IsCurrentRevision, revision.Status, revision.StatusDate,
                revision.ReviewDueDate, DueLabel(revision.ReviewDueDate, revision.IsCurrentRevision && IsOpen(revision.Status, null), today),
                revision.ReviewedBy, revision.ResponsibleParty, revision.Comments))
            .ToList();
    }

    /// <summary>Newest entry first.</summary>
    public async Task<IEnumerable<ProjectDocumentReviewHistoryRow>> ListReviewHistoryAsync(int projectId, int documentId)
    {
        // Sorted by status date, with the id breaking ties among entries with the same status
        // date. The projection runs in the database.
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.ProjectDocumentReviewHistories.AsNoTracking()
            .Where(entry => entry.ProjectId == projectId && entry.ProjectDocumentId == documentId)
            .OrderByDescending(entry => entry.StatusDate).ThenByDescending(entry => entry.Id)
            .Select(entry => new ProjectDocumentReviewHistoryRow(entry.Revision, entry.Status, entry.StatusDate, entry.ReviewDueDate, entry.ReviewedBy, entry.ResponsibleParty, entry.Comments))
            .ToListAsync();
    }

    /// <summary>
    /// The entity is tracked so callers can change it and save. A null projectId skips the project
    /// check.
    /// </summary>
    private static async Task<ProjectDocument> FindAsync(FacadePmDbContext db, int id, int? projectId) =>
        await db.ProjectDocuments.FirstOrDefaultAsync(document => document.Id == id && (projectId == null || document.ProjectId == projectId))
        ?? throw new InvalidOperationException("Project document was not found.");

    /// <summary>
    /// ClosedDate is filled only when Closed arrives without one, so an earlier date is kept. Other
    /// statuses leave ClosedDate as it is, and any closed date makes IsOpen false.
    /// </summary>
    private static void Follow(ProjectDocument document, ProjectDocumentStatus status, DateOnly? dueDate, string? responsibleParty)
    {
        document.Status = status;
        document.DueDate = dueDate;
        document.ResponsibleParty = responsibleParty;
        if (status == ProjectDocumentStatus.Closed) document.ClosedDate ??= Today;
        document.UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Both the navigation and the foreign key are set. On create, document.Id is still 0, and only
    /// the navigation links the entry to the unsaved document.
    /// </summary>
    private static ProjectDocumentReviewHistory History(ProjectDocument document, ProjectDocumentRevision? revision, string label, ProjectDocumentStatus status,
        DateOnly? dueDate, string? reviewedBy, string? responsibleParty, string? comments) => new()
    {
        ProjectDocument = document, ProjectDocumentId = document.Id, ProjectId = document.ProjectId, ProjectDocumentRevision = revision, Revision = label,
        Status = status, ReviewDueDate = dueDate, ReviewedBy = reviewedBy, ResponsibleParty = responsibleParty, Comments = comments
    };

    /// <summary>
    /// Required text becomes empty when null, and optional text goes through Clean, so blank means
    /// null. IsArchived and UpdatedAt are left alone, so editing never un-archives a document.
    /// </summary>
    private static void Apply(ProjectDocument document, ProjectDocumentRequest request)
    {
        document.ProjectId = request.ProjectId;
        document.DocumentNumber = request.DocumentNumber?.Trim() ?? string.Empty;
        document.Title = request.Title?.Trim() ?? string.Empty;
        document.DocumentType = request.DocumentType;
        document.Revision = request.Revision?.Trim() ?? string.Empty;
        document.Status = request.Status;
        document.Discipline = Clean(request.Discipline);
        document.Originator = Clean(request.Originator);
        document.ResponsibleParty = Clean(request.ResponsibleParty);
        (document.DateReceived, document.DateIssued, document.DueDate, document.ClosedDate) = (request.DateReceived, request.DateIssued, request.DueDate, request.ClosedDate);
        document.Notes = Clean(request.Notes);
    }
}
