/*
 * Builds a read-only review of planned work against resource demand and capacity over a date
 * window. GenerateAsync resolves the window, asks ResourceDemandService and
 * ResourcePlanningService for per-period figures with the same window and period type, and loads
 * the active activities, the project networks, the allocations and the calculated float. It turns
 * these into one row per activity, then one row per demand period that joins the capacity figures
 * and counts the active activity rows. The summary, the warnings, the CSV text and the Markdown
 * summary are all derived from those two lists, in that order.
 */
using System.Globalization;
using System.Text;
using FacadePM.Application.Reporting;
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Resources;

/// <summary>Review scope; a null project reviews every project, null dates take the defaults.</summary>
public sealed class ResourceAwarePlanningFilter
{
    public int? ProjectId { get; set; }
    public DateOnly? DateFrom { get; set; }
    public DateOnly? DateTo { get; set; }
    /// <summary>
    /// Passed unchanged to both the demand and the planning service, so their periods line up by
    /// start date.
    /// </summary>
    public ResourceDemandPeriodType PeriodType { get; set; } = ResourceDemandPeriodType.Weekly;
}

/// <summary>
/// Counts and totals filled in GenerateAsync from the finished activity and period rows.
/// </summary>
public sealed record ResourceAwarePlanningSummary
{
    public decimal TotalPlannedResourceDemand { get; init; }
    public int ActivePlannedActivitiesReviewed { get; init; }
    public int ActivitiesWithAllocations { get; init; }
    public int ActivitiesWithoutAllocations { get; init; }
    public int CriticalOrNearCriticalActivitiesWithoutAllocations { get; init; }
    /// <summary>Periods that are overloaded or at least 90% utilised.</summary>
    public int HighDemandPeriods { get; init; }
    public int ActivitiesBlockedByIncompletePredecessors { get; init; }
}

/// <summary>
/// Code is a short upper-case key, such as UNALLOCATED, set in Warnings.
/// </summary>
public sealed record ResourceAwarePlanningWarning(string Code, string Message);

/// <summary>Allocation demand of a period (ResourceDemandService) beside its capacity figures (ResourcePlanningService).</summary>
public sealed record ResourceAwarePlanningPeriodRow
{
    public string PeriodLabel { get; init; } = string.Empty;
    public DateOnly PeriodStart { get; init; }
    public DateOnly PeriodEnd { get; init; }
    public decimal TotalAllocatedQuantity { get; init; }
    public decimal LabourAllocatedQuantity { get; init; }
    public decimal EquipmentAllocatedQuantity { get; init; }
    public decimal MaterialAllocatedQuantity { get; init; }
    public decimal SubcontractorAllocatedQuantity { get; init; }
    public decimal AvailableCapacity { get; init; }
    /// <summary>
    /// Sum of the Variance of every planning row that shares this period's start.
    /// </summary>
    public decimal Variance { get; init; }
    /// <summary>
    /// ResourcePlanningMath.Utilisation of capacity minus variance over capacity.
    /// </summary>
    public decimal UtilisationPercent { get; init; }
    public decimal UnfilledDemand { get; init; }
    public int UnavailableConflictCount { get; init; }
    /// <summary>
    /// True when any planning row for the period is overloaded.
    /// </summary>
    public bool IsOverloaded { get; init; }
    /// <summary>
    /// Active activity rows whose planned dates overlap the period, both ends inclusive.
    /// </summary>
    public int ActiveActivityCount { get; init; }
    public int CriticalOrNearCriticalActivityCount { get; init; }
    public int UnallocatedActiveActivityCount { get; init; }
    /// <summary>"OK", or the period's flags joined with ", ".</summary>
    public string ReviewLabel { get; init; } = "OK";
}

