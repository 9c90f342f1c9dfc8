/*
 * Renders a filterable report of planned resource demand, with summary metrics, a
 * capacity-versus-demand table, a labour histogram and per-allocation rows. Filter choices live in
 * private fields that the input components bind two-way, and nothing reloads until Apply or Reset
 * runs LoadAsync. LoadAsync first refreshes the dropdown lists from a short-lived DbContext,
 * narrowed by the current selections. It then builds one filter and passes the same criteria to
 * the demand service and the planning service. The two results sit in summary and planningSummary,
 * which BuildRenderTree reads to choose between loading text, empty states and tables.
 */
using System.Globalization;
using System.Linq.Expressions;
using FacadePM.Application.Resources;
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
/// Reached at this path, optionally with a projectId query value that preselects the project filter
/// when the page first initializes.
/// </summary>
[Route("/resource-demand")]
[ResourceDemand.InteractiveServerRenderMode]
public class ResourceDemand : ComponentBase
{
    /// <summary>
    /// Each reference-data load creates and disposes its own context through this factory instead
    /// of holding one for the page's lifetime.
    /// </summary>
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = null!;
    [Inject] private ResourcePlanningService PlanningService { get; set; } = null!;
    [Inject] private ResourceDemandService DemandService { get; set; } = null!;

