using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Scheduling;

public enum ScheduleOutlineRowType
{
    Activity,
    WbsNode,
    UnassignedGroup
}

/// <summary>
/// One row of the schedule builder outline: a WBS summary ("wbs:{id}"), the unassigned group
/// ("unassigned") or an activity ("activity:{id}"). Summaries sit at their WBS depth (roots 0),
/// activities one level below their summary. ActivityCount counts the activities under a
/// summary and all its descendants.
/// </summary>
public sealed class ScheduleOutlineRow
{
    public const string UnassignedKey = "unassigned";

    public ScheduleOutlineRowType RowType { get; init; }
    public string Key { get; init; } = string.Empty;
    public int Level { get; init; }
    public int ActivityCount { get; init; }
    public FacadeActivity? Activity { get; init; }
    public ProjectWbsNode? WbsNode { get; init; }
    public bool IsSummary => RowType != ScheduleOutlineRowType.Activity;
}

/// <summary>
/// Builds the outline of one project's live WBS nodes and activities, depth first: each node
/// (siblings by sort order, then code), its own activities (by planned start, then code), then its
/// child nodes; last the unassigned group with the activities that have no node or a node that is
/// not in the outline (archived, or under an archived parent).
/// </summary>
public sealed class ScheduleOutlineService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>
    /// A blank search returns every live activity, and the unassigned group whenever the project
    /// has any row (so activities can be pasted there). A search keeps the activities whose code,
    /// name, type, status, responsible party or WBS code/name contains the text (any case), the
    /// nodes whose code or name contains it, and the ancestors of both. No project gives no rows.
    /// </summary>
    public async Task<IReadOnlyList<ScheduleOutlineRow>> GetRowsAsync(int projectId, string? search)
    {
        if (projectId <= 0)
            return [];
        await using var db = await dbFactory.CreateDbContextAsync();
        var nodes = await db.ProjectWbsNodes.AsNoTracking()
            .Where(node => node.ProjectId == projectId && !node.IsArchived)
            .ToListAsync();
        var activities = await db.FacadeActivities.AsNoTracking()
            .Include(activity => activity.WbsNode)
            .Where(activity => activity.ProjectId == projectId && !activity.IsArchived)
            .ToListAsync();

        var children = nodes.ToLookup(node => node.ParentId);
        var nodeIds = nodes.Select(node => node.Id).ToHashSet();
        var term = search?.Trim();
        var searching = !string.IsNullOrEmpty(term);
        bool Has(string? value) => value is not null && value.Contains(term!, StringComparison.OrdinalIgnoreCase);
        var shownActivities = searching
            ? activities.Where(activity => Has(activity.ActivityCode) || Has(activity.Name) || Has(activity.ActivityType.ToString())
                || Has(activity.Status.ToString()) || Has(activity.ResponsibleParty) || Has(activity.WbsNode?.Code) || Has(activity.WbsNode?.Name)).ToList()
            : activities;
        var byNode = shownActivities.Where(activity => activity.WbsNodeId is int id && nodeIds.Contains(id))
            .OrderBy(activity => activity.PlannedStartDate).ThenBy(activity => activity.ActivityCode, StringComparer.OrdinalIgnoreCase)
            .ToLookup(activity => activity.WbsNodeId!.Value);

        var rows = new List<ScheduleOutlineRow>();
        var visited = new HashSet<int>();
        // Returns the activities in the subtree; a node is kept when it or its subtree has a match.
        int AddNode(ProjectWbsNode node, int level)
        {
            if (!visited.Add(node.Id))
                return 0;
            var index = rows.Count;
            rows.Add(null!);
            var own = byNode[node.Id].ToList();
            rows.AddRange(own.Select(activity => ActivityRow(activity, level + 1)));
            var count = own.Count;
            var childRows = 0;
            foreach (var child in Ordered(children[node.Id]))
            {
                var before = rows.Count;
                count += AddNode(child, level + 1);
                childRows += rows.Count - before;
            }

            if (searching && own.Count == 0 && childRows == 0 && !Has(node.Code) && !Has(node.Name))
            {
                rows.RemoveAt(index);
                return 0;
            }

            rows[index] = new ScheduleOutlineRow { RowType = ScheduleOutlineRowType.WbsNode, Key = $"wbs:{node.Id}", Level = level, ActivityCount = count, WbsNode = node };
            return count;
        }

        foreach (var root in Ordered(children[null]))
            AddNode(root, 0);

        var unassigned = shownActivities.Where(activity => activity.WbsNodeId is not int id || !visited.Contains(id))
            .OrderBy(activity => activity.PlannedStartDate).ThenBy(activity => activity.ActivityCode, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (unassigned.Count > 0 || (!searching && (rows.Count > 0 || activities.Count > 0)))
        {
            rows.Add(new ScheduleOutlineRow { RowType = ScheduleOutlineRowType.UnassignedGroup, Key = ScheduleOutlineRow.UnassignedKey, Level = 0, ActivityCount = unassigned.Count });
            rows.AddRange(unassigned.Select(activity => ActivityRow(activity, 1)));
        }

        return rows;
    }

    private static IEnumerable<ProjectWbsNode> Ordered(IEnumerable<ProjectWbsNode> nodes)
        => nodes.OrderBy(node => node.SortOrder).ThenBy(node => node.Code, StringComparer.OrdinalIgnoreCase);

    private static ScheduleOutlineRow ActivityRow(FacadeActivity activity, int level)
        => new() { RowType = ScheduleOutlineRowType.Activity, Key = $"activity:{activity.Id}", Level = level, Activity = activity };
}
