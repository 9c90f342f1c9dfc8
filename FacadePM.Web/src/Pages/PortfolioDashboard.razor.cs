/*
 * Renders the portfolio dashboard page in C# through RenderTreeBuilder instead of Razor markup.
 * OnInitializedAsync loads a summary from the injected service into the summary field. Until that
 * summary arrives, the page shows only the title, the header and a loading message. After it
 * arrives, the page adds a grid of portfolio-wide metric tiles and a table with one row per
 * project. Tiles and rows are written inside regions, so each can reuse the same small inner
 * sequence numbers. Money and Percent format decimals the same way for both the tiles and the
 * rows.
 */
using FacadePM.Application.Dashboard;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FacadePM.Web.Components.Pages;

[Route("/portfolio")]
public class PortfolioDashboard : ComponentBase
{
    /// <summary>
    /// This header is added as one static markup frame. Its ten th cells must line up with the ten
    /// td cells AddProjectRow writes per row; the last one is left blank to sit above the action
    /// links.
    /// </summary>
    private const string ProjectTableHeader =
        "<thead><tr><th>Project</th>\n" +
        "                        <th>Client</th>\n" +
        "                        <th>Location</th>\n" +
        "                        <th>Planned dates</th>\n" +
        "                        <th>Activities</th>\n" +
        "                        <th>Complete</th>\n" +
        "                        <th>Budget</th>\n" +
        "                        <th>Claims</th>\n" +
        "                        <th>Cash flow</th>\n" +
        "                        <th></th></tr></thead>\n                ";

    /// <summary>
    /// Each pair becomes one link in every project row, in this order, with href Path +
    /// "?projectId=" + the id. For a project whose id prints as 7, the last entry gives
    /// cash-flow?projectId=7.
    /// </summary>
    private static readonly (string Path, string Label)[] ProjectPageLinks =
    {
        ("commercial", "View commercial dashboard"),
        ("activities", "View activities"),
        ("schedule-dashboard", "View schedule dashboard"),
        ("schedule-baselines", "View baselines"),
        ("activity-dependencies", "View dependencies"),
        ("lookahead-planning", "View lookahead"),
        ("resource-demand", "View resource demand"),
        ("quality-defects", "View quality defects"),
        ("itp-handover", "View ITP / handover"),
        ("safety-observations", "View safety observations"),
        ("budget-items", "View budget items"),
        ("progress-claims", "View progress claims"),
        ("cash-flow", "View cash-flow forecast")
    };

    /// <summary>
    /// Dependency injection sets this before OnInitializedAsync runs; the null! only silences the
    /// nullable warning.
    /// </summary>
    [Inject]
    private PortfolioDashboardService PortfolioService { get; set; } = null!;

