/*
 * Backs the page for creating a zone. On load it fetches all elevations with their buildings,
 * sorted by building name and then elevation name, and can preset the zone's elevation from the
 * query string. SaveAsync inserts the zone in a new context and goes to the zones page.
 */
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

public partial class CreateZone
{
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [SupplyParameterFromQuery] public int? ElevationId { get; set; }

    /// <summary>
    /// This single instance is filled in by the page and then inserted as is.
    /// </summary>
    private readonly Zone zone = new();
    private List<Elevation> elevations = new();

    protected override async Task OnInitializedAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        elevations = await db.Elevations.Include(e => e.Building).OrderBy(e => e.Building.Name).ThenBy(e => e.Name).ToListAsync();
        // Without the query value, the elevation stays at its default until chosen on the page.
        if (ElevationId.HasValue) zone.ElevationId = ElevationId.Value;
    }

    private async Task SaveAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        db.Zones.Add(zone);
        await db.SaveChangesAsync();
        // The relative path is resolved against the app's base URI.
        Navigation.NavigateTo("zones");
    }
}
