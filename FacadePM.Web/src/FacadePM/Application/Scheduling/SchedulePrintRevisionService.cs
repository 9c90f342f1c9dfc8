/*
 * Lists, creates and archives the revision headers that go on a project's printed schedule, all
 * through one injected context. Listing reads untracked, creation validates the entity's own
 * annotations before saving, and archiving is a soft flag, so archived rows stay in the table but
 * drop out of the list.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Scheduling;

/// <summary>
/// The issue headers of a project's printed schedule. Archived revisions are hidden.
/// </summary>
public class SchedulePrintRevisionService(FacadePmDbContext context)
{
    /// <summary>
    /// Newest issue first; revisions issued on the same date fall back to the higher id first.
    /// </summary>
    public async Task<IReadOnlyList<SchedulePrintRevisionRow>> ListAsync(int projectId, CancellationToken cancellationToken = default) =>
        await context.SchedulePrintRevisions.AsNoTracking()
            .Where(revision => revision.ProjectId == projectId && !revision.IsArchived)
            .OrderByDescending(revision => revision.IssueDate).ThenByDescending(revision => revision.Id)
            .Select(revision => new SchedulePrintRevisionRow(revision.Id, revision.ProjectId, revision.RevisionCode, revision.Description,
                revision.IssueDate, revision.DataDate, revision.IssueStatus, revision.PreparedBy, revision.CheckedBy, revision.ApprovedBy, revision.CreatedAtUtc))
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Throws InvalidOperationException for a missing or archived project, or an invalid field.
    /// </summary>
    public async Task<SchedulePrintRevisionRow> CreateAsync(SchedulePrintRevisionRequest request, CancellationToken cancellationToken = default)
    {
        // Archived projects are refused as well as missing ones.
        if (!await context.Projects.AnyAsync(project => project.Id == request.ProjectId && !project.IsArchived, cancellationToken))
            throw new InvalidOperationException("The project was not found or is archived.");

        // Code and description are trimmed and null becomes empty; a blank status becomes "For
        // Review". The three sign-off names are stored exactly as given.
        var revision = new SchedulePrintRevision
        {
            ProjectId = request.ProjectId,
            RevisionCode = request.RevisionCode?.Trim() ?? string.Empty,
            Description = request.Description?.Trim() ?? string.Empty,
            IssueDate = request.IssueDate,
            DataDate = request.DataDate,
            IssueStatus = string.IsNullOrWhiteSpace(request.IssueStatus) ? "For Review" : request.IssueStatus.Trim(),
            PreparedBy = request.PreparedBy,
            CheckedBy = request.CheckedBy,
            ApprovedBy = request.ApprovedBy
        };
        var errors = new List<ValidationResult>();
        // Validation runs on the entity before it is added, so an invalid field throws and nothing
        // is saved; every message is joined into one exception text.
        if (!Validator.TryValidateObject(revision, new ValidationContext(revision), errors, validateAllProperties: true))
            throw new InvalidOperationException(string.Join(" ", errors.Select(error => error.ErrorMessage)));

        context.SchedulePrintRevisions.Add(revision);
        await context.SaveChangesAsync(cancellationToken);
        // The row is built after SaveChangesAsync so that it carries the database-generated Id.
        return new SchedulePrintRevisionRow(revision.Id, revision.ProjectId, revision.RevisionCode, revision.Description, revision.IssueDate,
            revision.DataDate, revision.IssueStatus, revision.PreparedBy, revision.CheckedBy, revision.ApprovedBy, revision.CreatedAtUtc);
    }

    /// <summary>
    /// Throws InvalidOperationException when the revision is not a live revision of the project.
    /// </summary>
    public async Task ArchiveAsync(int projectId, int revisionId, CancellationToken cancellationToken = default)
    {
        // Tracked query, so setting the flag below is saved. A revision of another project, or one
        // already archived, throws, so archiving twice fails on the second call.
        var revision = await context.SchedulePrintRevisions
            .FirstOrDefaultAsync(item => item.Id == revisionId && item.ProjectId == projectId && !item.IsArchived, cancellationToken)
            ?? throw new InvalidOperationException("The schedule print revision was not found for this project.");
        // A soft archive: the row stays in the table, and ListAsync filters it out.
        revision.IsArchived = true;
        revision.ArchivedAtUtc = DateTime.UtcNow;
        await context.SaveChangesAsync(cancellationToken);
    }
}

/// <summary>
/// Input for CreateAsync; nullable text is normalised there before validation.
/// </summary>
public record SchedulePrintRevisionRequest(
    int ProjectId,
    string RevisionCode,
    string Description,
    DateOnly IssueDate,
    DateOnly? DataDate = null,
    string? IssueStatus = null,
    string? PreparedBy = null,
    string? CheckedBy = null,
    string? ApprovedBy = null);

/// <summary>
/// The shape returned by both ListAsync and CreateAsync.
/// </summary>
public record SchedulePrintRevisionRow(
    int Id,
    int ProjectId,
    string RevisionCode,
    string Description,
    DateOnly IssueDate,
    DateOnly? DataDate,
    string IssueStatus,
    string? PreparedBy,
    string? CheckedBy,
    string? ApprovedBy,
    DateTime CreatedAtUtc);
