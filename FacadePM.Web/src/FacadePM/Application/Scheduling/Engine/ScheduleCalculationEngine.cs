/*
 * Computes early and late dates, floats and critical flags for activities and their relationships
 * in memory. Calculate first turns each distinct activity into a Node through Prepare, which
 * settles duration, progress and any blocking diagnostics. BuildLinks then wires the usable
 * relationships into each node's In and Out lists. A topological sort orders the unblocked nodes
 * and drops those on a cycle; Forward runs over that order and Backward over its reverse, each
 * reading dates already stored on neighbouring nodes. Nodes and links hold all intermediate state
 * as mutable fields, and ToResult copies that state into result records.
 */
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;

namespace FacadePM.Application.Scheduling.Engine;

/// <summary>
/// Critical path method over saved activities; pure and in memory, it writes nothing.
/// <list type="bullet">
/// <item>Duration: a Milestone type is 0; a Manual or Imported source uses PlannedDurationDays;
/// DerivedFromPlannedDates (or no stored duration) counts the planned dates inclusively (at least
/// 1) in the activity's basis. Working-day activities use the project calendar, calendar-day
/// activities every day.</item>
/// <item>Progress: an actual finish or status Complete fixes the actual dates; an actual start
/// makes the activity in progress, with its remaining work scheduled from the data date.
/// Remaining duration by <c>RemainingDurationMode</c>: 0 = from percent complete,
/// ceil(duration x (100 - %) / 100), at least 1; 1 = the full duration; 2 = working days from the
/// data date to the saved planned finish when that is not past, else as 0.</item>
/// <item>Forward pass: not-started work starts no earlier than the project start and the data
/// date; FS/SS/FF/SF with lag in calendar or working days (project calendar) per LagBasis;
/// SNET/FNET push, MSO/MFO fix the dates (a conflict with logic is a warning).
/// Activities without predecessors start at that floor, as in textbook CPM.</item>
/// <item>Backward pass from the must-finish date, else the project early finish; SNLT/FNLT cap
/// and MSO/MFO fix the late dates. Total float = late finish - early finish, free float =
/// least slack to a successor (or to the project finish), both in project working days.</item>
/// <item>Critical: total float &lt;= max(0, project total float); near critical: within the
/// threshold above that. Complete activities are neither.</item>
/// <item>Cycles, missing or unusable dates and bad constraints exclude the activity with a
/// blocking diagnostic; links from an excluded activity are ignored with a warning.</item>
/// </list>
/// </summary>
public static class ScheduleCalculationEngine
{
    /// <summary>
    /// Values matched against input.RemainingDurationMode in Prepare. Any other value, and mode 2
    /// when its condition fails, falls to the percent-complete branch.
    /// </summary>
    public const int RemainingFromPercentComplete = 0;
    public const int RemainingFullDuration = 1;
    public const int RemainingToPlannedFinish = 2;