    /// <summary>
    /// Read only in OnInitializedAsync to seed the projectId field. Later changes to the project
    /// dropdown do not write back to it.
    /// </summary>
    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }

    /// <summary>
    /// Stays null until the first successful load, and is set back to null when a load fails with
    /// InvalidOperationException. While it is null, the page shows the loading text instead of any
    /// results.
    /// </summary>
    private ResourceDemandSummary? summary;
    private ResourcePlanningSummary? planningSummary;
    /// <summary>
    /// These lists feed the dropdowns and are replaced on every LoadAsync. Buildings, elevations,
    /// zones and resources are narrowed by the selections that were current at that load.
    /// </summary>
    private List<Project> projects = [];
    private List<Resource> resources = [];
    private List<Building> buildings = [];
    private List<Elevation> elevations = [];
    private List<Zone> zones = [];

    /// <summary>
    /// Both the initial window and the one Reset restores run from today to 28 days later.
    /// </summary>
    private DateOnly dateFrom = DateOnly.FromDateTime(DateTime.Today);
    private DateOnly dateTo = DateOnly.FromDateTime(DateTime.Today).AddDays(28);
    private string? search;
    /// <summary>
    /// For every id filter, 0 means "all". LoadAsync turns any non-positive value into a null
    /// filter property.
    /// </summary>
    private int projectId;
    private int resourceId;
    private int buildingId;
    private int elevationId;
    private int zoneId;
    /// <summary>
    /// An empty string means all types. Any value that Enum.TryParse rejects is also treated as no
    /// type filter.
    /// </summary>
    private string resourceTypeFilter = string.Empty;
    private ResourceDemandPeriodType periodType = ResourceDemandPeriodType.Weekly;
    private string? errorMessage;

    /// <summary>
    /// Enum.GetValues returns members in ascending value order, which sets the order of the select
    /// options.
    /// </summary>
    private readonly ResourceType[] resourceTypes = Enum.GetValues<ResourceType>();
    private readonly ResourceDemandPeriodType[] periodTypes = Enum.GetValues<ResourceDemandPeriodType>();

    /// <summary>
    /// Sequence numbers are fixed literals, so Blazor can diff consistently. Loop bodies reuse the
    /// same numbers on every iteration, and the helpers wrap their output in regions so their inner
    /// numbers restart at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(0, "Resource Demand")));
        builder.CloseComponent();

        builder.AddMarkupContent(2, "<header class=\"page-header\"><div><h1>Resource Demand</h1>\n        <p>Planned resource allocation demand over time. Reporting only, no resource levelling.</p></div></header>\n\n");

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "summary-panel");
        builder.AddMarkupContent(5, "<h2>Filters</h2>");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "form-panel");

        builder.OpenElement(8, "label");
        builder.AddContent(9, "Search ");
        builder.OpenComponent<InputText>(10);
        builder.AddComponentParameter(11, "Value", search);
        // Only stores the typed text. The search takes effect when Apply or Reset triggers
        // LoadAsync.
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string?>(this, value => search = value));
        // Completes the Value/ValueChanged/ValueExpression set that input components use to
        // identify the bound field.
        builder.AddComponentParameter(13, "ValueExpression", (Expression<Func<string?>>)(() => search));
        builder.CloseComponent();
        builder.CloseElement();

        // Changing the project to a different value clears building, elevation and zone, because
        // those lists are scoped to the project on the next load. For example, switching from
        // project 3 to project 5 sets all three to 0, while reselecting project 3 keeps them.
        AddSelect(builder, 14, "Project ", projectId, value => { if (value != projectId) { buildingId = 0; elevationId = 0; zoneId = 0; } projectId = value; }, () => projectId, options =>
        {
            // Value 0 matches the "all" convention, so LoadAsync sends a null ProjectId.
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

        AddDate(builder, 15, "Start ", dateFrom, value => dateFrom = value, () => dateFrom);
        AddDate(builder, 16, "Finish ", dateTo, value => dateTo = value, () => dateTo);

        // Has no "all" option, so a concrete period type is always sent to both services.
        AddSelect(builder, 17, "Period ", periodType, value => periodType = value, () => periodType, options =>
        {
            foreach (var type in periodTypes)
            {
                options.OpenElement(0, "option");
                options.AddAttribute(1, "value", type);
                options.AddContent(2, type);
                options.CloseElement();
            }
        });

        // Bound as a string rather than the enum so that an empty option can stand for all types.
        // Option values are enum names, which Enum.TryParse maps back in LoadAsync and
        // LoadReferenceDataAsync.
        AddSelect(builder, 18, "Resource type ", resourceTypeFilter, value => resourceTypeFilter = value, () => resourceTypeFilter, options =>
        {
            // A value attribute with no text submits an empty string, which resets
            // resourceTypeFilter to "all types".
            options.AddMarkupContent(0, "<option value>All types</option>");
            foreach (var type in resourceTypes)
            {
                options.OpenElement(1, "option");
                options.AddAttribute(2, "value", type);
                options.AddContent(3, type);
                options.CloseElement();
            }
        });

        // The resource list is narrowed by resource type only after a reload, so a type change
        // shows here once Apply is pressed.
        AddSelect(builder, 19, "Resource ", resourceId, value => resourceId = value, () => resourceId, options =>
        {
            options.AddMarkupContent(0, "<option value=\"0\">All resources</option>");
            foreach (var resource in resources)
            {
                options.OpenElement(1, "option");
                options.AddAttribute(2, "value", resource.Id);
                options.AddContent(3, resource.Name);
                options.CloseElement();
            }
        });

        // Building, elevation and zone options cascade from the project and parent selections made
        // at the last load.
        AddSelect(builder, 20, "Building ", buildingId, value => buildingId = value, () => buildingId, options =>
        {
            options.AddMarkupContent(0, "<option value=\"0\">All buildings</option>");
            foreach (var building in buildings)
            {
                options.OpenElement(1, "option");
                options.AddAttribute(2, "value", building.Id);
                options.AddContent(3, building.Name);
                options.CloseElement();
            }
        });

        AddSelect(builder, 21, "Elevation ", elevationId, value => elevationId = value, () => elevationId, options =>
        {
            options.AddMarkupContent(0, "<option value=\"0\">All elevations</option>");
            foreach (var elevation in elevations)
            {
                options.OpenElement(1, "option");
                options.AddAttribute(2, "value", elevation.Id);
                options.AddContent(3, elevation.Name);
                options.CloseElement();
            }
        });

        AddSelect(builder, 22, "Zone ", zoneId, value => zoneId = value, () => zoneId, options =>
        {
            options.AddMarkupContent(0, "<option value=\"0\">All zones</option>");
            foreach (var zone in zones)
            {
                options.OpenElement(1, "option");
                options.AddAttribute(2, "value", zone.Id);
                options.AddContent(3, zone.Name);
                options.CloseElement();
            }
        });

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "form-actions");
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "type", "button");
        // Apply reloads both reference lists and results using whatever the bound fields hold now.
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddContent(28, "Apply");
        builder.CloseElement();
        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "type", "button");
        builder.AddAttribute(31, "class", "secondary-button");
        // Reset restores defaults and reloads.
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFiltersAsync));
        builder.AddContent(33, "Reset");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Shown above the results area. After a failed load, summary is null, so the loading text
        // also appears below this message.
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(34, "p");
            builder.AddAttribute(35, "class", "validation-message");
            builder.AddContent(36, errorMessage);
            builder.CloseElement();
        }

        // Covers both the first render before OnInitializedAsync completes and the state after a
        // caught load failure.
        if (summary is null)
        {
            builder.AddMarkupContent(37, "<p>Loading resource demand...</p>");
        }
        else
        {
            builder.OpenElement(38, "section");
            builder.AddAttribute(39, "class", "metric-grid");
            AddMetric(builder, 40, "Allocations", summary.TotalAllocationCount.ToString());
            // Demand quantities pass through Quantity, so decimals show up to two places without
            // trailing zeros.
            AddMetric(builder, 41, "Total demand units", Quantity(summary.TotalPlannedDemand));
            AddMetric(builder, 42, "Labour allocations", summary.LabourAllocationCount.ToString());
            AddMetric(builder, 43, "Equipment allocations", summary.EquipmentAllocationCount.ToString());
            AddMetric(builder, 44, "Material allocations", summary.MaterialAllocationCount.ToString());
            AddMetric(builder, 45, "Subcontractor allocations", summary.SubcontractorAllocationCount.ToString());
            AddMetric(builder, 46, "Peak labour period", summary.PeakLabourDemandPeriod);
            AddMetric(builder, 47, "Peak labour demand", Quantity(summary.PeakLabourDemandValue));
            AddMetric(builder, 48, "Activities with allocations", summary.ActivitiesWithResourceAllocations.ToString());
            AddMetric(builder, 49, "Activities without allocations", summary.ActivitiesWithoutResourceAllocations.ToString());
            builder.CloseElement();

            builder.OpenElement(50, "section");
            builder.AddAttribute(51, "class", "summary-panel");
            builder.AddMarkupContent(52, "<h2>Capacity versus demand</h2>\n        <p class=\"empty-state\">Demand is separated by resource type and unit. Capacity applies only to capacity-tracked resources.</p>");
            // An empty state appears if there is no planning result or the result has zero
            // periods.
            if (planningSummary is null || planningSummary.Periods.Count == 0)
            {
                builder.AddMarkupContent(53, "<p class=\"empty-state\">No planning periods are available for the selected date range.</p>");
            }
            else
            {
                builder.OpenElement(54, "table");
                builder.AddAttribute(55, "class", "data-table");
                builder.AddMarkupContent(56, "<thead><tr><th>Period</th><th>Type / unit</th><th>Demand</th><th>Capacity</th><th>Variance</th><th>Utilisation</th><th>Unfilled</th><th>Over-assigned</th><th>Conflicts</th></tr></thead>");
                builder.OpenElement(57, "tbody");
                foreach (var period in planningSummary.Periods)
                {
                    builder.OpenElement(58, "tr");
                    // A row is highlighted when it is overloaded, has positive unfilled demand or
                    // has any unavailability conflict. A null attribute value leaves the class
                    // attribute off entirely.
                    builder.AddAttribute(59, "class", period.IsOverloaded || period.UnfilledDemand > 0 || period.UnavailableConflictCount > 0 ? "attention-row" : null);
                    AddCell(builder, 60, period.PeriodLabel);
                    builder.OpenElement(61, "td");
                    builder.AddContent(62, period.ResourceType);
                    builder.AddContent(63, " / ");
                    builder.AddContent(64, period.UnitOfMeasure);
                    builder.CloseElement();
                    AddCell(builder, 65, Quantity(period.PlannedDemand));
                    AddCell(builder, 66, Quantity(period.AvailableCapacity));
                    AddCell(builder, 67, Quantity(period.Variance));
                    // The percent is formatted like other quantities, so a value of 87.456 shows
                    // as "87.46%".
                    AddCell(builder, 68, Quantity(period.UtilisationPercent) + "%");
                    AddCell(builder, 69, Quantity(period.UnfilledDemand));
                    AddCell(builder, 70, Quantity(period.OverAssignedDemand));
                    AddCell(builder, 71, period.UnavailableConflictCount.ToString());
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(72, "section");
            builder.AddAttribute(73, "class", "summary-panel");
            builder.AddMarkupContent(74, "<h2>Labour demand histogram</h2>\n        <p class=\"empty-state\">Demand is allocation quantity spread evenly across each allocation's planned date range.</p>");
            // The histogram uses the demand service's periods, not the planning periods, so the
            // two tables can list different rows.
            if (summary.Periods.Count == 0)
            {
                builder.AddMarkupContent(75, "<p class=\"empty-state\">No periods are available for the selected date range.</p>");
            }
            else
            {
                builder.OpenElement(76, "table");
                builder.AddAttribute(77, "class", "data-table");
                builder.AddMarkupContent(78, "<thead><tr><th>Period</th><th>Labour</th><th>Histogram</th><th>Equipment</th><th>Material</th><th>Subcontractor</th><th>Total</th><th>Activities</th><th>Allocations</th></tr></thead>");
                builder.OpenElement(79, "tbody");
                foreach (var period in summary.Periods)
                {
                    builder.OpenElement(80, "tr");
                    AddCell(builder, 81, period.PeriodLabel);
                    AddCell(builder, 82, Quantity(period.LabourDemand));
                    builder.OpenElement(83, "td");
                    builder.OpenElement(84, "div");
                    builder.AddAttribute(85, "class", "histogram-track");
                    builder.OpenElement(86, "div");
                    builder.AddAttribute(87, "class", "histogram-bar");
                    // Invariant culture keeps a dot as the decimal separator inside the CSS value
                    // on any server culture, so 37.5 renders as "width:37.5%" and not
                    // "width:37,5%".
                    builder.AddAttribute(88, "style", "width:" + BarWidth(period.LabourDemand).ToString(CultureInfo.InvariantCulture) + "%");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    AddCell(builder, 89, Quantity(period.EquipmentDemand));
                    AddCell(builder, 90, Quantity(period.MaterialDemand));
                    AddCell(builder, 91, Quantity(period.SubcontractorDemand));
                    AddCell(builder, 92, Quantity(period.TotalDemand));
                    AddCell(builder, 93, period.ActivityCount.ToString());
                    AddCell(builder, 94, period.AllocationCount.ToString());
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(95, "section");
            builder.AddAttribute(96, "class", "summary-panel");
            builder.AddMarkupContent(97, "<h2>Allocation details</h2>");
            // The details table lists the rows returned for the current filters, one per
            // allocation row in the demand summary.
            if (summary.Rows.Count == 0)
            {
                builder.AddMarkupContent(98, "<p class=\"empty-state\">No resource allocations match the current filters.</p>");
            }
            else
            {
                builder.OpenElement(99, "table");
                builder.AddAttribute(100, "class", "data-table");
                builder.AddMarkupContent(101, "<thead><tr><th>Activity</th><th>Project</th><th>Location</th><th>Status</th><th>Planned dates</th><th>Resource</th><th>Type</th><th>Demand</th><th>Notes</th><th></th></tr></thead>");
                builder.OpenElement(102, "tbody");
                foreach (var row in summary.Rows)
                {
                    builder.OpenElement(103, "tr");

                    builder.OpenElement(104, "td");
                    builder.OpenElement(105, "strong");
                    builder.AddContent(106, row.ActivityCode);
                    builder.CloseElement();
                    builder.AddMarkupContent(107, "<br>");
                    builder.AddContent(108, row.ActivityName);
                    builder.CloseElement();

                    builder.OpenElement(109, "td");
                    builder.AddContent(110, row.ProjectNumber);
                    builder.AddMarkupContent(111, "<br>");
                    builder.AddContent(112, row.ProjectName);
                    builder.CloseElement();

                    // Joins only the location parts that are present, so rows without an elevation
                    // or zone still read cleanly.
                    AddCell(builder, 113, LocationText(row));
                    AddCell(builder, 114, row.ActivityStatus.ToString());

                    builder.OpenElement(115, "td");
                    // DateOnly values are rendered as text through their default formatting.
                    builder.AddContent(116, row.DemandStartDate);
                    builder.AddContent(117, " to ");
                    builder.AddContent(118, row.DemandFinishDate);
                    builder.CloseElement();

                    AddCell(builder, 119, row.ResourceName);
                    AddCell(builder, 120, row.ResourceType.ToString());

                    builder.OpenElement(121, "td");
                    builder.AddContent(122, Quantity(row.PlannedQuantity));
                    builder.AddContent(123, " ");
                    builder.AddContent(124, row.UnitOfMeasure);
                    builder.AddMarkupContent(125, "<br>Actual ");
                    builder.AddContent(126, Quantity(row.ActualQuantity));
                    builder.CloseElement();

                    AddCell(builder, 127, row.Notes);

                    builder.OpenElement(128, "td");
                    builder.AddAttribute(129, "class", "row-actions");
                    builder.OpenElement(130, "a");
                    // The relative href is resolved against the app's base URI, linking to the
                    // edit page for the row's activity.
                    builder.AddAttribute(131, "href", "activities/" + row.ActivityId.ToString() + "/edit");
                    builder.AddContent(132, "Edit activity");
                    builder.CloseElement();
                    builder.OpenElement(133, "a");
                    builder.AddAttribute(134, "href", "resources/" + row.ResourceId.ToString() + "/edit");
                    builder.AddContent(135, "Edit resource");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The bar's 2px min-width overrides a 0% width, so periods with no labour demand still
        // show a thin sliver in the track.
        builder.AddMarkupContent(136, "<style>\n    .histogram-track {\n        background: #eef2f7;\n        border-radius: 4px;\n        height: 14px;\n        min-width: 140px;\n        overflow: hidden;\n    }\n\n    .histogram-bar {\n        background: #2563eb;\n        height: 100%;\n        min-width: 2px;\n    }\n</style>");
    }

    /// <summary>
    /// Renders a labelled InputSelect of any value type, such as int ids, the enum period type or
    /// the string resource type. The region restarts sequence numbering, so the inner 0–6 do not
    /// clash with the caller's numbers. The options fragment becomes the select's ChildContent.
    /// </summary>
    private void AddSelect<TValue>(RenderTreeBuilder builder, int sequence, string label, TValue value, Action<TValue> setValue, Expression<Func<TValue>> valueExpression, RenderFragment options)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddContent(1, label);
        builder.OpenComponent<InputSelect<TValue>>(2);
        builder.AddComponentParameter(3, "Value", value);
        // Creating the callback with this as receiver makes the page re-render after the setter
        // runs, so dependent logic such as the project-change resets shows at once.
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.AddComponentParameter(5, "ValueExpression", valueExpression);
        builder.AddComponentParameter(6, "ChildContent", options);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Same pattern as AddSelect, but for a DateOnly date input with no child options.
    /// </summary>
    private void AddDate(RenderTreeBuilder builder, int sequence, string label, DateOnly value, Action<DateOnly> setValue, Expression<Func<DateOnly>> valueExpression)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddContent(1, label);
        builder.OpenComponent<InputDate<DateOnly>>(2);
        builder.AddComponentParameter(3, "Value", value);
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.AddComponentParameter(5, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders one label/value tile inside the metric grid. Static because it only writes markup
    /// and reads no page state.
    /// </summary>
    private static void AddMetric(RenderTreeBuilder builder, int sequence, string label, string? value)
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
    /// Wraps a single text cell in its own region. A null content renders an empty cell.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, string? content)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        builder.AddContent(1, content);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Only a positive query value is applied. A missing, zero or negative projectId leaves the
    /// filter at "all projects". The initial load then runs with that selection.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (ProjectId is > 0)
        {
            projectId = ProjectId.Value;
        }

        await LoadAsync();
    }

    /// <summary>
    /// Clears any previous error first, so a successful reload hides the old message. Reference
    /// data loads before the results and outside the try block, so exceptions raised there are not
    /// caught here.
    /// </summary>
    private async Task LoadAsync()
    {
        errorMessage = null;
        await LoadReferenceDataAsync();

        // Every id uses the same rule: a non-positive value becomes null, meaning the services
        // apply no filter for it.
        var filter = new ResourceDemandFilter
        {
            ProjectId = projectId <= 0 ? null : projectId,
            BuildingId = buildingId <= 0 ? null : buildingId,
            ElevationId = elevationId <= 0 ? null : elevationId,
            ZoneId = zoneId <= 0 ? null : zoneId,
            ResourceId = resourceId <= 0 ? null : resourceId,
            DateFrom = dateFrom,
            DateTo = dateTo,
            PeriodType = periodType,
            Search = search
        };

        // An empty or unrecognised string fails the parse and leaves ResourceType unset, which
        // means all types.
        if (Enum.TryParse<ResourceType>(resourceTypeFilter, out var parsedResourceType))
        {
            filter.ResourceType = parsedResourceType;
        }

        try
        {
            // Demand is fetched before planning. If either call throws InvalidOperationException,
            // both results are discarded together in the catch.
            summary = await DemandService.GetSummaryAsync(filter);

            // Each criterion is copied from the demand filter, so the capacity table and the
            // demand tables always describe the same selection.
            planningSummary = await PlanningService.GetSummaryAsync(new ResourcePlanningFilter
            {
                ProjectId = filter.ProjectId,
                BuildingId = filter.BuildingId,
                ElevationId = filter.ElevationId,
                ZoneId = filter.ZoneId,
                ResourceType = filter.ResourceType,
                ResourceId = filter.ResourceId,
                DateFrom = filter.DateFrom,
                DateTo = filter.DateTo,
                PeriodType = filter.PeriodType,
                Search = filter.Search
            });
        }
        catch (InvalidOperationException exception)
        {
            summary = null;
            planningSummary = null;
            errorMessage = exception.Message;
        }
    }

    /// <summary>
    /// Rebuilds every dropdown list, leaving out archived records. Elevations also drop out under
    /// archived buildings, and zones under an archived elevation or building. Each list is sorted
    /// by name, or by project number for projects.
    /// </summary>
    private async Task LoadReferenceDataAsync()
    {
        // The context is disposed when this method returns, after all five queries have run.
        await using var db = await DbFactory.CreateDbContextAsync();

        projects = await db.Projects
            .Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ToListAsync();

        // Resources are narrowed by the selected type using the same parse rule as the results
        // filter.
        var resourceQuery = db.Resources.Where(resource => !resource.IsArchived);
        if (Enum.TryParse<ResourceType>(resourceTypeFilter, out var parsedResourceType))
        {
            resourceQuery = resourceQuery.Where(resource => resource.ResourceType == parsedResourceType);
        }

        resources = await resourceQuery
            .OrderBy(resource => resource.Name)
            .ToListAsync();

        var buildingQuery = db.Buildings.Where(building => !building.IsArchived);
        // With project 0, buildings from every non-archived project are listed.
        if (projectId > 0)
        {
            buildingQuery = buildingQuery.Where(building => building.ProjectId == projectId);
        }

        buildings = await buildingQuery
            .OrderBy(building => building.Name)
            .ToListAsync();

        // Archive and project conditions on the parent building are applied through the navigation
        // inside the query.
        var elevationQuery = db.Elevations
            .Include(elevation => elevation.Building)
            .Where(elevation => !elevation.IsArchived && !elevation.Building.IsArchived);

        if (projectId > 0)
        {
            elevationQuery = elevationQuery.Where(elevation => elevation.Building.ProjectId == projectId);
        }

        // Elevations are narrowed by the chosen building. Zones below are narrowed by project and
        // elevation, not directly by building.
        if (buildingId > 0)
        {
            elevationQuery = elevationQuery.Where(elevation => elevation.BuildingId == buildingId);
        }

        elevations = await elevationQuery
            .OrderBy(elevation => elevation.Name)
            .ToListAsync();

        var zoneQuery = db.Zones
            .Include(zone => zone.Elevation)
            .ThenInclude(elevation => elevation.Building)
            .Where(zone => !zone.IsArchived && !zone.Elevation.IsArchived && !zone.Elevation.Building.IsArchived);

        if (projectId > 0)
        {
            zoneQuery = zoneQuery.Where(zone => zone.Elevation.Building.ProjectId == projectId);
        }

        if (elevationId > 0)
        {
            zoneQuery = zoneQuery.Where(zone => zone.ElevationId == elevationId);
        }

        zones = await zoneQuery
            .OrderBy(zone => zone.Name)
            .ToListAsync();
    }

    /// <summary>
    /// Restores every filter to the same defaults as the field initializers, including clearing the
    /// query-bound ProjectId, then reloads. dateTo is computed from the new dateFrom, so the window
    /// is again 28 days.
    /// </summary>
    private async Task ResetFiltersAsync()
    {
        search = null;
        projectId = 0;
        ProjectId = null;
        resourceId = 0;
        buildingId = 0;
        elevationId = 0;
        zoneId = 0;
        resourceTypeFilter = string.Empty;
        periodType = ResourceDemandPeriodType.Weekly;
        dateFrom = DateOnly.FromDateTime(DateTime.Today);
        dateTo = dateFrom.AddDays(28);
        await LoadAsync();
    }

    /// <summary>
    /// Scales a period's labour demand against the summary's peak labour value as a percentage,
    /// capped at 100 and rounded to two places. For example, a peak of 40 and a demand of 10 give
    /// 10 / 40 × 100 = 25. The method returns 0 when there is no summary, the peak is not positive,
    /// or the demand is not positive.
    /// </summary>
    private decimal BarWidth(decimal labourDemand)
    {
        if (summary is null || summary.PeakLabourDemandValue <= 0 || labourDemand <= 0)
        {
            return 0;
        }

        return Math.Round(Math.Min(labourDemand / summary.PeakLabourDemandValue * 100m, 100m), 2);
    }

    /// <summary>
    /// Shows up to two decimals without trailing zeros, using the current culture. For example,
    /// 12.50 becomes "12.5", 3.456 becomes "3.46" and 0 becomes "0".
    /// </summary>
    private static string Quantity(decimal value) => $"{value:0.##}";

    /// <summary>
    /// Skips null or blank parts before joining. A building "A" with no elevation and zone "Z1"
    /// gives "A / Z1", and with all three blank the result is an empty string.
    /// </summary>
    private static string LocationText(ResourceDemandRow row)
    {
        var values = new[] { row.BuildingName, row.ElevationName, row.ZoneName }
            .Where(value => !string.IsNullOrWhiteSpace(value));

        return string.Join(" / ", values);
    }

    /// <summary>
    /// Supplies the interactive server render mode through an attribute so the class can declare
    /// its render mode without a directive.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
