/*
 * Builds a day-by-day load picture for one project over a date window and turns it into levelling
 * conflict rows, each with a proposed action where one can be found. LoadAsync must run first. It
 * reads allocations from all non-archived projects, plus this project's active demands and their
 * linked allocations, availability exceptions, live bookings, all resources with their equipment
 * profiles and competencies, and the activities referenced. It then sums each allocation's daily
 * share into the shared load map. Detect runs seven checks that read this state. Each check asks
 * Alternative for a free compatible resource and otherwise falls back to capacity, float or delay
 * advice. Finish labels and fingerprints every row so duplicates collapse before sorting.
 */
using System.Security.Cryptography;
using System.Text;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using static FacadePM.Application.Resources.ResourceLevellingActions;
using Act = FacadePM.Domain.Enums.ResourceLevellingActionType;
using Severity = FacadePM.Domain.Enums.ResourceLevellingConflictSeverity;
using Conflict = FacadePM.Domain.Enums.ResourceLevellingConflictType;

namespace FacadePM.Application.Resources;

/// <summary>
/// Finds one project's levelling conflicts over a window, day by day, from the allocations of all
/// projects (a resource's load counts every project), demands, availability exceptions, bookings,
/// equipment and competency state, and proposes an action for each: a free compatible resource
/// when one exists, else added capacity (overload) or advice within float or as a delay.
/// </summary>
internal sealed class ResourceLevellingConflictDetector
{
    /// <summary>A day loaded above capacity by more than this factor makes an overload Critical.</summary>
    public const decimal CriticalOverloadRatio = 1.25m;

    /// <summary>
    /// Set only by LoadAsync. This is the project whose conflicts are reported; data from other
    /// projects still feeds the load and booking checks.
    /// </summary>
    private int projectId;
    /// <summary>
    /// Window bounds. Every query keeps records whose dates touch this range, and the bounds are
    /// passed into Window and Overlap.
    /// </summary>
    private DateOnly from, to;
    /// <summary>
    /// Total float by activity id. Advice reads both a missing key and a null value as no
    /// calculated float.
    /// </summary>
    private IReadOnlyDictionary<int, int?> floats = new Dictionary<int, int?>();
    /// <summary>
    /// Holds all resources, not only the allocated ones, so Alternative can search the whole pool.
    /// The checks index it directly by id.
    /// </summary>
    private Dictionary<int, Resource> resources = [];
    private Dictionary<int, FacadeActivity> activities = [];
    /// <summary>
    /// Demands named by any loaded allocation, including those of other projects. Units uses them
    /// to find the demand an allocation claims to fill.
    /// </summary>
    private Dictionary<int, ActivityResourceRequirement> linkedRequirements = [];
    /// <summary>
    /// allocations spans every project so load is complete. linked holds the non-cancelled
    /// allocations tied to this project's loaded demands, with no date filter.
    /// </summary>
    private List<ResourceAllocation> allocations = [], linked = [];
    private List<ActivityResourceRequirement> requirements = [];
    private List<ResourceAvailabilityException> exceptions = [];
    private List<ResourceOperationalBooking> bookings = [];
    /// <summary>
    /// Summed daily share per resource and day across all loaded allocations. Reads go through
    /// Load, which treats a missing key as zero.
    /// </summary>
    private readonly Dictionary<(int ResourceId, DateOnly Day), decimal> load = [];

