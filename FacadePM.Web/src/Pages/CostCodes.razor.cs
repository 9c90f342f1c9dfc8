/*
 * A Blazor page that lists cost codes with search and filter controls and a per-row archive
 * action. The filter inputs only change three private fields. LoadAsync reads those fields, builds
 * a database query, and replaces the items list. It runs on first initialization, when Apply is
 * clicked, after Reset clears the fields, and after each archive. Each database operation opens
 * and disposes its own context from the injected factory, so loaded entities are not tracked
 * between calls.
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
/// The nested attribute declared at the bottom of the class sets the interactive server render
/// mode, so the click and change handlers run on the server.
/// </summary>
[Route("/cost-codes")]
[CostCodes.InteractiveServerRenderMode]
public class CostCodes : ComponentBase
{
    /// <summary>
    /// Supplies a new short-lived context for each load or archive. The default! initializer only
    /// silences the nullable warning until injection sets it.
    /// </summary>
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;
    /// <summary>
    /// Holds the current filtered result. It is replaced as a whole by LoadAsync and never edited
    /// in place, so a render always shows the last completed query.
    /// </summary>
    private List<CostCode> items = new();
    private string? searchText;
    private bool activeOnly;
    private bool showArchived;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The PageTitle child content sets the browser document title.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Cost Codes")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<header class=\"page-header\"><div><h1>Cost codes</h1><p>Commercial groupings for budgets, costs, and revenue.</p></div><a class=\"button\" href=\"cost-codes/create\">New cost code</a></header>\n\n");

        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "class", "summary-panel");
        builder.AddMarkupContent(7, "<h2>Filters</h2>");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "form-panel");

        builder.OpenElement(10, "label");
        builder.AddContent(11, "Search ");
        builder.OpenComponent<InputText>(12);
        builder.AddComponentParameter(13, nameof(InputText.Value), searchText);
        // Changing the input only stores the text in searchText. The table is not requeried until
        // Apply or Reset calls LoadAsync.
        builder.AddComponentParameter(14, nameof(InputText.ValueChanged), EventCallback.Factory.Create<string?>(this, value => searchText = value));
        // The expression tells the input which field it is bound to, which it uses as its field
        // identifier.
        builder.AddComponentParameter(15, nameof(InputText.ValueExpression), (Expression<Func<string?>>)(() => searchText));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(16, "label");
        builder.AddAttribute(17, "class", "checkbox-label");
        builder.OpenComponent<InputCheckbox>(18);
        builder.AddComponentParameter(19, nameof(InputCheckbox.Value), activeOnly);
        builder.AddComponentParameter(20, nameof(InputCheckbox.ValueChanged), EventCallback.Factory.Create<bool>(this, value => activeOnly = value));
        builder.AddComponentParameter(21, nameof(InputCheckbox.ValueExpression), (Expression<Func<bool>>)(() => activeOnly));
        builder.CloseComponent();
        builder.AddContent(22, " Active only");
        builder.CloseElement();

        builder.OpenElement(23, "label");
        builder.AddAttribute(24, "class", "checkbox-label");
        builder.OpenComponent<InputCheckbox>(25);
        builder.AddComponentParameter(26, nameof(InputCheckbox.Value), showArchived);
        builder.AddComponentParameter(27, nameof(InputCheckbox.ValueChanged), EventCallback.Factory.Create<bool>(this, value => showArchived = value));
        builder.AddComponentParameter(28, nameof(InputCheckbox.ValueExpression), (Expression<Func<bool>>)(() => showArchived));
        builder.CloseComponent();
        builder.AddContent(29, " Show archived");
        builder.CloseElement();

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "form-actions");
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "type", "button");
        // Apply reruns the query with whatever filter values are currently stored.
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddContent(35, "Apply");
        builder.CloseElement();
        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "type", "button");
        builder.AddAttribute(38, "class", "secondary-button");
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFiltersAsync));
        builder.AddContent(40, "Reset");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // An empty result also covers filters that match nothing, so this message appears then
        // too. The early return skips the table entirely.
        if (items.Count == 0)
        {
            builder.AddMarkupContent(41, "<p class=\"empty-state\">No cost codes yet.</p>");
            return;
        }

        builder.OpenElement(42, "table");
        builder.AddAttribute(43, "class", "data-table");
        builder.AddMarkupContent(44, "<thead><tr><th>Code</th><th>Name</th><th>Description</th><th>Active</th><th></th></tr></thead>\n        ");
        builder.OpenElement(45, "tbody");

        // Each row reuses the same sequence numbers, and rows have no key, so the renderer matches
        // rows by position when the list changes.
        foreach (var item in items)
        {
            builder.OpenElement(46, "tr");

            builder.OpenElement(47, "td");
            builder.AddContent(48, item.Code);
            builder.CloseElement();

            builder.OpenElement(49, "td");
            builder.AddContent(50, item.Name);
            builder.AddContent(51, " ");
            // This suffix can only appear when showArchived was set at load time, because archived
            // rows are otherwise filtered out.
            builder.AddContent(52, item.IsArchived ? "(Archived)" : "");
            builder.CloseElement();

            builder.OpenElement(53, "td");
            builder.AddContent(54, item.Description);
            builder.CloseElement();

            builder.OpenElement(55, "td");
            builder.AddContent(56, item.IsActive ? "Yes" : "No");
            builder.CloseElement();

            builder.OpenElement(57, "td");
            builder.AddAttribute(58, "class", "row-actions");
            builder.OpenElement(59, "a");
            builder.AddAttribute(60, "href", $"cost-codes/{item.Id}/edit");
            builder.AddContent(61, "Edit");
            builder.CloseElement();

            // Rows that are already archived get no Archive button, so archiving is one-way from
            // this page.
            if (!item.IsArchived)
            {
                builder.OpenElement(62, "button");
                builder.AddAttribute(63, "type", "button");
                builder.AddAttribute(64, "class", "secondary-button");
                // Each iteration captures its own item, so every button archives the id of its own
                // row.
                builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ArchiveAsync(item.Id)));
                builder.AddContent(66, "Archive");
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
        await LoadAsync();
    }

    /// <summary>
    /// The filters combine with AND. For example, with activeOnly true and search " ab ", the query
    /// returns unarchived, active codes whose Code, Name or non-null Description contains "ab",
    /// sorted by Code.
    /// </summary>
    private async Task LoadAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();

        var query = db.CostCodes.AsQueryable();

        if (!showArchived)
        {
            query = query.Where(x => !x.IsArchived);
        }

        if (activeOnly)
        {
            query = query.Where(x => x.IsActive);
        }

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // Trimming means leading or trailing spaces never stop a match. A whitespace-only
            // search is skipped entirely by the check above.
            var term = searchText.Trim();
            query = query.Where(x =>
                x.Code.Contains(term) ||
                x.Name.Contains(term) ||
                (x.Description != null && x.Description.Contains(term)));
        }

        items = await query.OrderBy(x => x.Code).ToListAsync();
    }

    private async Task ArchiveAsync(int id)
    {
        await using var db = await DbFactory.CreateDbContextAsync();

        // A missing id is ignored. The list is still reloaded below, so a row deleted elsewhere
        // disappears.
        var entity = await db.CostCodes.FindAsync(id);
        if (entity is not null)
        {
            entity.IsArchived = true;
            // The archive time is stored in UTC.
            entity.ArchivedAt = DateTime.UtcNow;

            await db.SaveChangesAsync();
        }

        // Reloading after saving, under the current filters, makes the archived row drop out
        // unless showArchived is set.
        await LoadAsync();
    }

    private async Task ResetFiltersAsync()
    {
        // Clearing the fields alone would not change the table. The reload below applies the
        // cleared filters immediately.
        searchText = null;
        activeOnly = false;
        showArchived = false;
        await LoadAsync();
    }

    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
