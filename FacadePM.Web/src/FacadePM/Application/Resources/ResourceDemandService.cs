/*
 * Builds a read-only resource demand report for a date range. GetSummaryAsync narrows allocations
 * by activity scope, optional resource, type and text filters, and a range overlap test, then
 * loads them once with their resource and location chain. It spreads each allocation's quantity
 * across the period buckets in memory through InPeriod. Period rows feed the peak labour value and
 * the total demand, while the loaded allocation list gives the type counts and the detail rows.
 * Activity coverage counts come from a second query over the scoped activities, which ignores the
 * resource, type and search filters.
 */
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Resources;

/// <summary>Scope of the demand report; null ids mean all.</summary>
public sealed class ResourceDemandFilter
{
    /// <summary>
    /// The four location ids go to ScopedActivities, so they limit both the allocations and the
    /// activity coverage counts.
    /// </summary>
    public int? ProjectId { get; set; }
    public int? BuildingId { get; set; }
    public int? ElevationId { get; set; }
    public int? ZoneId { get; set; }
    /// <summary>
    /// ResourceId and ResourceType narrow allocations only; they do not change which activities are
    /// counted with or without allocations.
    /// </summary>
    public int? ResourceId { get; set; }
    public ResourceType? ResourceType { get; set; }
    /// <summary>Matches activity code or name, resource code or name, or allocation notes.</summary>
    public string? Search { get; set; }
    /// <summary>
    /// Both ends are inclusive: an allocation whose planned dates only touch DateFrom or DateTo is
    /// still included.
    /// </summary>
    public DateOnly DateFrom { get; set; }
    public DateOnly DateTo { get; set; }
    public ResourceDemandPeriodType PeriodType { get; set; } = ResourceDemandPeriodType.Weekly;
}

/// <summary>Allocation demand of one period by resource type.</summary>
public sealed record ResourceDemandPeriodRow
{
    public string PeriodLabel { get; init; } = string.Empty;
    public DateOnly PeriodStart { get; init; }
    public DateOnly PeriodEnd { get; init; }
    /// <summary>
    /// Each type column sums the InPeriod shares of allocations whose resource has that type.
    /// </summary>
    public decimal LabourDemand { get; init; }
    public decimal EquipmentDemand { get; init; }
    public decimal MaterialDemand { get; init; }
    public decimal SubcontractorDemand { get; init; }
    /// <summary>
    /// Summed from every allocation in the period, not from the four type columns.
    /// </summary>
    public decimal TotalDemand { get; init; }
    /// <summary>
    /// Counts only allocations with at least one day inside this period; ActivityCount counts the
    /// distinct activity ids among them.
    /// </summary>
    public int ActivityCount { get; init; }
    public int AllocationCount { get; init; }
}

/// <summary>One allocation in the report.</summary>
public sealed record ResourceDemandRow
{
    public int AllocationId { get; init; }
    public int ActivityId { get; init; }
    public string ActivityCode { get; init; } = string.Empty;
    public string ActivityName { get; init; } = string.Empty;
    public ActivityStatus ActivityStatus { get; init; }
    /// <summary>
    /// Empty when the activity has no project loaded; the location names are null when the zone,
    /// elevation or building link is missing.
    /// </summary>
    public string ProjectNumber { get; init; } = string.Empty;
    public string ProjectName { get; init; } = string.Empty;
    public string? BuildingName { get; init; }
    public string? ElevationName { get; init; }
    public string? ZoneName { get; init; }
    public int ResourceId { get; init; }
    public string ResourceName { get; init; } = string.Empty;
    public ResourceType ResourceType { get; init; }
    public string UnitOfMeasure { get; init; } = string.Empty;
    /// <summary>
    /// Dates and quantities are the allocation's own and are not clipped to the report range; only
    /// period rows are clipped.
    /// </summary>
    public DateOnly DemandStartDate { get; init; }
    public DateOnly DemandFinishDate { get; init; }
    public decimal PlannedQuantity { get; init; }
    public decimal ActualQuantity { get; init; }
    public string? Notes { get; init; }
}