    /// <summary>floats: total float in working days by activity id, from the scheduling engine.</summary>
    public static async Task<ResourceLevellingConflictDetector> LoadAsync(FacadePmDbContext db, int projectId, DateOnly from, DateOnly to, IReadOnlyDictionary<int, int?> floats)
    {
        // The factory sits inside the class, so the object initializer can set the private fields.
        var detector = new ResourceLevellingConflictDetector { projectId = projectId, from = from, to = to, floats = floats };
        // Keeps allocations from any project when their dates touch the window, because a
        // resource's load must count work elsewhere. Cancelled allocations and archived activities
        // or projects are left out.
        detector.allocations = await db.ResourceAllocations.AsNoTracking()
            .Where(item => item.AssignmentStatus != ResourceAssignmentStatus.Cancelled && !item.FacadeActivity!.IsArchived && !item.FacadeActivity.Project!.IsArchived
                && item.PlannedStartDate <= to && item.PlannedFinishDate >= from).ToListAsync();
        // Only this project's active demands on non-archived activities that overlap the window
        // are checked.
        detector.requirements = await db.ActivityResourceRequirements.AsNoTracking()
            .Where(item => item.IsActive && item.FacadeActivity!.ProjectId == projectId && !item.FacadeActivity.IsArchived && item.PlannedStartDate <= to && item.PlannedFinishDate >= from).ToListAsync();
        // The cast to int? lets Contains match the nullable requirement key on allocations.
        var requirementIds = detector.requirements.Select(item => (int?)item.Id).ToList();
        // There is no date or archive filter here. A demand's fill is measured against all its
        // live allocations, even those outside the window.
        detector.linked = await db.ResourceAllocations.AsNoTracking()
            .Where(item => requirementIds.Contains(item.ActivityResourceRequirementId) && item.AssignmentStatus != ResourceAssignmentStatus.Cancelled).ToListAsync();
        // Gathers the distinct requirement ids named by loaded allocations, so Units can compare
        // each allocation with its demand.
        var linkIds = detector.allocations.Where(item => item.ActivityResourceRequirementId != null).Select(item => item.ActivityResourceRequirementId!.Value).Distinct().ToList();
        detector.linkedRequirements = await db.ActivityResourceRequirements.AsNoTracking().Where(item => linkIds.Contains(item.Id)).ToDictionaryAsync(item => item.Id);
        // Exceptions for every resource are kept. They are passed whole to the helpers together
        // with the resource or its id.
        detector.exceptions = await db.ResourceAvailabilityExceptions.AsNoTracking().Where(item => item.StartDate <= to && item.FinishDate >= from).ToListAsync();
        // Cancelled and completed bookings are ignored. The rest, from any non-archived project,
        // count both for overlaps and for Alternative's booking check.
        detector.bookings = await db.ResourceOperationalBookings.AsNoTracking()
            .Where(item => item.BookingStatus != ResourceBookingStatus.Cancelled && item.BookingStatus != ResourceBookingStatus.Completed && !item.Project!.IsArchived
                && item.BookingStartDate <= to && item.BookingFinishDate >= from).ToListAsync();
        // The split query loads the profile and competency collections in separate round trips
        // instead of one wide join.
        detector.resources = await db.Resources.AsNoTracking().Include(item => item.EquipmentProfile).Include(item => item.Competencies).AsSplitQuery().ToDictionaryAsync(item => item.Id);
        // Collects every activity referenced by an allocation, booking or demand. Detect and the
        // warnings look up codes and project ids here by direct index.
        var activityIds = detector.allocations.Select(item => item.FacadeActivityId).Concat(detector.bookings.Select(item => item.FacadeActivityId))
            .Concat(detector.requirements.Select(item => item.FacadeActivityId)).Distinct().ToList();
        detector.activities = await db.FacadeActivities.AsNoTracking().Where(item => activityIds.Contains(item.Id)).ToDictionaryAsync(item => item.Id);
        // Builds the load map by adding each allocation's daily share on each of its window days.
        // Example: two allocations of one resource with shares 2 and 3 on the same day give a load
        // of 5.
        foreach (var allocation in detector.allocations)
            foreach (var day in detector.Window(allocation.PlannedStartDate, allocation.PlannedFinishDate))
                detector.load[(allocation.ResourceId, day)] = detector.Load(allocation.ResourceId, day) + Share(allocation);
        return detector;
    }

    /// <summary>Every conflict of the project in the window, most severe first, fingerprints unique.</summary>
    public List<ResourceLevellingConflictRow> Detect()
    {
        var rows = new List<ResourceLevellingConflictRow>();
        // The project's own allocations drive most checks. Other projects' allocations only add
        // load or act as the other side of a double booking.
        var own = allocations.Where(item => activities[item.FacadeActivityId].ProjectId == projectId).ToList();
        // The order of these calls does not change the result, because each conflict type comes
        // from one check and rows are deduplicated and sorted afterwards.
        Capacity(own, rows);
        Unavailable(own, rows);
        DoubleBooked(own, rows);
        Bookings(rows);
        Demands(rows);
        Readiness(own, rows);
        Units(own, rows);
        // Rows that share a fingerprint collapse to the first one. Sorting puts the highest
        // Severity value first, then earlier periods, then activity code. The fingerprint is an
        // ordinal tiebreak, so the order is fully determined.
        return rows.DistinctBy(row => row.SourceFingerprint).OrderByDescending(row => row.Severity).ThenBy(row => row.PeriodStart)
            .ThenBy(row => row.ActivityCode).ThenBy(row => row.SourceFingerprint, StringComparer.Ordinal).ToList();
    }

