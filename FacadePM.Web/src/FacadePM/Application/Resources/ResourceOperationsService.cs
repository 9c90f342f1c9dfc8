/*
 * Builds read-only operations tables for facade activities: bookings with warnings, resource
 * readiness, actual usage, cost forecasts and crew members expanded from crew demand.
 * GetBoardAsync and GetActivityPanelAsync each choose an activity query and a date window, then
 * pass them to BuildAsync. BuildAsync loads bookings, allocations, requirements, usage, resources,
 * availability exceptions and overlapping bookings through one context and works out the rows in
 * memory. InFocus narrows bookings, forecasts, usage and crew rows by role, and ResourceWarnings
 * gives booking and readiness rows the same warning sentences. The board then narrows only its
 * bookings and readiness by the unconfirmed and warning flags.
 */
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Resources;

/// <summary>Board scope. RoleFocus null or "" means every resource; the two flags only narrow the booking list.</summary>
public sealed class ResourceOperationsFilter
{
    /// <summary>
    /// Must be positive; GetBoardAsync throws otherwise.
    /// </summary>
    public int ProjectId { get; set; }
    /// <summary>
    /// Optional narrowing passed with ProjectId to ResourcePlanningMath.ScopedActivities to pick
    /// the activities in scope.
    /// </summary>
    public int? BuildingId { get; set; }
    public int? ElevationId { get; set; }
    public int? ZoneId { get; set; }
    /// <summary>
    /// The window is inclusive at both ends. A record counts when it starts on or before DateTo and
    /// finishes on or after DateFrom, so one that spans the whole window is kept.
    /// </summary>
    public DateOnly DateFrom { get; set; }
    public DateOnly DateTo { get; set; }
    /// <summary>
    /// Compared by exact text with the labels in InFocus. Any text that matches no label keeps
    /// every resource.
    /// </summary>
    public string? RoleFocus { get; set; }
    /// <summary>
    /// Keeps only Requested or Tentative bookings in the shown list. UnconfirmedBookingCount still
    /// counts every booking in scope.
    /// </summary>
    public bool UnconfirmedOnly { get; set; }
    /// <summary>
    /// Keeps only bookings with at least one warning. Only active bookings can have warnings, so
    /// this also hides all other bookings.
    /// </summary>
    public bool WarningOnly { get; set; }
}

/// <summary>A booking with its warnings (active bookings only carry warnings).</summary>
public sealed record ResourceBookingRow
{
    public int Id { get; init; }
    public int ProjectId { get; init; }
    public int ActivityId { get; init; }
    public string ActivityCode { get; init; } = string.Empty;
    public string ActivityName { get; init; } = string.Empty;
    public int ResourceId { get; init; }
    public string ResourceLabel { get; init; } = string.Empty;
    public ResourceType ResourceType { get; init; }
    public ResourceKind ResourceKind { get; init; }
    public ResourceBookingStatus BookingStatus { get; init; }
    public DateOnly BookingStartDate { get; init; }
    public DateOnly BookingFinishDate { get; init; }
    public DateOnly? PlannedMobilisationDate { get; init; }
    public DateOnly? PlannedDemobilisationDate { get; init; }
    public string? ResponsiblePerson { get; init; }
    public string? SupplierReference { get; init; }
    /// <summary>
    /// Stays empty when the booking is not an active booking.
    /// </summary>
    public List<string> Warnings { get; init; } = [];
    public int WarningCount => Warnings.Count;
}

/// <summary>Readiness of a booked resource; no warnings means ready.</summary>
public sealed record ResourceReadinessRow
{
    public int ResourceId { get; init; }
    public string ResourceLabel { get; init; } = string.Empty;
    public ResourceType ResourceType { get; init; }
    public ResourceKind ResourceKind { get; init; }
    /// <summary>The equipment status (e.g. "Under maintenance"), otherwise Active, Inactive or Archived.</summary>
    public string? OperationalStatus { get; init; }
    /// <summary>
    /// Worked out over the whole board window, not over each booking's own dates.
    /// </summary>
    public List<string> Warnings { get; init; } = [];
    public int WarningCount => Warnings.Count;
}

