/*
 * Loads one project by the route id, together with its buildings, their elevations and zones, and
 * its activities, then renders it as a header, four count metrics, a building and elevation tree,
 * and an activity table. OnInitializedAsync writes either the project field or the errorMessage
 * field, and BuildRenderTree reads only those two fields. The render checks the error first, then
 * a null project, and only then draws the full view. While loading is still pending, project is
 * null, so a render at that moment shows the not-found message.
 */
using System.Linq;
using System.Threading.Tasks;
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

/// <summary>
/// The int constraint means a non-numeric segment such as /projects/abc does not match this page at
/// all.
/// </summary>
[Route("/projects/{Id:int}")]
public class ProjectDetails : ComponentBase
{
    /// <summary>
    /// Null before loading finishes, when no row has the given Id, and after a load failure.
    /// </summary>
    private Project project;
    /// <summary>
    /// Set only by the catch block, and it takes precedence over the project in rendering.
    /// </summary>
    private string errorMessage;

    [Parameter] public int Id { get; set; }

    /// <summary>
    /// A new context is created for each load and disposed right after the query, so no context
    /// outlives OnInitializedAsync.
    /// </summary>
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The numeric arguments are sequence numbers that Blazor's diffing matches across renders,
        // so each source position keeps one fixed number even inside loops.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Project Details")));
        builder.CloseComponent();