    /// <summary>MissingCapacityInput for a tracked resource without capacity, else CapacityOverload runs.</summary>
    private void Capacity(List<ResourceAllocation> own, List<ResourceLevellingConflictRow> rows)
    {
        // One pass per resource used by the project's own allocations. The load being compared
        // still includes other projects' work.
        foreach (var group in own.GroupBy(item => item.ResourceId))
        {
            var resource = resources[group.Key];
            // The distinct window days covered by any of this group's allocations, in ascending
            // order. A group whose dates all miss the window yields no days and is skipped.
            var days = group.SelectMany(item => Window(item.PlannedStartDate, item.PlannedFinishDate)).Distinct().Order().ToList();
            if (!resource.IsCapacityTracked || days.Count == 0) continue;
            // A null or non-positive standard capacity produces one MissingCapacityInput row,
            // spanning the first to the last covered day, instead of overload runs.
            if ((resource.StandardCapacityPerDay ?? 0m) <= 0m)
            {
                // The row is pinned to the allocation with the largest daily share times window
                // days. Example: share 2 over 3 days (6) beats share 5 over 1 day (5).
                var main = group.MaxBy(item => Share(item) * Window(item.PlannedStartDate, item.PlannedFinishDate).Count())!;
                rows.Add(Finish(new()
                {
                    ConflictType = Conflict.MissingCapacityInput, Severity = Severity.Warning, ActivityId = main.FacadeActivityId, ResourceId = resource.Id,
                    PeriodStart = days[0], PeriodEnd = days[^1], Demand = days.Sum(day => Load(resource.Id, day)), BeforeValues = Snap(resource),
                    Rationale = "Capacity is tracked but no standard capacity/day is entered; enter it on the resource or turn tracking off."
                }, $"R{resource.Id}"));
                continue;
            }

            // An overloaded day is one where the resource is available and its load exceeds that
            // day's capacity. Unavailable days are left to Unavailable. Runs merges overloaded
            // days into consecutive stretches, one row each.
            foreach (var (start, end) in Runs(days.Where(day => !IsUnavailable(resource, day) && Load(resource.Id, day) > CapacityOn(resource, day))))
            {
                var run = Days(start, end);
                // Demand and capacity are sums over the run. Example: loads 10 and 12 against a
                // capacity of 8 on each of two days give demand 22 and capacity 16.
                decimal demand = run.Sum(day => Load(resource.Id, day)), capacity = run.Sum(day => CapacityOn(resource, day));
                // The row blames the allocation that contributes most to the run, measured as
                // daily share times its days overlapping the run.
                var target = group.Where(item => item.PlannedStartDate <= end && item.PlannedFinishDate >= start)
                    .MaxBy(item => Share(item) * ResourcePlanningMath.OverlapDays(item.PlannedStartDate, item.PlannedFinishDate, start, end))!;
                // Severity is Critical when any day's load exceeds capacity times 1.25. With
                // capacity 8, a load above 10 is Critical and a load of exactly 10 is only a
                // Warning.
                var row = new ResourceLevellingConflictRow
                {
                    ConflictType = Conflict.CapacityOverload, ActivityId = target.FacadeActivityId, ResourceId = resource.Id, PeriodStart = start, PeriodEnd = end, Demand = demand, Capacity = capacity,
                    Severity = run.Any(day => Load(resource.Id, day) > CapacityOn(resource, day) * CriticalOverloadRatio) ? Severity.Critical : Severity.Warning
                };
                // The work that reassigning the target would remove from the run. Reassign
                // subtracts it from the proposed demand.
                var moved = Share(target) * ResourcePlanningMath.OverlapDays(target.PlannedStartDate, target.PlannedFinishDate, start, end);
                // The alternative must be free for the target's daily share on every window day of
                // the target, not only on the days of the run.
                if (Alternative(resource, Window(target.PlannedStartDate, target.PlannedFinishDate).ToList(), Share(target)) is { } alternative)
                    row = Reassign(row, target, resource, alternative, moved);
                else
                {
                    // The proposed extra capacity is the largest single-day excess, added on every
                    // day of the run. Example: excesses of 2 and 4 over two days propose 4 per
                    // day, so capacity rises by 8.
                    var excess = run.Max(day => Load(resource.Id, day) - CapacityOn(resource, day));
                    // Equipment gets an additional shift and other types get temporary capacity or
                    // overtime. Cost is the run's excess demand times the resource's cost rate.
                    // The proposed values describe an additional-capacity exception over the run.
                    row = row with
                    {
                        ProposedActionType = resource.ResourceType == ResourceType.Equipment ? Act.AddAdditionalShift : Act.AddTemporaryCapacityOrOvertime,
                        ProposedDemand = demand, ProposedCapacity = capacity + excess * run.Count, CostImpact = (demand - capacity) * resource.CostRate, BeforeValues = Snap(resource),
                        ProposedValues = Json(new ExceptionState(0, resource.Id, ResourceAvailabilityExceptionType.AdditionalCapacity, start, end, N(excess))),
                        Rationale = $"No free compatible resource; add {Q(excess)} {resource.UnitOfMeasure}/day of capacity from {start:yyyy-MM-dd} to {end:yyyy-MM-dd}."
                    };
                }
                // Keyed by resource. The dates in the fingerprint keep separate runs apart.
                rows.Add(Finish(row, $"R{resource.Id}"));
            }
        }
    }

