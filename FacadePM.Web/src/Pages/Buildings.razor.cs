/*
 * A Blazor page lists buildings with their project, filtered by search text, project and archived
 * state, and lets each unarchived row be archived. BuildRenderTree draws the filter panel, then an
 * error, an empty message or the results table from the component's fields. The filter inputs only
 * write those fields, and the list is rebuilt from the database only when LoadAsync runs: on first
 * initialization, on Apply, on Reset and after an archive. Each load or archive opens its own
 * short-lived context from the injected factory and disposes it when done.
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

[Route("/buildings")]
[InteractiveServerRenderMode]
public class Buildings : ComponentBase
{
    /// <summary>
    /// A factory is used so each operation gets a fresh context instead of one context held for the
    /// whole life of the page.
    /// </summary>
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    /// <summary>
    /// Rows shown in the table, replaced by each successful LoadAsync; when a load fails, the
    /// previous rows stay in place.
    /// </summary>
    private List<Building> buildings = new();
    /// <summary>
    /// Active projects for the dropdown, reloaded on every LoadAsync.
    /// </summary>
    private List<Project> projects = new();
    private string? errorMessage;
    private string? searchText;
    /// <summary>
    /// Zero means no project filter, matching the "All projects" option value; LoadAsync filters
    /// only when this is greater than zero.
    /// </summary>
    private int projectId;
    /// <summary>
    /// Off by default, so archived buildings are hidden unless the box is ticked.
    /// </summary>
    private bool showArchived;

    /// <summary>
    /// The integer passed to each builder call is a sequence number that lets Blazor match frames
    /// between renders; inside the loops the same numbers repeat for each row, and each position
    /// keeps its own fixed number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Buildings")));
        builder.CloseComponent();

        builder.AddMarkupContent(3, "<header class=\"page-header\"><div><h1>Buildings</h1>\n        <p>Project buildings used to organize facade elevations.</p></div>\n    <a class=\"button\" href=\"buildings/create\">New building</a></header>\n\n");

        builder.OpenElement(4, "section");
        builder.AddAttribute(5, "class", "summary-panel");
        builder.AddMarkupContent(6, "<h2>Filters</h2>\n    ");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "form-panel");

        builder.OpenElement(9, "label");
        builder.AddContent(10, "Search ");
        builder.OpenComponent<InputText>(11);
        builder.AddComponentParameter(12, "Value", searchText);
        // The callback only stores the value; the list does not change until Apply calls
        // LoadAsync.
        builder.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<string?>(this, value => { searchText = value; }));
        builder.AddComponentParameter(14, "ValueExpression", (Expression<Func<string?>>)(() => searchText));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(15, "label");
        builder.AddContent(16, "Project ");
        builder.OpenComponent<InputSelect<int>>(17);
        builder.AddComponentParameter(18, "Value", projectId);
        builder.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { projectId = value; }));
        builder.AddComponentParameter(20, "ValueExpression", (Expression<Func<int>>)(() => projectId));
        builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(options =>
        {
            options.AddMarkupContent(22, "<option value=\"0\">All projects</option>");
            // Only non-archived projects are listed, so a building whose project is archived can
            // still appear in the table without its project being selectable here.
            foreach (var project in projects)
            {
                options.OpenElement(23, "option");
                options.AddAttribute(24, "value", project.Id);
                options.AddContent(25, project.ProjectNumber);
                options.AddContent(26, " - ");
                options.AddContent(27, project.Name);
                options.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(28, "label");
        builder.AddAttribute(29, "class", "checkbox-label");
        builder.OpenComponent<InputCheckbox>(30);
        builder.AddComponentParameter(31, "Value", showArchived);
        builder.AddComponentParameter(32, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { showArchived = value; }));
        builder.AddComponentParameter(33, "ValueExpression", (Expression<Func<bool>>)(() => showArchived));
        builder.CloseComponent();
        builder.AddContent(34, " Show archived");
        builder.CloseElement();

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "form-actions");
        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "type", "button");
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddContent(40, "Apply");
        builder.CloseElement();
        builder.OpenElement(41, "button");
        builder.AddAttribute(42, "type", "button");
        builder.AddAttribute(43, "class", "secondary-button");
        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFiltersAsync));
        builder.AddContent(45, "Reset");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // An error message wins over both the table and the empty message; the empty message also
        // shows when filters match nothing.
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(46, "p");
            builder.AddAttribute(47, "class", "error-state");
            builder.AddContent(48, errorMessage);
            builder.CloseElement();
        }
        else if (buildings.Count == 0)
        {
            builder.AddMarkupContent(49, "<p class=\"empty-state\">No buildings yet. Add a building under a project.</p>");
        }
        else
        {
            builder.OpenElement(50, "table");
            builder.AddAttribute(51, "class", "data-table");
            builder.AddMarkupContent(52, "<thead><tr><th>Name</th><th>Project</th><th>Description</th><th></th></tr></thead>\n        ");
            builder.OpenElement(53, "tbody");
            foreach (var building in buildings)
            {
                builder.OpenElement(54, "tr");

                builder.OpenElement(55, "td");
                builder.AddContent(56, building.Name);
                builder.CloseElement();

                builder.OpenElement(57, "td");
                // The null-conditional leaves the cell blank if Project was not loaded.
                builder.AddContent(58, building.Project?.ProjectNumber);
                builder.CloseElement();

                builder.OpenElement(59, "td");
                builder.AddContent(60, building.Description);
                builder.AddContent(61, " ");
                builder.AddContent(62, building.IsArchived ? "(Archived)" : "");
                builder.CloseElement();

                builder.OpenElement(63, "td");
                builder.AddAttribute(64, "class", "row-actions");
                builder.OpenElement(65, "a");
                builder.AddAttribute(66, "href", $"buildings/{building.Id}/edit");
                builder.AddContent(67, "Edit");
                builder.CloseElement();
                if (!building.IsArchived)
                {
                    builder.OpenElement(68, "button");
                    builder.AddAttribute(69, "type", "button");
                    builder.AddAttribute(70, "class", "secondary-button");
                    // The foreach variable is a new variable for each iteration, so each button's
                    // lambda archives its own row's Id.
                    builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ArchiveAsync(building.Id)));
                    builder.AddContent(72, "Archive");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    /// <summary>
    /// Clears any earlier error first, so a successful reload hides it; any exception is caught and
    /// replaced by one generic message.
    /// </summary>
    private async Task LoadAsync()
    {
        errorMessage = null;
        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();
            projects = await db.Projects
                .Where(project => !project.IsArchived)
                .OrderBy(project => project.ProjectNumber)
                .ToListAsync();

            // Project is included so the table can show each building's project number and the
            // sort can use it.
            var query = db.Buildings
                .Include(b => b.Project)
                .AsQueryable();

            if (!showArchived)
            {
                query = query.Where(building => !building.IsArchived);
            }

            if (projectId > 0)
            {
                query = query.Where(building => building.ProjectId == projectId);
            }

            if (!string.IsNullOrWhiteSpace(searchText))
            {
                // The text is trimmed before matching, so surrounding spaces do not block a match;
                // a value of only whitespace applies no search at all.
                var term = searchText.Trim();
                // Description is checked for null because it may be absent; a building matches if
                // either field contains the term.
                query = query.Where(building =>
                    building.Name.Contains(term) ||
                    (building.Description != null && building.Description.Contains(term)));
            }

            // Sorted by project number, then name, so buildings of the same project sit together.
            buildings = await query
                .OrderBy(b => b.Project.ProjectNumber)
                .ThenBy(b => b.Name)
                .ToListAsync();
        }
        catch (Exception)
        {
            errorMessage = "Buildings could not be loaded.";
        }
    }

    /// <summary>
    /// FindAsync looks the building up by key; if none is found, nothing is saved but the list is
    /// still reloaded.
    /// </summary>
    private async Task ArchiveAsync(int id)
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        var building = await db.Buildings.FindAsync(id);
        if (building is not null)
        {
            building.IsArchived = true;
            // The archive time is stored in UTC alongside the flag.
            building.ArchivedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }

        // Reloads with the current filters, so the archived row disappears unless Show archived is
        // ticked.
        await LoadAsync();
    }

    /// <summary>
    /// Restores the same defaults the fields start with, then reloads.
    /// </summary>
    private async Task ResetFiltersAsync()
    {
        searchText = null;
        projectId = 0;
        showArchived = false;
        await LoadAsync();
    }

    /// <summary>
    /// Supplies the InteractiveServer render mode for the page, so its event handlers run over the
    /// server connection.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
