/*
 * Backs a lookahead planning page: it loads non-archived projects, buildings, elevations and zones
 * for the filter lists, turns the current selections into a LookaheadPlanningFilter, and asks
 * LookaheadPlanningService for the activity rows. The selection fields are shared state, with 0
 * meaning no filter. Every reload refreshes the reference lists before querying rows, so each list
 * follows the selections above it. A failed lookahead clears the rows and shows the exception
 * message.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;

namespace FacadePM.Web.Components.Pages;

public partial class LookaheadPlanning
{
    /// <summary>
    /// A new context is created for each load and disposed when LoadReferenceDataAsync returns.
    /// </summary>
    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    [Inject]
    private LookaheadPlanningService LookaheadService { get; set; } = default!;

    /// <summary>
    /// Read from the query string and copied into projectId only when positive, e.g. ?projectId=7
    /// selects project 7 while 0 or a missing value leaves all projects.
    /// </summary>
    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }

    private List<LookaheadActivityRow> rows = new();
    private List<Project> projects = new();
    private List<Building> buildings = new();
    private List<Elevation> elevations = new();
    private List<Zone> zones = new();

    private string searchText;
    /// <summary>
    /// Each id uses 0 for no selection; LoadAsync sends any value of 0 or less to the filter as
    /// null.
    /// </summary>
    private int projectId;
    private int buildingId;
    private int elevationId;
    private int zoneId;

    private DateOnly startDate = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// The default window runs from today to 28 days later.
    /// </summary>
    private DateOnly finishDate = DateOnly.FromDateTime(DateTime.Today).AddDays(28);
    /// <summary>
    /// An empty value fails Enum.TryParse in LoadAsync, so the filter gets no status.
    /// </summary>
    private string statusFilter = string.Empty;
    private readonly ActivityStatus[] statuses = Enum.GetValues<ActivityStatus>();
    private string errorMessage;

    protected override async Task OnInitializedAsync()
    {
        if (ProjectId is > 0)
        {
            projectId = ProjectId.Value;
        }

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        errorMessage = null;
        // The reference lists are rebuilt before the rows so the dropdowns match the current
        // project, building and elevation.
        await LoadReferenceDataAsync();

        var filter = new LookaheadPlanningFilter
        {
            ProjectId = projectId <= 0 ? null : projectId,
            BuildingId = buildingId <= 0 ? null : buildingId,
            ElevationId = elevationId <= 0 ? null : elevationId,
            ZoneId = zoneId <= 0 ? null : zoneId,
            StartDate = startDate,
            FinishDate = finishDate,
            SearchText = searchText
        };

        if (Enum.TryParse(statusFilter, out ActivityStatus status))
        {
            filter.Status = status;
        }

        // Only InvalidOperationException is handled here; any other exception propagates.
        try
        {
            rows = (await LookaheadService.GetLookaheadAsync(filter)).ToList();
        }
        catch (InvalidOperationException ex)
        {
            rows = new List<LookaheadActivityRow>();
            errorMessage = ex.Message;
        }
    }

    private async Task LoadReferenceDataAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();

        projects = await db.Projects
            .Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ToListAsync();

        // Buildings are narrowed only by project; the building selection itself does not restrict
        // this list.
        var buildingQuery = db.Buildings.Where(building => !building.IsArchived);
        if (projectId > 0)
        {
            buildingQuery = buildingQuery.Where(building => building.ProjectId == projectId);
        }

        buildings = await buildingQuery.OrderBy(building => building.Name).ToListAsync();

        // An elevation is hidden when it or its building is archived.
        var elevationQuery = db.Elevations
            .Include(elevation => elevation.Building)
            .Where(elevation => !elevation.IsArchived && !elevation.Building.IsArchived);

        if (projectId > 0)
        {
            elevationQuery = elevationQuery.Where(elevation => elevation.Building.ProjectId == projectId);
        }

        if (buildingId > 0)
        {
            elevationQuery = elevationQuery.Where(elevation => elevation.BuildingId == buildingId);
        }

        elevations = await elevationQuery.OrderBy(elevation => elevation.Name).ToListAsync();

        // Zones are narrowed by project and elevation, not by buildingId directly.
        var zoneQuery = db.Zones
            .Include(zone => zone.Elevation)
            .ThenInclude(elevation => elevation.Building)
            .Where(zone => !zone.IsArchived && !zone.Elevation.IsArchived && !zone.Elevation.Building.IsArchived);

        if (projectId > 0)
        {
            zoneQuery = zoneQuery.Where(zone => zone.Elevation.Building.ProjectId == projectId);
        }

        if (elevationId > 0)
        {
            zoneQuery = zoneQuery.Where(zone => zone.ElevationId == elevationId);
        }

        zones = await zoneQuery.OrderBy(zone => zone.Name).ToListAsync();
    }

    private async Task ResetFiltersAsync()
    {
        searchText = null;
        projectId = 0;
        // The query parameter copy is cleared along with projectId.
        ProjectId = null;
        buildingId = 0;
        elevationId = 0;
        zoneId = 0;
        statusFilter = string.Empty;
        startDate = DateOnly.FromDateTime(DateTime.Today);
        finishDate = startDate.AddDays(28);
        await LoadAsync();
    }

    private static string LocationText(FacadeActivity activity)
    {
        var zone = activity.Zone;
        var elevation = zone?.Elevation;
        var building = elevation?.Building;

        // Missing or blank parts are skipped, e.g. a zone Z1 with elevation East but no building
        // gives "East / Z1". A null zone gives an empty string.
        return string.Join(" / ", new[] { building?.Name, elevation?.Name, zone?.Name }
            .Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    private static string PredecessorSummary(LookaheadActivityRow row)
    {
        if (row.PredecessorDependencies.Count == 0)
        {
            return "None";
        }

        // Each entry reads as code, type and lag, e.g. code A100 with lag 2 gives "A100 (type, lag
        // 2)". A missing predecessor leaves the code empty.
        return string.Join("; ", row.PredecessorDependencies.Select(dependency =>
            $"{dependency.PredecessorActivity?.ActivityCode} ({dependency.DependencyType}, lag {dependency.LagDays})"));
    }
}