    /// <summary>Days an allocation falls on an unavailable, inactive or archived resource.</summary>
    private void Unavailable(List<ResourceAllocation> own, List<ResourceLevellingConflictRow> rows)
    {
        foreach (var allocation in own)
        {
            var resource = resources[allocation.ResourceId];
            // Each stretch of consecutive unavailable days within the allocation's window becomes
            // one Critical row. An inactive or archived resource counts as unavailable on every
            // day.
            foreach (var (start, end) in Runs(Window(allocation.PlannedStartDate, allocation.PlannedFinishDate).Where(day => IsUnavailable(resource, day))))
            {
                // Demand is the daily share times the run length. It is also passed as the moved
                // amount, so a reassignment proposes zero remaining demand.
                var demand = Share(allocation) * Days(start, end).Count;
                var row = new ResourceLevellingConflictRow
                {
                    ConflictType = Conflict.UnavailableResource, Severity = Severity.Critical, ActivityId = allocation.FacadeActivityId, ResourceId = resource.Id,
                    PeriodStart = start, PeriodEnd = end, Demand = demand,
                    Warning = !resource.IsActive || resource.IsArchived ? "The resource is inactive or archived." : "The resource is unavailable on these days."
                };
                // When no alternative is free over the whole allocation, the row falls back to
                // float or delay advice.
                rows.Add(Finish(Alternative(resource, Window(allocation.PlannedStartDate, allocation.PlannedFinishDate).ToList(), Share(allocation)) is { } alternative
                    ? Reassign(row, allocation, resource, alternative, demand) : Advise(row, allocation), $"L{allocation.Id}"));
            }
        }
    }

    /// <summary>A named person or asset without tracked capacity allocated to overlapping work.</summary>
    private void DoubleBooked(List<ResourceAllocation> own, List<ResourceLevellingConflictRow> rows)
    {
        foreach (var allocation in own)
        {
            var resource = resources[allocation.ResourceId];
            // Only untracked named persons and equipment assets are checked here. Capacity-tracked
            // resources are covered by the overload check through the load map.
            if (resource.IsCapacityTracked || resource.ResourceKind is not (ResourceKind.Person or ResourceKind.EquipmentAsset)) continue;
            // Pairs each allocation with any other allocation of the same resource from any
            // project. When both belong to this project, only the one with the lower id reports,
            // so each own pair appears once.
            foreach (var other in allocations.Where(item => item.ResourceId == allocation.ResourceId && item.Id != allocation.Id
                && !(activities[item.FacadeActivityId].ProjectId == projectId && item.Id < allocation.Id)))
            {
                // The overlap is also clamped by the window bounds. An end before the start means
                // the two share no day in range.
                var (start, end) = Overlap(allocation.PlannedStartDate, allocation.PlannedFinishDate, other.PlannedStartDate, other.PlannedFinishDate);
                if (end < start) continue;
                var days = Days(start, end).Count;
                // Demand counts both shares over the overlap, while capacity counts only this
                // allocation's share. Example: shares of 1 and 1 over 3 days give demand 6 and
                // capacity 3.
                var row = new ResourceLevellingConflictRow
                {
                    ConflictType = Conflict.DoubleBookedResource, Severity = Severity.Critical, ActivityId = allocation.FacadeActivityId, ResourceId = resource.Id,
                    PeriodStart = start, PeriodEnd = end, Demand = (Share(allocation) + Share(other)) * days, Capacity = Share(allocation) * days,
                    Warning = $"Also allocated to {activities[other.FacadeActivityId].ActivityCode} from {other.PlannedStartDate:yyyy-MM-dd} to {other.PlannedFinishDate:yyyy-MM-dd}."
                };
                // Both allocation ids go into the keys, so each pair gets its own fingerprint.
                rows.Add(Finish(Alternative(resource, Window(allocation.PlannedStartDate, allocation.PlannedFinishDate).ToList(), Share(allocation)) is { } alternative
                    ? Reassign(row, allocation, resource, alternative, Share(allocation) * days) : Advise(row, allocation), $"L{allocation.Id}|L{other.Id}"));
            }
        }
    }

    /// <summary>Overlapping active bookings of one piece of equipment; demand and capacity in booked days.</summary>
    private void Bookings(List<ResourceLevellingConflictRow> rows)
    {
        // Only this project's bookings of equipment-type resources are checked. Bookings of other
        // projects serve only as the other side of a pair.
        foreach (var booking in bookings.Where(item => item.ProjectId == projectId && resources[item.ResourceId].ResourceType == ResourceType.Equipment))
        {
            var resource = resources[booking.ResourceId];
            // Uses the same pairing rule as double bookings: between two of this project's
            // bookings, only the one with the lower id reports.
            foreach (var other in bookings.Where(item => item.ResourceId == booking.ResourceId && item.Id != booking.Id && !(item.ProjectId == projectId && item.Id < booking.Id)))
            {
                var (start, end) = Overlap(booking.BookingStartDate, booking.BookingFinishDate, other.BookingStartDate, other.BookingFinishDate);
                if (end < start) continue;
                var days = Days(start, end).Count;
                // Demand and capacity are counted in booked days, two bookings against one
                // resource. Example: a 3-day overlap gives demand 6 and capacity 3.
                var row = new ResourceLevellingConflictRow
                {
                    ConflictType = Conflict.EquipmentBookingConflict, Severity = Severity.Critical, ActivityId = booking.FacadeActivityId, ResourceId = resource.Id,
                    PeriodStart = start, PeriodEnd = end, Demand = 2 * days, Capacity = days, ResourceOperationalBookingId = booking.Id, BeforeValues = Snap(booking),
                    Warning = $"Also booked ({other.BookingStatus}) for {activities[other.FacadeActivityId].ActivityCode} from {other.BookingStartDate:yyyy-MM-dd} to {other.BookingFinishDate:yyyy-MM-dd}."
                };
                // The alternative needs no spare capacity (per-day demand of 0), but it must have
                // no live booking that overlaps the booking's window days.
                if (Alternative(resource, Window(booking.BookingStartDate, booking.BookingFinishDate).ToList(), 0m, checkBookings: true) is { } alternative)
                    row = row with
                    {
                        ProposedActionType = Act.ReviseOperationalBooking, ProposedResourceId = alternative.Id, ProposedDemand = days, ProposedCapacity = days,
                        ProposedValues = Json(State(booking) with { ResourceId = alternative.Id }),
                        Rationale = $"Move the booking to {ResourcePlanningMath.Label(alternative)}, which is free and ready over the booking dates."
                    };
                else
                {
                    // Without an alternative, the advice depends on the activity's float over the
                    // overlap.
                    var (action, impact, rationale) = Advice(booking.FacadeActivityId, start, end);
                    row = row with { ProposedActionType = action, ScheduleImpactDays = impact, Rationale = rationale };
                }
                rows.Add(Finish(row, $"B{booking.Id}|B{other.Id}"));
            }
        }
    }