    /// <summary>
    /// The stage order matters. Forward reads predecessors' ES and EF set earlier in the same loop,
    /// Backward reads successors' LRS and LF set later in the order, and the critical flags need
    /// TotalFloat from Backward.
    /// </summary>
    public static SchedulingCalculationResult Calculate(ScheduleCalculationInput input)
    {
        var projectDiagnostics = new List<SchedulingDiagnostic>();
        var work = input.WorkingDays;
        // The snap and step loops below only stop on a working day, so a calendar with no working
        // weekday is replaced, not passed on.
        if (work.HasNoWorkingWeekday)
        {
            projectDiagnostics.Add(new("CalendarHasNoWorkingDays", $"Calendar {work.CalendarName} has no working weekday; the Monday-Friday default was used.", false));
            // A new options object replaces the local reference only; input.WorkingDays itself is
            // left as it was.
            work = new WorkingDayOptions();
        }

        // Every date from here on is a DayNumber, a plain day count that can be added to and
        // compared.
        var dataPoint = input.DataDate.DayNumber;
        // Example: data date day 100 and project start day 120 give a floor of 120. A project
        // start outside 1900-2200 is ignored and the floor is 100.
        var floor = input.ProjectStartDate is { } projectStart && Usable(projectStart) ? Math.Max(dataPoint, projectStart.DayNumber) : dataPoint;
        var nodes = new List<Node>();
        var byId = new Dictionary<int, Node>();
        // Where is evaluated lazily while byId fills, so a repeated Id is skipped and its first
        // activity wins.
        foreach (var activity in input.Activities.Where(activity => !byId.ContainsKey(activity.Id)))
        {
            var node = Prepare(activity, work, input, dataPoint);
            nodes.Add(node);
            byId[activity.Id] = node;
        }

        // Links into blocked nodes are kept here; Forward and Backward later skip them because
        // those nodes never become Calculated.
        var links = BuildLinks(input.Relationships, byId);

        // Cycles: what a topological sort cannot order either lies on a cycle or downstream of one.
        var order = TopologicalOrder(nodes.Where(node => !node.Blocked).ToList());
        // Unblocked nodes the sort could not place either sit on a cycle or only depend on one.
        var leftovers = nodes.Where(node => !node.Blocked).Except(order).ToHashSet();
        foreach (var node in leftovers)
        {
            // FindCycle only finds a path when the node itself lies on a cycle, so nodes merely
            // downstream get no diagnostic here.
            if (FindCycle(node, leftovers) is { } cycle)
            {
                // The diagnostic blocks, which makes Blocked true for every cycle member.
                node.Diagnostics.Add(new("Cycle", $"{node.Code}: relationship cycle {string.Join(" -> ", cycle.Select(item => item.Code))}; the activities in it cannot be calculated.", true, node.Id));
            }
        }

        if (leftovers.Count > 0)
        {
            // The second sort leaves out the cycle members, and in-degrees count only predecessors
            // inside the set. Example: with A and B on a cycle and C after B, C now has in-degree
            // 0 and is ordered.
            order = TopologicalOrder(nodes.Where(node => !node.Blocked).ToList());
        }

        foreach (var node in order)
        {
            // Nodes left out stay uncalculated and come back with null dates in ToResult.
            node.Calculated = true;
        }

        foreach (var link in links.Where(link => !link.Pred.Calculated && link.Succ.Calculated))
        {
            link.Succ.Diagnostics.Add(new("PredecessorNotCalculated", $"{link.Succ.Code}: predecessor {link.Pred.Code} is not calculated, so relationship {link.R.Id} was ignored.", false, link.Succ.Id));
        }

        for (var index = 0; index < order.Count; index++)
        {
            order[index].Order = index;
            // Order keeps each node's topological index as the last tie-break for the critical
            // path list.
            Forward(order[index], work, floor, dataPoint);
        }

        // EF is a finish point, the start of the day after the last worked day.
        var projectFinish = order.Count == 0 ? (int?)null : order.Max(node => node.EF);
        var mustFinish = input.MustFinishDate is { } must && Usable(must) ? must : (DateOnly?)null;
        // Adding 1 turns the must-finish date into a finish point. Example: must-finish day 500
        // gives lateEnd 501. With nothing calculated this falls back to the data date.
        var lateEnd = mustFinish?.DayNumber + 1 ?? projectFinish ?? dataPoint;
        for (var index = order.Count - 1; index >= 0; index--)
        {
            // Reverse topological order guarantees each open successor's LRS and LF are set before
            // this node reads them.
            Backward(order[index], work, lateEnd, projectFinish ?? lateEnd);
        }

        // Counted in the project calendar, and negative when the finish lies past the must-finish
        // date. Example on a Monday to Friday calendar: must-finish Friday gives lateEnd Saturday;
        // a finish point on the following Tuesday gives -1, the Monday.
        int? projectFloat = mustFinish is not null && projectFinish is { } finishPoint ? Between(work, finishPoint, lateEnd) : null;
        // A null projectFloat compares false, so no warning without a must-finish date.
        if (projectFloat < 0)
        {
            projectDiagnostics.Add(new("MustFinishExceeded", $"The calculated finish is {-projectFloat} working day(s) after the must-finish date {mustFinish:yyyy-MM-dd}.", false));
        }

        // A positive project float widens the critical set, and a negative one is clamped to 0.
        // Example: project float 3 and threshold 5 make float up to 3 critical and 4 to 8 near
        // critical.
        var criticalLimit = Math.Max(0, projectFloat ?? 0);
        var threshold = Math.Max(0, input.NearCriticalThresholdDays);
        // Complete nodes are skipped, so both of their flags keep the default false.
        foreach (var node in order.Where(node => !node.Complete))
        {
            node.IsCritical = node.TotalFloat <= criticalLimit;
            node.IsNearCritical = !node.IsCritical && node.TotalFloat <= criticalLimit + threshold;
        }

        // Results cover blocked and uncalculated nodes too, not just the ordered ones.
        var results = nodes.Select(ToResult).ToList();
        // The critical path list is sorted by early start, then early finish, then topological
        // index.
        return new SchedulingCalculationResult
        {
            Activities = results,
            Relationships = links.Select(link => new SchedulingRelationship(link.R.Id, link.Pred.Id, link.Succ.Id, link.R.RelationshipType, link.R.LagDays, link.R.LagBasis, link.Driving, link.Slack)).ToList(),
            Diagnostics = projectDiagnostics.Concat(nodes.SelectMany(node => node.Diagnostics)).ToList(),
            ProjectTotalFloatDays = projectFloat,
            ProjectEarlyFinish = results.Max(result => result.EarlyFinish),
            MustFinishDate = mustFinish,
            DataDate = input.DataDate,
            NearCriticalThresholdDays = threshold,
            CriticalPathActivityIds = order.Where(node => node.IsCritical).OrderBy(node => node.ES).ThenBy(node => node.EF).ThenBy(node => node.Order).Select(node => node.Id).ToList()
        };
    }

