using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;

namespace FacadePM.Application.Scheduling;

/// <summary>
/// Float on the saved planned dates, without rescheduling; used by the resource-aware planning
/// review until it reads the scheduling engine's results.
/// </summary>
public static class PlannedDateFloatCalculator
{
    /// <summary>
    /// Total float in working days (Monday to Friday) on the planned dates: the latest finish the
    /// successors allow (finish-to-start, start-to-start, finish-to-finish, start-to-finish, lag
    /// counted in working days) and the project's last planned finish, less the planned finish.
    /// Activities caught in circular logic get null.
    /// </summary>
    public static Dictionary<int, int?> TotalFloat(List<FacadeActivity> activities, List<FacadeActivityRelationship> relationships)
    {
        static int WorkingIndex(DateOnly day) => day.DayNumber / 7 * 5 + Math.Min(day.DayNumber % 7, 5);
        var result = new Dictionary<int, int?>();
        foreach (var project in activities.GroupBy(item => item.ProjectId))
        {
            var start = project.ToDictionary(item => item.Id, item => WorkingIndex(item.PlannedStartDate));
            var finish = project.ToDictionary(item => item.Id, item => WorkingIndex(item.PlannedFinishDate));
            var latest = finish.Keys.ToDictionary(id => id, _ => finish.Values.Max());
            var links = relationships.Where(link => start.ContainsKey(link.PredecessorActivityId) && start.ContainsKey(link.SuccessorActivityId)).ToList();
            var settled = false;
            for (var pass = 0; pass <= latest.Count && !settled; pass++)
            {
                settled = true;
                foreach (var link in links)
                {
                    int predecessor = link.PredecessorActivityId, successor = link.SuccessorActivityId;
                    var duration = finish[predecessor] - start[predecessor];
                    var successorLatestStart = latest[successor] - (finish[successor] - start[successor]);
                    var bound = link.RelationshipType switch
                    {
                        ActivityRelationshipType.StartToStart => successorLatestStart - link.LagDays + duration,
                        ActivityRelationshipType.FinishToFinish => latest[successor] - link.LagDays,
                        ActivityRelationshipType.StartToFinish => latest[successor] - link.LagDays + duration,
                        _ => successorLatestStart - link.LagDays - 1
                    };
                    if (bound < latest[predecessor]) { latest[predecessor] = bound; settled = false; }
                }
            }
            foreach (var id in finish.Keys) result[id] = settled ? latest[id] - finish[id] : null;
        }
        return result;
    }
}