    /// <summary>Active demands whose linked allocations fall short of (UnfilledDemand) or exceed (OverAssignment) the required quantity.</summary>
    private void Demands(List<ResourceLevellingConflictRow> rows)
    {
        foreach (var requirement in requirements)
        {
            var resource = resources[requirement.ResourceId];
            var links = linked.Where(item => item.ActivityResourceRequirementId == requirement.Id).ToList();
            // Assigned is the sum over all live linked allocations. An exact match with the
            // required quantity is not a conflict.
            var assigned = links.Sum(item => item.PlannedQuantity);
            if (assigned == requirement.RequiredQuantity) continue;
            // Demand and capacity hold the required and assigned quantities in total, not per day.
            var row = new ResourceLevellingConflictRow
            {
                ActivityId = requirement.FacadeActivityId, ResourceId = resource.Id, ActivityResourceRequirementId = requirement.Id,
                PeriodStart = ResourcePlanningMath.Max(requirement.PlannedStartDate, from), PeriodEnd = ResourcePlanningMath.Min(requirement.PlannedFinishDate, to),
                Demand = requirement.RequiredQuantity, Capacity = assigned
            };
            if (assigned < requirement.RequiredQuantity)
            {
                var remaining = requirement.RequiredQuantity - assigned;
                // Nothing assigned is Critical; a partial assignment is a Warning.
                row = row with { ConflictType = Conflict.UnfilledDemand, Severity = assigned == 0 ? Severity.Critical : Severity.Warning, BeforeValues = Snap(requirement) };
                // The alternative must be free for the daily share of the remaining quantity over
                // the demand's window days.
                var alternative = Alternative(resource, Window(requirement.PlannedStartDate, requirement.PlannedFinishDate).ToList(),
                    ResourcePlanningMath.DailyShare(remaining, requirement.PlannedStartDate, requirement.PlannedFinishDate));
                // Without an alternative, the row carries only a rationale. Otherwise it proposes
                // a new planned allocation of the remaining quantity over the demand's full dates,
                // costed at the alternative's rate.
                row = alternative is null
                    ? row with { Rationale = "No free compatible resource can fill the demand; assign one by hand or revise the demand." }
                    : row with
                    {
                        ProposedActionType = Act.FulfilRoleWithResource, ProposedResourceId = alternative.Id, ProposedDemand = requirement.RequiredQuantity,
                        ProposedCapacity = requirement.RequiredQuantity, CostImpact = remaining * alternative.CostRate,
                        ProposedValues = Json(new AllocationState(0, requirement.FacadeActivityId, alternative.Id, requirement.Id, ResourceAssignmentStatus.Planned,
                            N(remaining), 0m, N(requirement.UnitsPerDay), requirement.PlannedStartDate, requirement.PlannedFinishDate)),
                        Rationale = $"Assign {ResourcePlanningMath.Label(alternative)} for the remaining {Q(remaining)} {resource.UnitOfMeasure}."
                    };
            }
            else
            {
                var excess = assigned - requirement.RequiredQuantity;
                // Picks the largest linked allocation to trim, preferring the newest id on ties.
                var target = links.OrderByDescending(item => item.PlannedQuantity).ThenByDescending(item => item.Id).First();
                // The trimmed quantity cannot go below zero. Example: required 2 with links of 5
                // and 5 gives an excess of 8; the newer 5 drops to 0, so the proposed capacity is
                // still 5.
                var reduced = Math.Max(0m, target.PlannedQuantity - excess);
                // The cost impact is negative: the cut quantity times the cost rate of the trimmed
                // allocation's resource.
                row = row with
                {
                    ConflictType = Conflict.OverAssignment, Severity = Severity.Warning, ProposedActionType = Act.SplitRequirementOrAssignment, ResourceAllocationId = target.Id,
                    ProposedDemand = requirement.RequiredQuantity, ProposedCapacity = assigned - (target.PlannedQuantity - reduced),
                    CostImpact = -(target.PlannedQuantity - reduced) * resources[target.ResourceId].CostRate,
                    BeforeValues = Snap(target), ProposedValues = Json(State(target) with { PlannedQuantity = N(reduced) }),
                    Rationale = $"Reduce the largest linked allocation from {Q(target.PlannedQuantity)} to {Q(reduced)} {resource.UnitOfMeasure}."
                };
            }
            rows.Add(Finish(row, $"Q{requirement.Id}"));
        }
    }

