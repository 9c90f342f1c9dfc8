/*
 * A Blazor page at the site root fetches one DashboardMetrics snapshot from
 * DashboardMetricsService during initialization. It shows the snapshot's totals as metric cards
 * and two breakdown lists, activities by status and resources by type, each sorted by key. Until
 * the fetch finishes, metrics is null and only a loading line renders. Nothing in the page fetches
 * again afterwards.
 */
using FacadePM.Application.Dashboard;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FacadePM.Web.Components.Pages;

[Route("/")]
public class Dashboard : ComponentBase
{
    [Inject]
    private DashboardMetricsService MetricsService { get; set; } = null!;

    /// <summary>
    /// Null until OnInitializedAsync completes; BuildRenderTree checks it to decide whether to show
    /// the loading text.
    /// </summary>
    private DashboardMetrics? metrics;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, nameof(PageTitle.ChildContent), (RenderFragment)(title => title.AddContent(0, "FacadePM Dashboard")));
        builder.CloseComponent();

        builder.AddMarkupContent(2, "<header class=\"page-header\"><div><h1>Dashboard</h1>\n        <p>Current facade project control totals. Archived records are excluded.</p></div></header>");

        if (metrics is null)
        {
            builder.AddMarkupContent(3, "<p>Loading dashboard...</p>");
            return;
        }

        builder.OpenElement(4, "section");
        builder.AddAttribute(5, "class", "metric-grid");
        AddMetric(builder, 6, "Total projects", metrics.TotalProjects);
        AddMetric(builder, 7, "Total activities", metrics.TotalActivities);
        AddMetric(builder, 8, "Completed activities", metrics.CompletedActivities);
        AddMetric(builder, 9, "Delayed activities", metrics.DelayedActivities);
        AddMetric(builder, 10, "Total resources", metrics.TotalResources);
        AddMetric(builder, 11, "Active resources", metrics.ActiveResources);
        AddMetric(builder, 12, "Resource allocations", metrics.TotalResourceAllocations);
        builder.CloseElement();

        builder.OpenElement(13, "section");
        builder.AddAttribute(14, "class", "summary-grid");

        builder.OpenElement(15, "article");
        builder.AddAttribute(16, "class", "summary-panel");
        builder.AddMarkupContent(17, "<h2>Activities by status</h2>");
        // An empty breakdown shows a message instead of an empty list.
        if (metrics.ActivitiesByStatus.Count == 0)
        {
            builder.AddMarkupContent(18, "<p class=\"empty-state\">No activities have been created yet.</p>");
        }
        else
        {
            builder.OpenElement(19, "ul");
            builder.AddAttribute(20, "class", "summary-list");
            // Sorting by key gives a fixed order no matter how the collection stores its entries.
            // Every item reuses sequence 21, and the region in AddSummaryItem separates the inner
            // numbers.
            foreach (var item in metrics.ActivitiesByStatus.OrderBy(item => item.Key))
            {
                AddSummaryItem(builder, 21, item.Key, item.Value);
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(22, "article");
        builder.AddAttribute(23, "class", "summary-panel");
        builder.AddMarkupContent(24, "<h2>Resources by type</h2>");
        if (metrics.ResourcesByType.Count == 0)
        {
            builder.AddMarkupContent(25, "<p class=\"empty-state\">No resources have been created yet.</p>");
        }
        else
        {
            builder.OpenElement(26, "ul");
            builder.AddAttribute(27, "class", "summary-list");
            // The same sort and shared sequence apply here as for the status list.
            foreach (var item in metrics.ResourcesByType.OrderBy(item => item.Key))
            {
                AddSummaryItem(builder, 28, item.Key, item.Value);
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Each card gets its own region so that the fixed inner sequences 0 to 5 can repeat across
    /// calls.
    /// </summary>
    private static void AddMetric(RenderTreeBuilder builder, int sequence, string label, int value)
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
        builder.CloseRegion();
    }

    /// <summary>
    /// Same structure as AddMetric, but it builds a list item with a label span and a count.
    /// </summary>
    private static void AddSummaryItem(RenderTreeBuilder builder, int sequence, string label, int value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "li");
        builder.OpenElement(1, "span");
        builder.AddContent(2, label);
        builder.CloseElement();
        builder.OpenElement(3, "strong");
        builder.AddContent(4, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The page first renders while metrics is still null, then renders again once this await
    /// finishes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        metrics = await MetricsService.GetMetricsAsync();
    }
}
