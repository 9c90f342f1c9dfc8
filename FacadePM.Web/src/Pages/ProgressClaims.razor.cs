/*
 * Lists progress claims on a page with filters for search text, project, status and archived
 * claims, and lets each unarchived row be archived. LoadAsync is the only place data is read. It
 * seeds the filters from the query string, opens a short-lived DbContext, reloads the project
 * dropdown and rebuilds the claim list from the current filter fields. Apply, Reset and Archive
 * all end in LoadAsync. Changing an input only updates its field, so the table changes only after
 * one of those buttons. BuildRenderTree renders whatever the claims, projects and filter fields
 * hold at that moment.
 */
using System.Linq.Expressions;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

/// <summary>
/// The nested attribute at the end of the class sets the interactive server render mode, which lets
/// the input bindings and button callbacks below run.
/// </summary>
[Route("/progress-claims")]
[ProgressClaims.InteractiveServerModeAttribute]
public class ProgressClaims : ComponentBase
{
    /// <summary>
    /// LoadAsync replaces this list whole. Until the first load finishes it stays empty, so the
    /// page shows the empty-state message.
    /// </summary>
    private List<ProgressClaim> claims = new();
    private List<Project> projects = new();
    private string? searchText;
    /// <summary>
    /// Zero means all projects and matches the value of the "All projects" option. Only a positive
    /// id narrows the query.
    /// </summary>
    private int projectId;
    /// <summary>
    /// Empty means all statuses. Any text that Enum.TryParse cannot read as a ClaimStatus also
    /// leaves the status unfiltered.
    /// </summary>
    private string statusFilter = string.Empty;
    private readonly ClaimStatus[] statuses = Enum.GetValues<ClaimStatus>();
    private bool showArchived;