    /// <summary>Allocations on equipment out of service, under maintenance or due, or on expired or rejected competencies.</summary>
    private void Readiness(List<ResourceAllocation> own, List<ResourceLevellingConflictRow> rows)
    {
        foreach (var allocation in own)
        {
            var resource = resources[allocation.ResourceId];
            var days = Window(allocation.PlannedStartDate, allocation.PlannedFinishDate).ToList();
            // Issues receives the first and last window days and judges equipment and competency
            // state for any resource type.
            var issues = Issues(resource, days[0], days[^1]);
            if (issues.Count == 0) continue;
            var demand = Share(allocation) * days.Count;
            // Severity is the worst issue found. Capacity is the tracked capacity over the days,
            // or, for untracked resources, the demand itself, which makes the variance zero.
            var row = new ResourceLevellingConflictRow
            {
                ConflictType = Conflict.CompetencyOrReadiness, Severity = issues.Max(issue => issue.Severity), ActivityId = allocation.FacadeActivityId, ResourceId = resource.Id,
                PeriodStart = days[0], PeriodEnd = days[^1], Demand = demand, Capacity = resource.IsCapacityTracked ? days.Sum(day => CapacityOn(resource, day)) : demand,
                Warning = string.Join(" ", issues.Select(issue => issue.Text)), BeforeValues = Snap(allocation), ResourceAllocationId = allocation.Id,
                Rationale = "No ready compatible resource; renew, inspect or repair before the work starts."
            };
            // Without an alternative, the row keeps its rationale but has no proposed action.
            rows.Add(Finish(Alternative(resource, days, Share(allocation)) is { } alternative ? Reassign(row, allocation, resource, alternative, demand) : row, $"L{allocation.Id}"));
        }
    }

    /// <summary>Allocations linked to a demand they cannot fill (type, kind or unit); a unit mismatch is Blocking.</summary>
    private void Units(List<ResourceAllocation> own, List<ResourceLevellingConflictRow> rows)
    {
        foreach (var allocation in own)
        {
            // Allocations with no requirement link, or whose demand was not loaded, are skipped.
            if (allocation.ActivityResourceRequirementId is not { } requirementId || !linkedRequirements.TryGetValue(requirementId, out var requirement)) continue;
            Resource demand = resources[requirement.ResourceId], resource = resources[allocation.ResourceId];
            // Compatibility is judged between the demand's resource and the allocated resource.
            if (ResourceCompatibilityPolicy.CanFill(demand, resource)) continue;
            var days = Window(allocation.PlannedStartDate, allocation.PlannedFinishDate).ToList();
            // When units match after trimming and ignoring case, the mismatch lies in type or kind
            // and is Critical. Differing units are Blocking.
            var row = new ResourceLevellingConflictRow
            {
                ConflictType = Conflict.IncompatibleUnits, ActivityId = allocation.FacadeActivityId, ResourceId = resource.Id, ActivityResourceRequirementId = requirement.Id,
                Severity = string.Equals(demand.UnitOfMeasure.Trim(), resource.UnitOfMeasure.Trim(), StringComparison.OrdinalIgnoreCase) ? Severity.Critical : Severity.Blocking,
                PeriodStart = days[0], PeriodEnd = days[^1], Demand = Share(allocation) * days.Count, BeforeValues = Snap(allocation), ResourceAllocationId = allocation.Id,
                Warning = $"{ResourcePlanningMath.Label(resource)} ({resource.ResourceType}/{resource.ResourceKind}, {resource.UnitOfMeasure}) cannot fill the demand for {ResourcePlanningMath.Label(demand)} ({demand.ResourceType}/{demand.ResourceKind}, {demand.UnitOfMeasure}).",
                Rationale = "No free resource fills the demand; relink the allocation or correct the units."
            };
            // The alternative is sought for the demand's resource, so it must be able to fill the
            // demand itself. Moving the whole row demand leaves a proposed demand of zero.
            rows.Add(Finish(Alternative(demand, days, Share(allocation)) is { } alternative ? Reassign(row, allocation, resource, alternative, row.Demand) : row, $"L{allocation.Id}|Q{requirement.Id}"));
        }
    }

