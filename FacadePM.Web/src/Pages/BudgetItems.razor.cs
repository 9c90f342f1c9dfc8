/*
 * Lists budget items with filters and lets the user archive them, rendering the page by hand
 * through a RenderTreeBuilder instead of Razor markup. Filter inputs only update private fields;
 * no query runs until Apply, Reset, an archive or first initialisation calls LoadAsync, which
 * reloads the project and cost code dropdown lists and the filtered items from a fresh context.
 * BuildRenderTree always draws the filter panel, then either an empty-state message or the table.
 * Sequence numbers are fixed per source position, so each helper keeps its own numeric range.
 */
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace FacadePM.Web.Components.Pages;

[Route("/budget-items")]
[InteractiveServerRenderMode]
public class BudgetItems : ComponentBase
{
    /// <summary>
    /// Filter state bound to the inputs; changing these alone does not requery, the user must press
    /// Apply.
    /// </summary>
    private string? searchText;
    private int projectId;
    private int costCodeId;
    private bool showArchived;

    /// <summary>
    /// Query-string project that LoadAsync copies into projectId once; a value of 0 or less filters
    /// nothing.
    /// </summary>
    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }

    /// <summary>
    /// Each operation creates and disposes its own short-lived context rather than holding one for
    /// the component's lifetime.
    /// </summary>
    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    private List<BudgetItem> items = [];
    private List<Project> projects = [];
    private List<CostCode> costCodes = [];
    /// <summary>
    /// Kept as a string rather than the enum so the empty "All types" option has a value; an empty
    /// string fails Enum.TryParse in LoadAsync and so applies no type filter.
    /// </summary>
    private string typeFilter = string.Empty;
    /// <summary>
    /// Every defined BudgetItemType member, used to build the type dropdown options.
    /// </summary>
    private readonly BudgetItemType[] types = Enum.GetValues<BudgetItemType>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, nameof(PageTitle.ChildContent), (RenderFragment)(title => title.AddContent(2, "Budget Items")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n");
        builder.AddMarkupContent(4, "<header class=\"page-header\"><div><h1>Budget items</h1><p>Commercial budget lines linked to projects and optional cost codes.</p></div><a class=\"button\" href=\"budget-items/create\">New budget item</a></header>\n\n");

        BuildFilters(builder);

        // The filtered list decides this, so the message also appears when filters exclude every
        // row, not only when none exist.
        if (items.Count == 0)
        {
            builder.AddMarkupContent(71, "<p class=\"empty-state\">No budget items yet.</p>");
            return;
        }

        BuildTable(builder);
    }

    private void BuildFilters(RenderTreeBuilder builder)
    {
        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "class", "summary-panel");
        builder.AddMarkupContent(7, "<h2>Filters</h2>");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "form-panel");

        builder.OpenElement(10, "label");
        builder.AddContent(11, "Search ");
        builder.OpenComponent<InputText>(12);
        builder.AddComponentParameter(13, nameof(InputText.Value), searchText);
        builder.AddComponentParameter(14, nameof(InputText.ValueChanged), EventCallback.Factory.Create<string?>(this, value => searchText = value));
        builder.AddComponentParameter(15, nameof(InputText.ValueExpression), (Expression<Func<string?>>)(() => searchText));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(16, "label");
        builder.AddContent(17, "Project ");
        RenderFragment projectOptions = options =>
        {
            options.AddMarkupContent(23, "<option value=\"0\">All projects</option>");
            foreach (var project in projects)
            {
                options.OpenElement(24, "option");
                options.AddAttribute(25, "value", project.Id);
                options.AddContent(26, project.ProjectNumber);
                options.AddContent(27, " - ");
                options.AddContent(28, project.Name);
                options.CloseElement();
            }
        };
        AddSelect(builder, 18, projectId, value => projectId = value, () => projectId, projectOptions);
        builder.CloseElement();

        builder.OpenElement(29, "label");
        builder.AddContent(30, "Cost code ");
        RenderFragment costCodeOptions = options =>
        {
            options.AddMarkupContent(36, "<option value=\"0\">All cost codes</option>");
            foreach (var costCode in costCodes)
            {
                options.OpenElement(37, "option");
                options.AddAttribute(38, "value", costCode.Id);
                options.AddContent(39, costCode.Code);
                options.AddContent(40, " - ");
                options.AddContent(41, costCode.Name);
                options.CloseElement();
            }
        };
        AddSelect(builder, 31, costCodeId, value => costCodeId = value, () => costCodeId, costCodeOptions);
        builder.CloseElement();

        builder.OpenElement(42, "label");
        builder.AddContent(43, "Type ");
        RenderFragment typeOptions = options =>
        {
            // A bare value attribute gives an empty string, which binds typeFilter back to
            // string.Empty.
            options.AddMarkupContent(49, "<option value>All types</option>");
            foreach (var type in types)
            {
                options.OpenElement(50, "option");
                // The option value is the enum name, which LoadAsync parses back with
                // Enum.TryParse.
                options.AddAttribute(51, "value", (object)type);
                options.AddContent(52, (object)type);
                options.CloseElement();
            }
        };
        AddSelect(builder, 44, typeFilter, value => typeFilter = value, () => typeFilter, typeOptions);
        builder.CloseElement();

        builder.OpenElement(53, "label");
        builder.AddAttribute(54, "class", "checkbox-label");
        builder.OpenComponent<InputCheckbox>(55);
        builder.AddComponentParameter(56, nameof(InputCheckbox.Value), showArchived);
        builder.AddComponentParameter(57, nameof(InputCheckbox.ValueChanged), EventCallback.Factory.Create<bool>(this, value => showArchived = value));
        builder.AddComponentParameter(58, nameof(InputCheckbox.ValueExpression), (Expression<Func<bool>>)(() => showArchived));
        builder.CloseComponent();
        builder.AddContent(59, " Show archived");
        builder.CloseElement();

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "form-actions");
        builder.OpenElement(62, "button");
        builder.AddAttribute(63, "type", "button");
        // Apply only reloads from the current field values; the bound fields were already updated
        // by the inputs' ValueChanged callbacks.
        builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddContent(65, "Apply");
        builder.CloseElement();
        builder.OpenElement(66, "button");
        builder.AddAttribute(67, "type", "button");
        builder.AddAttribute(68, "class", "secondary-button");
        builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFiltersAsync));
        builder.AddContent(70, "Reset");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequence through sequence + 4 (component plus four parameters), so callers leave that
    /// gap: the project select at 18 takes 18–22 and its options start at 23.
    /// </summary>
    private void AddSelect<TValue>(RenderTreeBuilder builder, int sequence, TValue value, Action<TValue> setValue, Expression<Func<TValue>> valueExpression, RenderFragment options)
    {
        builder.OpenComponent<InputSelect<TValue>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", value);
        builder.AddComponentParameter(sequence + 2, "ValueChanged", EventCallback.Factory.Create<TValue>(this, setValue));
        builder.AddComponentParameter(sequence + 3, "ValueExpression", valueExpression);
        builder.AddComponentParameter(sequence + 4, "ChildContent", options);
        builder.CloseComponent();
    }

    private void BuildTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(72, "table");
        builder.AddAttribute(73, "class", "data-table");
        builder.AddMarkupContent(74, "<thead><tr><th>Code</th><th>Name</th><th>Project</th><th>Cost code</th><th>Type</th><th>Revised</th><th>Actual</th><th>Forecast final</th><th></th></tr></thead>\n        ");
        builder.OpenElement(75, "tbody");

        foreach (var item in items)
        {
            builder.OpenElement(76, "tr");

            builder.OpenElement(77, "td");
            builder.AddContent(78, item.Code);
            builder.CloseElement();

            builder.OpenElement(79, "td");
            builder.AddContent(80, item.Name);
            builder.AddContent(81, " ");
            // Archived rows are only present when Show archived was ticked at the last load.
            builder.AddContent(82, item.IsArchived ? "(Archived)" : "");
            builder.CloseElement();

            builder.OpenElement(83, "td");
            // Null-conditional because the table must still render if a navigation was not loaded;
            // AddContent with null renders nothing.
            builder.AddContent(84, item.Project?.ProjectNumber);
            builder.CloseElement();

            builder.OpenElement(85, "td");
            builder.AddContent(86, item.CostCode?.Code);
            builder.CloseElement();

            builder.OpenElement(87, "td");
            builder.AddContent(88, (object)item.BudgetItemType);
            builder.CloseElement();

            builder.OpenElement(89, "td");
            // Currency with no decimals in the current culture, so 1234.56 shows as $1,235 under
            // en-US.
            builder.AddContent(90, item.RevisedAmount.ToString("C0"));
            builder.CloseElement();

            builder.OpenElement(91, "td");
            builder.AddContent(92, item.ActualCost.ToString("C0"));
            builder.CloseElement();

            builder.OpenElement(93, "td");
            builder.AddContent(94, item.ForecastFinalCost.ToString("C0"));
            builder.CloseElement();

            builder.OpenElement(95, "td");
            builder.AddAttribute(96, "class", "row-actions");
            builder.OpenElement(97, "a");
            builder.AddAttribute(98, "href", $"budget-items/{item.Id}/edit");
            builder.AddContent(99, "Edit");
            builder.CloseElement();
            // Archived rows keep Edit but lose the Archive button.
            if (!item.IsArchived)
            {
                builder.OpenElement(100, "button");
                builder.AddAttribute(101, "type", "button");
                builder.AddAttribute(102, "class", "secondary-button");
                // Each iteration's item is a fresh variable, so each button archives its own row's
                // Id.
                builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ArchiveAsync(item.Id)));
                builder.AddContent(104, "Archive");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // The first load also consumes the projectId query parameter before the first full render
        // with data.
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The query-string project seeds the filter once and is then cleared, so a user's own
        // choice, including All projects, survives later reloads; Reset clears both as well.
        if (ProjectId.HasValue && projectId == 0)
        {
            projectId = ProjectId.Value;
            ProjectId = null;
        }

        await using var db = await DbFactory.CreateDbContextAsync();
        // Dropdown sources exclude archived projects and cost codes, but items linked to them
        // still load and show their codes via Include.
        projects = await db.Projects.Where(x => !x.IsArchived).OrderBy(x => x.ProjectNumber).ToListAsync();
        costCodes = await db.CostCodes.Where(x => !x.IsArchived).OrderBy(x => x.Code).ToListAsync();

        var query = db.BudgetItems
            .Include(x => x.Project)
            .Include(x => x.CostCode)
            .AsQueryable();

        // Filters compose as AND conditions on the same query, and all run in one database round
        // trip at the ToListAsync below.
        if (!showArchived)
        {
            query = query.Where(x => !x.IsArchived);
        }

        if (projectId > 0)
        {
            query = query.Where(x => x.ProjectId == projectId);
        }

        if (costCodeId > 0)
        {
            query = query.Where(x => x.CostCodeId == costCodeId);
        }

        // Empty or unrecognised text leaves the type unfiltered; "Variation" style names from the
        // dropdown parse to the matching member.
        if (Enum.TryParse<BudgetItemType>(typeFilter, out var type))
        {
            query = query.Where(x => x.BudgetItemType == type);
        }

        // Whitespace-only search text is treated as no search; otherwise the trimmed term is
        // matched against code, name and, when present, description.
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var term = searchText.Trim();
            query = query.Where(x => x.Code.Contains(term) || x.Name.Contains(term) || (x.Description != null && x.Description.Contains(term)));
        }

        // Sorted by project number, then item code, so lines for one project stay together.
        items = await query.OrderBy(x => x.Project.ProjectNumber).ThenBy(x => x.Code).ToListAsync();
    }

    private async Task ArchiveAsync(int id)
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        // If the row no longer exists nothing is saved, but the list is still reloaded below.
        var item = await db.BudgetItems.FindAsync(id);
        if (item is not null)
        {
            item.IsArchived = true;
            // Stored in UTC together with the flag, so the archive time does not depend on the
            // server's time zone.
            item.ArchivedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }

        // Reload so the row disappears (or shows as archived) under the current filters.
        await LoadAsync();
    }

    /// <summary>
    /// Restores every filter to its unfiltered default, then reloads with those defaults.
    /// </summary>
    private async Task ResetFiltersAsync()
    {
        searchText = null;
        projectId = 0;
        ProjectId = null;
        costCodeId = 0;
        typeFilter = string.Empty;
        showArchived = false;
        await LoadAsync();
    }

    /// <summary>
    /// Gives this hand-written component the interactive server render mode, which its onclick and
    /// input callbacks rely on.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
