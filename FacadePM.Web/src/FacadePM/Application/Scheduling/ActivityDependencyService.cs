using System.Linq.Expressions;
using FacadePM.Application.Activities;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Scheduling;

/// <summary>
/// The activity dependency register over the schedule's own links (<see cref="FacadeActivityRelationship"/>
/// rows, shown as <see cref="ActivityDependency"/>), one context per call. Rule violations throw
/// <see cref="InvalidOperationException"/> with the message the page shows.
/// </summary>
public sealed class ActivityDependencyService(IDbContextFactory<FacadePmDbContext> dbFactory, FacadeActivityRelationshipService relationships)
{
    /// <summary>A link as the register shows it; the dependency type takes the relationship type's value.</summary>
    internal static readonly Expression<Func<FacadeActivityRelationship, ActivityDependency>> AsDependency = link => new ActivityDependency
    {
        Id = link.Id,
        ProjectId = link.ProjectId,
        PredecessorActivityId = link.PredecessorActivityId,
        SuccessorActivityId = link.SuccessorActivityId,
        DependencyType = (ActivityDependencyType)(int)link.RelationshipType,
        LagDays = link.LagDays,
        Notes = link.Notes,
        IsArchived = link.IsArchived,
        ArchivedAt = link.ArchivedAt,
        CreatedUtc = link.CreatedUtc,
        UpdatedUtc = link.UpdatedUtc,
        Project = link.Project,
        PredecessorActivity = link.PredecessorActivity,
        SuccessorActivity = link.SuccessorActivity
    };

    /// <summary>
    /// Dependencies matching the filter (project, type, archived, text in codes, names or notes),
    /// with project and both activities loaded, by project number and activity codes.
    /// </summary>
    public async Task<IEnumerable<ActivityDependency>> ListAsync(ActivityDependencyFilter filter)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var query = db.FacadeActivityRelationships.AsNoTracking();
        if (filter.ProjectId is > 0)
            query = query.Where(dependency => dependency.ProjectId == filter.ProjectId);
        if (filter.DependencyType is { } type)
            query = query.Where(dependency => dependency.RelationshipType == (ActivityRelationshipType)type);
        if (!filter.IncludeArchived)
            query = query.Where(dependency => !dependency.IsArchived);
        if (!string.IsNullOrWhiteSpace(filter.SearchText))
        {
            var term = filter.SearchText.Trim();
            query = query.Where(dependency => dependency.PredecessorActivity!.ActivityCode.Contains(term)
                || dependency.PredecessorActivity.Name.Contains(term)
                || dependency.SuccessorActivity!.ActivityCode.Contains(term)
                || dependency.SuccessorActivity.Name.Contains(term)
                || dependency.Notes != null && dependency.Notes.Contains(term));
        }
        return await query
            .OrderBy(dependency => dependency.Project!.ProjectNumber)
            .ThenBy(dependency => dependency.PredecessorActivity!.ActivityCode)
            .ThenBy(dependency => dependency.SuccessorActivity!.ActivityCode)
            .Select(AsDependency)
            .ToListAsync();
    }

    /// <summary>The project's live activities by code; none for project 0.</summary>
    public async Task<IEnumerable<FacadeActivity>> GetActivityOptionsByProjectAsync(int projectId)
    {
        if (projectId <= 0)
            return [];
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.FacadeActivities.AsNoTracking()
            .Where(activity => activity.ProjectId == projectId && !activity.IsArchived)
            .OrderBy(activity => activity.ActivityCode)
            .ToListAsync();
    }

    /// <summary>An untracked dependency, or null.</summary>
    public async Task<ActivityDependency?> GetByIdAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.FacadeActivityRelationships.AsNoTracking().Where(dependency => dependency.Id == id).Select(AsDependency).FirstOrDefaultAsync();
    }

    /// <summary>Stores the dependency as a link after the link rules of <see cref="FacadeActivityRelationshipService"/>.</summary>
    public Task CreateAsync(ActivityDependency dependency) => relationships.CreateAsync(Request(dependency, ScheduleLagBasis.CalendarDays));

    /// <summary>
    /// Copies project, activities, type, lag and notes of a detached copy onto the stored link
    /// through the link rules; lag basis, archive state and CreatedUtc stay.
    /// </summary>
    public async Task UpdateAsync(ActivityDependency dependency)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var stored = await db.FacadeActivityRelationships.AsNoTracking().FirstOrDefaultAsync(item => item.Id == dependency.Id)
            ?? throw new InvalidOperationException("Activity dependency was not found.");
        await relationships.UpdateAsync(Request(dependency, stored.LagBasis));
    }

    /// <summary>Sets IsArchived and ArchivedAt (UTC).</summary>
    public async Task ArchiveAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var stored = await db.FacadeActivityRelationships.FirstOrDefaultAsync(item => item.Id == id)
            ?? throw new InvalidOperationException("Activity dependency was not found.");
        stored.IsArchived = true;
        stored.ArchivedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    private static ActivityRelationshipRequest Request(ActivityDependency dependency, ScheduleLagBasis lagBasis) => new()
    {
        Id = dependency.Id,
        ProjectId = dependency.ProjectId,
        PredecessorActivityId = dependency.PredecessorActivityId,
        SuccessorActivityId = dependency.SuccessorActivityId,
        RelationshipType = (ActivityRelationshipType)dependency.DependencyType,
        LagDays = dependency.LagDays,
        LagBasis = lagBasis,
        Notes = dependency.Notes
    };
}

/// <summary>Filter of the dependency register; a null or 0 project means all projects.</summary>
public sealed class ActivityDependencyFilter
{
    public int? ProjectId { get; set; }
    public string? SearchText { get; set; }
    public bool IncludeArchived { get; set; }
    public ActivityDependencyType? DependencyType { get; set; }
}
