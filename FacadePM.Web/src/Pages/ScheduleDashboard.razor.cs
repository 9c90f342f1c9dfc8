/*
 * Backs a schedule dashboard page by turning the page's filter fields into a
 * ScheduleDashboardFilter and fetching a summary from ScheduleDashboardService. On initialization
 * it takes an optional positive projectId from the query string. Each load first refreshes the
 * non-archived project, building, elevation and zone lists, which narrow by project and by the
 * parent selection. An InvalidOperationException from the service clears the summary and keeps its
 * message. Static helpers format percentages, dates, variances, locations and blockers for
 * display.
 */
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

public partial class ScheduleDashboard
{
    private FacadePM.Application.Scheduling.ScheduleDashboardSummary? summary;
    private List<Project> projects = [];
    private List<Building> buildings = [];
    private List<Elevation> elevations = [];
    private List<Zone> zones = [];
    /// <summary>
    /// The default window runs from two weeks before today to six weeks after, and
    /// ResetFiltersAsync restores the same range.
    /// </summary>
    private DateOnly startDate = DateOnly.FromDateTime(DateTime.Today).AddDays(-14);
    private DateOnly finishDate = DateOnly.FromDateTime(DateTime.Today).AddDays(42);
    private string? searchText;
    /// <summary>
    /// Empty means no status filter, because LoadAsync only sets Status when this text parses as an
    /// ActivityStatus.
    /// </summary>
    private string statusFilter = string.Empty;
    /// <summary>
    /// Zero or negative ids mean no selection: LoadAsync maps them to null filter values and the
    /// reference queries skip those conditions.
    /// </summary>
    private int projectId;
    private int buildingId;
    private int elevationId;
    private int zoneId;
    private string? errorMessage;

    private readonly ActivityStatus[] statuses = Enum.GetValues<ActivityStatus>();

    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = null!;

    [Inject]
    private ScheduleDashboardService ScheduleService { get; set; } = null!;

    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }

    protected override async Task OnInitializedAsync()
    {
        // Only a positive query value is used; null, zero or negative leaves the project
        // unselected.
        if (ProjectId is > 0)
        {
            projectId = ProjectId.Value;
        }

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        errorMessage = null;
        // Reference lists reload before the summary so they follow the current selections.
        await LoadReferenceDataAsync();
        var filter = new FacadePM.Application.Scheduling.ScheduleDashboardFilter
        {
            ProjectId = projectId <= 0 ? null : projectId,
            BuildingId = buildingId <= 0 ? null : buildingId,
            ElevationId = elevationId <= 0 ? null : elevationId,
            ZoneId = zoneId <= 0 ? null : zoneId,
            StartDate = startDate,
            FinishDate = finishDate,
            SearchText = searchText
        };

        // Empty or unparsable text leaves Status unset, so no status condition is sent.
        if (Enum.TryParse<ActivityStatus>(statusFilter, out var status))
        {
            filter.Status = status;
        }

        try
        {
            summary = await ScheduleService.GetSummaryAsync(filter);
        }
        catch (InvalidOperationException exception)
        {
            // Only InvalidOperationException is handled here; dropping the summary keeps an
            // earlier result from sitting beside the error.
            summary = null;
            errorMessage = exception.Message;
        }
    }

    private async Task LoadReferenceDataAsync()
    {
        // A fresh context is created for each load and disposed when the method ends.
        await using var db = await DbFactory.CreateDbContextAsync();

        projects = await db.Projects
            .Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ToListAsync();

        var buildingQuery = db.Buildings.Where(building => !building.IsArchived);
        if (projectId > 0) buildingQuery = buildingQuery.Where(building => building.ProjectId == projectId);
        buildings = await buildingQuery.OrderBy(building => building.Name).ToListAsync();

        var elevationQuery = db.Elevations.Include(elevation => elevation.Building)
            .Where(elevation => !elevation.IsArchived && !elevation.Building.IsArchived);
        // Elevations reach a project only through their building, so the project filter walks the
        // included Building.
        if (projectId > 0) elevationQuery = elevationQuery.Where(elevation => elevation.Building.ProjectId == projectId);
        if (buildingId > 0) elevationQuery = elevationQuery.Where(elevation => elevation.BuildingId == buildingId);
        elevations = await elevationQuery.OrderBy(elevation => elevation.Name).ToListAsync();

        var zoneQuery = db.Zones.Include(zone => zone.Elevation).ThenInclude(elevation => elevation.Building)
            .Where(zone => !zone.IsArchived && !zone.Elevation.IsArchived && !zone.Elevation.Building.IsArchived);
        // Zones are narrowed by project through elevation and building, and by the selected
        // elevation, but not directly by the selected building.
        if (projectId > 0) zoneQuery = zoneQuery.Where(zone => zone.Elevation.Building.ProjectId == projectId);
        if (elevationId > 0) zoneQuery = zoneQuery.Where(zone => zone.ElevationId == elevationId);
        zones = await zoneQuery.OrderBy(zone => zone.Name).ToListAsync();
    }

    private async Task ResetFiltersAsync()
    {
        searchText = null;
        projectId = 0;
        // The query-bound property is cleared too, so it no longer carries the old project.
        ProjectId = null;
        buildingId = 0;
        elevationId = 0;
        zoneId = 0;
        statusFilter = string.Empty;
        startDate = DateOnly.FromDateTime(DateTime.Today).AddDays(-14);
        finishDate = DateOnly.FromDateTime(DateTime.Today).AddDays(42);
        await LoadAsync();
    }

    private static string Percent(decimal value) => $"{value:0.##}%";

    private static string DateText(DateOnly? date) => date?.ToString() ?? "Not recorded";

    /// <summary>
    /// For example, 3 gives "+3d", -2 gives "-2d", 0 gives "0d" and null gives "n/a".
    /// </summary>
    private static string VarianceText(int? variance) => variance switch
    {
        null => "n/a",
        > 0 => $"+{variance.Value}d",
        < 0 => $"{variance.Value}d",
        _ => "0d"
    };

    /// <summary>
    /// Blank parts are dropped, so building "A" and zone "Z1" with no elevation give "A / Z1".
    /// </summary>
    private static string LocationText(ScheduleDashboardActivityRow row)
        => string.Join(" / ", new[] { row.BuildingName, row.ElevationName, row.ZoneName }.Where(value => !string.IsNullOrWhiteSpace(value)));

    private static string BlockingSummary(ScheduleDashboardActivityRow row)
    {
        if (!row.IsBlocked)
        {
            // "None" means no predecessors at all, while "No active blockers" means predecessors
            // exist but none block.
            return row.PredecessorDependencies.Count == 0 ? "None" : "No active blockers";
        }

        // Each blocking predecessor is shown as its code and name; a missing predecessor activity
        // leaves just " - ".
        return string.Join("; ", row.BlockingDependencies.Select(dependency =>
            dependency.PredecessorActivity?.ActivityCode + " - " + dependency.PredecessorActivity?.Name));
    }
}