    /// <summary>
    /// Proposed demand drops by the moved work. Cost impact is the difference in cost rates times
    /// the allocation's full planned quantity. The proposed values copy the allocation state with
    /// only the resource changed.
    /// </summary>
    private ResourceLevellingConflictRow Reassign(ResourceLevellingConflictRow row, ResourceAllocation allocation, Resource resource, Resource alternative, decimal moved) => row with
    {
        ProposedActionType = Act.ReassignNamedResource, ProposedResourceId = alternative.Id, ResourceAllocationId = allocation.Id,
        ProposedDemand = row.Demand - moved, ProposedCapacity = row.Capacity, CostImpact = (alternative.CostRate - resource.CostRate) * allocation.PlannedQuantity,
        BeforeValues = Snap(allocation), ProposedValues = Json(State(allocation) with { ResourceId = alternative.Id }),
        Rationale = $"Reassign the allocation to {ResourcePlanningMath.Label(alternative)}, which is free, ready and compatible over its dates."
    };

    /// <summary>
    /// Applies float or delay advice for the row's period and ties the row to the allocation's
    /// before state.
    /// </summary>
    private ResourceLevellingConflictRow Advise(ResourceLevellingConflictRow row, ResourceAllocation allocation)
    {
        var (action, impact, rationale) = Advice(allocation.FacadeActivityId, row.PeriodStart, row.PeriodEnd);
        return row with { ProposedActionType = action, ScheduleImpactDays = impact, ResourceAllocationId = allocation.Id, BeforeValues = Snap(allocation), Rationale = rationale };
    }