/// <summary>Planned and actual units of a resource priced at the rate in effect today.</summary>
public sealed record ResourceForecastRow
{
    public int ResourceId { get; init; }
    public string ResourceLabel { get; init; } = string.Empty;
    public ResourceType ResourceType { get; init; }
    public ResourceKind ResourceKind { get; init; }
    public string UnitOfMeasure { get; init; } = string.Empty;
    /// <summary>
    /// Sum of PlannedQuantity over the resource's non-cancelled allocations in scope.
    /// </summary>
    public decimal PlannedUnits { get; init; }
    /// <summary>
    /// Usage on the activities those allocations belong to, counted over every usage date and not
    /// just the window.
    /// </summary>
    public decimal ActualUnits { get; init; }
    /// <summary>
    /// Floored at zero. For example, planned 10 and actual 12 gives 0 remaining.
    /// </summary>
    public decimal RemainingUnits { get; init; }
    /// <summary>
    /// The rate effective today from the resource's rates, or the master CostRate when none
    /// applies.
    /// </summary>
    public decimal CurrentEffectiveRate { get; init; }
    /// <summary>
    /// Planned and actual units are priced at the same current rate, not at the rates in effect
    /// when the work was done.
    /// </summary>
    public decimal PlannedCost { get; init; }
    public decimal ActualCost { get; init; }
    /// <summary>Actual cost plus remaining units at the current rate.</summary>
    public decimal ForecastFinalCost { get; init; }
    /// <summary>
    /// Names where the rate came from, so the forecast basis can be seen.
    /// </summary>
    public string Assumption { get; init; } = string.Empty;
}

/// <summary>
/// One actual-usage entry dated inside the window; rows sort by date, then activity code.
/// </summary>
public sealed record ResourceUsageRow
{
    public DateOnly UsageDate { get; init; }
    public string ActivityCode { get; init; } = string.Empty;
    public string ActivityName { get; init; } = string.Empty;
    public string ResourceLabel { get; init; } = string.Empty;
    public ResourceType ResourceType { get; init; }
    public ResourceKind ResourceKind { get; init; }
    public decimal ActualQuantity { get; init; }
    public decimal IdleQuantity { get; init; }
    public decimal OvertimeQuantity { get; init; }
    public string? DowntimeReason { get; init; }
    public string? EnteredBy { get; init; }
}

/// <summary>A crew member expanded from crew demand: ExpandedRequiredQuantity = crew demand x member quantity.</summary>
public sealed record CrewComponentDemandRow
{
    public string CrewLabel { get; init; } = string.Empty;
    public string ComponentLabel { get; init; } = string.Empty;
    public ResourceType ComponentType { get; init; }
    public ResourceKind ComponentKind { get; init; }
    public string? Responsibility { get; init; }
    public decimal ComponentQuantity { get; init; }
    /// <summary>
    /// For example, a crew demand of 8 and a member quantity of 2 give 16.
    /// </summary>
    public decimal ExpandedRequiredQuantity { get; init; }
    public string UnitOfMeasure { get; init; } = string.Empty;
}

/// <summary>Operations tables for one activity.</summary>
public record ActivityResourceOperationsPanelModel
{
    public List<ResourceBookingRow> Bookings { get; init; } = [];
    public List<ResourceUsageRow> ActualUsage { get; init; } = [];
    public List<ResourceReadinessRow> Readiness { get; init; } = [];
    public List<ResourceForecastRow> Forecasts { get; init; } = [];
    public List<CrewComponentDemandRow> CrewComponentDemand { get; init; } = [];
}