    /// <summary>
    /// Returns early, with Duration and Remaining left at 0, when no duration can be found or a
    /// blocking diagnostic was already added.
    /// </summary>
    private static Node Prepare(FacadeActivity activity, WorkingDayOptions work, ScheduleCalculationInput input, int dataPoint)
    {
        // Calendar-day activities count their own durations on every day; lags are still shifted
        // in the project calendar by Shift.
        var node = new Node(activity, activity.DurationBasis == ScheduleDurationBasis.CalendarDays ? WorkingDayOptions.AllDays : work);
        void Add(string code, string message, bool blocks) => node.Diagnostics.Add(new(code, $"{activity.ActivityCode}: {message}", blocks, activity.Id));
        var datesUsable = Usable(activity.PlannedStartDate) && Usable(activity.PlannedFinishDate) && activity.PlannedFinishDate >= activity.PlannedStartDate;

        int? duration = null;
        if (activity.ActivityType == ActivityType.Milestone)
        {
            duration = 0;
        }
        else if (activity.DurationSource != ScheduleDurationSource.DerivedFromPlannedDates && activity.PlannedDurationDays is { } stored)
        {
            // A stored 0 on a non-milestone is accepted and later makes the node behave as a
            // milestone.
            if (stored is < 0 or > 36500) Add("InvalidDuration", "planned duration must be between 0 and 36500 days.", true);
            else duration = stored;
        }
        else if (datesUsable)
        {
            // The finish day counts inclusively through the +1. Example: Saturday to Sunday on a
            // Monday to Friday calendar counts 0 and becomes 1.
            duration = Math.Max(1, Count(node.Cal, activity.PlannedStartDate.DayNumber, activity.PlannedFinishDate.DayNumber + 1));
        }
        else
        {
            Add("MissingDates", "planned start and finish are missing or out of order, so no duration can be derived.", true);
        }

        // The chain stops at the first constraint problem, so only one of these diagnostics is
        // ever added.
        if (!Enum.IsDefined(activity.ConstraintType)) Add("InvalidConstraint", $"constraint type {(int)activity.ConstraintType} is not recognised.", true);
        else if (activity.ConstraintType != ScheduleConstraintType.None && activity.ConstraintDate is null) Add("ConstraintDateMissing", $"constraint {activity.ConstraintType} needs a constraint date.", true);
        else if (activity.ConstraintType != ScheduleConstraintType.None && !Usable(activity.ConstraintDate!.Value)) Add("ConstraintDateInvalid", $"constraint date {activity.ConstraintDate:yyyy-MM-dd} is outside 1900-2200.", true);
        else if (activity.ConstraintType == ScheduleConstraintType.None && activity.ConstraintDate is not null) Add("ConstraintDateIgnored", "a constraint date without a constraint type was ignored.", false);

        // The lifted comparison is false when either date is null, so this only tests activities
        // with both actual dates.
        if (activity.ActualStartDate > activity.ActualFinishDate) Add("InvalidActualDates", "actual finish is before actual start.", true);
        // A zero-duration activity with an actual start is treated as complete.
        node.Complete = activity.ActualFinishDate.HasValue || activity.Status == ActivityStatus.Complete || (duration == 0 && activity.ActualStartDate.HasValue);
        node.InProgress = !node.Complete && activity.ActualStartDate.HasValue;
        if (node.Complete && !node.Blocked)
        {
            // Falls back to the planned finish only when the actual start is not after it, else to
            // the actual start. Example: planned finish day 210 and actual start day 215 give
            // finish 215.
            var finish = activity.ActualFinishDate ?? (datesUsable && !(activity.ActualStartDate > activity.PlannedFinishDate) ? activity.PlannedFinishDate : activity.ActualStartDate);
            if (finish is null)
            {
                Add("MissingDates", "the activity is complete but has no actual finish and no usable planned dates.", true);
            }
            else
            {
                if (activity.ActualFinishDate is null && duration != 0) Add("ActualFinishMissing", "marked complete without an actual finish; the planned finish was used.", false);
                // Without an actual start, a planned start after the finish is replaced by the
                // finish, giving a zero-length span.
                var start = activity.ActualStartDate ?? (datesUsable && activity.PlannedStartDate <= finish ? activity.PlannedStartDate : finish.Value);
                node.ES = node.RS = start.DayNumber;
                // Non-milestones store the finish as a point one day after the finish date.
                node.EF = duration == 0 ? node.ES : finish.Value.DayNumber + 1;
            }
        }

        if (duration is not { } days || node.Blocked)
        {
            return node;
        }

        node.Duration = days;
        node.Milestone = days == 0;
        // Negative reductions count as 0. The reduction shortens Remaining only, never Duration.
        var reduction = input.DurationReductions.TryGetValue(activity.Id, out var reduce) ? Math.Max(0, reduce) : 0;
        if (node.Complete)
        {
            // Counted in the node's own calendar over the half-open span from ES to EF.
            node.Actual = node.Milestone ? 0 : Count(node.Cal, node.ES, node.EF);
        }
        else if (node.InProgress)
        {
            var actualStart = activity.ActualStartDate!.Value.DayNumber;
            // Gives 0 when the data date is not after the actual start.
            node.Actual = Count(node.Cal, actualStart, Math.Max(actualStart, dataPoint));
            // Example: duration 10 at 35% gives ceil(6.5) = 7. At 100% the result is 0, raised to
            // 1, so in-progress work always keeps some remaining duration.
            var byPercent = Math.Max(1, (int)Math.Ceiling(days * (double)((100m - Math.Clamp(activity.PercentComplete, 0m, 100m)) / 100m)));
            // Mode 2 counts from the data date through the planned finish inclusively. Example:
            // data date Monday, planned finish Wednesday gives 3.
            var remaining = input.RemainingDurationMode switch
            {
                RemainingFullDuration => Math.Max(1, days),
                RemainingToPlannedFinish when datesUsable && activity.PlannedFinishDate.DayNumber >= dataPoint => Math.Max(1, Count(node.Cal, dataPoint, activity.PlannedFinishDate.DayNumber + 1)),
                _ => byPercent
            };
            node.Remaining = Math.Max(1, remaining - reduction);
        }
        else
        {
            // Example: 5 days with a reduction of 7 gives 1, since only milestones reach 0.
            node.Remaining = node.Milestone ? 0 : Math.Max(1, days - reduction);
        }

        return node;
    }

