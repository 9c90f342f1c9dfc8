/*
 * Builds the lookahead rows for activities planned in a filter window and marks which ones are
 * held up by unfinished predecessors. The shared query loads the activities, their incoming links
 * are fetched in one batch by successor id, and each activity is then matched with its links to
 * pick the blockers and a single status label.
 */
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Scheduling;

/// <summary>
/// One lookahead line: the activity, all of its incoming links, and those of them that still hold
/// it up.
/// </summary>
public sealed class LookaheadActivityRow
{
    public FacadeActivity Activity { get; init; } = null!;
    /// <summary>Complete, Blocked, Ready (all predecessors done) or No dependencies.</summary>
    public string Indicator { get; init; } = string.Empty;
    /// <summary>
    /// True exactly when at least one blocker is listed; done activities are given no blockers, so
    /// they never count as blocked.
    /// </summary>
    public bool IsBlocked => BlockingDependencies.Count > 0;
    public IReadOnlyList<ActivityDependency> BlockingDependencies { get; init; } = [];
    public IReadOnlyList<ActivityDependency> PredecessorDependencies { get; init; } = [];
}

/// <summary>
/// Work planned in the coming window, with dependency blockers (the activities' links). Done
/// and cancelled activities are left out unless the status filter asks for them.
/// </summary>
public sealed class LookaheadPlanningService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    public async Task<IEnumerable<LookaheadActivityRow>> GetLookaheadAsync(LookaheadPlanningFilter filter, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // A status filter keeps done activities. LoadAsync has already narrowed the rows to that
        // status, so asking for Complete or Cancelled returns only those.
        var activities = (await ScheduleActivityQuery.LoadAsync(db, filter, ct))
            .Where(activity => filter.Status.HasValue || !ScheduleActivityQuery.IsDone(activity)).ToList();
        var dependencies = await ScheduleActivityQuery.LoadDependenciesAsync(db, activities.Select(activity => activity.Id).ToList(), ct);
        return activities.Select(activity =>
        {
            // The lookup returns an empty sequence for an activity with no incoming links, so no
            // key check is needed.
            var predecessors = dependencies[activity.Id].ToList();
            // A done activity reports no blockers, even when its predecessors are still open.
            var blocking = ScheduleActivityQuery.IsDone(activity) ? [] : predecessors.Where(ScheduleActivityQuery.Blocks).ToList();
            return new LookaheadActivityRow
            {
                Activity = activity,
                PredecessorDependencies = predecessors,
                BlockingDependencies = blocking,
                Indicator = ScheduleActivityQuery.IsDone(activity) ? "Complete" : blocking.Count > 0 ? "Blocked" : predecessors.Count > 0 ? "Ready" : "No dependencies"
            };
        }).ToList();
    }
}