/// <summary>
/// One row per active planned activity, in planned start then code order.
/// </summary>
public sealed record ResourceAwarePlanningActivityRow
{
    public int ActivityId { get; init; }
    public string ActivityCode { get; init; } = string.Empty;
    public string ActivityName { get; init; } = string.Empty;
    public DateOnly PlannedStart { get; init; }
    public DateOnly PlannedFinish { get; init; }
    public ActivityStatus Status { get; init; }
    public decimal PercentComplete { get; init; }
    /// <summary>Critical, Near critical, Non-critical or Not calculated.</summary>
    public string FloatStatusLabel { get; init; } = string.Empty;
    /// <summary>
    /// Null when the schedule calculation gave no float for the activity.
    /// </summary>
    public int? TotalFloatWorkingDays { get; init; }
    public string ResponsibleParty { get; init; } = string.Empty;
    public string LocationContext { get; init; } = string.Empty;
    /// <summary>
    /// "None", or each allocation as resource name, quantity and unit, joined with "; ".
    /// </summary>
    public string AllocatedResourceSummary { get; init; } = string.Empty;
    public bool IsMissingAllocation { get; init; }
    public bool IsBlockedByIncompletePredecessor { get; init; }
    /// <summary>
    /// "OK", or the activity's notes joined with a space.
    /// </summary>
    public string ReviewNotes { get; init; } = string.Empty;
}

/// <summary>
/// The report keeps the resolved window, so DateFrom and DateTo are set even when the filter left
/// them null.
/// </summary>
public sealed record ResourceAwarePlanningReviewReport
{
    public int? ProjectId { get; init; }
    public string ProjectLabel { get; init; } = string.Empty;
    public DateOnly DateFrom { get; init; }
    public DateOnly DateTo { get; init; }
    public ResourceDemandPeriodType PeriodType { get; init; }
    public ResourceAwarePlanningSummary Summary { get; init; } = new();
    public List<ResourceAwarePlanningWarning> Warnings { get; init; } = [];
    public List<ResourceAwarePlanningPeriodRow> Periods { get; init; } = [];
    public List<ResourceAwarePlanningActivityRow> Activities { get; init; } = [];
    /// <summary>
    /// Set last, from the otherwise finished report.
    /// </summary>
    public string MarkdownSummaryText { get; init; } = string.Empty;
    public string PeriodCsvText { get; init; } = string.Empty;
    public string ActivityCsvText { get; init; } = string.Empty;
}