        // Returning here skips every other section, so a failed load shows only the error
        // paragraph.
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(3, "p");
            builder.AddAttribute(4, "class", "error-state");
            builder.AddContent(5, errorMessage);
            builder.CloseElement();
            return;
        }

        // Reached after a successful query that matched no row, or before the query has completed.
        if (project == null)
        {
            builder.AddMarkupContent(6, "<p class=\"empty-state\">Project not found.</p>");
            return;
        }

        builder.OpenElement(7, "header");
        builder.AddAttribute(8, "class", "page-header");
        builder.OpenElement(9, "div");
        builder.OpenElement(10, "h1");
        builder.AddContent(11, project.Name);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n            ");
        builder.OpenElement(13, "p");
        builder.AddContent(14, project.ProjectNumber);
        builder.AddMarkupContent(15, " · ");
        builder.AddContent(16, project.ClientName);
        builder.AddMarkupContent(17, " · ");
        builder.AddContent(18, project.Location);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n        ");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "header-actions");
        builder.OpenElement(22, "a");
        builder.AddAttribute(23, "class", "button");
        // Both links are relative, so they resolve against the app's base address rather than the
        // current /projects/{Id} path.
        builder.AddAttribute(24, "href", $"buildings/create?projectId={project.Id}");
        builder.AddContent(25, "Add building");
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n            ");
        builder.OpenElement(27, "a");
        builder.AddAttribute(28, "class", "button secondary");
        builder.AddAttribute(29, "href", $"projects/{project.Id}/edit");
        builder.AddContent(30, "Edit");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // These totals only count rows loaded through the Include chain below, for example two
        // buildings with 3 and 2 elevations give 5, and zones are then summed over all five
        // elevations.
        var elevationCount = project.Buildings.Sum(b => b.Elevations.Count);
        var zoneCount = project.Buildings.SelectMany(b => b.Elevations).Sum(e => e.Zones.Count);

        builder.OpenElement(31, "section");
        builder.AddAttribute(32, "class", "metric-grid");
        builder.OpenElement(33, "article");
        builder.AddAttribute(34, "class", "metric");
        builder.AddMarkupContent(35, "<span>Buildings</span>");
        builder.OpenElement(36, "strong");
        // Counts come straight from the loaded collections, so a project with no buildings shows 0
        // here and the empty-state message in the structure panel.
        builder.AddContent(37, project.Buildings.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n        ");
        builder.OpenElement(39, "article");
        builder.AddAttribute(40, "class", "metric");
        builder.AddMarkupContent(41, "<span>Elevations</span>");
        builder.OpenElement(42, "strong");
        builder.AddContent(43, elevationCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n        ");
        builder.OpenElement(45, "article");
        builder.AddAttribute(46, "class", "metric");
        builder.AddMarkupContent(47, "<span>Zones</span>");
        builder.OpenElement(48, "strong");
        builder.AddContent(49, zoneCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n        ");
        builder.OpenElement(51, "article");
        builder.AddAttribute(52, "class", "metric");
        builder.AddMarkupContent(53, "<span>Activities</span>");
        builder.OpenElement(54, "strong");
        builder.AddContent(55, project.Activities.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(56, "section");
        builder.AddAttribute(57, "class", "summary-panel");
        builder.AddMarkupContent(58, "<h2>Facade structure</h2>");
        // An empty project shows a message instead of an empty list element.
        if (project.Buildings.Count == 0)
        {
            builder.AddMarkupContent(59, "<p class=\"empty-state\">No buildings have been added to this project.</p>");
        }
        else
        {
            builder.OpenElement(60, "ul");
            builder.AddAttribute(61, "class", "tree-list");
            // Buildings and, inside each, elevations are sorted by name only for display, and the
            // loaded collections are left unchanged.
            foreach (var building in project.Buildings.OrderBy(b => b.Name))
            {
                builder.OpenElement(62, "li");
                builder.OpenElement(63, "strong");
                builder.AddContent(64, building.Name);
                builder.CloseElement();
                builder.AddMarkupContent(65, "\n                        ");
                builder.OpenElement(66, "span");
                builder.AddContent(67, building.Elevations.Count);
                builder.AddContent(68, " elevations");
                builder.CloseElement();
                builder.AddMarkupContent(69, "\n                        ");
                // The nested list is opened even when a building has no elevations, leaving an
                // empty inner list under that building.
                builder.OpenElement(70, "ul");
                foreach (var elevation in building.Elevations.OrderBy(e => e.Name))
                {
                    builder.OpenElement(71, "li");
                    builder.AddContent(72, elevation.Name);
                    builder.AddContent(73, " (");
                    builder.AddContent(74, elevation.Orientation);
                    builder.AddMarkupContent(75, ") · ");
                    // Shows the zones of this elevation only, while the metric above sums zones
                    // across the whole project.
                    builder.AddContent(76, elevation.Zones.Count);
                    builder.AddContent(77, " zones");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(78, "section");
        builder.AddAttribute(79, "class", "summary-panel");
        builder.AddMarkupContent(80, "<h2>Activities</h2>");
        if (project.Activities.Count == 0)
        {
            builder.AddMarkupContent(81, "<p class=\"empty-state\">No activities have been added to this project.</p>");
        }
        else
        {
            builder.OpenElement(82, "table");
            builder.AddAttribute(83, "class", "data-table");
            builder.AddMarkupContent(84, "<thead><tr><th>Code</th><th>Name</th><th>Status</th><th>Complete</th></tr></thead>\n                ");
            builder.OpenElement(85, "tbody");
            // Rows are sorted by activity code, so the table order does not depend on database
            // order.
            foreach (var activity in project.Activities.OrderBy(a => a.ActivityCode))
            {
                builder.OpenElement(86, "tr");
                builder.OpenElement(87, "td");
                builder.AddContent(88, activity.ActivityCode);
                builder.CloseElement();
                builder.AddMarkupContent(89, "\n                            ");
                builder.OpenElement(90, "td");
                builder.AddContent(91, activity.Name);
                builder.CloseElement();
                builder.AddMarkupContent(92, "\n                            ");
                builder.OpenElement(93, "td");
                builder.AddContent(94, activity.Status);
                builder.CloseElement();
                builder.AddMarkupContent(95, "\n                            ");
                builder.OpenElement(96, "td");
                // The value is written followed by a literal percent sign, so 40 renders as 40%.
                builder.AddContent(97, activity.PercentComplete);
                builder.AddContent(98, "%");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Runs once per component instance, so the shown data reflects the Id present at first
    /// initialization.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // The context is disposed when this block ends, which is why every collection the
            // render needs is loaded eagerly in the single query below.
            await using var db = await DbFactory.CreateDbContextAsync();
            // FirstOrDefaultAsync yields null when no project has this Id, which leads to the
            // not-found message rather than an error.
            project = await db.Projects
                .Include(p => p.Buildings)
                .ThenInclude(b => b.Elevations)
                .ThenInclude(e => e.Zones)
                .Include(p => p.Activities)
                .FirstOrDefaultAsync(p => p.Id == Id);
        }
        catch
        {
            // Any exception from creating the context or running the query is caught here, project
            // stays null, and only this fixed message is shown, without exception details.
            errorMessage = "Project details could not be loaded.";
        }
    }
}
