using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Scheduling;

/// <summary>
/// Filters of the schedule dashboard and lookahead: a null id or status means all; activities
/// whose planned dates overlap StartDate..FinishDate are kept; SearchText matches code or name.
/// </summary>
public class ScheduleActivityFilter
{
    public int? ProjectId { get; set; }
    public int? BuildingId { get; set; }
    public int? ElevationId { get; set; }
    public int? ZoneId { get; set; }
    public DateOnly StartDate { get; set; }
    public DateOnly FinishDate { get; set; }
    public string? SearchText { get; set; }
    public ActivityStatus? Status { get; set; }
}

public sealed class ScheduleDashboardFilter : ScheduleActivityFilter;

public sealed class LookaheadPlanningFilter : ScheduleActivityFilter;

/// <summary>The query both pages share, and the activity-link blockers of its rows.</summary>
internal static class ScheduleActivityQuery
{
    /// <summary>Active activities of active projects matching the filter, with project and location.</summary>
    public static async Task<List<FacadeActivity>> LoadAsync(FacadePmDbContext db, ScheduleActivityFilter filter, CancellationToken ct)
    {
        if (filter.FinishDate < filter.StartDate) throw new InvalidOperationException("Finish date must be on or after start date.");
        var query = db.FacadeActivities.AsNoTracking()
            .Include(activity => activity.Project)
            .Include(activity => activity.Zone).ThenInclude(zone => zone!.Elevation).ThenInclude(elevation => elevation!.Building)
            .Where(activity => !activity.IsArchived && !activity.Project!.IsArchived
                && activity.PlannedStartDate <= filter.FinishDate && activity.PlannedFinishDate >= filter.StartDate);
        if (filter.ProjectId is { } projectId) query = query.Where(activity => activity.ProjectId == projectId);
        if (filter.ZoneId is { } zoneId) query = query.Where(activity => activity.ZoneId == zoneId);
        if (filter.ElevationId is { } elevationId) query = query.Where(activity => activity.Zone!.ElevationId == elevationId);
        if (filter.BuildingId is { } buildingId) query = query.Where(activity => activity.Zone!.Elevation!.BuildingId == buildingId);
        if (filter.Status is { } status) query = query.Where(activity => activity.Status == status);
        if (!string.IsNullOrWhiteSpace(filter.SearchText))
        {
            var search = filter.SearchText.Trim().ToLower();
            query = query.Where(activity => activity.ActivityCode.ToLower().Contains(search) || activity.Name.ToLower().Contains(search));
        }

        return await query.OrderBy(activity => activity.PlannedStartDate).ThenBy(activity => activity.ActivityCode).ToListAsync(ct);
    }

    /// <summary>Non-archived activity links as dependency rows by successor id, with the predecessor activity.</summary>
    public static async Task<ILookup<int, ActivityDependency>> LoadDependenciesAsync(FacadePmDbContext db, IReadOnlyCollection<int> activityIds, CancellationToken ct)
    {
        var rows = await db.FacadeActivityRelationships.AsNoTracking()
            .Where(dependency => !dependency.IsArchived && activityIds.Contains(dependency.SuccessorActivityId)).Select(ActivityDependencyService.AsDependency).ToListAsync(ct);
        return rows.ToLookup(dependency => dependency.SuccessorActivityId);
    }

    /// <summary>Complete, finished or cancelled: no longer blocks nor runs late.</summary>
    public static bool IsDone(FacadeActivity activity) =>
        activity.ActualFinishDate.HasValue || activity.Status is ActivityStatus.Complete or ActivityStatus.Cancelled;

    /// <summary>A dependency blocks while its live predecessor is not done.</summary>
    public static bool Blocks(ActivityDependency dependency) =>
        dependency.PredecessorActivity is { IsArchived: false } predecessor && !IsDone(predecessor);
}
