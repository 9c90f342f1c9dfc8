/*
 * Backs a Blazor page that lists facade elevations with their building and project, filtered by
 * project, building, archive state and a search term held in component fields. LoadAsync opens a
 * fresh context per call and reloads the project and building pick lists along with the filtered
 * elevation list. Archiving and resetting filters both change state and then call LoadAsync, so
 * the page shows database state after each action.
 */
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

public partial class Elevations
{
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;
    private List<Elevation> elevations = new();
    private List<Project> projects = new();
    private List<Building> buildings = new();
    private string? searchText;
    /// <summary>
    /// A value of 0 in projectId or buildingId means no filter, because LoadAsync only filters on
    /// values above zero.
    /// </summary>
    private int projectId;
    private int buildingId;
    private bool showArchived;

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();

        projects = await db.Projects
            .Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ToListAsync();

        buildings = await db.Buildings
            .Include(building => building.Project)
            .Where(building => !building.IsArchived)
            .OrderBy(building => building.Project.ProjectNumber)
            .ThenBy(building => building.Name)
            .ToListAsync();

        // Each elevation is loaded with its Building and that building's Project for display.
        IQueryable<Elevation> query = db.Elevations
            .Include(e => e.Building)
            .ThenInclude(b => b.Project);
        if (!showArchived)
            query = query.Where(elevation => !elevation.IsArchived);
        if (buildingId > 0)
            query = query.Where(elevation => elevation.BuildingId == buildingId);
        // The filters combine, so projectId 3 with buildingId 7 yields nothing if building 7
        // belongs to another project.
        if (projectId > 0)
            query = query.Where(elevation => elevation.Building != null && elevation.Building.ProjectId == projectId);
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // Trimming lets a term such as " North " match "North".
            var term = searchText.Trim();
            query = query.Where(elevation =>
                elevation.Name.Contains(term) || elevation.Orientation.Contains(term) 
                || (elevation.Description != null && elevation.Description.Contains(term)));
        }
        elevations = await query
            .OrderBy(e => e.Building.Name)
            .ThenBy(e => e.Name)
            .ToListAsync();
    }

    /// <summary>
    /// Archiving sets a flag and a UTC timestamp rather than deleting the row. An unknown id skips
    /// the save but still reloads.
    /// </summary>
    private async Task ArchiveAsync(int id)
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        var e = await db.Elevations.FindAsync(id);
        if (e is not null)
        {
            e.IsArchived = true;
            e.ArchivedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }
        await LoadAsync();
    }

    private async Task ResetFiltersAsync()
    {
        // These are the fields' initial values, so archived rows are hidden again.
        searchText = null;
        projectId = 0;
        buildingId = 0;
        showArchived = false;
        await LoadAsync();
    }
}
