/*
 * Lists facade activities at /activities and lets the user filter them by project, zone, status,
 * type, free-text search and archived state, and archive single rows. The render tree binds each
 * filter control to a private field, but the list is only re-queried when LoadAsync runs: on first
 * initialization, on Apply, after Reset and after an archive. LoadAsync seeds the filters once
 * from the query string and then reloads the projects and zones offered in the dropdowns. It then
 * builds one combined query for the activity rows. Every database call opens its own short-lived
 * context from the injected factory.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;

namespace FacadePM.Web.Components.Pages;

[Route("/activities")]
[Activities.InteractiveServerMode]
public class Activities : ComponentBase
{
    /// <summary>
    /// A factory rather than a single context, so each load or archive gets a fresh context that is
    /// disposed when the method ends.
    /// </summary>
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;
    private List<FacadeActivity> activities = new();
    private List<Project> projects = new();
    private List<Zone> zones = new();
    private string? searchText;
    /// <summary>
    /// Zero stands for "all projects", matching the first dropdown option; LoadAsync only filters
    /// when the value is above zero.
    /// </summary>
    private int projectId;
    private int zoneId;
    private bool showArchived;
    /// <summary>
    /// An empty string means no status filter, because Enum.TryParse fails on it and LoadAsync then
    /// adds no condition.
    /// </summary>
    private string statusFilter = string.Empty;
    private string typeFilter = string.Empty;
    /// <summary>
    /// Computed once per component instance and used only to fill the Status and Type dropdowns;
    /// each option's value is the enum's name, which LoadAsync parses back.
    /// </summary>
    private readonly ActivityStatus[] statuses = Enum.GetValues<ActivityStatus>();
    private readonly ActivityType[] types = Enum.GetValues<ActivityType>();
    /// <summary>
    /// Query-string parameters are read once by LoadAsync into the private filter fields and then
    /// set to null, so later renders and reloads ignore them.
    /// </summary>
    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }
    [SupplyParameterFromQuery(Name = "status")]
    public string? Status { get; set; }
    [SupplyParameterFromQuery(Name = "type")]
    public string? Type { get; set; }

    /// <summary>
    /// Hand-built render tree: title and header, the filter panel, then either an empty-state
    /// message or the activity table. Sequence numbers are fixed per source position, and the loop
    /// reuses the same numbers for every row.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Activities")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<header class=\"page-header\"><div><h1>Activities</h1>\n        <p>Facade activity register.</p></div>\n    <div class=\"header-actions\"><a class=\"button secondary\" href=\"activities/quick-add\">Quick add</a>\n        <a class=\"button\" href=\"activities/create\">New activity</a></div></header>\n\n");

        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "class", "summary-panel");
        builder.AddMarkupContent(7, "<h2>Filters</h2>\n    ");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "form-panel");

        builder.OpenElement(10, "label");
        builder.AddContent(11, "Search ");
        builder.OpenComponent<InputText>(12);
        builder.AddComponentParameter(13, "Value", searchText);
        // Changing a control only updates its field and re-renders; the activity list keeps its
        // old contents until Apply calls LoadAsync.
        builder.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string?>(this, value => searchText = value));
        builder.AddComponentParameter(15, "ValueExpression", (Expression<Func<string?>>)(() => searchText));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n        ");

        builder.OpenElement(17, "label");
        builder.AddContent(18, "Project ");
        builder.OpenComponent<InputSelect<int>>(19);
        builder.AddComponentParameter(20, "Value", projectId);
        builder.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<int>(this, value => projectId = value));
        builder.AddComponentParameter(22, "ValueExpression", (Expression<Func<int>>)(() => projectId));
        builder.AddComponentParameter(23, "ChildContent", (RenderFragment)(options =>
        {
            // Value 0 maps back to projectId 0, which LoadAsync treats as no project filter.
            options.AddMarkupContent(24, "<option value=\"0\">All projects</option>");
            foreach (var project in projects)
            {
                options.OpenElement(25, "option");
                options.AddAttribute(26, "value", project.Id);
                options.AddContent(27, project.ProjectNumber);
                options.AddContent(28, " - ");
                options.AddContent(29, project.Name);
                options.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n        ");

        builder.OpenElement(31, "label");
        builder.AddContent(32, "Zone ");
        builder.OpenComponent<InputSelect<int>>(33);
        builder.AddComponentParameter(34, "Value", zoneId);
        builder.AddComponentParameter(35, "ValueChanged", EventCallback.Factory.Create<int>(this, value => zoneId = value));
        builder.AddComponentParameter(36, "ValueExpression", (Expression<Func<int>>)(() => zoneId));
        builder.AddComponentParameter(37, "ChildContent", (RenderFragment)(options =>
        {
            // Value 0 maps back to zoneId 0, which LoadAsync treats as no zone filter.
            options.AddMarkupContent(38, "<option value=\"0\">All zones</option>");
            foreach (var zone in zones)
            {
                options.OpenElement(39, "option");
                options.AddAttribute(40, "value", zone.Id);
                options.AddContent(41, zone.Name);
                options.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(42, "\n        ");

        builder.OpenElement(43, "label");
        builder.AddContent(44, "Status ");
        builder.OpenComponent<InputSelect<string>>(45);
        builder.AddComponentParameter(46, "Value", statusFilter);
        builder.AddComponentParameter(47, "ValueChanged", EventCallback.Factory.Create<string>(this, value => statusFilter = value));
        builder.AddComponentParameter(48, "ValueExpression", (Expression<Func<string>>)(() => statusFilter));
        builder.AddComponentParameter(49, "ChildContent", (RenderFragment)(options =>
        {
            // The bare value attribute submits an empty string, which resets statusFilter to empty
            // and removes the status condition.
            options.AddMarkupContent(50, "<option value>All statuses</option>");
            foreach (var status in statuses)
            {
                options.OpenElement(51, "option");
                // The enum value is written out in its text form, so the select round-trips the
                // enum name that LoadAsync's Enum.TryParse expects.
                options.AddAttribute(52, "value", status);
                options.AddContent(53, status);
                options.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n        ");

        builder.OpenElement(55, "label");
        builder.AddContent(56, "Type ");
        builder.OpenComponent<InputSelect<string>>(57);
        builder.AddComponentParameter(58, "Value", typeFilter);
        builder.AddComponentParameter(59, "ValueChanged", EventCallback.Factory.Create<string>(this, value => typeFilter = value));
        builder.AddComponentParameter(60, "ValueExpression", (Expression<Func<string>>)(() => typeFilter));
        builder.AddComponentParameter(61, "ChildContent", (RenderFragment)(options =>
        {
            options.AddMarkupContent(62, "<option value>All types</option>");
            foreach (var type in types)
            {
                options.OpenElement(63, "option");
                options.AddAttribute(64, "value", type);
                options.AddContent(65, type);
                options.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(66, "\n        ");

        builder.OpenElement(67, "label");
        builder.AddAttribute(68, "class", "checkbox-label");
        builder.OpenComponent<InputCheckbox>(69);
        builder.AddComponentParameter(70, "Value", showArchived);
        builder.AddComponentParameter(71, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => showArchived = value));
        builder.AddComponentParameter(72, "ValueExpression", (Expression<Func<bool>>)(() => showArchived));
        builder.CloseComponent();
        builder.AddContent(73, " Show archived");
        builder.CloseElement();
        builder.AddMarkupContent(74, "\n        ");

        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "form-actions");
        builder.OpenElement(77, "button");
        builder.AddAttribute(78, "type", "button");
        // Apply just reruns LoadAsync with whatever the bound fields currently hold.
        builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddContent(80, "Apply");
        builder.CloseElement();
        builder.OpenElement(81, "button");
        builder.AddAttribute(82, "type", "button");
        builder.AddAttribute(83, "class", "secondary-button");
        builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFiltersAsync));
        builder.AddContent(85, "Reset");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Shown whenever the loaded list is empty, including when the filters exclude every
        // activity; the early return skips the table entirely.
        if (activities.Count == 0)
        {
            builder.AddMarkupContent(86, "<p class=\"empty-state\">No activities yet. Create activities after adding at least one project.</p>");
            return;
        }

        builder.OpenElement(87, "table");
        builder.AddAttribute(88, "class", "data-table");
        builder.AddMarkupContent(89, "<thead><tr><th>Activity ID</th>\n                <th>Name</th>\n                <th>Project</th>\n                <th>Zone</th>\n                <th>Type</th>\n                <th>Planned finish</th>\n                <th>Quantity</th>\n                <th>Complete</th>\n                <th>Status</th>\n                <th></th></tr></thead>\n        ");
        builder.OpenElement(90, "tbody");
        foreach (var activity in activities)
        {
            builder.OpenElement(91, "tr");
            builder.OpenElement(92, "td");
            builder.AddContent(93, activity.ActivityCode);
            builder.CloseElement();
            builder.AddMarkupContent(94, "\n                    ");
            builder.OpenElement(95, "td");
            builder.AddContent(96, activity.Name);
            builder.AddContent(97, " ");
            // Archived rows appear only when "Show archived" was ticked at the last load, and are
            // tagged after the name.
            builder.AddContent(98, activity.IsArchived ? "(Archived)" : "");
            builder.CloseElement();
            builder.AddMarkupContent(99, "\n                    ");
            builder.OpenElement(100, "td");
            // Project and Zone were eagerly included by LoadAsync; the null-conditional leaves the
            // cell empty if a navigation is not set.
            builder.AddContent(101, activity.Project?.ProjectNumber);
            builder.CloseElement();
            builder.AddMarkupContent(102, "\n                    ");
            builder.OpenElement(103, "td");
            builder.AddContent(104, activity.Zone?.Name);
            builder.CloseElement();
            builder.AddMarkupContent(105, "\n                    ");
            builder.OpenElement(106, "td");
            builder.AddContent(107, activity.ActivityType);
            builder.CloseElement();
            builder.AddMarkupContent(108, "\n                    ");
            builder.OpenElement(109, "td");
            builder.AddContent(110, activity.PlannedFinishDate);
            builder.CloseElement();
            builder.AddMarkupContent(111, "\n                    ");
            builder.OpenElement(112, "td");
            // Shows actual over planned followed by the unit; for example, actual 12 and planned
            // 40 render as "12 / 40 " plus the unit text.
            builder.AddContent(113, activity.ActualQuantity);
            builder.AddContent(114, " / ");
            builder.AddContent(115, activity.PlannedQuantity);
            builder.AddContent(116, " ");
            builder.AddContent(117, activity.UnitOfMeasure);
            builder.CloseElement();
            builder.AddMarkupContent(118, "\n                    ");
            builder.OpenElement(119, "td");
            // The stored percentage is displayed as is; nothing on this page derives it from the
            // quantities.
            builder.AddContent(120, activity.PercentComplete);
            builder.AddContent(121, "%");
            builder.CloseElement();
            builder.AddMarkupContent(122, "\n                    ");
            builder.OpenElement(123, "td");
            builder.AddContent(124, activity.Status);
            builder.CloseElement();
            builder.AddMarkupContent(125, "\n                    ");
            builder.OpenElement(126, "td");
            builder.AddAttribute(127, "class", "row-actions");
            builder.OpenElement(128, "a");
            builder.AddAttribute(129, "href", $"activities/{activity.Id}/edit");
            builder.AddContent(130, "Edit");
            builder.CloseElement();
            // Edit is offered for every row, but Archive only for rows not yet archived.
            if (!activity.IsArchived)
            {
                builder.OpenElement(131, "button");
                builder.AddAttribute(132, "type", "button");
                builder.AddAttribute(133, "class", "secondary-button");
                // The lambda captures the loop variable, which C# scopes per iteration, so each
                // button archives its own row's Id.
                builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ArchiveAsync(activity.Id)));
                builder.AddContent(135, "Archive");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The first load is where any query-string filters get applied.
    /// </summary>
    protected override async Task OnInitializedAsync() => await LoadAsync();
    private async Task LoadAsync()
    {
        // A query-string value fills a filter once, while that filter is still at its empty value
        // (0 or blank), and is then cleared, so the user's choice, "All" included, takes precedence
        // over the URL.
        if (ProjectId.HasValue && projectId == 0)
        {
            // For example, ?projectId=7 sets projectId to 7 on the first load. If the user later
            // picks "All projects" (0) and applies, nothing re-applies 7, because the parameter is
            // already null.
            projectId = ProjectId.Value;
            ProjectId = null;
        }
        if (!string.IsNullOrWhiteSpace(Status) && string.IsNullOrWhiteSpace(statusFilter))
        {
            statusFilter = Status;
            Status = null;
        }
        if (!string.IsNullOrWhiteSpace(Type) && string.IsNullOrWhiteSpace(typeFilter))
        {
            typeFilter = Type;
            Type = null;
        }
        await using var db = await DbFactory.CreateDbContextAsync();
        // Only non-archived projects and zones are offered in the dropdowns. They are re-read on
        // every load, so newly added ones appear after any Apply.
        projects = await db.Projects.Where(project => !project.IsArchived).OrderBy(project => project.ProjectNumber).ToListAsync();
        zones = await db.Zones.Where(zone => !zone.IsArchived).OrderBy(zone => zone.Name).ToListAsync();

        // Project and Zone are included because the table reads them after this context has been
        // disposed.
        var query = db.FacadeActivities.Include(activity => activity.Project).Include(activity => activity.Zone).AsQueryable();
        // Each enabled filter adds another Where, so all active filters combine with AND; nothing
        // runs against the database until ToListAsync.
        if (!showArchived)
        {
            query = query.Where(activity => !activity.IsArchived);
        }

        if (projectId > 0)
        {
            query = query.Where(activity => activity.ProjectId == projectId);
        }
        if (zoneId > 0)
        {
            query = query.Where(activity => activity.ZoneId == zoneId);
        }
        // Enum.TryParse accepts a matching enum name (case-sensitive) or numeric text. Any other
        // text, including an unrecognised query-string value, leaves status unfiltered rather than
        // failing.
        if (Enum.TryParse<ActivityStatus>(statusFilter, out var status))
        {
            query = query.Where(activity => activity.Status == status);
        }
        if (Enum.TryParse<ActivityType>(typeFilter, out var type))
        {
            query = query.Where(activity => activity.ActivityType == type);
        }
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // The term is trimmed and then matched as a substring of the code, name, responsible
            // party or notes. Null Notes are skipped, and how letter case is compared is left to
            // the database provider.
            var term = searchText.Trim();
            query = query.Where(activity => activity.ActivityCode.Contains(term)
                    || activity.Name.Contains(term)
                    || activity.ResponsibleParty.Contains(term)
                    || activity.Notes != null && activity.Notes.Contains(term));
        }
        // Results are ordered by activity code and replace the previous list in one assignment.
        activities = await query.OrderBy(activity => activity.ActivityCode).ToListAsync();
    }

    /// <summary>
    /// Marks one activity archived with a UTC timestamp, then reloads using the current filters.
    /// With "Show archived" off, the row therefore disappears.
    /// </summary>
    private async Task ArchiveAsync(int id)
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        var activity = await db.FacadeActivities.FindAsync(id);
        // If no row has this Id, nothing is saved, but the list is still reloaded.
        if (activity is not null)
        {
            activity.IsArchived = true;
            activity.ArchivedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }
        await LoadAsync();
    }

    /// <summary>
    /// Clears both the private fields and the query-bound properties. This stops LoadAsync from
    /// seeding any filter again from the URL, so the reload shows all non-archived activities.
    /// </summary>
    private async Task ResetFiltersAsync()
    {
        searchText = null;
        projectId = 0;
        ProjectId = null;
        zoneId = 0;
        statusFilter = string.Empty;
        Status = null;
        typeFilter = string.Empty;
        Type = null;
        showArchived = false;
        await LoadAsync();
    }

    /// <summary>
    /// Private attribute type supplying the server-side interactive render mode applied to this
    /// component.
    /// </summary>
    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
