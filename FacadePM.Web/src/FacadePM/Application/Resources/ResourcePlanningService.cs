/*
 * Builds time-phased resource reports by loading the scoped allocations, active requirements,
 * linked allocations, competing allocations and availability exceptions once, then folding them
 * into per-resource, per-day cells. Both public entry points follow the same order: build the
 * queries, call LoadAsync, call Cells, then aggregate the cells into period rows and either
 * activity rows or per-resource rows. The cells are the shared state. Demand and conflicts come
 * from allocations, unfilled and over-assigned amounts from requirements against their linked
 * allocations, and capacity from tracked resources less what out-of-scope allocations already
 * take. Each call opens and disposes its own context from the factory, and entities are read
 * without tracking.
 */
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Resources;

/// <summary>Scope of the capacity-versus-demand summary; null ids mean all.</summary>
public sealed class ResourcePlanningFilter
{
    public int? ProjectId { get; set; }
    public int? BuildingId { get; set; }
    public int? ElevationId { get; set; }
    public int? ZoneId { get; set; }
    public int? ResourceId { get; set; }
    public ResourceType? ResourceType { get; set; }
    /// <summary>Matches activity code or name, or resource code or name.</summary>
    public string? Search { get; set; }
    /// <summary>
    /// DateFrom and DateTo are inclusive; GetSummaryAsync throws when DateTo is before DateFrom,
    /// before any database work is done.
    /// </summary>
    public DateOnly DateFrom { get; set; }
    public DateOnly DateTo { get; set; }
    public ResourceDemandPeriodType PeriodType { get; set; } = ResourceDemandPeriodType.Weekly;
}

/// <summary>
/// Demand against capacity for one period, resource type and unit. PlannedDemand is allocation
/// demand plus demand not yet covered by assignments. Capacity, Variance (capacity minus demand)
/// and UtilisationPercent only count capacity-tracked resources; IsOverloaded is set when, on any
/// day of the period, their demand exceeds their capacity.
/// </summary>
public sealed record ResourcePlanningPeriodRow
{
    public string PeriodLabel { get; init; } = string.Empty;
    public DateOnly PeriodStart { get; init; }
    public DateOnly PeriodEnd { get; init; }
    public ResourceType ResourceType { get; init; }
    public string UnitOfMeasure { get; init; } = string.Empty;
    /// <summary>
    /// Includes demand on untracked resources, so it can be larger than the demand that Variance
    /// and UtilisationPercent are computed from.
    /// </summary>
    public decimal PlannedDemand { get; init; }
    public decimal AvailableCapacity { get; init; }
    public decimal Variance { get; init; }
    public decimal UtilisationPercent { get; init; }
    /// <summary>
    /// Summed from the daily cells: each day's requirement share minus the shares of its linked
    /// allocations that cover that day, floored at 0.
    /// </summary>
    public decimal UnfilledDemand { get; init; }
    public decimal OverAssignedDemand { get; init; }
    /// <summary>Allocation-days that fall on a day the resource is unavailable.</summary>
    public int UnavailableConflictCount { get; init; }
    public bool IsOverloaded { get; init; }
}

/// <summary>The schedule builder's resource columns for one activity.</summary>
public sealed record ResourcePlanningActivityRow
{
    public int ActivityId { get; init; }
    public string ActivityCode { get; init; } = string.Empty;
    /// <summary>Active demands, e.g. "Glazier 16 hours, Crane 2 days".</summary>
    public string RequiredResources { get; init; } = string.Empty;
    /// <summary>Non-cancelled allocations in the same form.</summary>
    public string AssignedResources { get; init; } = string.Empty;
    /// <summary>
    /// A whole-quantity figure: each requirement's RequiredQuantity minus the full PlannedQuantity
    /// of its linked allocations, counting only positive results; unlike the period rows it ignores
    /// dates.
    /// </summary>
    public decimal UnfilledDemand { get; init; }
    /// <summary>Unfilled or over-assigned demands, plus allocations on an unavailable, overloaded, inactive or archived resource.</summary>
    public int WarningCount { get; init; }
}

public sealed record ResourcePlanningSummary
{
    /// <summary>
    /// One row per period and per resource type/unit group, including groups that have no cells in
    /// that period, whose figures are then 0.
    /// </summary>
    public List<ResourcePlanningPeriodRow> Periods { get; init; } = [];
    public List<ResourcePlanningActivityRow> Activities { get; init; } = [];
}