    /// <summary>
    /// Relationships are taken in Id order, so of two duplicates the one with the lower Id is kept.
    /// </summary>
    private static List<Link> BuildLinks(IReadOnlyList<FacadeActivityRelationship> relationships, Dictionary<int, Node> byId)
    {
        var links = new List<Link>();
        var seen = new HashSet<(int, int, ActivityRelationshipType, int, ScheduleLagBasis)>();
        foreach (var relationship in relationships.OrderBy(relationship => relationship.Id))
        {
            // Links whose ends are not active activities of this calculation are not canonical.
            if (!byId.TryGetValue(relationship.PredecessorActivityId, out var pred) || !byId.TryGetValue(relationship.SuccessorActivityId, out var succ))
            {
                continue;
            }

            // The chain short-circuits, so seen.Add runs only for relationships that passed every
            // earlier check. An invalid relationship therefore never claims a key that a later
            // valid one could duplicate.
            var problem = pred == succ ? "links the activity to itself"
                : !Enum.IsDefined(relationship.RelationshipType) ? "has an unknown relationship type"
                : !Enum.IsDefined(relationship.LagBasis) ? "has an unknown lag basis"
                : relationship.LagDays is < -3650 or > 3650 ? "has a lag outside -3650 to 3650 days"
                : !seen.Add((pred.Id, succ.Id, relationship.RelationshipType, relationship.LagDays, relationship.LagBasis)) ? "duplicates another relationship"
                : null;
            if (problem is not null)
            {
                // The warning goes on the successor and does not block it.
                succ.Diagnostics.Add(new("InvalidRelationship", $"{succ.Code}: relationship {relationship.Id} from {pred.Code} {problem} and was ignored.", false, succ.Id));
                continue;
            }

            var link = new Link(relationship, pred, succ);
            links.Add(link);
            pred.Out.Add(link);
            succ.In.Add(link);
        }

        return links;
    }

