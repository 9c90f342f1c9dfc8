using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Activities;

/// <summary>
/// Predecessor/successor links between activities of one project (FS, SS, FF, SF with a lag),
/// one context per call. Rule violations throw <see cref="InvalidOperationException"/>. The lists
/// leave out links archived on the dependency register.
/// </summary>
public sealed class FacadeActivityRelationshipService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>"FS", "SS", "FF" or "SF".</summary>
    public static string LabelFor(ActivityRelationshipType type) => type switch
    {
        ActivityRelationshipType.StartToStart => "SS",
        ActivityRelationshipType.FinishToFinish => "FF",
        ActivityRelationshipType.StartToFinish => "SF",
        _ => "FS"
    };

    /// <summary>
    /// The other activity of the link with type and lag, e.g. "F0010 - Brackets (FS+2d)": the
    /// predecessor when <paramref name="asPredecessor"/> is true, else the successor.
    /// </summary>
    public static string FormatRelationshipLabel(FacadeActivityRelationship relationship, bool asPredecessor)
    {
        var other = asPredecessor ? relationship.PredecessorActivity : relationship.SuccessorActivity;
        var name = other is null ? $"#{(asPredecessor ? relationship.PredecessorActivityId : relationship.SuccessorActivityId)}" : $"{other.ActivityCode} - {other.Name}";
        var lag = relationship.LagDays == 0 ? string.Empty : $"{(relationship.LagDays > 0 ? "+" : string.Empty)}{relationship.LagDays}d";
        return $"{name} ({LabelFor(relationship.RelationshipType)}{lag})";
    }

    /// <summary>Links where the activity is the successor, with both activities loaded.</summary>
    public Task<IReadOnlyList<FacadeActivityRelationship>> ListPredecessorsAsync(int activityId)
        => QueryAsync(relationship => relationship.SuccessorActivityId == activityId);

    /// <summary>Links where the activity is the predecessor, with both activities loaded.</summary>
    public Task<IReadOnlyList<FacadeActivityRelationship>> ListSuccessorsAsync(int activityId)
        => QueryAsync(relationship => relationship.PredecessorActivityId == activityId);

    /// <summary>All links of a project, with both activities loaded.</summary>
    public Task<IReadOnlyList<FacadeActivityRelationship>> ListAsync(int projectId)
        => QueryAsync(relationship => relationship.ProjectId == projectId);

    /// <summary>
    /// One summary per live activity of the project: its predecessor and successor links (naming
    /// the other end) with a date check on planned dates, type and lag only (not calculated CPM).
    /// </summary>
    public async Task<IReadOnlyDictionary<int, ActivityRelationshipVisualSummary>> GetVisualSummariesAsync(int projectId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var activities = await db.FacadeActivities.AsNoTracking()
            .Where(activity => activity.ProjectId == projectId && !activity.IsArchived)
            .ToListAsync();
        var relationships = await QueryAsync(relationship => relationship.ProjectId == projectId);
        var summaries = new Dictionary<int, ActivityRelationshipVisualSummary>();
        foreach (var activity in activities)
        {
            var predecessors = relationships.Where(link => link.SuccessorActivityId == activity.Id)
                .Select(link => ToLink(link, link.PredecessorActivity)).ToList();
            var successors = relationships.Where(link => link.PredecessorActivityId == activity.Id)
                .Select(link => ToLink(link, link.SuccessorActivity)).ToList();
            var checks = predecessors.Concat(successors).Select(link => link.DateCheck).OfType<ActivityRelationshipDateCheck>().ToList();
            summaries[activity.Id] = new ActivityRelationshipVisualSummary
            {
                ActivityId = activity.Id,
                Predecessors = predecessors,
                Successors = successors,
                PredecessorCount = predecessors.Count,
                SuccessorCount = successors.Count,
                DateWarningCount = checks.Count(check => check.Severity == ActivityRelationshipDateCheckSeverity.Warning),
                HasDateCheckIssues = checks.Count > 0
            };
        }
        return summaries;
    }

    /// <summary>Adds a link after the checks of <see cref="UpdateAsync"/>; sets CreatedUtc.</summary>
    public async Task CreateAsync(ActivityRelationshipRequest request)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var relationship = new FacadeActivityRelationship { CreatedUtc = DateTime.UtcNow };
        await ApplyAsync(db, relationship, request);
        db.FacadeActivityRelationships.Add(relationship);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Rewrites a link. Both activities must be chosen, differ, exist in the request's project and
    /// be live; lag within ±3650 days. Sets UpdatedUtc.
    /// </summary>
    public async Task UpdateAsync(ActivityRelationshipRequest request)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var relationship = await db.FacadeActivityRelationships.FirstOrDefaultAsync(item => item.Id == request.Id)
            ?? throw new InvalidOperationException("Relationship was not found.");
        await ApplyAsync(db, relationship, request);
        relationship.UpdatedUtc = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    /// <summary>Deletes the link; an unknown id does nothing.</summary>
    public async Task DeleteAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        await db.FacadeActivityRelationships.Where(relationship => relationship.Id == id).ExecuteDeleteAsync();
    }

    private async Task<IReadOnlyList<FacadeActivityRelationship>> QueryAsync(System.Linq.Expressions.Expression<Func<FacadeActivityRelationship, bool>> predicate)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.FacadeActivityRelationships.AsNoTracking()
            .Include(relationship => relationship.PredecessorActivity)
            .Include(relationship => relationship.SuccessorActivity)
            .Where(predicate)
            .Where(relationship => !relationship.IsArchived)
            .OrderBy(relationship => relationship.Id)
            .ToListAsync();
    }

    private static async Task ApplyAsync(FacadePmDbContext db, FacadeActivityRelationship relationship, ActivityRelationshipRequest request)
    {
        relationship.ProjectId = request.ProjectId;
        relationship.PredecessorActivityId = request.PredecessorActivityId;
        relationship.SuccessorActivityId = request.SuccessorActivityId;
        relationship.RelationshipType = request.RelationshipType;
        relationship.LagDays = request.LagDays;
        relationship.LagBasis = request.LagBasis;
        relationship.Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim();
        var results = new List<ValidationResult>();
        if (!Validator.TryValidateObject(relationship, new ValidationContext(relationship), results, validateAllProperties: true))
            throw new InvalidOperationException(string.Join(" ", results.Select(result => result.ErrorMessage)));
        if (request.PredecessorActivityId == request.SuccessorActivityId)
            throw new InvalidOperationException("An activity cannot be linked to itself.");
        var ends = await db.FacadeActivities.AsNoTracking()
            .Where(activity => activity.Id == request.PredecessorActivityId || activity.Id == request.SuccessorActivityId)
            .ToListAsync();
        if (ends.Count != 2)
            throw new InvalidOperationException("The selected activity was not found.");
        if (ends.Any(activity => activity.ProjectId != request.ProjectId))
            throw new InvalidOperationException("Both activities must belong to the same project.");
        if (ends.Any(activity => activity.IsArchived))
            throw new InvalidOperationException("Archived activities cannot be linked.");
    }

    private static ActivityRelationshipVisualLink ToLink(FacadeActivityRelationship relationship, FacadeActivity? other) => new()
    {
        RelationshipId = relationship.Id,
        ActivityId = other?.Id ?? 0,
        ActivityCode = other?.ActivityCode ?? string.Empty,
        RelationshipType = relationship.RelationshipType,
        LagDays = relationship.LagDays,
        DateCheck = CheckDates(relationship)
    };

    /// <summary>
    /// Planned finishes are inclusive days, so FS needs the successor to start the day after the
    /// predecessor finishes plus the lag, and SF to finish by the day before the predecessor
    /// starts plus the lag. Lag is counted in calendar days. Null when the link is met.
    /// </summary>
    private static ActivityRelationshipDateCheck? CheckDates(FacadeActivityRelationship relationship)
    {
        if (relationship.PredecessorActivity is not { } predecessor || relationship.SuccessorActivity is not { } successor)
            return null;
        if (predecessor.IsArchived || successor.IsArchived)
            return new() { Severity = ActivityRelationshipDateCheckSeverity.Error, Message = "The link touches an archived activity." };
        var (required, actual, checksStart) = relationship.RelationshipType switch
        {
            ActivityRelationshipType.StartToStart => (predecessor.PlannedStartDate, successor.PlannedStartDate, true),
            ActivityRelationshipType.FinishToFinish => (predecessor.PlannedFinishDate, successor.PlannedFinishDate, false),
            ActivityRelationshipType.StartToFinish => (predecessor.PlannedStartDate.AddDays(-1), successor.PlannedFinishDate, false),
            _ => (predecessor.PlannedFinishDate.AddDays(1), successor.PlannedStartDate, true)
        };
        required = required.AddDays(relationship.LagDays);
        return actual >= required ? null : new()
        {
            Severity = ActivityRelationshipDateCheckSeverity.Warning,
            Message = $"Successor {(checksStart ? "starts" : "finishes")} before the link allows.",
            RequiredDate = required,
            ActualDate = actual
        };
    }
}

/// <summary>One link to create or update; 0 for an activity means none was selected.</summary>
public sealed record ActivityRelationshipRequest
{
    public int Id { get; set; }
    public int ProjectId { get; set; }
    public int PredecessorActivityId { get; set; }
    public int SuccessorActivityId { get; set; }
    public ActivityRelationshipType RelationshipType { get; set; }
    public int LagDays { get; set; }
    public ScheduleLagBasis LagBasis { get; set; }
    public string? Notes { get; set; }
}