    /// <summary>
    /// Stays null until GetSummaryAsync completes, and BuildRenderTree uses that null to show the
    /// loading state.
    /// </summary>
    private PortfolioDashboardSummary? summary;

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match frames between renders when it
    /// diffs. They must stay tied to their source position, so a changed order or a computed number
    /// would weaken that matching.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Portfolio Dashboard")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4,
            "<header class=\"page-header\"><div><h1>Portfolio Dashboard</h1>\n" +
            "        <p>Active projects across the facade portfolio. Archived records are excluded.</p></div></header>");

        // The early return keeps the title and header visible while loading, and skips every frame
        // after sequence 4.
        if (summary is null)
        {
            builder.AddMarkupContent(5, "<p>Loading portfolio...</p>");
            return;
        }

        builder.OpenElement(6, "section");
        builder.AddAttribute(7, "class", "metric-grid");
        // Each tile gets its own outer sequence number. AddMetric opens a region, so its inner
        // numbers 0 to 6 can repeat for every tile without clashing.
        AddMetric(builder, 8, "Active projects", summary.ActiveProjectCount);
        AddMetric(builder, 9, "Total activities", summary.ActivityCount);
        AddMetric(builder, 10, "Completed activities", summary.CompletedActivityCount);
        AddMetric(builder, 11, "Delayed activities", summary.DelayedActivityCount);
        AddMetric(builder, 12, "Activity completion", Percent(summary.ActivityCompletionPercentage));
        AddMetric(builder, 13, "Original budget", Money(summary.OriginalBudgetTotal));
        AddMetric(builder, 14, "Revised budget", Money(summary.RevisedBudgetTotal));
        AddMetric(builder, 15, "Claimed", Money(summary.ClaimedAmount));
        AddMetric(builder, 16, "Paid", Money(summary.PaidAmount));
        AddMetric(builder, 17, "Forecast revenue", Money(summary.ForecastRevenue));
        AddMetric(builder, 18, "Forecast cost", Money(summary.ForecastCost));
        AddMetric(builder, 19, "Forecast net cash flow", Money(summary.ForecastNetCashFlow));
        builder.CloseElement();

        builder.OpenElement(20, "section");
        builder.AddAttribute(21, "class", "summary-panel");
        builder.AddMarkupContent(22, "<h2>Project summaries</h2>");

        // An empty project list shows a message instead of a table with no rows.
        if (summary.Projects.Count == 0)
        {
            builder.AddMarkupContent(23, "<p class=\"empty-state\">No active projects are available for the portfolio dashboard.</p>");
        }
        else
        {
            builder.OpenElement(24, "table");
            builder.AddAttribute(25, "class", "data-table");
            builder.AddMarkupContent(26, ProjectTableHeader);
            builder.OpenElement(27, "tbody");
            // Every row shares outer sequence 28, as is usual inside a loop, and the region in
            // AddProjectRow keeps each row's inner frames separate.
            foreach (var project in summary.Projects)
            {
                AddProjectRow(builder, 28, project);
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The value is typed object so both integer counts and preformatted strings can be passed in;
    /// AddContent writes it as text.
    /// </summary>
    private static void AddMetric(RenderTreeBuilder builder, int sequence, string label, object? value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "metric");
        builder.OpenElement(2, "span");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.OpenElement(4, "strong");
        builder.AddContent(5, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n        ");
        builder.CloseRegion();
    }

    /// <summary>
    /// The region restarts numbering, so this row's frames use 0 to 48 apart from the caller's own
    /// sequence numbers.
    /// </summary>
    private static void AddProjectRow(RenderTreeBuilder builder, int sequence, PortfolioProjectSummary project)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "tr");

        builder.OpenElement(1, "td");
        builder.OpenElement(2, "strong");
        builder.AddContent(3, project.ProjectNumber);
        builder.CloseElement();
        builder.AddMarkupContent(4, "<br>");
        builder.AddContent(5, project.ProjectName);
        builder.CloseElement();

        builder.OpenElement(6, "td");
        builder.AddContent(7, project.ClientName);
        builder.CloseElement();

        builder.OpenElement(8, "td");
        builder.AddContent(9, project.Location);
        builder.CloseElement();

        builder.OpenElement(10, "td");
        // The dates are written using their default string form, which follows the current
        // culture.
        builder.AddContent(11, project.PlannedStartDate);
        builder.AddContent(12, " to ");
        builder.AddContent(13, project.PlannedFinishDate);
        builder.CloseElement();

        builder.OpenElement(14, "td");
        builder.AddContent(15, project.ActivityCount);
        builder.AddMarkupContent(16, " total<br>");
        builder.AddContent(17, project.CompletedActivityCount);
        builder.AddMarkupContent(18, " complete<br>");
        builder.AddContent(19, project.DelayedActivityCount);
        builder.AddContent(20, " delayed");
        builder.CloseElement();

        builder.OpenElement(21, "td");
        builder.AddContent(22, Percent(project.ActivityCompletionPercentage));
        builder.CloseElement();

        builder.OpenElement(23, "td");
        builder.AddContent(24, Money(project.OriginalBudgetTotal));
        builder.AddMarkupContent(25, " original<br>");
        builder.AddContent(26, Money(project.RevisedBudgetTotal));
        builder.AddContent(27, " revised");
        builder.CloseElement();

        builder.OpenElement(28, "td");
        builder.AddContent(29, Money(project.ClaimedAmount));
        builder.AddMarkupContent(30, " claimed<br>");
        builder.AddContent(31, Money(project.PaidAmount));
        builder.AddContent(32, " paid");
        builder.CloseElement();

        builder.OpenElement(33, "td");
        builder.AddContent(34, Money(project.ForecastRevenue));
        builder.AddMarkupContent(35, " revenue<br>");
        builder.AddContent(36, Money(project.ForecastCost));
        builder.AddMarkupContent(37, " cost<br>");
        builder.AddContent(38, Money(project.ForecastNetCashFlow));
        builder.AddContent(39, " net");
        builder.CloseElement();

        builder.OpenElement(40, "td");
        builder.AddAttribute(41, "class", "row-actions");
        builder.OpenElement(42, "a");
        // The project link uses the route path projects/{id}, while the links below pass the id as
        // a query string.
        builder.AddAttribute(43, "href", "projects/" + project.ProjectId.ToString());
        builder.AddContent(44, "View project");
        builder.CloseElement();
        // Sequences 45 to 48 repeat on each pass, so the thirteen links differ only by their
        // position in the loop.
        foreach (var link in ProjectPageLinks)
        {
            builder.AddMarkupContent(45, "\n                                ");
            builder.OpenElement(46, "a");
            builder.AddAttribute(47, "href", link.Path + "?projectId=" + project.ProjectId.ToString());
            builder.AddContent(48, link.Label);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// While the await is pending, the page renders with summary still null; once the call
    /// completes, the framework renders it again with the data.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        summary = await PortfolioService.GetSummaryAsync();
    }

    /// <summary>
    /// C0 uses the current culture's currency symbol and rounds to whole units. Under en-US, 1234.6
    /// becomes "$1,235".
    /// </summary>
    private static string Money(decimal value)
    {
        return value.ToString("C0");
    }

    /// <summary>
    /// The format allows up to two decimals and drops trailing zeros, so 66.666 becomes "66.67%"
    /// and 50 becomes "50%".
    /// </summary>
    private static string Percent(decimal value)
    {
        return $"{value:0.##}%";
    }
}