    /// <summary>Kahn's sort over the given nodes, ties by planned start then code.</summary>
    private static List<Node> TopologicalOrder(List<Node> nodes)
    {
        var set = nodes.ToHashSet();
        // Only predecessors inside the given set count, so links from excluded nodes never hold a
        // node back.
        var inDegree = nodes.ToDictionary(node => node, node => node.In.Count(link => set.Contains(link.Pred)));
        // Nodes that become ready together leave the queue by planned start, then code, then Id.
        var ready = new PriorityQueue<Node, (int, string, int)>();
        foreach (var node in nodes.Where(node => inDegree[node] == 0))
        {
            ready.Enqueue(node, Key(node));
        }

        var order = new List<Node>();
        // Nodes on or after a cycle never reach in-degree 0, so they are simply missing from the
        // returned list.
        while (ready.TryDequeue(out var node, out _))
        {
            order.Add(node);
            foreach (var link in node.Out.Where(link => set.Contains(link.Succ)))
            {
                if (--inDegree[link.Succ] == 0) ready.Enqueue(link.Succ, Key(link.Succ));
            }
        }

        return order;
        static (int, string, int) Key(Node node) => (node.Activity.PlannedStartDate.DayNumber, node.Code, node.Id);
    }

    /// <summary>The shortest path from the node back to itself inside the set, or null.</summary>
    private static List<Node>? FindCycle(Node start, HashSet<Node> set)
    {
        // A breadth-first search, so the first way back to start it meets is a shortest cycle.
        // Start itself is never put in parent.
        var parent = new Dictionary<Node, Node>();
        var queue = new Queue<Node>([start]);
        while (queue.TryDequeue(out var node))
        {
            foreach (var next in node.Out.Select(link => link.Succ).Where(set.Contains))
            {
                if (next == start)
                {
                    var path = new List<Node> { node };
                    while (path[0] != start) path.Insert(0, parent[path[0]]);
                    path.Add(start);
                    return path;
                }

                // TryAdd lets each node be queued once, so the search ends even inside larger
                // cycles.
                if (parent.TryAdd(next, node)) queue.Enqueue(next);
            }
        }

        return null;
    }