/// <summary>
/// Demand metrics. TotalPlannedDemand is the in-range demand of every unit added together;
/// the with/without counts cover the scoped activities whose planned dates overlap the range.
/// </summary>
public sealed record ResourceDemandSummary
{
    /// <summary>
    /// Allocation counts cover every allocation that passed the filters over the whole range, not
    /// one period.
    /// </summary>
    public int TotalAllocationCount { get; init; }
    public int LabourAllocationCount { get; init; }
    public int EquipmentAllocationCount { get; init; }
    public int MaterialAllocationCount { get; init; }
    public int SubcontractorAllocationCount { get; init; }
    public decimal TotalPlannedDemand { get; init; }
    /// <summary>
    /// Stays zero, with a null period label, when no period has labour demand above zero.
    /// </summary>
    public decimal PeakLabourDemandValue { get; init; }
    public string? PeakLabourDemandPeriod { get; init; }
    public int ActivitiesWithResourceAllocations { get; init; }
    public int ActivitiesWithoutResourceAllocations { get; init; }
    public List<ResourceDemandPeriodRow> Periods { get; init; } = [];
    public List<ResourceDemandRow> Rows { get; init; } = [];
}

/// <summary>
/// Reporting only: each non-cancelled allocation's planned quantity is spread evenly over its
/// planned start..finish (inclusive), clipped to the range and bucketed by period. Example: 10
/// units over Mon-Fri give 2 a day, so a range ending on Wednesday holds 6.
/// </summary>
public sealed class ResourceDemandService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>Throws InvalidOperationException when DateTo is before DateFrom.</summary>
    public async Task<ResourceDemandSummary> GetSummaryAsync(ResourceDemandFilter filter)
    {
        // Periods sets the bucket boundaries and labels; every period row and the total demand
        // come from this list.
        var periods = ResourcePlanningMath.Periods(filter.DateFrom, filter.DateTo, filter.PeriodType);
        // Copied to locals that the query lambdas below use.
        DateOnly from = filter.DateFrom, to = filter.DateTo;
        await using var db = await dbFactory.CreateDbContextAsync();
        // Kept as a query rather than a list: it becomes a subquery in the allocation filter and
        // is queried again for the coverage counts.
        var activities = ResourcePlanningMath.ScopedActivities(db, filter.ProjectId, filter.BuildingId, filter.ElevationId, filter.ZoneId);
        // The overlap test keeps any non-cancelled allocation with at least one planned day in the
        // range; a range of the 10th to the 20th keeps an allocation from the 1st to the 10th. The
        // includes load everything the detail rows read.
        var query = db.ResourceAllocations.AsNoTracking()
            .Include(item => item.Resource)
            .Include(item => item.FacadeActivity!).ThenInclude(activity => activity.Project)
            .Include(item => item.FacadeActivity!).ThenInclude(activity => activity.Zone!).ThenInclude(zone => zone.Elevation!).ThenInclude(elevation => elevation.Building)
            .Where(item => activities.Any(activity => activity.Id == item.FacadeActivityId)
                && item.AssignmentStatus != ResourceAssignmentStatus.Cancelled
                && item.PlannedStartDate <= to && item.PlannedFinishDate >= from);
        if (filter.ResourceId is { } resourceId) query = query.Where(item => item.ResourceId == resourceId);
        if (filter.ResourceType is { } type) query = query.Where(item => item.Resource!.ResourceType == type);
        // A null term leaves the query unfiltered; Notes is null-checked before it is matched.
        if (ResourcePlanningMath.LikeTerm(filter.Search) is { } term)
            query = query.Where(item => EF.Functions.Like(item.FacadeActivity!.ActivityCode, term) || EF.Functions.Like(item.FacadeActivity.Name, term)
                || EF.Functions.Like(item.Resource!.ResourceCode, term) || EF.Functions.Like(item.Resource.Name, term)
                || (item.Notes != null && EF.Functions.Like(item.Notes, term)));
        // All remaining work runs in memory on this list.
        var allocations = await query.ToListAsync();
        // Uses the same planned-date overlap test as the allocations, but on the activity's own
        // dates. An activity planned outside the range is not counted here, even if one of its
        // allocations falls inside it.
        var scopedActivityIds = await activities.Where(activity => activity.PlannedStartDate <= to && activity.PlannedFinishDate >= from)
            .Select(activity => activity.Id).ToListAsync();

        var periodRows = periods.Select(period =>
        {
            // Pairs each allocation with its share of this period, then drops those with no day in
            // the period, so the counts include only allocations that contribute to it. Example: 9
            // units over three days, with the range covering two of them, give 3 in each of two
            // daily rows.
            var byType = allocations.Select(item => (item, quantity: InPeriod(item, period)))
                .Where(pair => ResourcePlanningMath.OverlapDays(pair.item.PlannedStartDate, pair.item.PlannedFinishDate, period.Start, period.End) > 0)
                .ToList();
            decimal Sum(ResourceType type) => byType.Where(pair => pair.item.Resource!.ResourceType == type).Sum(pair => pair.quantity);
            return new ResourceDemandPeriodRow
            {
                PeriodLabel = period.Label,
                PeriodStart = period.Start,
                PeriodEnd = period.End,
                LabourDemand = Sum(ResourceType.Labour),
                EquipmentDemand = Sum(ResourceType.Equipment),
                MaterialDemand = Sum(ResourceType.Material),
                SubcontractorDemand = Sum(ResourceType.Subcontractor),
                TotalDemand = byType.Sum(pair => pair.quantity),
                ActivityCount = byType.Select(pair => pair.item.FacadeActivityId).Distinct().Count(),
                AllocationCount = byType.Count
            };
        }).ToList();
        // Takes the largest labour row; OrderByDescending is stable, so among equal peaks the
        // earliest in period order wins.
        var peak = periodRows.Where(row => row.LabourDemand > 0).OrderByDescending(row => row.LabourDemand).FirstOrDefault();
        int Count(ResourceType type) => allocations.Count(item => item.Resource!.ResourceType == type);
        // Activity ids with at least one loaded allocation, used to split the scoped activities
        // into with and without.
        var allocatedActivities = allocations.Select(item => item.FacadeActivityId).ToHashSet();

        // TotalPlannedDemand adds the period totals, so it holds only the in-range part of each
        // allocation. Rows sort by planned start, then activity code, then resource name.
        return new ResourceDemandSummary
        {
            TotalAllocationCount = allocations.Count,
            LabourAllocationCount = Count(ResourceType.Labour),
            EquipmentAllocationCount = Count(ResourceType.Equipment),
            MaterialAllocationCount = Count(ResourceType.Material),
            SubcontractorAllocationCount = Count(ResourceType.Subcontractor),
            TotalPlannedDemand = periodRows.Sum(row => row.TotalDemand),
            PeakLabourDemandValue = peak?.LabourDemand ?? 0m,
            PeakLabourDemandPeriod = peak?.PeriodLabel,
            ActivitiesWithResourceAllocations = scopedActivityIds.Count(allocatedActivities.Contains),
            ActivitiesWithoutResourceAllocations = scopedActivityIds.Count(id => !allocatedActivities.Contains(id)),
            Periods = periodRows,
            Rows = allocations
                .OrderBy(item => item.PlannedStartDate).ThenBy(item => item.FacadeActivity!.ActivityCode).ThenBy(item => item.Resource!.Name)
                .Select(item => new ResourceDemandRow
                {
                    AllocationId = item.Id,
                    ActivityId = item.FacadeActivityId,
                    ActivityCode = item.FacadeActivity!.ActivityCode,
                    ActivityName = item.FacadeActivity.Name,
                    ActivityStatus = item.FacadeActivity.Status,
                    ProjectNumber = item.FacadeActivity.Project?.ProjectNumber ?? string.Empty,
                    ProjectName = item.FacadeActivity.Project?.Name ?? string.Empty,
                    ZoneName = item.FacadeActivity.Zone?.Name,
                    ElevationName = item.FacadeActivity.Zone?.Elevation?.Name,
                    BuildingName = item.FacadeActivity.Zone?.Elevation?.Building?.Name,
                    ResourceId = item.ResourceId,
                    ResourceName = item.Resource!.Name,
                    ResourceType = item.Resource.ResourceType,
                    UnitOfMeasure = item.Resource.UnitOfMeasure,
                    DemandStartDate = item.PlannedStartDate,
                    DemandFinishDate = item.PlannedFinishDate,
                    PlannedQuantity = item.PlannedQuantity,
                    ActualQuantity = item.ActualQuantity,
                    Notes = item.Notes
                }).ToList()
        };
    }

    /// <summary>The allocation's even daily share times its days inside the period.</summary>
    internal static decimal InPeriod(ResourceAllocation allocation, ResourcePeriod period)
        => ResourcePlanningMath.DailyShare(allocation.PlannedQuantity, allocation.PlannedStartDate, allocation.PlannedFinishDate)
            * ResourcePlanningMath.OverlapDays(allocation.PlannedStartDate, allocation.PlannedFinishDate, period.Start, period.End);
}