    /// <summary>
    /// LoadAsync reads this once and then sets it to null, so the URL value acts only as a starting
    /// filter.
    /// </summary>
    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }

    [SupplyParameterFromQuery(Name = "status")]
    public string? Status { get; set; }

    /// <summary>
    /// Each load and each archive creates its own context and disposes it. No context is kept
    /// between calls.
    /// </summary>
    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Progress Claims")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n");
        builder.AddMarkupContent(4, "<header class=\"page-header\"><div><h1>Progress claims</h1><p>Draft and track progress-based claim values.</p></div><a class=\"button\" href=\"progress-claims/create\">New draft claim</a></header>\n\n");

        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "class", "summary-panel");
        builder.AddMarkupContent(7, "<h2>Filters</h2>");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "form-panel");

        builder.OpenElement(10, "label");
        builder.AddContent(11, "Search ");
        builder.OpenComponent<InputText>(12);
        builder.AddComponentParameter(13, "Value", searchText);
        // The callback only stores the text. No query runs until Apply is clicked.
        builder.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, value => searchText = value));
        builder.AddComponentParameter(15, "ValueExpression", (Expression<Func<string?>>)(() => searchText));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(16, "label");
        builder.AddContent(17, "Project ");
        builder.OpenComponent<InputSelect<int>>(18);
        builder.AddComponentParameter(19, "Value", projectId);
        builder.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<int>(this, value => projectId = value));
        builder.AddComponentParameter(21, "ValueExpression", (Expression<Func<int>>)(() => projectId));
        builder.AddComponentParameter(22, "ChildContent", (RenderFragment)(options =>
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
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(29, "label");
        builder.AddContent(30, "Status ");
        builder.OpenComponent<InputSelect<string>>(31);
        builder.AddComponentParameter(32, "Value", statusFilter);
        builder.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<string>(this, value => statusFilter = value));
        builder.AddComponentParameter(34, "ValueExpression", (Expression<Func<string>>)(() => statusFilter));
        builder.AddComponentParameter(35, "ChildContent", (RenderFragment)(options =>
        {
            // The option has an empty value, so choosing it sets statusFilter to an empty string,
            // which LoadAsync treats as no status filter.
            options.AddMarkupContent(36, "<option value>All statuses</option>");
            foreach (var status in statuses)
            {
                options.OpenElement(37, "option");
                // The option value is the enum name, the same text Enum.TryParse in LoadAsync
                // turns back into a ClaimStatus.
                options.AddAttribute(38, "value", status);
                options.AddContent(39, status);
                options.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(40, "label");
        builder.AddAttribute(41, "class", "checkbox-label");
        builder.OpenComponent<InputCheckbox>(42);
        builder.AddComponentParameter(43, "Value", showArchived);
        builder.AddComponentParameter(44, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => showArchived = value));
        builder.AddComponentParameter(45, "ValueExpression", (Expression<Func<bool>>)(() => showArchived));
        builder.CloseComponent();
        builder.AddContent(46, " Show archived");
        builder.CloseElement();

        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "form-actions");
        builder.OpenElement(49, "button");
        builder.AddAttribute(50, "type", "button");
        // Apply reruns LoadAsync with whatever the four filter fields hold now.
        builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddContent(52, "Apply");
        builder.CloseElement();
        builder.OpenElement(53, "button");
        builder.AddAttribute(54, "type", "button");
        builder.AddAttribute(55, "class", "secondary-button");
        builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFiltersAsync));
        builder.AddContent(57, "Reset");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // The same message appears when the filters exclude every claim, not only when none exist.
        // The early return skips the table.
        if (claims.Count == 0)
        {
            builder.AddMarkupContent(58, "<p class=\"empty-state\">No progress claims yet.</p>");
            return;
        }

        builder.OpenElement(59, "table");
        builder.AddAttribute(60, "class", "data-table");
        builder.AddMarkupContent(61, "<thead><tr><th>Claim</th><th>Project</th><th>Period</th><th>Status</th><th>Gross</th><th>Certified</th><th>Paid</th><th>Outstanding</th><th></th></tr></thead>\n        ");
        builder.OpenElement(62, "tbody");
        foreach (var claim in claims)
        {
            builder.OpenElement(63, "tr");

            builder.OpenElement(64, "td");
            builder.AddContent(65, claim.ClaimNumber);
            builder.AddContent(66, " ");
            // Archived rows reach the table only when "Show archived" was ticked at the last load.
            builder.AddContent(67, claim.IsArchived ? "(Archived)" : "");
            builder.CloseElement();

            builder.OpenElement(68, "td");
            // The project comes from the Include in LoadAsync. The null-conditional renders
            // nothing if it is missing.
            builder.AddContent(69, claim.Project?.ProjectNumber);
            builder.CloseElement();

            builder.OpenElement(70, "td");
            builder.AddContent(71, claim.ClaimPeriodStart);
            builder.AddContent(72, " to ");
            builder.AddContent(73, claim.ClaimPeriodEnd);
            builder.CloseElement();

            builder.OpenElement(74, "td");
            builder.AddContent(75, claim.Status);
            builder.CloseElement();

            builder.OpenElement(76, "td");
            // C0 formats as currency in the current culture with no decimals, so 1234.56 under
            // en-US shows as "$1,235".
            builder.AddContent(77, claim.GrossClaimAmount.ToString("C0"));
            builder.CloseElement();

            builder.OpenElement(78, "td");
            builder.AddContent(79, claim.CertifiedAmount.ToString("C0"));
            builder.CloseElement();

            builder.OpenElement(80, "td");
            builder.AddContent(81, claim.PaidAmount.ToString("C0"));
            builder.CloseElement();

            builder.OpenElement(82, "td");
            // Outstanding is worked out per row by the entity method rather than read from a
            // stored column.
            builder.AddContent(83, claim.CalculateOutstandingAmount().ToString("C0"));
            builder.CloseElement();

            builder.OpenElement(84, "td");
            builder.AddAttribute(85, "class", "row-actions");
            builder.OpenElement(86, "a");
            builder.AddAttribute(87, "href", "progress-claims/" + claim.Id);
            builder.AddContent(88, "Details");
            builder.CloseElement();
            if (!claim.IsArchived)
            {
                builder.OpenElement(89, "button");
                builder.AddAttribute(90, "type", "button");
                builder.AddAttribute(91, "class", "secondary-button");
                // The foreach variable is new on each pass, so each button's lambda archives its
                // own row's id.
                builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ArchiveAsync(claim.Id)));
                builder.AddContent(93, "Archive");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Query parameters are already set when this runs, so the first LoadAsync can seed the filters
    /// from them.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Query values seed a filter only while it is still at its "all" value, and are then
        // cleared, so a later Apply keeps what the user picked, including "all", instead of
        // reverting to the URL. Reset clears ProjectId and Status too.
        if (ProjectId.HasValue && projectId == 0)
        {
            projectId = ProjectId.Value;
        }
        ProjectId = null;

        // An empty statusFilter means "All statuses"; the query string fills it only then, on
        // first load.
        if (!string.IsNullOrWhiteSpace(Status) && string.IsNullOrWhiteSpace(statusFilter))
        {
            statusFilter = Status;
        }
        Status = null;

        await using var db = await DbFactory.CreateDbContextAsync();
        // The dropdown lists only unarchived projects. A projectId taken from the URL for an
        // archived project still filters the claims, but no option in the dropdown matches it.
        projects = await db.Projects
            .Where(x => !x.IsArchived)
            .OrderBy(x => x.ProjectNumber)
            .ToListAsync();

        // Including Project is needed for the Project column. Without it claim.Project would
        // render empty.
        var query = db.ProgressClaims
            .Include(c => c.Project)
            .AsQueryable();

        // Each filter below adds one more Where, so all active filters must hold at once.
        if (!showArchived)
        {
            query = query.Where(c => !c.IsArchived);
        }

        if (projectId > 0)
        {
            query = query.Where(c => c.ProjectId == projectId);
        }

        if (Enum.TryParse<ClaimStatus>(statusFilter, out var status))
        {
            query = query.Where(c => c.Status == status);
        }

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // Trimming makes "  12 " search for "12". The term can match anywhere in the claim
            // number, or in the notes when they are not null.
            var term = searchText.Trim();
            query = query.Where(c =>
                c.ClaimNumber.Contains(term) ||
                (c.Notes != null && c.Notes.Contains(term)));
        }

        // Newest claim date first.
        claims = await query
            .OrderByDescending(c => c.ClaimDate)
            .ToListAsync();
    }

    /// <summary>
    /// Archiving only flags the row and stamps the time. An id that no longer exists is skipped
    /// without error, and the list still reloads.
    /// </summary>
    private async Task ArchiveAsync(int id)
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        var item = await db.ProgressClaims.FindAsync(id);

        if (item is not null)
        {
            item.IsArchived = true;
            item.ArchivedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }

        // After the reload, the archived row disappears when "Show archived" is off, or shows
        // "(Archived)" without a button when it is on.
        await LoadAsync();
    }

    /// <summary>
    /// The query-backed properties are cleared along with the fields, so LoadAsync cannot seed the
    /// old URL filters back in.
    /// </summary>
    private async Task ResetFiltersAsync()
    {
        searchText = null;
        projectId = 0;
        ProjectId = null;
        statusFilter = string.Empty;
        Status = null;
        showArchived = false;
        await LoadAsync();
    }

    /// <summary>
    /// Declaring the render mode as an attribute lets the class carry it the same way a render mode
    /// directive would.
    /// </summary>
    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