    private static void Forward(Node node, WorkingDayOptions work, int floor, int dataPoint)
    {
        // Complete nodes keep the actual dates set in Prepare.
        if (node.Complete)
        {
            return;
        }

        var activity = node.Activity;
        var cal = node.Cal;
        // In-progress work resumes from the data date and ignores the project-start floor.
        var candidate = node.InProgress ? dataPoint : floor;
        // Links from blocked or uncalculated predecessors impose nothing.
        var logic = node.In.Where(link => link.Pred.Calculated).ToList();
        foreach (var link in logic)
        {
            var type = link.R.RelationshipType;
            var anchor = type is ActivityRelationshipType.FinishToStart or ActivityRelationshipType.FinishToFinish ? link.Pred.EF : link.Pred.ES;
            // Example, FS with 2 working days of lag on a Monday to Friday calendar: a predecessor
            // ending Wednesday has EF Thursday. Shift returns Saturday, which is snapped to
            // Monday.
            var point = Shift(work, anchor, link.R.LagDays, link.R.LagBasis);
            // For FF and SF the demand is a finish, so it is turned into the start that would
            // reach it.
            var start = type is ActivityRelationshipType.FinishToStart or ActivityRelationshipType.StartToStart ? point : StartFromFinish(node, point);
            link.DemandStart = SnapStartForward(cal, start);
            // The unsnapped value is kept, because the candidate is snapped once at the end.
            candidate = Math.Max(candidate, start);
        }

        int? forced = null;
        // A constraint type other than None always has a date here, because Prepare blocks nodes
        // where it is missing.
        var constraint = activity.ConstraintDate?.DayNumber ?? 0;
        switch (activity.ConstraintType)
        {
            // SNET and MSO only move activities that have not started; FNET and MFO also move
            // in-progress work.
            case ScheduleConstraintType.StartNoEarlierThan when !node.InProgress: candidate = Math.Max(candidate, constraint); break;
            case ScheduleConstraintType.FinishNoEarlierThan: candidate = Math.Max(candidate, StartFromFinish(node, constraint + 1)); break;
            case ScheduleConstraintType.MustStartOn when !node.InProgress: forced = constraint; break;
            case ScheduleConstraintType.MustFinishOn: forced = StartFromFinish(node, constraint + 1); break;
        }

        var logicStart = SnapStartForward(cal, candidate);
        // A forced date wins over logic either way; only a forced start earlier than logic is
        // reported.
        var begin = forced is { } fixedStart ? SnapStartForward(cal, fixedStart) : logicStart;
        if (begin < logicStart)
        {
            node.Diagnostics.Add(new("ConstraintConflict", $"{node.Code}: {activity.ConstraintType} {activity.ConstraintDate:yyyy-MM-dd} is earlier than its logic allows (early start {DateOnly.FromDayNumber(logicStart):yyyy-MM-dd}).", false, node.Id));
        }

        foreach (var link in logic)
        {
            // Several links can drive at once, and none does when a constraint moved the start
            // past every demand.
            link.Driving = link.DemandStart == begin;
        }

        node.RS = begin;
        // For in-progress work ES is the actual start, while RS is where the remaining work
        // begins.
        node.ES = node.InProgress ? activity.ActualStartDate!.Value.DayNumber : begin;
        node.EF = node.Milestone ? begin : Advance(cal, begin, node.Remaining);
    }