/// <summary>
/// Reporting only: compares planned work with resource allocation demand and capacity, flags
/// unallocated critical work and blocked activities, and writes Markdown and CSV. No dates move.
/// </summary>
public sealed class ResourceAwarePlanningReviewService(
    IDbContextFactory<FacadePmDbContext> dbFactory,
    ResourceDemandService demandService,
    ResourcePlanningService planningService,
    ProjectScheduleCalculationService scheduleCalculation)
{
    /// <summary>Float at or below this many working days counts as near-critical.</summary>
    public const int NearCriticalThresholdWorkingDays = 2;
    /// <summary>
    /// At or above this utilisation a period that is not overloaded is flagged "High demand" and
    /// counted as a high-demand period.
    /// </summary>
    public const decimal HighUtilisationPercent = 90m;
    /// <summary>Length of the default review window, which starts at the project's data date or today.</summary>
    public const int DefaultWindowDays = 84;

    /// <summary>
    /// Builds the review. Throws InvalidOperationException for an unknown project or a finish
    /// before the start.
    /// </summary>
    public async Task<ResourceAwarePlanningReviewReport> GenerateAsync(ResourceAwarePlanningFilter filter)
    {
        // One context per call, disposed when GenerateAsync returns.
        await using var db = await dbFactory.CreateDbContextAsync();
        Project? project = null;
        // With no project id the project stays null, which scopes the services to all projects and
        // labels the report "All projects".
        if (filter.ProjectId is { } projectId)
            project = await db.Projects.AsNoTracking().FirstOrDefaultAsync(item => item.Id == projectId)
                ?? throw new InvalidOperationException("The selected project was not found.");
        // The start falls back from the filter, to the project's schedule data date, to today.
        var from = filter.DateFrom ?? project?.ScheduleDataDate ?? DateOnly.FromDateTime(DateTime.Today);
        // The default finish is 83 days after the start, so the window holds 84 days counting both
        // ends.
        var to = filter.DateTo ?? from.AddDays(DefaultWindowDays - 1);
        // Checked after the defaults are applied, so an explicit finish before a defaulted start
        // also throws.
        if (to < from) throw new InvalidOperationException("The finish date must be on or after the start date.");

        // Both services get the same project, window and period type, so their periods can be
        // matched on PeriodStart below.
        var demand = await demandService.GetSummaryAsync(new ResourceDemandFilter { ProjectId = filter.ProjectId, DateFrom = from, DateTo = to, PeriodType = filter.PeriodType });
        var planning = await planningService.GetSummaryAsync(new ResourcePlanningFilter { ProjectId = filter.ProjectId, DateFrom = from, DateTo = to, PeriodType = filter.PeriodType });

        // Only activities that are neither complete nor cancelled and whose planned dates overlap
        // the window, ends inclusive; the zone, elevation and building are loaded for the location
        // label.
        var activities = await ResourcePlanningMath.ScopedActivities(db, filter.ProjectId, null, null, null).AsNoTracking()
            .Include(item => item.Zone!).ThenInclude(zone => zone.Elevation!).ThenInclude(elevation => elevation.Building)
            .Where(item => item.Status != ActivityStatus.Complete && item.Status != ActivityStatus.Cancelled
                && item.PlannedStartDate <= to && item.PlannedFinishDate >= from)
            .OrderBy(item => item.PlannedStartDate).ThenBy(item => item.ActivityCode).ToListAsync();
        // The ids limit the allocation query to the activities under review.
        var activityIds = activities.Select(item => item.Id).ToList();
        // Projects come from the activities found, so an empty list of activities means no
        // network, relationships or float are loaded.
        var projectIds = activities.Select(item => item.ProjectId).Distinct().ToList();
        // The whole non-archived network of those projects is loaded, not only the reviewed
        // activities, so a predecessor outside the window or already complete can still be looked
        // up.
        var network = await db.FacadeActivities.AsNoTracking().Where(item => projectIds.Contains(item.ProjectId) && !item.IsArchived).ToListAsync();
        var relationships = await db.FacadeActivityRelationships.AsNoTracking().Where(item => projectIds.Contains(item.ProjectId) && !item.IsArchived).ToListAsync();
        // Cancelled assignments are left out; Resource is loaded for the name and unit in the
        // allocation summary.
        var allocations = await db.ResourceAllocations.AsNoTracking().Include(item => item.Resource)
            .Where(item => activityIds.Contains(item.FacadeActivityId) && item.AssignmentStatus != ResourceAssignmentStatus.Cancelled).ToListAsync();
        // Float is calculated per project with the same near-critical threshold and keyed by
        // activity id; an activity the calculation leaves out is read as null below.
        var floats = new Dictionary<int, int?>();
        foreach (var id in projectIds)
            foreach (var result in (await scheduleCalculation.CalculateAsync(id, nearCriticalThresholdDays: NearCriticalThresholdWorkingDays)).Calculation.Activities)
                floats[result.ActivityId] = result.TotalFloatDays;
        var activityById = network.ToDictionary(item => item.Id);

        var rows = activities.Select(activity =>
        {
            // Allocations are matched by activity id from the one list loaded above.
            var own = allocations.Where(item => item.FacadeActivityId == activity.Id).ToList();
            // A missing key gives null, the same as a float the calculation could not work out.
            var totalFloat = floats.GetValueOrDefault(activity.Id);
            // A predecessor counts as a blocker only if it is in the loaded network and is neither
            // complete nor cancelled; each code appears once even when several links join the same
            // pair.
            var blockers = relationships.Where(link => link.SuccessorActivityId == activity.Id && activityById.TryGetValue(link.PredecessorActivityId, out var predecessor)
                    && predecessor.Status is not (ActivityStatus.Complete or ActivityStatus.Cancelled))
                .Select(link => activityById[link.PredecessorActivityId].ActivityCode).Distinct().ToList();
            // An activity that has actually started is never blocked, whatever its predecessors'
            // status.
            var blocked = activity.ActualStartDate is null && blockers.Count > 0;
            // A null float compares false here, so work with unknown float is not treated as
            // critical.
            var criticalOrNearCritical = totalFloat <= NearCriticalThresholdWorkingDays;
            var notes = new List<string>();
            // Critical or near-critical work gets a stronger note when it has no allocation.
            if (own.Count == 0) notes.Add(criticalOrNearCritical ? "Critical or near-critical work has no resource allocation." : "No resource allocation.");
            if (blocked) notes.Add($"Waiting on incomplete predecessor(s) {string.Join(", ", blockers)}.");
            if (totalFloat is null) notes.Add("Float not calculated (circular logic or missing dates).");
            // Blank names drop out, so building "A", no elevation and zone "Z1" give "A / Z1";
            // with no names at all the label is "No location".
            var location = new[] { activity.Zone?.Elevation?.Building?.Name, activity.Zone?.Elevation?.Name, activity.Zone?.Name }.Where(name => !string.IsNullOrWhiteSpace(name));
            // FloatStatusLabel traces as float null to "Not calculated", -1 or 0 to "Critical", 2
            // to "Near critical" and 3 to "Non-critical".
            return new ResourceAwarePlanningActivityRow
            {
                ActivityId = activity.Id,
                ActivityCode = activity.ActivityCode,
                ActivityName = activity.Name,
                PlannedStart = activity.PlannedStartDate,
                PlannedFinish = activity.PlannedFinishDate,
                Status = activity.Status,
                PercentComplete = activity.PercentComplete,
                TotalFloatWorkingDays = totalFloat,
                FloatStatusLabel = totalFloat is null ? "Not calculated" : totalFloat <= 0 ? "Critical" : criticalOrNearCritical ? "Near critical" : "Non-critical",
                ResponsibleParty = activity.ResponsibleParty,
                LocationContext = location.Any() ? string.Join(" / ", location) : "No location",
                AllocatedResourceSummary = own.Count == 0 ? "None"
                    : string.Join("; ", own.Select(item => $"{item.Resource?.Name} {ResourcePlanningMath.Quantity(item.PlannedQuantity)} {item.Resource?.UnitOfMeasure}".Trim())),
                IsMissingAllocation = own.Count == 0,
                IsBlockedByIncompletePredecessor = blocked,
                ReviewNotes = notes.Count == 0 ? "OK" : string.Join(" ", notes)
            };
        }).ToList();

        // A null float again compares false, so those rows never count as critical in the period
        // counts, the flags or the summary.
        bool IsCriticalOrNearCritical(ResourceAwarePlanningActivityRow row) => row.TotalFloatWorkingDays <= NearCriticalThresholdWorkingDays;
        // One period row per demand period; demand periods with no matching planning row get zero
        // capacity, variance and unfilled demand.
        var periods = demand.Periods.Select(period =>
        {
            // Every planning row with the same start date is summed into this one period.
            var capacityRows = planning.Periods.Where(row => row.PeriodStart == period.PeriodStart).ToList();
            var capacity = capacityRows.Sum(row => row.AvailableCapacity);
            var variance = capacityRows.Sum(row => row.Variance);
            // Overlap test, ends inclusive: an activity that finishes on the period start still
            // counts as active.
            var active = rows.Where(row => row.PlannedStart <= period.PeriodEnd && row.PlannedFinish >= period.PeriodStart).ToList();
            var result = new ResourceAwarePlanningPeriodRow
            {
                PeriodLabel = period.PeriodLabel,
                PeriodStart = period.PeriodStart,
                PeriodEnd = period.PeriodEnd,
                TotalAllocatedQuantity = period.TotalDemand,
                LabourAllocatedQuantity = period.LabourDemand,
                EquipmentAllocatedQuantity = period.EquipmentDemand,
                MaterialAllocatedQuantity = period.MaterialDemand,
                SubcontractorAllocatedQuantity = period.SubcontractorDemand,
                AvailableCapacity = capacity,
                Variance = variance,
                UtilisationPercent = ResourcePlanningMath.Utilisation(capacity - variance, capacity),
                UnfilledDemand = capacityRows.Sum(row => row.UnfilledDemand),
                UnavailableConflictCount = capacityRows.Sum(row => row.UnavailableConflictCount),
                IsOverloaded = capacityRows.Any(row => row.IsOverloaded),
                ActiveActivityCount = active.Count,
                CriticalOrNearCriticalActivityCount = active.Count(IsCriticalOrNearCritical),
                UnallocatedActiveActivityCount = active.Count(row => row.IsMissingAllocation)
            };
            // The flags become the ReviewLabel in this order.
            var flags = new List<string>();
            // Overloaded suppresses "High demand", so a period at 95% that is overloaded shows
            // only "Overloaded".
            if (result.IsOverloaded) flags.Add("Overloaded");
            else if (result.UtilisationPercent >= HighUtilisationPercent) flags.Add("High demand");
            if (result.UnfilledDemand > 0) flags.Add("Unfilled demand");
            if (result.UnavailableConflictCount > 0) flags.Add("Unavailable resources");
            // Needs an active row that is both unallocated and critical or near-critical.
            if (active.Any(row => row.IsMissingAllocation && IsCriticalOrNearCritical(row))) flags.Add("Critical work unallocated");
            // ReviewLabel depends on the other fields, so it is set with a copy once the row is
            // built.
            return result with { ReviewLabel = flags.Count == 0 ? "OK" : string.Join(", ", flags) };
        }).ToList();

        // HighDemandPeriods uses the same test as the first flag, so it counts both overloaded and
        // high-demand periods.
        var summary = new ResourceAwarePlanningSummary
        {
            TotalPlannedResourceDemand = demand.TotalPlannedDemand,
            ActivePlannedActivitiesReviewed = rows.Count,
            ActivitiesWithAllocations = rows.Count(row => !row.IsMissingAllocation),
            ActivitiesWithoutAllocations = rows.Count(row => row.IsMissingAllocation),
            CriticalOrNearCriticalActivitiesWithoutAllocations = rows.Count(row => row.IsMissingAllocation && IsCriticalOrNearCritical(row)),
            HighDemandPeriods = periods.Count(row => row.IsOverloaded || row.UtilisationPercent >= HighUtilisationPercent),
            ActivitiesBlockedByIncompletePredecessors = rows.Count(row => row.IsBlockedByIncompletePredecessor)
        };
        // The warnings are built from the summary and rows before the report exists, because the
        // report holds them.
        var warnings = Warnings(summary, periods, rows);
        var report = new ResourceAwarePlanningReviewReport
        {
            ProjectId = project?.Id,
            ProjectLabel = project is null ? "All projects" : $"{project.ProjectNumber} - {project.Name}",
            DateFrom = from,
            DateTo = to,
            PeriodType = filter.PeriodType,
            Summary = summary,
            Warnings = warnings,
            Periods = periods,
            Activities = rows,
            PeriodCsvText = ReportPackText.Csv(PeriodHeaders, periods.Select(PeriodCells)),
            ActivityCsvText = ReportPackText.Csv(["Activity", "Name", "Planned start", "Planned finish", "Status", "Percent complete", "Float status", "Total float (working days)",
                    "Responsible party", "Location", "Allocations", "Missing allocation", "Blocked", "Notes"],
                rows.Select(row => new[] { row.ActivityCode, row.ActivityName, Date(row.PlannedStart), Date(row.PlannedFinish), row.Status.ToString(),
                    Number(row.PercentComplete), row.FloatStatusLabel, row.TotalFloatWorkingDays?.ToString(CultureInfo.InvariantCulture) ?? "", row.ResponsibleParty,
                    row.LocationContext, row.AllocatedResourceSummary, row.IsMissingAllocation ? "Yes" : "No", row.IsBlockedByIncompletePredecessor ? "Yes" : "No", row.ReviewNotes }))
        };
        // The Markdown reads the finished report, including the warnings and the periods, so it is
        // added last with a copy.
        return report with { MarkdownSummaryText = Markdown(report) };
    }

    /// <summary>
    /// The warnings keep a fixed order, and each one is added only when its condition holds.
    /// </summary>
    private static List<ResourceAwarePlanningWarning> Warnings(ResourceAwarePlanningSummary summary, List<ResourceAwarePlanningPeriodRow> periods, List<ResourceAwarePlanningActivityRow> rows)
    {
        var warnings = new List<ResourceAwarePlanningWarning>();
        void Add(bool when, string code, string message) { if (when) warnings.Add(new ResourceAwarePlanningWarning(code, message)); }
        // With no rows most other activity counts are zero, so this one usually stands alone with
        // any period warnings.
        Add(rows.Count == 0, "NO_ACTIVITIES", "No active planned activities overlap the review period.");
        Add(summary.CriticalOrNearCriticalActivitiesWithoutAllocations > 0, "CRITICAL_UNALLOCATED",
            $"{summary.CriticalOrNearCriticalActivitiesWithoutAllocations} critical or near-critical activity(ies) have no resource allocation.");
        // Counts every unallocated activity, including those already counted under
        // CRITICAL_UNALLOCATED.
        Add(summary.ActivitiesWithoutAllocations > 0, "UNALLOCATED", $"{summary.ActivitiesWithoutAllocations} activity(ies) in the review period have no resource allocation.");
        Add(periods.Any(row => row.IsOverloaded), "OVERLOADED",
            $"{periods.Count(row => row.IsOverloaded)} period(s) need more than the available capacity of capacity-tracked resources.");
        // Unfilled demand is summed over all periods and written with
        // ResourcePlanningMath.Quantity.
        Add(periods.Sum(row => row.UnfilledDemand) > 0, "UNFILLED_DEMAND",
            $"{ResourcePlanningMath.Quantity(periods.Sum(row => row.UnfilledDemand))} unit(s) of resource demand are not covered by assignments.");
        Add(periods.Sum(row => row.UnavailableConflictCount) > 0, "UNAVAILABLE",
            $"{periods.Sum(row => row.UnavailableConflictCount)} allocated resource-day(s) fall on days the resource is unavailable.");
        Add(summary.ActivitiesBlockedByIncompletePredecessors > 0, "BLOCKED",
            $"{summary.ActivitiesBlockedByIncompletePredecessors} activity(ies) have not started and wait on incomplete predecessors.");
        // Counts the rows whose float is null, the same rows noted "Float not calculated".
        Add(rows.Any(row => row.TotalFloatWorkingDays is null), "FLOAT_NOT_CALCULATED",
            $"Float could not be calculated for {rows.Count(row => row.TotalFloatWorkingDays is null)} activity(ies).");
        // Fires only when there is demand and no period has capacity; with no periods at all, All
        // is true, so any demand raises it.
        Add(summary.TotalPlannedResourceDemand > 0 && periods.All(row => row.AvailableCapacity == 0), "NO_CAPACITY",
            "No capacity-tracked resource is planned in the review period, so utilisation cannot be assessed.");
        return warnings;
    }

    /// <summary>
    /// Shared by the CSV and the Markdown table, and must match PeriodCells in order and count,
    /// seventeen columns.
    /// </summary>
    private static readonly string[] PeriodHeaders = ["Period", "Start", "End", "Total", "Labour", "Equipment", "Material", "Subcontractor", "Capacity",
        "Variance", "Utilisation %", "Unfilled", "Conflicts", "Activities", "Critical / near", "Unallocated", "Review"];

    /// <summary>
    /// Dates are ISO, decimals go through Number, and counts use the invariant culture, so the text
    /// does not change with the machine's culture.
    /// </summary>
    private static string[] PeriodCells(ResourceAwarePlanningPeriodRow row) =>
    [
        row.PeriodLabel, Date(row.PeriodStart), Date(row.PeriodEnd), Number(row.TotalAllocatedQuantity), Number(row.LabourAllocatedQuantity),
        Number(row.EquipmentAllocatedQuantity), Number(row.MaterialAllocatedQuantity), Number(row.SubcontractorAllocatedQuantity), Number(row.AvailableCapacity),
        Number(row.Variance), Number(row.UtilisationPercent), Number(row.UnfilledDemand), row.UnavailableConflictCount.ToString(CultureInfo.InvariantCulture),
        row.ActiveActivityCount.ToString(CultureInfo.InvariantCulture), row.CriticalOrNearCriticalActivityCount.ToString(CultureInfo.InvariantCulture),
        row.UnallocatedActiveActivityCount.ToString(CultureInfo.InvariantCulture), row.ReviewLabel
    ];

    /// <summary>
    /// Writes the heading, scope, summary, warnings and a period table; the activity rows appear
    /// only in the activity CSV.
    /// </summary>
    private static string Markdown(ResourceAwarePlanningReviewReport report)
    {
        var text = new StringBuilder();
        var summary = report.Summary;
        text.AppendLine("# Resource-aware planning review").AppendLine()
            .AppendLine($"- Project: {report.ProjectLabel}")
            .AppendLine($"- Review period: {Date(report.DateFrom)} to {Date(report.DateTo)} ({report.PeriodType})")
            .AppendLine("- Reporting only: no resource levelling or date movement.").AppendLine()
            .AppendLine("## Summary").AppendLine()
            .AppendLine($"- Total planned demand: {Number(summary.TotalPlannedResourceDemand)}")
            .AppendLine($"- Activities reviewed: {summary.ActivePlannedActivitiesReviewed}")
            .AppendLine($"- With allocations: {summary.ActivitiesWithAllocations}")
            .AppendLine($"- Without allocations: {summary.ActivitiesWithoutAllocations}")
            .AppendLine($"- Critical/near critical unallocated: {summary.CriticalOrNearCriticalActivitiesWithoutAllocations}")
            .AppendLine($"- High-demand periods: {summary.HighDemandPeriods}")
            .AppendLine($"- Blocked activities: {summary.ActivitiesBlockedByIncompletePredecessors}").AppendLine()
            .AppendLine("## Warnings").AppendLine();
        // An empty list still gives one bullet, so the section is never blank.
        if (report.Warnings.Count == 0) text.AppendLine("- None");
        foreach (var warning in report.Warnings) text.AppendLine($"- **{warning.Code}**: {warning.Message}");
        text.AppendLine().AppendLine("## Periods").AppendLine()
            .AppendLine($"| {string.Join(" | ", PeriodHeaders)} |")
            .AppendLine($"|{string.Concat(PeriodHeaders.Select(_ => "---|"))}");
        // Pipes in cells become "/" so a label cannot split into extra columns.
        foreach (var period in report.Periods) text.AppendLine($"| {string.Join(" | ", PeriodCells(period).Select(cell => cell.Replace("|", "/")))} |");
        return text.ToString();
    }

    /// <summary>
    /// Non-nullable counterpart of ReportPackText.Date with the same ISO format.
    /// </summary>
    private static string Date(DateOnly value) => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Every decimal in the period cells, the activity CSV and the Markdown is written with
    /// ResourcePlanningMath.Quantity.
    /// </summary>
    private static string Number(decimal value) => ResourcePlanningMath.Quantity(value);
}