/// <summary>One resource of an activity over the activity's resource dates.</summary>
public sealed record ResourceCapacityRow
{
    public int ResourceId { get; init; }
    public string ResourceCode { get; init; } = string.Empty;
    public string ResourceName { get; init; } = string.Empty;
    public ResourceType ResourceType { get; init; }
    public ResourceKind ResourceKind { get; init; }
    public string UnitOfMeasure { get; init; } = string.Empty;
    public bool IsCapacityTracked { get; init; }
    public decimal PlannedDemand { get; init; }
    public decimal AvailableCapacity { get; init; }
    public decimal Variance { get; init; }
    public decimal UtilisationPercent { get; init; }
    /// <summary>"OK", or the problems joined with "; ".</summary>
    public string WarningSummary { get; init; } = "OK";
}

/// <summary>
/// Both lists are empty when the activity has no non-cancelled allocations and no active
/// requirements.
/// </summary>
public sealed record ActivityResourcePlanningPanelModel
{
    public List<ResourcePlanningPeriodRow> DailyPeriods { get; init; } = [];
    public List<ResourceCapacityRow> Resources { get; init; } = [];
}

/// <summary>
/// Time-phased demand against capacity. Each day: allocations spread evenly over their dates,
/// demand of active requirements not covered by their linked allocations, and the capacity of
/// tracked resources after availability exceptions, less what allocations outside the scope
/// already take of them (so AvailableCapacity is what the scope can use).
/// </summary>
public sealed class ResourcePlanningService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>Throws InvalidOperationException when DateTo is before DateFrom.</summary>
    public async Task<ResourcePlanningSummary> GetSummaryAsync(ResourcePlanningFilter filter)
    {
        // Computed first, so an inverted date range throws before a context is opened.
        var periods = ResourcePlanningMath.Periods(filter.DateFrom, filter.DateTo, filter.PeriodType);
        DateOnly from = filter.DateFrom, to = filter.DateTo;
        await using var db = await dbFactory.CreateDbContextAsync();
        var activities = ResourcePlanningMath.ScopedActivities(db, filter.ProjectId, filter.BuildingId, filter.ElevationId, filter.ZoneId);
        // Allocations and requirements are tied to the activity scope through a subquery, so the
        // project and location filters reach them before the resource filters narrow them further.
        var allocations = db.ResourceAllocations.Where(item => activities.Any(activity => activity.Id == item.FacadeActivityId));
        var requirements = db.ActivityResourceRequirements.Where(item => activities.Any(activity => activity.Id == item.FacadeActivityId));
        if (filter.ResourceId is { } resourceId)
        {
            allocations = allocations.Where(item => item.ResourceId == resourceId);
            requirements = requirements.Where(item => item.ResourceId == resourceId);
        }
        if (filter.ResourceType is { } type)
        {
            allocations = allocations.Where(item => item.Resource!.ResourceType == type);
            requirements = requirements.Where(item => item.Resource!.ResourceType == type);
        }
        // An item matches when either its activity or its resource matches the term, so one search
        // can keep rows of several resources.
        if (ResourcePlanningMath.LikeTerm(filter.Search) is { } term)
        {
            allocations = allocations.Where(item => EF.Functions.Like(item.FacadeActivity!.ActivityCode, term) || EF.Functions.Like(item.FacadeActivity.Name, term)
                || EF.Functions.Like(item.Resource!.ResourceCode, term) || EF.Functions.Like(item.Resource.Name, term));
            requirements = requirements.Where(item => EF.Functions.Like(item.FacadeActivity!.ActivityCode, term) || EF.Functions.Like(item.FacadeActivity.Name, term)
                || EF.Functions.Like(item.Resource!.ResourceCode, term) || EF.Functions.Like(item.Resource.Name, term));
        }

        var load = await LoadAsync(db, allocations, requirements, from, to);
        var cells = Cells(load, from, to);
        // Activity rows come from the scope alone, so an activity whose planned dates overlap the
        // window is listed even when the resource filters leave it no requirements or allocations.
        var scoped = await activities.AsNoTracking().Where(activity => activity.PlannedStartDate <= to && activity.PlannedFinishDate >= from)
            .OrderBy(activity => activity.ActivityCode).ToListAsync();
        return new ResourcePlanningSummary
        {
            Periods = PeriodRows(load, cells, periods),
            Activities = scoped.Select(activity => ActivityRow(activity, load, cells)).ToList()
        };
    }

    /// <summary>
    /// Day-by-day rows and one row per resource for an activity, over the span of its demands and
    /// allocations; null when the activity is not in the project.
    /// </summary>
    public async Task<ActivityResourcePlanningPanelModel?> GetActivityPanelAsync(int projectId, int activityId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Returns null instead of reading resource data for an activity that belongs to another
        // project.
        if (!await db.FacadeActivities.AnyAsync(activity => activity.Id == activityId && activity.ProjectId == projectId))
            return null;
        var allocations = db.ResourceAllocations.Where(item => item.FacadeActivityId == activityId && item.AssignmentStatus != ResourceAssignmentStatus.Cancelled);
        var requirements = db.ActivityResourceRequirements.Where(item => item.FacadeActivityId == activityId && item.IsActive);
        // Starts and finishes come from both sources without clipping; their extremes set the
        // panel's window.
        var starts = await allocations.Select(item => item.PlannedStartDate).Concat(requirements.Select(item => item.PlannedStartDate)).ToListAsync();
        var finishes = await allocations.Select(item => item.PlannedFinishDate).Concat(requirements.Select(item => item.PlannedFinishDate)).ToListAsync();
        if (starts.Count == 0) return new ActivityResourcePlanningPanelModel();
        // to is raised to at least from, so Periods never gets an inverted range; e.g. a single
        // allocation dated 10 Jun to 8 Jun gives from = to = 10 Jun.
        DateOnly from = starts.Min(), to = ResourcePlanningMath.Max(finishes.Max(), from);
        var load = await LoadAsync(db, allocations, requirements, from, to);
        var cells = Cells(load, from, to);
        var resources = load.Resources.Values.OrderBy(resource => resource.ResourceCode).Select(resource =>
        {
            // These are the cells of this resource across the whole panel window; untracked
            // resources never get a capacity set, so their Capacity sums to 0 and
            // UtilisationPercent comes out 0.
            var own = cells.Where(cell => cell.Key.ResourceId == resource.Id).Select(cell => cell.Value).ToList();
            decimal demand = own.Sum(cell => cell.Demand), capacity = own.Sum(cell => cell.Capacity);
            var warnings = new List<string>();
            // Over-capacity days are counted only for tracked resources, because an untracked
            // resource's cell capacity stays 0 and every day with demand would look overloaded.
            var overloadedDays = resource.IsCapacityTracked ? own.Count(cell => cell.Demand > cell.Capacity) : 0;
            if (overloadedDays > 0) warnings.Add($"Over capacity on {overloadedDays} day(s)");
            // The pattern both tests the conflict total and binds it for use in the message.
            if (own.Sum(cell => cell.Conflicts) is > 0 and var conflicts) warnings.Add($"Unavailable on {conflicts} allocated day(s)");
            if (own.Sum(cell => cell.Unfilled) > 0) warnings.Add("Unfilled demand");
            if (own.Sum(cell => cell.Over) > 0) warnings.Add("Over-assigned");
            // Archived takes precedence, so a resource that is both archived and inactive shows
            // only "Archived".
            if (resource.IsArchived) warnings.Add("Archived");
            else if (!resource.IsActive) warnings.Add("Inactive");
            return new ResourceCapacityRow
            {
                ResourceId = resource.Id,
                ResourceCode = resource.ResourceCode,
                ResourceName = resource.Name,
                ResourceType = resource.ResourceType,
                ResourceKind = resource.ResourceKind,
                UnitOfMeasure = resource.UnitOfMeasure,
                IsCapacityTracked = resource.IsCapacityTracked,
                PlannedDemand = demand,
                AvailableCapacity = capacity,
                Variance = resource.IsCapacityTracked ? capacity - demand : 0m,
                UtilisationPercent = ResourcePlanningMath.Utilisation(demand, capacity),
                WarningSummary = warnings.Count == 0 ? "OK" : string.Join("; ", warnings)
            };
        }).ToList();
        return new ActivityResourcePlanningPanelModel
        {
            DailyPeriods = PeriodRows(load, cells, ResourcePlanningMath.Periods(from, to, ResourceDemandPeriodType.Daily)),
            Resources = resources
        };
    }

    /// <summary>
    /// Everything one report needs, loaded once: in-scope allocations and requirements, the
    /// allocations linked to those requirements, other allocations of tracked resources that
    /// compete for capacity, availability exceptions, and the resources keyed by id.
    /// </summary>
    private sealed record Load(
        List<ResourceAllocation> Allocations,
        List<ActivityResourceRequirement> Requirements,
        List<ResourceAllocation> Linked,
        List<ResourceAllocation> Other,
        List<ResourceAvailabilityException> Exceptions,
        Dictionary<int, Resource> Resources);

    /// <summary>
    /// A mutable accumulator for one resource on one day; Cells adds to it in several passes.
    /// </summary>
    private sealed class Cell
    {
        public decimal Demand, Unfilled, Over, Capacity;
        public int Conflicts;
    }

    private static async Task<Load> LoadAsync(FacadePmDbContext db, IQueryable<ResourceAllocation> allocationQuery, IQueryable<ActivityResourceRequirement> requirementQuery, DateOnly from, DateOnly to)
    {
        // Only non-cancelled allocations and active requirements that overlap from..to are loaded,
        // each with its resource so types, units and flags are at hand.
        var allocations = await allocationQuery.AsNoTracking().Include(item => item.Resource)
            .Where(item => item.AssignmentStatus != ResourceAssignmentStatus.Cancelled && item.PlannedStartDate <= to && item.PlannedFinishDate >= from).ToListAsync();
        var requirements = await requirementQuery.AsNoTracking().Include(item => item.Resource)
            .Where(item => item.IsActive && item.PlannedStartDate <= to && item.PlannedFinishDate >= from).ToListAsync();
        // The ids are cast to int? so the list matches ActivityResourceRequirementId in the
        // Contains below.
        var requirementIds = requirements.Select(item => (int?)item.Id).ToList();
        // Linked allocations are not limited to the window or to the scope filters, so coverage is
        // judged against every non-cancelled allocation of a requirement.
        var linked = await db.ResourceAllocations.AsNoTracking()
            .Where(item => requirementIds.Contains(item.ActivityResourceRequirementId) && item.AssignmentStatus != ResourceAssignmentStatus.Cancelled).ToListAsync();
        // Resources come from both lists; DistinctBy keeps one instance per id, so ToDictionary
        // does not throw on duplicates.
        var resources = allocations.Select(item => item.Resource!).Concat(requirements.Select(item => item.Resource!))
            .DistinctBy(resource => resource.Id).ToDictionary(resource => resource.Id);
        var resourceIds = resources.Keys.ToList();
        var trackedIds = resources.Values.Where(resource => resource.IsCapacityTracked).Select(resource => resource.Id).ToList();
        var scopeIds = allocations.Select(item => item.Id).ToList();
        // Competing load: non-cancelled allocations of tracked resources outside this scope, on
        // non-archived activities and projects, that overlap the window. In the summary this
        // includes allocations dropped by the filters, such as those of other projects or search
        // misses.
        var other = await db.ResourceAllocations.AsNoTracking()
            .Where(item => trackedIds.Contains(item.ResourceId) && !scopeIds.Contains(item.Id)
                && item.AssignmentStatus != ResourceAssignmentStatus.Cancelled && !item.FacadeActivity!.IsArchived && !item.FacadeActivity.Project!.IsArchived
                && item.PlannedStartDate <= to && item.PlannedFinishDate >= from).ToListAsync();
        // Exceptions are loaded for every resource, tracked or not, because conflicts are counted
        // on untracked resources too.
        var exceptions = await db.ResourceAvailabilityExceptions.AsNoTracking()
            .Where(item => resourceIds.Contains(item.ResourceId) && item.StartDate <= to && item.FinishDate >= from).ToListAsync();
        return new Load(allocations, requirements, linked, other, exceptions, resources);
    }

    /// <summary>
    /// The per-day amount of an allocation spread evenly over its own dates, not clipped to the
    /// window.
    /// </summary>
    private static decimal Share(ResourceAllocation item)
        => ResourcePlanningMath.DailyShare(item.PlannedQuantity, item.PlannedStartDate, item.PlannedFinishDate);

    /// <summary>Per resource and day: demand, unfilled and over-assigned demand, available capacity and conflicts.</summary>
    private static Dictionary<(int ResourceId, DateOnly Day), Cell> Cells(Load load, DateOnly from, DateOnly to)
    {
        var cells = new Dictionary<(int ResourceId, DateOnly Day), Cell>();
        // Returns the cell for the key, creating and storing an empty one on first use.
        Cell At(int resourceId, DateOnly day) => cells.TryGetValue((resourceId, day), out var cell) ? cell : cells[(resourceId, day)] = new Cell();
        foreach (var allocation in load.Allocations)
        {
            var share = Share(allocation);
            // Days are clipped to from..to, so only the part inside the window is added; e.g. 10
            // hours over Mon-Fri is 2 a day, and a Wed-Sun window receives 6.
            foreach (var day in ResourcePlanningMath.Days(allocation.PlannedStartDate, allocation.PlannedFinishDate, from, to))
            {
                var cell = At(allocation.ResourceId, day);
                cell.Demand += share;
                // A conflict is counted once per allocation-day, so two allocations on the same
                // unavailable day count 2.
                if (ResourcePlanningMath.IsUnavailable(load.Exceptions, allocation.ResourceId, day)) cell.Conflicts++;
            }
        }
        foreach (var requirement in load.Requirements)
        {
            var share = ResourcePlanningMath.DailyShare(requirement.RequiredQuantity, requirement.PlannedStartDate, requirement.PlannedFinishDate);
            var linked = load.Linked.Where(item => item.ActivityResourceRequirementId == requirement.Id).ToList();
            foreach (var day in ResourcePlanningMath.Days(requirement.PlannedStartDate, requirement.PlannedFinishDate, from, to))
            {
                // Coverage on a day is the sum of the daily shares of the linked allocations whose
                // dates include that day.
                var assigned = linked.Where(item => item.PlannedStartDate <= day && item.PlannedFinishDate >= day).Sum(Share);
                var cell = At(requirement.ResourceId, day);
                // Only the uncovered part is added to Demand, because allocation demand was
                // already added above. E.g. a requirement of 16 over 2 days (8 a day) with a
                // linked allocation of 12 over the same days (6 a day) adds 2 unfilled. The cell's
                // demand becomes 8 when that allocation is in scope for the same resource.
                cell.Unfilled += Math.Max(0m, share - assigned);
                cell.Over += Math.Max(0m, assigned - share);
                cell.Demand += Math.Max(0m, share - assigned);
            }
        }
        // Capacity is written for every day of the window for each tracked resource, so tracked
        // resources get cells even on days without demand; untracked resources keep Capacity 0.
        foreach (var resource in load.Resources.Values.Where(resource => resource.IsCapacityTracked))
        {
            var other = load.Other.Where(item => item.ResourceId == resource.Id).ToList();
            foreach (var day in ResourcePlanningMath.Days(from, to, from, to))
            {
                var taken = other.Where(item => item.PlannedStartDate <= day && item.PlannedFinishDate >= day).Sum(Share);
                // Capacity is floored at 0; e.g. a standard of 8 with another scope's allocation
                // of 10 over 5 days takes 2 a day, leaving 6.
                At(resource.Id, day).Capacity = Math.Max(0m, ResourcePlanningMath.CapacityOn(resource, load.Exceptions, day) - taken);
            }
        }
        return cells;
    }

    /// <summary>One row per period and type/unit group of the resources in scope, in period order.</summary>
    private static List<ResourcePlanningPeriodRow> PeriodRows(Load load, Dictionary<(int ResourceId, DateOnly Day), Cell> cells, List<ResourcePeriod> periods)
    {
        // Groups come from every resource in the load, so each period gets a row per group even
        // when it has no cells; units are trimmed so that spacing differences do not split a
        // group.
        var groups = load.Resources.Values.Select(resource => (resource.ResourceType, Unit: resource.UnitOfMeasure.Trim()))
            .Distinct().OrderBy(group => group.ResourceType).ThenBy(group => group.Unit).ToList();
        // Maps each day to the index of its period; cells on days outside every period are left
        // out of the buckets.
        var periodOf = periods.SelectMany((period, index) => ResourcePlanningMath.Days(period.Start, period.End, period.Start, period.End).Select(day => (day, index)))
            .ToDictionary(pair => pair.day, pair => pair.index);
        var buckets = cells.Where(cell => periodOf.ContainsKey(cell.Key.Day))
            .Select(cell => (Period: periodOf[cell.Key.Day], cell.Key.Day, Resource: load.Resources[cell.Key.ResourceId], cell.Value))
            .ToLookup(item => (item.Period, item.Resource.ResourceType, Unit: item.Resource.UnitOfMeasure.Trim()));
        return periods.SelectMany((period, index) => groups.Select(group =>
        {
            // The lookup returns an empty sequence for a missing key, which gives a row of zeros.
            var inGroup = buckets[(index, group.ResourceType, group.Unit)].ToList();
            var hasTracked = inGroup.Any(pair => pair.Resource.IsCapacityTracked);
            var trackedDemand = inGroup.Where(pair => pair.Resource.IsCapacityTracked).Sum(pair => pair.Value.Demand);
            // Only tracked resources ever have capacity in a cell, so this total is tracked
            // capacity.
            var capacity = inGroup.Sum(pair => pair.Value.Capacity);
            // Overload is judged on group totals per day, so one resource's spare capacity can
            // offset another's excess in the same type and unit; e.g. A with demand 10 and
            // capacity 8 plus B with demand 2 and capacity 6 on one day (12 against 14) is not
            // overloaded.
            return new ResourcePlanningPeriodRow
            {
                PeriodLabel = period.Label,
                PeriodStart = period.Start,
                PeriodEnd = period.End,
                ResourceType = group.ResourceType,
                UnitOfMeasure = group.Unit,
                PlannedDemand = inGroup.Sum(pair => pair.Value.Demand),
                AvailableCapacity = capacity,
                Variance = hasTracked ? capacity - trackedDemand : 0m,
                UtilisationPercent = ResourcePlanningMath.Utilisation(trackedDemand, capacity),
                UnfilledDemand = inGroup.Sum(pair => pair.Value.Unfilled),
                OverAssignedDemand = inGroup.Sum(pair => pair.Value.Over),
                UnavailableConflictCount = inGroup.Sum(pair => pair.Value.Conflicts),
                IsOverloaded = inGroup.Where(pair => pair.Resource.IsCapacityTracked).GroupBy(pair => pair.Day)
                    .Any(day => day.Sum(pair => pair.Value.Demand) > day.Sum(pair => pair.Value.Capacity))
            };
        })).ToList();
    }

    private static ResourcePlanningActivityRow ActivityRow(FacadeActivity activity, Load load, Dictionary<(int ResourceId, DateOnly Day), Cell> cells)
    {
        // Requirements and allocations come from the load, so only those that overlap the window
        // and pass the filters are described and counted.
        var requirements = load.Requirements.Where(item => item.FacadeActivityId == activity.Id).ToList();
        var allocations = load.Allocations.Where(item => item.FacadeActivityId == activity.Id).ToList();
        // Whole quantities that ignore dates; a negative value means the linked allocations exceed
        // the requirement, e.g. required 16 with links of 12 and 6 gives -2.
        var unfilled = requirements.Select(item => item.RequiredQuantity - load.Linked.Where(link => link.ActivityResourceRequirementId == item.Id).Sum(link => link.PlannedQuantity)).ToList();
        // Walks the allocation's full dates, but only days inside the window have cells; a day
        // flags on a conflict or, for a tracked resource, on demand above capacity.
        bool Flagged(ResourceAllocation item) => item.Resource!.IsArchived || !item.Resource.IsActive
            || ResourcePlanningMath.Days(item.PlannedStartDate, item.PlannedFinishDate, item.PlannedStartDate, item.PlannedFinishDate)
                .Any(day => cells.TryGetValue((item.ResourceId, day), out var cell)
                    && (cell.Conflicts > 0 || (item.Resource.IsCapacityTracked && cell.Demand > cell.Capacity)));
        // Trim removes the spaces that are left when the resource is null.
        static string Describe(Resource? resource, decimal quantity) => $"{resource?.Name} {ResourcePlanningMath.Quantity(quantity)} {resource?.UnitOfMeasure}".Trim();
        // WarningCount counts each requirement whose unfilled value is nonzero (short or
        // over-assigned) plus each flagged allocation.
        return new ResourcePlanningActivityRow
        {
            ActivityId = activity.Id,
            ActivityCode = activity.ActivityCode,
            RequiredResources = string.Join(", ", requirements.Select(item => Describe(item.Resource, item.RequiredQuantity))),
            AssignedResources = string.Join(", ", allocations.Select(item => Describe(item.Resource, item.PlannedQuantity))),
            UnfilledDemand = unfilled.Where(value => value > 0).Sum(),
            WarningCount = unfilled.Count(value => value != 0) + allocations.Count(Flagged)
        };
    }
}