    /// <summary>Within float when the activity's total float covers the conflict's working days, else a delay of the rest.</summary>
    private (Act Action, int Impact, string Rationale) Advice(int activityId, DateOnly start, DateOnly end)
    {
        // Counts the weekdays in the conflict, with a minimum of one. Only Saturdays and Sundays
        // are excluded.
        var days = Math.Max(1, Days(start, end).Count(day => day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday)));
        // Both a missing key and a null float give null here.
        var totalFloat = floats.GetValueOrDefault(activityId);
        // A null float compares false, so it always falls through to a delay.
        if (totalFloat >= days)
            return (Act.MoveWorkWithinFloat, 0, $"No free compatible resource; {totalFloat} working day(s) of float cover moving {days} working day(s) of work (advisory: levelling does not move dates).");
        // The delay covers the days that float cannot. Example: 5 weekdays with a float of 2 give
        // an impact of 3; a negative or null float counts as 0, giving 5.
        var impact = days - Math.Max(0, totalFloat ?? 0);
        return (Act.DelayActivity, impact, $"No free compatible resource and {(totalFloat is null ? "no calculated" : $"{totalFloat} working day(s) of")} float; resolving by delay adds about {impact} working day(s) (advisory: levelling does not move dates).");
    }

    /// <summary>The first compatible, active, ready resource (by code) that is free for perDay on every day.</summary>
    private Resource? Alternative(Resource demand, List<DateOnly> days, decimal perDay, bool checkBookings = false) =>
        days.Count == 0 ? null : resources.Values.Where(item => item.Id != demand.Id && item.IsActive && !item.IsArchived && ResourceCompatibilityPolicy.CanFill(demand, item))
            .OrderBy(item => item.ResourceCode, StringComparer.Ordinal).ThenBy(item => item.Id)
            .FirstOrDefault(item => days.All(day => !IsUnavailable(item, day) && (item.EffectiveFrom ?? day) <= day && (item.EffectiveTo ?? day) >= day
                    && (item.IsCapacityTracked ? CapacityOn(item, day) - Load(item.Id, day) >= perDay
                        : item.ResourceKind is not (ResourceKind.Person or ResourceKind.EquipmentAsset) || Load(item.Id, day) == 0))
                && Issues(item, days[0], days[^1]).Count == 0
                && (!checkBookings || !bookings.Any(booking => booking.ResourceId == item.Id && booking.BookingStartDate <= days[^1] && booking.BookingFinishDate >= days[0])));

    /// <summary>
    /// Due and expiry checks use only the end date, so anything that lapses by the last day is
    /// flagged.
    /// </summary>
    private static List<(Severity Severity, string Text)> Issues(Resource resource, DateOnly start, DateOnly end)
    {
        var issues = new List<(Severity, string)>();
        // Out of service takes precedence over maintenance, and the retired status gets its own
        // wording.
        if (resource.EquipmentProfile is { } profile)
        {
            if (profile.IsOutOfService) issues.Add((Severity.Blocking, $"Equipment is {(profile.OperationalStatus == ResourceEquipmentOperationalStatus.Retired ? "retired" : "out of service")}."));
            else if (profile.OperationalStatus == ResourceEquipmentOperationalStatus.UnderMaintenance) issues.Add((Severity.Critical, "Equipment is under maintenance."));
            if (profile.ServiceDue(end)) issues.Add((Severity.Warning, $"Service due {profile.NextServiceDate:yyyy-MM-dd}."));
            if (profile.InspectionDue(end)) issues.Add((Severity.Warning, $"Inspection due {profile.NextInspectionDate:yyyy-MM-dd}."));
        }
        // Name order keeps the warning text stable, and with it the fingerprint hash.
        foreach (var competency in resource.Competencies.OrderBy(item => item.Name))
        {
            // An expiry by the end date takes precedence. Otherwise, a rejected or expired
            // verification state is reported.
            if (competency.IsExpired(end)) issues.Add((Severity.Critical, $"{competency.Name} expires {competency.ExpiryDate:yyyy-MM-dd}."));
            else if (competency.VerificationState is ResourceCompetencyVerificationState.Rejected or ResourceCompetencyVerificationState.Expired)
                issues.Add((Severity.Critical, $"{competency.Name} is {competency.VerificationState.ToString().ToLowerInvariant()}."));
        }
        return issues;
    }

    /// <summary>Fills labels and Variance, then the fingerprint: type, keys, dates and a hash of the source values.</summary>
    private ResourceLevellingConflictRow Finish(ResourceLevellingConflictRow row, string keys)
    {
        // The activity and resource may be missing from the maps. Codes, names and units then fall
        // back to empty strings, and null is passed to Label.
        var activity = row.ActivityId is { } activityId ? activities.GetValueOrDefault(activityId) : null;
        var resource = row.ResourceId is { } resourceId ? resources.GetValueOrDefault(resourceId) : null;
        // Variance is capacity minus demand, so it is negative when demand is higher.
        row = row with
        {
            ActivityCode = activity?.ActivityCode ?? string.Empty, ActivityName = activity?.Name ?? string.Empty,
            ResourceLabel = ResourcePlanningMath.Label(resource), UnitOfMeasure = resource?.UnitOfMeasure ?? string.Empty,
            ProposedResourceLabel = row.ProposedResourceId is { } proposedId ? ResourcePlanningMath.Label(resources.GetValueOrDefault(proposedId)) : string.Empty,
            Variance = row.Capacity - row.Demand
        };
        // The hash covers the before state, the quantities, the action, the proposed values and
        // the warning, so any change in these gives a new fingerprint.
        var state = string.Join("|", row.BeforeValues, Q(row.Demand), Q(row.Capacity), row.ProposedActionType, row.ProposedValues, row.Warning);
        // Keeps the first 16 hex characters of the SHA-256 of the joined state.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(state)))[..16];
        // Conflict type, keys and period keep the fingerprint readable. Clip bounds its length at
        // 300.
        return row with { SourceFingerprint = ResourceLevellingService.Clip($"{row.ConflictType}|{keys}|{row.PeriodStart:yyyyMMdd}-{row.PeriodEnd:yyyyMMdd}|{hash}", 300) };
    }

    /// <summary>
    /// Window and Overlap pass the window bounds to the shared helpers. Days passes its own range
    /// as the bounds.
    /// </summary>
    private IEnumerable<DateOnly> Window(DateOnly start, DateOnly finish) => ResourcePlanningMath.Days(start, finish, from, to);
    private (DateOnly Start, DateOnly End) Overlap(DateOnly start1, DateOnly finish1, DateOnly start2, DateOnly finish2) =>
        (ResourcePlanningMath.Max(ResourcePlanningMath.Max(start1, start2), from), ResourcePlanningMath.Min(ResourcePlanningMath.Min(finish1, finish2), to));
    /// <summary>
    /// A day with no allocation reads as zero load.
    /// </summary>
    private decimal Load(int resourceId, DateOnly day) => load.GetValueOrDefault((resourceId, day));
    private decimal CapacityOn(Resource resource, DateOnly day) => ResourcePlanningMath.CapacityOn(resource, exceptions, day);
    /// <summary>
    /// Inactive or archived resources are unavailable on every day, in addition to their
    /// exceptions.
    /// </summary>
    private bool IsUnavailable(Resource resource, DateOnly day) => !resource.IsActive || resource.IsArchived || ResourcePlanningMath.IsUnavailable(exceptions, resource.Id, day);
    /// <summary>
    /// The daily share comes from the shared helper, using the planned quantity and the
    /// allocation's dates.
    /// </summary>
    private static decimal Share(ResourceAllocation item) => ResourcePlanningMath.DailyShare(item.PlannedQuantity, item.PlannedStartDate, item.PlannedFinishDate);
    private static string Q(decimal value) => ResourcePlanningMath.Quantity(value);
    private static List<DateOnly> Days(DateOnly start, DateOnly end) => ResourcePlanningMath.Days(start, end, start, end).ToList();

    /// <summary>Consecutive days merged into (start, end) runs.</summary>
    private static IEnumerable<(DateOnly Start, DateOnly End)> Runs(IEnumerable<DateOnly> days)
    {
        // Tracks the first and latest day of the open run.
        DateOnly? start = null, last = null;
        // The input is deduplicated and sorted, so callers may pass days in any order.
        foreach (var day in days.Distinct().Order())
        {
            // A day exactly one after the last extends the run. DayNumber compares as a plain
            // integer across month and year ends.
            if (last is { } previous && day.DayNumber == previous.DayNumber + 1)
            {
                last = day;
                continue;
            }
            // A gap closes the open run before a new one starts at this day. Example: days 1, 2
            // and 4 yield (1, 2) and then (4, 4).
            if (start is { } open) yield return (open, last!.Value);
            start = last = day;
        }
        // Emits the final open run. Empty input yields nothing.
        if (start is { } final) yield return (final, last!.Value);
    }
}