    private static void Backward(Node node, WorkingDayOptions work, int lateEnd, int projectFinish)
    {
        if (node.Complete)
        {
            // Late dates equal early dates, so complete work has no float of its own.
            node.LRS = node.ES;
            node.LF = node.EF;
            return;
        }

        var cal = node.Cal;
        var late = int.MaxValue;
        // Complete successors impose no late limit on this node.
        var successors = node.Out.Where(link => link.Succ.Calculated && !link.Succ.Complete).ToList();
        foreach (var link in successors)
        {
            var type = link.R.RelationshipType;
            var target = type is ActivityRelationshipType.FinishToStart or ActivityRelationshipType.StartToStart ? link.Succ.LRS : link.Succ.LF;
            var point = Shift(work, target, -link.R.LagDays, link.R.LagBasis);
            // FS and FF yield a late finish directly. SS and SF yield a late start, which is
            // ignored for in-progress work whose start is already fixed.
            if (type is ActivityRelationshipType.FinishToStart or ActivityRelationshipType.FinishToFinish) late = Math.Min(late, point);
            else if (!node.InProgress) late = Math.Min(late, FinishFromStart(node, SnapStartBack(cal, point)));
        }

        if (late == int.MaxValue)
        {
            // A node without open successors is tied to the must-finish point, or else to the
            // project finish.
            late = lateEnd;
        }

        var constraint = node.Activity.ConstraintDate?.DayNumber ?? 0;
        switch (node.Activity.ConstraintType)
        {
            case ScheduleConstraintType.StartNoLaterThan when !node.InProgress: late = Math.Min(late, FinishFromStart(node, SnapStartBack(cal, constraint))); break;
            case ScheduleConstraintType.FinishNoLaterThan: late = Math.Min(late, constraint + 1); break;
            case ScheduleConstraintType.MustStartOn when !node.InProgress: late = Math.Min(late, FinishFromStart(node, SnapStartForward(cal, constraint))); break;
            case ScheduleConstraintType.MustFinishOn: late = Math.Min(late, constraint + 1); break;
        }

        // MSO and MFO are reported in the forward pass; only SNLT and FNLT are checked here.
        if ((node.Activity.ConstraintType == ScheduleConstraintType.FinishNoLaterThan && node.EF > constraint + 1)
            || (node.Activity.ConstraintType == ScheduleConstraintType.StartNoLaterThan && !node.InProgress && node.RS > constraint))
        {
            node.Diagnostics.Add(new("ConstraintConflict", $"{node.Code}: {node.Activity.ConstraintType} {node.Activity.ConstraintDate:yyyy-MM-dd} cannot be met; the early dates are later.", false, node.Id));
        }

        // SnapFinishBack moves the point back until the day before it is a working day.
        node.LF = node.Milestone ? SnapStartBack(cal, late) : SnapFinishBack(cal, late);
        node.LRS = node.Milestone ? node.LF : Retreat(cal, node.LF, node.Remaining);
        // Counted in the project calendar and negative when the late finish is before the early
        // finish. Example: EF on a Monday and LF on the next Monday give 5 on a Monday to Friday
        // calendar.
        node.TotalFloat = Between(work, node.EF, node.LF);
        foreach (var link in node.Out.Where(link => link.Succ.Calculated && !link.Succ.Complete && link.DemandStart.HasValue))
        {
            // Slack is how many working days later the successor starts than this link alone
            // requires.
            link.Slack = Between(work, link.DemandStart!.Value, link.Succ.RS);
        }

        // Open-ended nodes measure free float to the project finish even when a must-finish date
        // exists. Negative values are raised to 0.
        node.FreeFloat = Math.Max(0, successors.Count == 0 ? Between(work, node.EF, projectFinish) : successors.Min(link => link.Slack ?? 0));
    }

    private static SchedulingActivityResult ToResult(Node node)
    {
        var activity = node.Activity;
        var calculated = node.Calculated;
        // Float is reported only for calculated work that is not complete; otherwise it is null.
        var open = calculated && !node.Complete;
        return new SchedulingActivityResult
        {
            ActivityId = node.Id,
            ActivityCode = node.Code,
            IsCalculated = calculated,
            IsComplete = calculated && node.Complete,
            IsInProgress = calculated && node.InProgress,
            IsCritical = node.IsCritical,
            IsNearCritical = node.IsNearCritical,
            Diagnostics = node.Diagnostics,
            TotalFloatDays = open ? node.TotalFloat : null,
            FreeFloatDays = open ? node.FreeFloat : null,
            SavedPlannedStart = Usable(activity.PlannedStartDate) ? activity.PlannedStartDate : null,
            SavedPlannedFinish = Usable(activity.PlannedFinishDate) ? activity.PlannedFinishDate : null,
            EarlyStart = calculated ? DateOnly.FromDayNumber(node.ES) : null,
            EarlyFinish = calculated ? FinishDate(node, node.EF) : null,
            LateStart = calculated ? DateOnly.FromDayNumber(node.Complete ? node.ES : node.LRS) : null,
            LateFinish = calculated ? FinishDate(node, node.LF) : null,
            DurationDays = calculated ? node.Duration : null,
            ActualDurationDays = calculated ? node.Actual : null,
            RemainingDurationDays = calculated ? node.Remaining : null,
            AtCompletionDurationDays = calculated ? (node.Actual ?? 0) + node.Remaining : null,
            DrivingRelationshipIds = node.In.Where(link => link.Driving).Select(link => link.R.Id).ToList()
        };
    }

    /// <summary>
    /// Converts a finish point back to its last worked day. Example: EF point Saturday gives
    /// Friday.
    /// </summary>
    private static DateOnly FinishDate(Node node, int point) => DateOnly.FromDayNumber(node.Milestone ? point : point - 1);

    /// <summary>
    /// The finish is first snapped to follow a working day, then moved back over the remaining
    /// working days.
    /// </summary>
    private static int StartFromFinish(Node node, int finish) => node.Milestone ? finish : Retreat(node.Cal, SnapFinishForward(node.Cal, finish), node.Remaining);

