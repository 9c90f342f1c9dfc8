/*
 * Lists facade work zones under a filter panel and lets the user open a zone for editing or
 * archive it. All data comes from LoadAsync, which runs on first initialization, on Apply, after
 * Reset and after each archive. It refills the three dropdown lookup lists and the zone list from
 * a new database context. The filter controls only write this page's fields, so a changed filter
 * has no effect until one of those calls reloads. The render methods only read the fields, and a
 * zero id in any dropdown means no filter at that level.
 */
using System.Linq.Expressions;
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

/// <summary>
/// The render-mode attribute below is the nested class at the end of this type. It makes the page
/// an interactive server component, which the onclick and ValueChanged callbacks need in order to
/// reach this instance.
/// </summary>
[Route("/zones")]
[Zones.InteractiveServerRenderMode]
public class Zones : ComponentBase
{
    /// <summary>
    /// Each of LoadAsync and ArchiveAsync creates its own context from this factory and disposes it
    /// when the method ends, so no context is held between calls.
    /// </summary>
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = null!;

    /// <summary>
    /// These lists are filled by LoadAsync and start empty, so a render before the first load
    /// finishes shows the empty-state message.
    /// </summary>
    private List<Zone> zones = new();
    private List<Project> projects = new();
    private List<Building> buildings = new();
    private List<Elevation> elevations = new();
    private string? searchText;
    /// <summary>
    /// These are the selected filter ids. The value 0 is the "All" option, and LoadAsync skips any
    /// filter whose id is not above 0.
    /// </summary>
    private int projectId;
    private int buildingId;
    private int elevationId;
    /// <summary>
    /// When false, LoadAsync excludes archived zones. When true, archived and active zones are
    /// listed together.
    /// </summary>
    private bool showArchived;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, nameof(PageTitle.ChildContent), (RenderFragment)(title => title.AddContent(0, "Zones")));
        builder.CloseComponent();

        builder.AddMarkupContent(2, "\n\n<header class=\"page-header\"><div><h1>Zones</h1><p>Facade work zones by elevation, levels, and gridlines.</p></div>\n    <a class=\"button\" href=\"zones/create\">New zone</a></header>\n\n");

        // Regions give the filter and table builders their own sequence-number scopes, so each can
        // number from 0 without clashing with this method's numbers.
        builder.OpenRegion(3);
        BuildFilters(builder);
        builder.CloseRegion();

        // The message replaces the table whenever the loaded list is empty, including when the
        // filters match nothing. The filters stay rendered above it so they can still be changed
        // or reset.
        if (zones.Count == 0)
        {
            builder.AddMarkupContent(4, "<p class=\"empty-state\">No zones yet. Add zones under elevations.</p>");
            return;
        }

        builder.OpenRegion(5);
        BuildZoneTable(builder);
        builder.CloseRegion();
    }

    private void BuildFilters(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "summary-panel");
        builder.AddMarkupContent(2, "<h2>Filters</h2>\n    ");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "form-panel");

        builder.OpenElement(5, "label");
        builder.AddContent(6, "Search ");
        builder.OpenComponent<InputText>(7);
        builder.AddComponentParameter(8, nameof(InputText.Value), searchText);
        // A changed value only updates searchText. The query is not rerun until Apply or Reset.
        builder.AddComponentParameter(9, nameof(InputText.ValueChanged), EventCallback.Factory.Create<string?>(this, value => searchText = value));
        builder.AddComponentParameter(10, nameof(InputText.ValueExpression), (Expression<Func<string?>>)(() => searchText));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n        ");

        // Each select gets a setter and an expression for the same field, so the InputSelect
        // writes the chosen id back and knows which field it is bound to. Option values are entity
        // ids, and the added 0 option stands for "All".
        BuildFilterSelect(builder, 12, "Project ", projectId, value => projectId = value, () => projectId, options =>
        {
            options.AddMarkupContent(0, "<option value=\"0\">All projects</option>");
            foreach (var project in projects)
            {
                options.OpenElement(1, "option");
                options.AddAttribute(2, "value", project.Id);
                options.AddContent(3, project.ProjectNumber);
                options.AddContent(4, " - ");
                options.AddContent(5, project.Name);
                options.CloseElement();
            }
        });
        builder.AddMarkupContent(13, "\n        ");

        BuildFilterSelect(builder, 14, "Building ", buildingId, value => buildingId = value, () => buildingId, options =>
        {
            options.AddMarkupContent(0, "<option value=\"0\">All buildings</option>");
            foreach (var building in buildings)
            {
                options.OpenElement(1, "option");
                options.AddAttribute(2, "value", building.Id);
                // The label reads as project number, " - ", then name. The ?. leaves the number
                // part empty if a building's Project is null.
                options.AddContent(3, building.Project?.ProjectNumber);
                options.AddContent(4, " - ");
                options.AddContent(5, building.Name);
                options.CloseElement();
            }
        });
        builder.AddMarkupContent(15, "\n        ");

        BuildFilterSelect(builder, 16, "Elevation ", elevationId, value => elevationId = value, () => elevationId, options =>
        {
            options.AddMarkupContent(0, "<option value=\"0\">All elevations</option>");
            foreach (var elevation in elevations)
            {
                options.OpenElement(1, "option");
                options.AddAttribute(2, "value", elevation.Id);
                options.AddContent(3, elevation.Building?.Name);
                options.AddContent(4, " / ");
                options.AddContent(5, elevation.Name);
                options.CloseElement();
            }
        });
        builder.AddMarkupContent(17, "\n        ");

        builder.OpenElement(18, "label");
        builder.AddAttribute(19, "class", "checkbox-label");
        builder.OpenComponent<InputCheckbox>(20);
        builder.AddComponentParameter(21, nameof(InputCheckbox.Value), showArchived);
        builder.AddComponentParameter(22, nameof(InputCheckbox.ValueChanged), EventCallback.Factory.Create<bool>(this, value => showArchived = value));
        builder.AddComponentParameter(23, nameof(InputCheckbox.ValueExpression), (Expression<Func<bool>>)(() => showArchived));
        builder.CloseComponent();
        builder.AddContent(24, " Show archived");
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n        ");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "form-actions");
        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "type", "button");
        // Apply reloads with whatever the filter fields hold at click time.
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddContent(31, "Apply");
        builder.CloseElement();
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "type", "button");
        builder.AddAttribute(34, "class", "secondary-button");
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFiltersAsync));
        builder.AddContent(36, "Reset");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Each dropdown is wrapped in a region opened at the caller's sequence number. This lets the
    /// three calls reuse inner numbers 0 to 6 while staying distinct to the diff. The caption and
    /// the InputSelect sit inside one label.
    /// </summary>
    private void BuildFilterSelect(RenderTreeBuilder builder, int sequence, string caption, int value,
        Action<int> setValue, Expression<Func<int>> valueExpression, RenderFragment options)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddContent(1, caption);
        builder.OpenComponent<InputSelect<int>>(2);
        builder.AddComponentParameter(3, nameof(InputSelect<int>.Value), value);
        builder.AddComponentParameter(4, nameof(InputSelect<int>.ValueChanged), EventCallback.Factory.Create<int>(this, setValue));
        builder.AddComponentParameter(5, nameof(InputSelect<int>.ValueExpression), valueExpression);
        builder.AddComponentParameter(6, nameof(InputSelect<int>.ChildContent), options);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void BuildZoneTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "data-table");
        builder.AddMarkupContent(2, "<thead><tr><th>Name</th><th>Elevation</th><th>Levels</th><th>Gridlines</th><th></th></tr></thead>\n        ");
        builder.OpenElement(3, "tbody");

        // Rows carry no keys, so the diff matches them to earlier rows by position across reloads.
        foreach (var zone in zones)
        {
            builder.OpenElement(4, "tr");

            builder.OpenElement(5, "td");
            builder.AddContent(6, zone.Name);
            builder.AddContent(7, " ");
            // The "(Archived)" suffix only appears when showArchived was on at the last load,
            // because otherwise archived zones are filtered out.
            builder.AddContent(8, zone.IsArchived ? "(Archived)" : "");
            builder.CloseElement();
            builder.AddMarkupContent(9, "\n                    ");

            builder.OpenElement(10, "td");
            builder.AddContent(11, zone.Elevation?.Building?.Name);
            builder.AddContent(12, " / ");
            builder.AddContent(13, zone.Elevation?.Name);
            builder.CloseElement();
            builder.AddMarkupContent(14, "\n                    ");

            builder.OpenElement(15, "td");
            // Levels and gridlines are stored text shown as ranges. For example, LevelFrom "L2"
            // and LevelTo "L5" render as "L2 to L5".
            builder.AddContent(16, zone.LevelFrom);
            builder.AddContent(17, " to ");
            builder.AddContent(18, zone.LevelTo);
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n                    ");

            builder.OpenElement(20, "td");
            builder.AddContent(21, zone.GridlineFrom);
            builder.AddContent(22, " to ");
            builder.AddContent(23, zone.GridlineTo);
            builder.CloseElement();
            builder.AddMarkupContent(24, "\n                    ");

            builder.OpenElement(25, "td");
            builder.AddAttribute(26, "class", "row-actions");
            builder.OpenElement(27, "a");
            builder.AddAttribute(28, "href", $"zones/{zone.Id}/edit");
            builder.AddContent(29, "Edit");
            builder.CloseElement();
            // An already archived zone offers only Edit. The lambda captures this iteration's
            // zone, so each button archives its own row's id.
            if (!zone.IsArchived)
            {
                builder.OpenElement(30, "button");
                builder.AddAttribute(31, "type", "button");
                builder.AddAttribute(32, "class", "secondary-button");
                builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ArchiveAsync(zone.Id)));
                builder.AddContent(34, "Archive");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The first load uses the fields' starting values: no search, all ids 0, and archived zones
    /// hidden.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // A new context is created for each load. It is disposed when the method returns, after
        // every query here has completed.
        await using var db = await DbFactory.CreateDbContextAsync();

        // The dropdown lookups always leave out archived projects, buildings and elevations,
        // whatever showArchived says, and they are reloaded on every call.
        projects = await db.Projects.Where(project => !project.IsArchived).OrderBy(project => project.ProjectNumber).ToListAsync();
        buildings = await db.Buildings.Include(building => building.Project).Where(building => !building.IsArchived)
            .OrderBy(building => building.Project.ProjectNumber).ThenBy(building => building.Name).ToListAsync();
        elevations = await db.Elevations.Include(elevation => elevation.Building).Where(elevation => !elevation.IsArchived)
            .OrderBy(elevation => elevation.Building.Name).ThenBy(elevation => elevation.Name).ToListAsync();

        // The include chain loads each zone's elevation, building and project. This lets the table
        // read building and elevation names after the context is disposed.
        var query = db.Zones
            .Include(z => z.Elevation).ThenInclude(e => e!.Building).ThenInclude(b => b!.Project)
            .AsQueryable();

        // Each active filter adds another Where, so the filters combine with AND. For example,
        // elevation 7 with building 3 returns only zones on elevation 7 whose elevation belongs to
        // building 3, and returns nothing otherwise.
        if (!showArchived)
        {
            query = query.Where(zone => !zone.IsArchived);
        }

        if (elevationId > 0)
        {
            query = query.Where(zone => zone.ElevationId == elevationId);
        }

        if (buildingId > 0)
        {
            query = query.Where(zone => zone.Elevation != null && zone.Elevation.BuildingId == buildingId);
        }

        if (projectId > 0)
        {
            query = query.Where(zone => zone.Elevation != null
                && zone.Elevation.Building != null
                && zone.Elevation.Building.ProjectId == projectId);
        }

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // The search term is trimmed, so "  L3 " searches for "L3". That term matches any zone
            // whose name, levels, gridlines or description contain it. Description is checked for
            // null first because it is optional.
            var term = searchText.Trim();
            query = query.Where(zone => zone.Name.Contains(term)
                || zone.LevelFrom.Contains(term)
                || zone.LevelTo.Contains(term)
                || zone.GridlineFrom.Contains(term)
                || zone.GridlineTo.Contains(term)
                || (zone.Description != null && zone.Description.Contains(term)));
        }

        // Results are sorted by building name, then zone name. The ! only quiets nullability
        // checks inside the expression, which EF translates to SQL.
        zones = await query
            .OrderBy(z => z.Elevation!.Building!.Name)
            .ThenBy(z => z.Name)
            .ToListAsync();
    }

    private async Task ArchiveAsync(int id)
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        // FindAsync looks the zone up by primary key. An unknown id skips the update but still
        // triggers the reload below.
        var zone = await db.Zones.FindAsync(id);
        if (zone is not null)
        {
            zone.IsArchived = true;
            // The archive time is recorded in UTC.
            zone.ArchivedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }

        // The reload applies the current filters. With showArchived off, the archived row drops
        // out of the list. With it on, the row stays, shows the "(Archived)" suffix and loses its
        // Archive button.
        await LoadAsync();
    }

    private async Task ResetFiltersAsync()
    {
        // These are the same defaults the fields start with, followed by a reload.
        searchText = null;
        projectId = 0;
        buildingId = 0;
        elevationId = 0;
        showArchived = false;
        await LoadAsync();
    }

    /// <summary>
    /// This lets the class-level attribute name a render mode. Its Mode makes the page run as an
    /// interactive server component.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