/// <summary>The project board; the two counts cover every booking in scope, not only the rows shown.</summary>
public sealed record ResourceOperationsBoard : ActivityResourceOperationsPanelModel
{
    /// <summary>
    /// Worked out before the UnconfirmedOnly and WarningOnly flags narrow the shown bookings.
    /// </summary>
    public int UnconfirmedBookingCount { get; init; }
    public int WarningCount { get; init; }
}

/// <summary>
/// Advisory, read-only view of crew demand, bookings, readiness, actual usage and cost forecast.
/// Nothing is moved or changed.
/// </summary>
public sealed class ResourceOperationsService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>Throws InvalidOperationException without a project or when DateTo is before DateFrom.</summary>
    public async Task<ResourceOperationsBoard> GetBoardAsync(ResourceOperationsFilter filter)
    {
        // Both checks run before a context is opened, so bad input touches no database.
        if (filter.ProjectId <= 0) throw new InvalidOperationException("Select a project.");
        if (filter.DateTo < filter.DateFrom) throw new InvalidOperationException("The finish date must be on or after the start date.");
        await using var db = await dbFactory.CreateDbContextAsync();
        // Stays a query and is used inside BuildAsync's database queries as an Any subquery, so
        // the scoping is done by the database.
        var activities = ResourcePlanningMath.ScopedActivities(db, filter.ProjectId, filter.BuildingId, filter.ElevationId, filter.ZoneId);
        var board = await BuildAsync(db, filter.ProjectId, activities, filter.DateFrom, filter.DateTo, filter.RoleFocus);
        // A booking passes each flag either because the flag is off or because the row meets it.
        // With both flags on, only unconfirmed bookings that have warnings remain.
        var shown = board.Bookings
            .Where(row => !filter.UnconfirmedOnly || IsUnconfirmed(row.BookingStatus))
            .Where(row => !filter.WarningOnly || row.WarningCount > 0).ToList();
        // Readiness keeps only resources that still have a shown booking. Forecasts, usage and
        // crew demand keep their full scope.
        var shownResources = shown.Select(row => row.ResourceId).ToHashSet();
        return board with { Bookings = shown, Readiness = board.Readiness.Where(row => shownResources.Contains(row.ResourceId)).ToList() };
    }

    /// <summary>The same tables for one activity, over all its dates; null when it is not in the project.</summary>
    public async Task<ActivityResourceOperationsPanelModel?> GetActivityPanelAsync(int projectId, int activityId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Matching on the project as well as the id means an activity from another project returns
        // null.
        var activity = await db.FacadeActivities.AsNoTracking().FirstOrDefaultAsync(item => item.Id == activityId && item.ProjectId == projectId);
        if (activity is null) return null;
        // Bookings of every status are read here, so the window stretches to cover even cancelled
        // ones.
        var bookingDates = await db.ResourceOperationalBookings.Where(item => item.FacadeActivityId == activityId)
            .Select(item => new { item.BookingStartDate, item.BookingFinishDate }).ToListAsync();
        // Adding the activity's planned dates keeps the sequences from being empty, so Min and Max
        // never throw. A booking that starts two days before the planned start widens the window
        // by those two days.
        var from = bookingDates.Select(item => item.BookingStartDate).Append(activity.PlannedStartDate).Min();
        var to = bookingDates.Select(item => item.BookingFinishDate).Append(activity.PlannedFinishDate).Max();
        // A null focus keeps every resource. wholeActivity lets allocations and requirements dated
        // outside the window count as well, while usage rows stay limited to the window.
        var board = await BuildAsync(db, projectId, db.FacadeActivities.Where(item => item.Id == activityId), from, to, null, wholeActivity: true);
        return new ActivityResourceOperationsPanelModel
        {
            Bookings = board.Bookings,
            ActualUsage = board.ActualUsage,
            Readiness = board.Readiness,
            Forecasts = board.Forecasts,
            CrewComponentDemand = board.CrewComponentDemand
        };
    }

    /// <summary>
    /// Requested and Tentative are the only statuses treated as unconfirmed, both for the flag and
    /// for the count.
    /// </summary>
    private static bool IsUnconfirmed(ResourceBookingStatus status)
        => status is ResourceBookingStatus.Requested or ResourceBookingStatus.Tentative;

    /// <summary>
    /// Role focus mapping: plant/access = equipment; subcontractors = subcontractor type or kind;
    /// installation crews = crew kind or labour named for installing, fixing or glazing; the other
    /// roles match words in the resource's code, name or description.
    /// </summary>
    private static bool InFocus(Resource resource, string? focus)
    {
        // Matching is by case-insensitive substring over code, name and description joined with
        // spaces, so "manag" catches both manager and management.
        bool Mentions(params string[] words) => words.Any(word =>
            $"{resource.ResourceCode} {resource.Name} {resource.Description}".Contains(word, StringComparison.OrdinalIgnoreCase));
        // A label has to match exactly. "QA/inspection" is the only word-based role with no type
        // condition, so equipment or materials that mention inspection also qualify.
        return focus switch
        {
            "Design and engineering" => resource.ResourceType == ResourceType.Labour && Mentions("design", "engineer", "draft"),
            "Project/site management" => resource.ResourceType == ResourceType.Labour && Mentions("manag", "supervis", "foreman", "site", "coordinat"),
            "Installation crews" => resource.ResourceKind == ResourceKind.Crew || (resource.ResourceType == ResourceType.Labour && Mentions("install", "fix", "glaz", "erect")),
            "QA/inspection" => Mentions("QA", "inspect", "quality"),
            "Plant/access equipment" => resource.ResourceType == ResourceType.Equipment || resource.ResourceKind == ResourceKind.EquipmentAsset,
            "Subcontractors" => resource.ResourceType == ResourceType.Subcontractor || resource.ResourceKind == ResourceKind.Subcontractor,
            _ => true
        };
    }

    /// <summary>
    /// Gathers every source record first. Bookings are filtered by focus after the resources are
    /// loaded, because InFocus needs the resource's fields.
    /// </summary>
    private async Task<ResourceOperationsBoard> BuildAsync(FacadePmDbContext db, int projectId, IQueryable<FacadeActivity> activities, DateOnly from, DateOnly to, string? focus, bool wholeActivity = false)
    {
        // Bookings of any status for the project's scoped activities that overlap the window.
        var bookings = await db.ResourceOperationalBookings.AsNoTracking().Include(item => item.FacadeActivity)
            .Where(item => item.ProjectId == projectId && activities.Any(activity => activity.Id == item.FacadeActivityId)
                && item.BookingStartDate <= to && item.BookingFinishDate >= from).ToListAsync();
        // Cancelled allocations never count toward forecasts or crew demand.
        var allocations = await db.ResourceAllocations.AsNoTracking()
            .Where(item => activities.Any(activity => activity.Id == item.FacadeActivityId) && item.AssignmentStatus != ResourceAssignmentStatus.Cancelled
                && (wholeActivity || (item.PlannedStartDate <= to && item.PlannedFinishDate >= from))).ToListAsync();
        var requirements = await db.ActivityResourceRequirements.AsNoTracking()
            .Where(item => activities.Any(activity => activity.Id == item.FacadeActivityId) && item.IsActive
                && (wholeActivity || (item.PlannedStartDate <= to && item.PlannedFinishDate >= from))).ToListAsync();
        // Not limited by date, so forecast actuals include usage from before and after the window.
        // The usage rows apply the window later.
        var usage = await db.ResourceActualUsages.AsNoTracking().Include(item => item.FacadeActivity)
            .Where(item => activities.Any(activity => activity.Id == item.FacadeActivityId)).ToListAsync();
        // All resource ids referenced by any source are merged, so one query loads every resource
        // with its competencies, equipment profile and rates.
        var resourceIds = bookings.Select(item => item.ResourceId).Concat(allocations.Select(item => item.ResourceId))
            .Concat(requirements.Select(item => item.ResourceId)).Concat(usage.Select(item => item.ResourceId)).Distinct().ToList();
        var resources = await db.Resources.AsNoTracking().Include(item => item.Competencies).Include(item => item.EquipmentProfile)
            .Include(item => item.Rates).Where(item => resourceIds.Contains(item.Id)).ToDictionaryAsync(item => item.Id);
        // Returns false for an id missing from the dictionary as well as for an out-of-focus
        // resource. This lets later lookups on focused lists index the dictionary directly.
        bool Focused(int resourceId) => resources.TryGetValue(resourceId, out var resource) && InFocus(resource, focus);
        // Focus is applied before the clash query, so overlaps are looked up only for resources
        // still shown.
        bookings = bookings.Where(item => Focused(item.ResourceId)).ToList();
        // Availability exceptions are loaded for every gathered resource. Readiness and booking
        // warnings then filter them per resource and date.
        var exceptions = await db.ResourceAvailabilityExceptions.AsNoTracking()
            .Where(item => resourceIds.Contains(item.ResourceId) && item.StartDate <= to && item.FinishDate >= from).ToListAsync();
        var bookedIds = bookings.Select(item => item.ResourceId).Distinct().ToList();
        // Has no project filter, so bookings of the same resource on other projects show up as
        // clashes. Cancelled and completed bookings are never treated as clashes.
        var otherBookings = await db.ResourceOperationalBookings.AsNoTracking().Include(item => item.FacadeActivity)
            .Where(item => bookedIds.Contains(item.ResourceId) && item.BookingStartDate <= to && item.BookingFinishDate >= from
                && item.BookingStatus != ResourceBookingStatus.Cancelled && item.BookingStatus != ResourceBookingStatus.Completed).ToListAsync();

        // Bookings without a loaded activity sort by a null code within each start date.
        var bookingRows = bookings.OrderBy(item => item.BookingStartDate).ThenBy(item => item.FacadeActivity?.ActivityCode).Select(item =>
        {
            var resource = resources[item.ResourceId];
            var warnings = new List<string>();
            // Inactive bookings keep an empty warning list and add nothing to WarningCount.
            if (item.IsActiveBooking)
            {
                // Uses the booking's own dates, so only competencies, service dates and exceptions
                // that matter within that booking are reported.
                warnings.AddRange(ResourceWarnings(resource, exceptions, item.BookingStartDate, item.BookingFinishDate));
                // The overlap test is inclusive. A booking for days 1 to 5 and another for days 5
                // to 8 share day 5 and clash. The booking itself is excluded by Id.
                warnings.AddRange(otherBookings.Where(other => other.Id != item.Id && other.ResourceId == item.ResourceId
                        && other.BookingStartDate <= item.BookingFinishDate && other.BookingFinishDate >= item.BookingStartDate)
                    .Select(other => $"Also booked for {other.FacadeActivity?.ActivityCode} from {other.BookingStartDate:yyyy-MM-dd} to {other.BookingFinishDate:yyyy-MM-dd}."));
                // Warns when the booking starts before or finishes after the activity's planned
                // dates.
                if (item.FacadeActivity is { } activity && (item.BookingStartDate < activity.PlannedStartDate || item.BookingFinishDate > activity.PlannedFinishDate))
                    warnings.Add($"Booking falls outside the activity's planned dates ({activity.PlannedStartDate:yyyy-MM-dd} to {activity.PlannedFinishDate:yyyy-MM-dd}).");
            }
            return new ResourceBookingRow
            {
                Id = item.Id,
                ProjectId = item.ProjectId,
                ActivityId = item.FacadeActivityId,
                ActivityCode = item.FacadeActivity?.ActivityCode ?? string.Empty,
                ActivityName = item.FacadeActivity?.Name ?? string.Empty,
                ResourceId = item.ResourceId,
                ResourceLabel = ResourcePlanningMath.Label(resource),
                ResourceType = resource.ResourceType,
                ResourceKind = resource.ResourceKind,
                BookingStatus = item.BookingStatus,
                BookingStartDate = item.BookingStartDate,
                BookingFinishDate = item.BookingFinishDate,
                PlannedMobilisationDate = item.PlannedMobilisationDate,
                PlannedDemobilisationDate = item.PlannedDemobilisationDate,
                ResponsiblePerson = item.ResponsiblePerson,
                SupplierReference = item.SupplierReference,
                Warnings = warnings
            };
        }).ToList();

        // One row per distinct resource with an active booking, sorted by code. Warnings use the
        // whole window, not any single booking's dates.
        var readiness = bookings.Where(item => item.IsActiveBooking).Select(item => resources[item.ResourceId]).DistinctBy(resource => resource.Id)
            .OrderBy(resource => resource.ResourceCode).Select(resource => new ResourceReadinessRow
            {
                ResourceId = resource.Id,
                ResourceLabel = ResourcePlanningMath.Label(resource),
                ResourceType = resource.ResourceType,
                ResourceKind = resource.ResourceKind,
                OperationalStatus = resource.EquipmentProfile is { } profile ? Words(profile.OperationalStatus.ToString())
                    : resource.IsArchived ? "Archived" : resource.IsActive ? "Active" : "Inactive",
                Warnings = ResourceWarnings(resource, exceptions, from, to)
            }).ToList();

        // Local today picks the rate in effect for every forecast row.
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Forecasts come from allocations, not bookings, so a resource with allocations but no
        // booking still gets a row.
        var forecasts = allocations.Where(item => Focused(item.ResourceId)).GroupBy(item => item.ResourceId).Select(group =>
        {
            var resource = resources[group.Key];
            var activityIds = group.Select(item => item.FacadeActivityId).ToHashSet();
            var planned = group.Sum(item => item.PlannedQuantity);
            var actual = usage.Where(item => item.ResourceId == group.Key && activityIds.Contains(item.FacadeActivityId)).Sum(item => item.ActualQuantity);
            // Forecast final cost is (actual + remaining) x price. Planned 10, actual 4 and price
            // 50 give 200 actual cost and 500 forecast; actual 12 gives 600.
            var remaining = Math.Max(0m, planned - actual);
            // Among the rates in effect today, the latest EffectiveFrom wins. A null EffectiveTo
            // means the rate is open-ended.
            var rate = resource.Rates.Where(item => item.EffectiveFrom <= today && (item.EffectiveTo == null || item.EffectiveTo >= today))
                .OrderByDescending(item => item.EffectiveFrom).FirstOrDefault();
            var price = rate?.Rate ?? resource.CostRate;
            return new ResourceForecastRow
            {
                ResourceId = resource.Id,
                ResourceLabel = ResourcePlanningMath.Label(resource),
                ResourceType = resource.ResourceType,
                ResourceKind = resource.ResourceKind,
                UnitOfMeasure = resource.UnitOfMeasure,
                PlannedUnits = planned,
                ActualUnits = actual,
                RemainingUnits = remaining,
                CurrentEffectiveRate = price,
                PlannedCost = planned * price,
                ActualCost = actual * price,
                ForecastFinalCost = (actual + remaining) * price,
                Assumption = rate is null
                    ? $"Resource master rate {ResourcePlanningMath.Quantity(price)} {resource.CostRateUnit}."
                    : $"Rate {ResourcePlanningMath.Quantity(price)} {rate.RateUnit} effective from {rate.EffectiveFrom:yyyy-MM-dd}."
            };
        }).OrderBy(row => row.ResourceLabel).ToList();

        // Applies the window that the usage query left out, together with the role focus.
        var usageRows = usage.Where(item => item.UsageDate >= from && item.UsageDate <= to && Focused(item.ResourceId))
            .OrderBy(item => item.UsageDate).ThenBy(item => item.FacadeActivity?.ActivityCode).Select(item => new ResourceUsageRow
            {
                UsageDate = item.UsageDate,
                ActivityCode = item.FacadeActivity?.ActivityCode ?? string.Empty,
                ActivityName = item.FacadeActivity?.Name ?? string.Empty,
                ResourceLabel = ResourcePlanningMath.Label(resources[item.ResourceId]),
                ResourceType = resources[item.ResourceId].ResourceType,
                ResourceKind = resources[item.ResourceId].ResourceKind,
                ActualQuantity = item.ActualQuantity,
                IdleQuantity = item.IdleQuantity,
                OvertimeQuantity = item.OvertimeQuantity,
                DowntimeReason = item.DowntimeReason,
                EnteredBy = item.EnteredBy
            }).ToList();

        // Crew rows run as the last query on the shared context, after all the in-memory rows are
        // built.
        return new ResourceOperationsBoard
        {
            Bookings = bookingRows,
            Readiness = readiness,
            Forecasts = forecasts,
            ActualUsage = usageRows,
            CrewComponentDemand = await CrewRowsAsync(db, allocations, requirements, resources, focus, from, to),
            UnconfirmedBookingCount = bookingRows.Count(row => IsUnconfirmed(row.BookingStatus)),
            WarningCount = bookingRows.Sum(row => row.WarningCount)
        };
    }

    /// <summary>
    /// Crew demand is the allocations on crew resources plus the part of crew demands not yet
    /// allocated; each active member effective in the window gets demand x its quantity.
    /// </summary>
    private static async Task<List<CrewComponentDemandRow>> CrewRowsAsync(FacadePmDbContext db, List<ResourceAllocation> allocations,
        List<ActivityResourceRequirement> requirements, Dictionary<int, Resource> resources, string? focus, DateOnly from, DateOnly to)
    {
        // A crew resource counts only when it is also in the role focus.
        bool IsCrew(int id) => resources[id].ResourceKind == ResourceKind.Crew && InFocus(resources[id], focus);
        // Crew demand is the allocated quantity plus whatever each requirement still lacks,
        // floored at zero. A requirement of 10 with linked allocations of 6 gives 6 + 4 = 10.
        // Linked allocations outside the window or cancelled are not subtracted.
        var demand = allocations.Where(item => IsCrew(item.ResourceId)).Select(item => (item.ResourceId, Quantity: item.PlannedQuantity))
            .Concat(requirements.Where(item => IsCrew(item.ResourceId)).Select(item => (item.ResourceId,
                Quantity: Math.Max(0m, item.RequiredQuantity - allocations.Where(link => link.ActivityResourceRequirementId == item.Id).Sum(link => link.PlannedQuantity)))))
            .GroupBy(item => item.ResourceId).ToDictionary(group => group.Key, group => group.Sum(item => item.Quantity));
        // Only crews with demand in scope have their members looked up.
        var crewIds = demand.Keys.ToList();
        // Active, non-archived members whose effective period overlaps the window, with open-ended
        // members included.
        var members = await db.ResourceCrewMembers.AsNoTracking().Include(item => item.ComponentResource)
            .Where(item => crewIds.Contains(item.CrewResourceId) && item.IsActive && !item.IsArchived
                && item.EffectiveFrom <= to && (item.EffectiveTo == null || item.EffectiveTo >= from)).ToListAsync();
        // Sorted by crew code, then member code. A member that appears in several crews gives one
        // row per crew.
        return members.OrderBy(item => resources[item.CrewResourceId].ResourceCode).ThenBy(item => item.ComponentResource?.ResourceCode)
            .Select(item => new CrewComponentDemandRow
            {
                CrewLabel = ResourcePlanningMath.Label(resources[item.CrewResourceId]),
                ComponentLabel = ResourcePlanningMath.Label(item.ComponentResource),
                ComponentType = item.ComponentResource?.ResourceType ?? default,
                ComponentKind = item.ComponentResource?.ResourceKind ?? default,
                Responsibility = item.Responsibility,
                ComponentQuantity = item.Quantity,
                ExpandedRequiredQuantity = demand[item.CrewResourceId] * item.Quantity,
                UnitOfMeasure = item.ComponentResource?.UnitOfMeasure ?? string.Empty
            }).ToList();
    }

    /// <summary>
    /// Compliance and availability problems of a resource for start..end: inactive or archived,
    /// competencies expired or rejected by the end date, equipment out of service or with service
    /// or inspection due by the end date, and unavailable or reduced periods overlapping.
    /// </summary>
    internal static List<string> ResourceWarnings(Resource resource, IEnumerable<ResourceAvailabilityException> exceptions, DateOnly start, DateOnly end)
    {
        // Shared by booking rows (the booking's dates) and readiness rows (the window), so both
        // word their warnings the same way.
        var warnings = new List<string>();
        // Archived takes precedence, so at most one of the two status warnings appears.
        if (resource.IsArchived) warnings.Add("Resource is archived.");
        else if (!resource.IsActive) warnings.Add("Resource is inactive.");
        foreach (var competency in resource.Competencies.OrderBy(item => item.Name))
        {
            // Expiry is judged at the end date, so a competency that lapses partway through the
            // period is flagged. The verification state is reported only when the competency has
            // not already been reported as expired.
            if (competency.IsExpired(end)) warnings.Add($"{competency.Name} expires {competency.ExpiryDate:yyyy-MM-dd}.");
            else if (competency.VerificationState is ResourceCompetencyVerificationState.Rejected or ResourceCompetencyVerificationState.Expired)
                warnings.Add($"{competency.Name} is {competency.VerificationState.ToString().ToLowerInvariant()}.");
        }
        if (resource.EquipmentProfile is { } profile)
        {
            // Gives the status in words, for example "Equipment is under maintenance."
            if (profile.IsOutOfService) warnings.Add($"Equipment is {Words(profile.OperationalStatus.ToString()).ToLowerInvariant()}.");
            // Judged at the end date, like competency expiry.
            if (profile.ServiceDue(end)) warnings.Add($"Service due {profile.NextServiceDate:yyyy-MM-dd}.");
            if (profile.InspectionDue(end)) warnings.Add($"Inspection due {profile.NextInspectionDate:yyyy-MM-dd}.");
        }
        // Additional capacity is never a problem. Other exceptions count when they overlap
        // start..end inclusively.
        foreach (var item in exceptions.Where(item => item.ResourceId == resource.Id && item.StartDate <= end && item.FinishDate >= start
                     && item.ExceptionType != ResourceAvailabilityExceptionType.AdditionalCapacity).OrderBy(item => item.StartDate))
        {
            // A reduced-capacity period with zero capacity per day is reported as Unavailable.
            var kind = item.ExceptionType == ResourceAvailabilityExceptionType.Unavailable || item.CapacityPerDay == 0 ? "Unavailable" : "Reduced capacity";
            // The reason is added in brackets only when it is not blank.
            warnings.Add($"{kind} {item.StartDate:yyyy-MM-dd} to {item.FinishDate:yyyy-MM-dd}{(string.IsNullOrWhiteSpace(item.Reason) ? "" : $" ({item.Reason})")}.");
        }
        return warnings;
    }

    /// <summary>"UnderMaintenance" becomes "Under maintenance".</summary>
    private static string Words(string name)
        => string.Concat(name.Select((c, i) => i > 0 && char.IsUpper(c) ? " " + char.ToLowerInvariant(c) : c.ToString()));
}