    private static int FinishFromStart(Node node, int start) => node.Milestone ? start : Advance(node.Cal, start, node.Remaining);

    /// <summary>
    /// Calendar lags are a plain add; working-day lags step over the project calendar. Example: -2
    /// working days from a Monday point gives the Thursday point.
    /// </summary>
    private static int Shift(WorkingDayOptions work, int point, int days, ScheduleLagBasis basis) =>
        basis == ScheduleLagBasis.CalendarDays ? point + days : days >= 0 ? Advance(work, point, days) : Retreat(work, point, -days);

    /// <summary>
    /// Dates outside this year range are treated as absent.
    /// </summary>
    private static bool Usable(DateOnly date) => date.Year is >= 1900 and <= 2200;

    // Dates are day numbers read as points in time: a start point is the beginning of its day, a
    // finish point the beginning of the day after the last worked day.
    private static bool Works(WorkingDayOptions cal, int point) => cal.IsWorkingDay(DateOnly.FromDayNumber(point));

    private static int SnapStartForward(WorkingDayOptions cal, int point) { while (!Works(cal, point)) point++; return point; }

    private static int SnapStartBack(WorkingDayOptions cal, int point) { while (!Works(cal, point)) point--; return point; }

    /// <summary>
    /// A finish point is valid when the day before it is a working day, hence point - 1.
    /// </summary>
    private static int SnapFinishForward(WorkingDayOptions cal, int point) { while (!Works(cal, point - 1)) point++; return point; }

    private static int SnapFinishBack(WorkingDayOptions cal, int point) { while (!Works(cal, point - 1)) point--; return point; }

    private static int Advance(WorkingDayOptions cal, int point, int days)
    {
        // Returns the point just after the last counted working day, a finish point.
        for (; days > 0; point++) if (Works(cal, point)) days--;
        return point;
    }

    /// <summary>
    /// The pre-decrement makes the result the first counted working day, a start point.
    /// </summary>
    private static int Retreat(WorkingDayOptions cal, int point, int days)
    {
        while (days > 0) if (Works(cal, --point)) days--;
        return point;
    }

    /// <summary>
    /// Counts working days in the half-open range from "from" to "to"; it gives 0 when "to" is not
    /// after "from".
    /// </summary>
    private static int Count(WorkingDayOptions cal, int from, int to)
    {
        var count = 0;
        for (var point = from; point < to; point++) if (Works(cal, point)) count++;
        return count;
    }

    /// <summary>
    /// Signed count, negative when "to" lies before "from".
    /// </summary>
    private static int Between(WorkingDayOptions cal, int from, int to) => to >= from ? Count(cal, from, to) : -Count(cal, to, from);

    /// <summary>
    /// Per-activity working state. ES, EF, RS, LF and LRS are day points for early start, early
    /// finish, remaining start, late finish and late remaining start.
    /// </summary>
    private sealed class Node(FacadeActivity activity, WorkingDayOptions calendar)
    {
        public FacadeActivity Activity { get; } = activity;
        public WorkingDayOptions Cal { get; } = calendar;
        public List<SchedulingDiagnostic> Diagnostics { get; } = [];
        public List<Link> In { get; } = [];
        public List<Link> Out { get; } = [];
        public int Id => Activity.Id;
        public string Code => Activity.ActivityCode;
        public bool Blocked => Diagnostics.Any(diagnostic => diagnostic.BlocksCalculation);
        public bool Calculated, Complete, InProgress, Milestone, IsCritical, IsNearCritical;
        public int Duration, Remaining, ES, EF, RS, LF, LRS, TotalFloat, FreeFloat, Order;
        /// <summary>
        /// Stays null for activities that have not started.
        /// </summary>
        public int? Actual;
    }

    /// <summary>
    /// DemandStart is set by Forward, Slack by the predecessor's Backward, and Driving by Forward.
    /// </summary>
    private sealed class Link(FacadeActivityRelationship relationship, Node pred, Node succ)
    {
        public FacadeActivityRelationship R { get; } = relationship;
        public Node Pred { get; } = pred;
        public Node Succ { get; } = succ;
        public int? DemandStart, Slack;
        public bool Driving;
    }
}
