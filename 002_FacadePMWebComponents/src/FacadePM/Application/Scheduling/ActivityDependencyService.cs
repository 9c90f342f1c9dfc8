using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Scheduling;

/// <summary>
/// The activity dependency register, one context per call. Rule violations throw
/// <see cref="InvalidOperationException"/> with the message the page shows.
/// </summary>
public sealed class ActivityDependencyService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>
    /// Dependencies matching the filter (project, type, archived, text in codes, names or notes),
    /// with project and both activities loaded, by project number and activity codes.
    /// </summary>
    public async Task<IEnumerable<ActivityDependency>> ListAsync(ActivityDependencyFilter filter)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var query = db.ActivityDependencies.AsNoTracking()
            .Include(dependency => dependency.Project)
            .Include(dependency => dependency.PredecessorActivity)
            .Include(dependency => dependency.SuccessorActivity)
            .AsQueryable();
        if (filter.ProjectId is > 0)
            query = query.Where(dependency => dependency.ProjectId == filter.ProjectId);
        if (filter.DependencyType is not null)
            query = query.Where(dependency => dependency.DependencyType == filter.DependencyType);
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
        return await db.ActivityDependencies.AsNoTracking().FirstOrDefaultAsync(dependency => dependency.Id == id);
    }

    /// <summary>Stores a copy of the given dependency after the checks; sets CreatedUtc.</summary>
    public async Task CreateAsync(ActivityDependency dependency)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var stored = new ActivityDependency { CreatedUtc = DateTime.UtcNow };
        await ApplyAsync(db, stored, dependency);
        db.ActivityDependencies.Add(stored);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Copies project, activities, type, lag and notes of a detached copy onto the stored row;
    /// archive state and CreatedUtc stay. Sets UpdatedUtc.
    /// </summary>
    public async Task UpdateAsync(ActivityDependency dependency)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var stored = await db.ActivityDependencies.FirstOrDefaultAsync(item => item.Id == dependency.Id)
            ?? throw new InvalidOperationException("Activity dependency was not found.");
        await ApplyAsync(db, stored, dependency);
        stored.UpdatedUtc = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    /// <summary>Sets IsArchived and ArchivedAt (UTC).</summary>
    public async Task ArchiveAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var stored = await db.ActivityDependencies.FirstOrDefaultAsync(item => item.Id == id)
            ?? throw new InvalidOperationException("Activity dependency was not found.");
        stored.IsArchived = true;
        stored.ArchivedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    private static async Task ApplyAsync(FacadePmDbContext db, ActivityDependency stored, ActivityDependency source)
    {
        stored.ProjectId = source.ProjectId;
        stored.PredecessorActivityId = source.PredecessorActivityId;
        stored.SuccessorActivityId = source.SuccessorActivityId;
        stored.DependencyType = source.DependencyType;
        stored.LagDays = source.LagDays;
        stored.Notes = string.IsNullOrWhiteSpace(source.Notes) ? null : source.Notes.Trim();
        var results = new List<ValidationResult>();
        if (!Validator.TryValidateObject(stored, new ValidationContext(stored), results, validateAllProperties: true))
            throw new InvalidOperationException(string.Join(" ", results.Select(result => result.ErrorMessage)));
        if (stored.PredecessorActivityId == stored.SuccessorActivityId)
            throw new InvalidOperationException("The predecessor and the successor must be different activities.");
        var inProject = await db.FacadeActivities.CountAsync(activity => activity.ProjectId == stored.ProjectId
            && (activity.Id == stored.PredecessorActivityId || activity.Id == stored.SuccessorActivityId));
        if (inProject != 2)
            throw new InvalidOperationException("Both activities must belong to the selected project.");
    }
}

/// <summary>Filter of the dependency register; a null or 0 project means all projects.</summary>
public sealed class ActivityDependencyFilter
{
    public int? ProjectId { get; set; }
    public string? SearchText { get; set; }
    public bool IncludeArchived { get; set; }
    public ActivityDependencyType? DependencyType { get; set; }
}
