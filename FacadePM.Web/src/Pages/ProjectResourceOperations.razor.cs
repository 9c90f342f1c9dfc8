/*
 * Shows a read-only resource operations board for one project, as a routed Blazor component that
 * builds its render tree in code instead of markup. On start it copies the projectId query value
 * into a field, then LoadAsync refreshes the building, elevation and zone option lists from a
 * fresh database context and, when a project is chosen, asks ResourceOperationsService for the
 * board using the current filter fields. Filter inputs only write to private fields through
 * ValueChanged callbacks, so neither the option lists nor the board change until Apply or Reset
 * calls LoadAsync again. Rendering emits the filter panel, any error text, then metric tiles and
 * five tables, and each render helper opens its own region so its sequence numbers can restart at
 * zero.
 */
using System.Linq.Expressions;
using FacadePM.Application.Resources;
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

/// <summary>
/// The route takes an optional projectId query value bound to ProjectId; the nested attribute below
/// selects interactive server rendering, which the button callbacks and input bindings need in
/// order to run.
/// </summary>
[Route("/project-resource-operations")]
[ProjectResourceOperations.InteractiveServerMode]
public class ProjectResourceOperations : ComponentBase
{
    /// <summary>
    /// A factory, not a single context, so each LoadReferenceDataAsync call creates its own context
    /// and disposes it when the call ends.
    /// </summary>
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;
    [Inject] private ResourceOperationsService OperationsService { get; set; } = default!;

    /// <summary>
    /// Fixed choices for the Role focus select; the chosen text is passed unchanged as RoleFocus in
    /// the filter, and the All option leaves roleFocus without one of these values.
    /// </summary>
    private readonly string[] roleFocusOptions =
    [
        "Design and engineering",
        "Project/site management",
        "Installation crews",
        "QA/inspection",
        "Plant/access equipment",
        "Subcontractors"
    ];

    /// <summary>
    /// Copied into projectId only in OnInitializedAsync; after that the projectId field, not this
    /// property, drives every load.
    /// </summary>
    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }

    /// <summary>
    /// Option lists for the selects, reloaded on every LoadAsync; buildings, elevations and zones
    /// are narrowed by the ids selected at the time of that load.
    /// </summary>
    private List<Project> projects = [];
    private List<Building> buildings = [];
    private List<Elevation> elevations = [];
    private List<Zone> zones = [];
    /// <summary>
    /// Null when no project is selected or when the service threw InvalidOperationException;
    /// BuildRenderTree then shows the empty-state text instead of the board sections.
    /// </summary>
    private ResourceOperationsBoard? board;
    /// <summary>
    /// Selected ids, where 0 means none chosen; 0 matches the value of each select's first option
    /// and is sent to the service as null.
    /// </summary>
    private int projectId;
    private int buildingId;
    private int elevationId;
    private int zoneId;
    private string? roleFocus;
    private bool unconfirmedOnly;
    private bool warningOnly;
    /// <summary>
    /// The default window runs from today to fourteen days later, so a start of day D gives a
    /// finish of D plus 14; ResetAsync restores the same pair.
    /// </summary>
    private DateOnly dateFrom = DateOnly.FromDateTime(DateTime.Today);
    private DateOnly dateTo = DateOnly.FromDateTime(DateTime.Today).AddDays(14);
    private string? errorMessage;

    /// <summary>
    /// A missing projectId query value becomes 0, so the first load fills the project list but
    /// leaves board null.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        projectId = ProjectId ?? 0;
        await LoadAsync();
    }

    /// <summary>
    /// Clears any old error, then reloads the option lists before the board so the selects match
    /// the current project, building and elevation. The option lists load even without a project,
    /// which keeps the project select filled. Only InvalidOperationException from the service is
    /// caught; any other exception propagates to the caller.
    /// </summary>
    private async Task LoadAsync()
    {
        errorMessage = null;
        await LoadReferenceDataAsync();

        // With no project, for example projectId 0, the service is not called and the empty-state
        // prompt is shown.
        if (projectId <= 0)
        {
            board = null;
            return;
        }

        try
        {
            // Each id of 0 or less is sent as null rather than 0; for example buildingId 0 with
            // zoneId 9 sends BuildingId null and ZoneId 9.
            board = await OperationsService.GetBoardAsync(new ResourceOperationsFilter
            {
                ProjectId = projectId,
                BuildingId = buildingId <= 0 ? null : buildingId,
                ElevationId = elevationId <= 0 ? null : elevationId,
                ZoneId = zoneId <= 0 ? null : zoneId,
                DateFrom = dateFrom,
                DateTo = dateTo,
                RoleFocus = roleFocus,
                UnconfirmedOnly = unconfirmedOnly,
                WarningOnly = warningOnly
            });
        }
        catch (InvalidOperationException ex)
        {
            // The board is cleared so a stale board is not shown next to the error; the page then
            // shows both the error text and the empty-state prompt.
            board = null;
            errorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Loads the four option lists with AsNoTracking, since the entities only feed select options.
    /// The filters cascade: projects ignore the selection, buildings follow the project, elevations
    /// follow project and building, and zones follow all three. This method only narrows the lists
    /// and never changes buildingId, elevationId or zoneId.
    /// </summary>
    private async Task LoadReferenceDataAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        // Every non-archived project, ordered by ProjectNumber, regardless of projectId, so the
        // project select always offers the full list.
        projects = await db.Projects.AsNoTracking()
            .Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ToListAsync();
        // With projectId 0 every non-archived building is listed; otherwise only that project's
        // buildings are.
        buildings = await db.Buildings.AsNoTracking()
            .Where(building => !building.IsArchived && (projectId <= 0 || building.ProjectId == projectId))
            .OrderBy(building => building.Name)
            .ToListAsync();
        // An elevation is left out when it or its building is archived; the project test goes
        // through the building, so with projectId 5 and buildingId 0 the list holds the elevations
        // of every building in project 5.
        elevations = await db.Elevations.AsNoTracking()
            .Include(elevation => elevation.Building)
            .Where(elevation => !elevation.IsArchived
                && !elevation.Building.IsArchived
                && (projectId <= 0 || elevation.Building.ProjectId == projectId)
                && (buildingId <= 0 || elevation.BuildingId == buildingId))
            .OrderBy(elevation => elevation.Name)
            .ToListAsync();
        // A zone is left out when it, its elevation or that elevation's building is archived; for
        // example projectId 5, buildingId 0 and elevationId 12 give the zones of elevation 12,
        // provided its building belongs to project 5.
        zones = await db.Zones.AsNoTracking()
            .Include(zone => zone.Elevation)
            .ThenInclude(elevation => elevation.Building)
            .Where(zone => !zone.IsArchived
                && !zone.Elevation.IsArchived
                && !zone.Elevation.Building.IsArchived
                && (projectId <= 0 || zone.Elevation.Building.ProjectId == projectId)
                && (buildingId <= 0 || zone.Elevation.BuildingId == buildingId)
                && (elevationId <= 0 || zone.ElevationId == elevationId))
            .OrderBy(zone => zone.Name)
            .ToListAsync();
    }

    /// <summary>
    /// Keeps the selected project but clears every narrower filter and restores the default date
    /// window before reloading, so the option lists widen back to the whole project.
    /// </summary>
    private async Task ResetAsync()
    {
        buildingId = 0;
        elevationId = 0;
        zoneId = 0;
        roleFocus = null;
        unconfirmedOnly = false;
        warningOnly = false;
        dateFrom = DateOnly.FromDateTime(DateTime.Today);
        dateTo = DateOnly.FromDateTime(DateTime.Today).AddDays(14);
        await LoadAsync();
    }

    /// <summary>
    /// Shows up to two decimals without trailing zeros: 12.5 shows as 12.5, 3.456 as 3.46 and 4.00
    /// as 4, using the current culture's decimal separator.
    /// </summary>
    private static string Quantity(decimal value) => value.ToString("0.##");
    /// <summary>
    /// A missing date shows as a dash; otherwise the date's default string in the current culture
    /// is used.
    /// </summary>
    private static string OptionalDate(DateOnly? value) => value?.ToString() ?? "-";
    /// <summary>
    /// Zero shows as OK; 1 shows as "1 warning" and 3 as "3 warnings".
    /// </summary>
    private static string WarningText(int count) => count == 0 ? "OK" : $"{count} warning{(count == 1 ? string.Empty : "s")}";
    /// <summary>
    /// Null, empty and whitespace-only text all show as a dash so table cells are never blank.
    /// </summary>
    private static string OrDash(string? value) => string.IsNullOrWhiteSpace(value) ? "-" : value;

    /// <summary>
    /// The page title and header always render, followed by the filters. An error paragraph and the
    /// empty-state prompt can both appear, and the early return skips all board sections when there
    /// is no board. The six section builders get fixed sequence numbers 8 to 13 and open their own
    /// regions.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Project Resource Operations")));
        builder.CloseComponent();
        builder.AddMarkupContent(2, "<header class=\"page-header\"><div><h1>Project Resource Operations</h1>\n        <p>Crew, plant booking, readiness, actual usage and forecast review. Advisory only; no levelling or activity date movement.</p></div></header>");
        BuildFilters(builder, 3);

        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(4, "p");
            builder.AddAttribute(5, "class", "validation-message");
            builder.AddContent(6, errorMessage);
            builder.CloseElement();
        }

        if (board is null)
        {
            builder.AddMarkupContent(7, "<p class=\"empty-state\">Select a project to review resource operations.</p>");
            return;
        }

        BuildMetrics(builder, 8, board);
        BuildCrewBoard(builder, 9, board);
        BuildBookingBoard(builder, 10, board);
        BuildReadiness(builder, 11, board);
        BuildForecasts(builder, 12, board);
        BuildActualUsage(builder, 13, board);
    }

    /// <summary>
    /// Builds the filter panel. The project select's setter clears building, elevation and zone
    /// when the project actually changes, so ids from another project are not sent on the next
    /// Apply. The narrower lists still reflect the last load until Apply runs.
    /// </summary>
    private void BuildFilters(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "summary-panel");
        builder.AddMarkupContent(2, "<h2>Filters</h2>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "form-panel");

        // Choosing project 7 while 5 is selected resets buildingId, elevationId and zoneId to 0;
        // selecting the same project again keeps them.
        AddSelect(builder, 5, "Project ", projectId, value => { if (value != projectId) { buildingId = 0; elevationId = 0; zoneId = 0; } projectId = value; }, () => projectId, options =>
        {
            // The value 0 matches the field's "no project" state, so LoadAsync leaves board null
            // when this option is chosen.
            options.AddMarkupContent(0, "<option value=\"0\">Select project</option>");
            foreach (var project in projects)
            {
                AddOption(options, 1, project.Id.ToString(), $"{project.ProjectNumber} - {project.Name}");
            }
        });
        // Start and finish are bound separately and neither checks the other; both are passed
        // unchanged as DateFrom and DateTo.
        AddDate(builder, 6, "Start ", dateFrom, value => dateFrom = value, () => dateFrom);
        AddDate(builder, 7, "Finish ", dateTo, value => dateTo = value, () => dateTo);
        AddSelect(builder, 8, "Building ", buildingId, value => buildingId = value, () => buildingId, options =>
        {
            options.AddMarkupContent(0, "<option value=\"0\">All buildings</option>");
            foreach (var building in buildings)
            {
                AddOption(options, 1, building.Id.ToString(), building.Name);
            }
        });
        AddSelect(builder, 9, "Elevation ", elevationId, value => elevationId = value, () => elevationId, options =>
        {
            options.AddMarkupContent(0, "<option value=\"0\">All elevations</option>");
            foreach (var elevation in elevations)
            {
                AddOption(options, 1, elevation.Id.ToString(), elevation.Name);
            }
        });
        AddSelect(builder, 10, "Zone ", zoneId, value => zoneId = value, () => zoneId, options =>
        {
            options.AddMarkupContent(0, "<option value=\"0\">All zones</option>");
            foreach (var zone in zones)
            {
                AddOption(options, 1, zone.Id.ToString(), zone.Name);
            }
        });
        // A nullable string select: the first option carries an empty value for All, and every
        // other option uses the same text as both value and label.
        AddSelect(builder, 11, "Role focus ", roleFocus, value => roleFocus = value, () => roleFocus, options =>
        {
            options.AddMarkupContent(0, "<option value>All</option>");
            foreach (var option in roleFocusOptions)
            {
                AddOption(options, 1, option, option);
            }
        });
        // The checkbox text is added after the input inside the same label, so clicking the text
        // also toggles the box.
        AddCheckbox(builder, 12, unconfirmedOnly, value => unconfirmedOnly = value, () => unconfirmedOnly, " Unconfirmed only");
        AddCheckbox(builder, 13, warningOnly, value => warningOnly = value, () => warningOnly, " Warning only");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "form-actions");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "type", "button");
        // The callback is created with this component as receiver, so the page re-renders once the
        // reload finishes.
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddContent(19, "Apply");
        builder.CloseElement();
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "button");
        builder.AddAttribute(22, "class", "secondary-button");
        // Reset goes through ResetAsync, which keeps the project and then runs the same LoadAsync
        // as Apply.
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAsync));
        builder.AddContent(24, "Reset");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps an InputSelect in a label. Value, ValueChanged and ValueExpression together give a
    /// two-way binding: the select shows value and calls setValue on change. InputSelect parses the
    /// chosen option's value string into TValue, so for int fields every option value must be a
    /// whole number, such as "0" or an entity id.
    /// </summary>
    private void AddSelect<TValue>(RenderTreeBuilder builder, int sequence, string label, TValue value, Action<TValue> setValue, Expression<Func<TValue>> valueExpression, RenderFragment options)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddContent(1, label);
        builder.OpenComponent<InputSelect<TValue>>(2);
        builder.AddComponentParameter(3, "Value", value);
        // A callback bound to this component makes it re-render after setValue runs, which updates
        // the shown selection.
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<TValue>(this, setValue));
        // InputBase components require ValueExpression; the lambdas passed in point at the backing
        // field of each filter.
        builder.AddComponentParameter(5, "ValueExpression", valueExpression);
        builder.AddComponentParameter(6, "ChildContent", options);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Same binding pattern as AddSelect, but uses an InputDate bound directly to a DateOnly field.
    /// </summary>
    private void AddDate(RenderTreeBuilder builder, int sequence, string label, DateOnly value, Action<DateOnly> setValue, Expression<Func<DateOnly>> valueExpression)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddContent(1, label);
        builder.OpenComponent<InputDate<DateOnly>>(2);
        builder.AddComponentParameter(3, "Value", value);
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<DateOnly>(this, setValue));
        builder.AddComponentParameter(5, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Same binding pattern for a bool, with the text rendered after the input inside the label.
    /// </summary>
    private void AddCheckbox(RenderTreeBuilder builder, int sequence, bool value, Action<bool> setValue, Expression<Func<bool>> valueExpression, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "checkbox-label");
        builder.OpenComponent<InputCheckbox>(2);
        builder.AddComponentParameter(3, "Value", value);
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<bool>(this, setValue));
        builder.AddComponentParameter(5, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.AddContent(6, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Each option sits in its own region, so the loops can reuse sequence 1 for every option and
    /// still keep the frame numbering inside each option consistent.
    /// </summary>
    private static void AddOption(RenderTreeBuilder builder, int sequence, string value, string? text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "option");
        builder.AddAttribute(1, "value", value);
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The tiles count the rows the board returned for the current filters; UnconfirmedBookingCount
    /// and WarningCount are read from the board as given and are not recounted here.
    /// </summary>
    private static void BuildMetrics(RenderTreeBuilder builder, int sequence, ResourceOperationsBoard board)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "metric-grid");
        AddMetric(builder, 2, "Bookings", board.Bookings.Count);
        AddMetric(builder, 3, "Unconfirmed", board.UnconfirmedBookingCount);
        AddMetric(builder, 4, "Warnings", board.WarningCount);
        AddMetric(builder, 5, "Actual entries", board.ActualUsage.Count);
        AddMetric(builder, 6, "Crew components", board.CrewComponentDemand.Count);
        AddMetric(builder, 7, "Forecast rows", board.Forecasts.Count);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The value is boxed as object so ints and other types can share one helper; AddContent
    /// renders it through its string form.
    /// </summary>
    private static void AddMetric(RenderTreeBuilder builder, int sequence, string label, object value)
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
    /// Shows one row per crew and component demand entry, or a notice when there are none; the
    /// component cell adds type and kind on a muted second line.
    /// </summary>
    private static void BuildCrewBoard(RenderTreeBuilder builder, int sequence, ResourceOperationsBoard board)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "summary-panel");
        builder.AddMarkupContent(2, "<h2>Daily / weekly crew board</h2>");
        if (board.CrewComponentDemand.Count == 0)
        {
            builder.AddMarkupContent(3, "<p class=\"empty-state\">No crew component demand matches the current filters.</p>");
        }
        else
        {
            builder.OpenElement(4, "table");
            builder.AddAttribute(5, "class", "data-table");
            builder.AddMarkupContent(6, "<thead><tr><th>Crew</th><th>Component</th><th>Responsibility</th><th>Expanded demand</th><th>Unit</th></tr></thead>");
            builder.OpenElement(7, "tbody");
            foreach (var row in board.CrewComponentDemand)
            {
                builder.OpenElement(8, "tr");
                AddCell(builder, 9, row.CrewLabel);
                AddMutedCell(builder, 10, row.ComponentLabel, $"{row.ComponentType} / {row.ComponentKind}");
                AddCell(builder, 11, OrDash(row.Responsibility));
                // The expanded quantity goes through Quantity, so 2.50 shows as 2.5.
                AddCell(builder, 12, Quantity(row.ExpandedRequiredQuantity));
                AddCell(builder, 13, row.UnitOfMeasure);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// One row per booking with activity, resource, status, booking window, mobilisation dates,
    /// responsible person, supplier reference and a warning summary, plus a link out per row.
    /// </summary>
    private static void BuildBookingBoard(RenderTreeBuilder builder, int sequence, ResourceOperationsBoard board)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "summary-panel");
        builder.AddMarkupContent(2, "<h2>Plant booking and mobilisation board</h2>");
        if (board.Bookings.Count == 0)
        {
            builder.AddMarkupContent(3, "<p class=\"empty-state\">No operational bookings match the current filters.</p>");
        }
        else
        {
            builder.OpenElement(4, "table");
            builder.AddAttribute(5, "class", "data-table");
            builder.AddMarkupContent(6, "<thead><tr><th>Activity</th><th>Resource</th><th>Status</th><th>Booking</th><th>Mobilise</th><th>Demobilise</th><th>Responsible</th><th>Supplier / ref</th><th>Warnings</th><th></th></tr></thead>");
            builder.OpenElement(7, "tbody");
            foreach (var row in board.Bookings)
            {
                builder.OpenElement(8, "tr");
                // Rows with at least one warning get the attention-row class; rows with none get
                // no class value.
                builder.AddAttribute(9, "class", row.WarningCount > 0 ? "attention-row" : null);
                AddStackedCell(builder, 10, row.ActivityCode, row.ActivityName);
                AddMutedCell(builder, 11, row.ResourceLabel, $"{row.ResourceType} / {row.ResourceKind}");
                AddCell(builder, 12, row.BookingStatus.ToString());
                // The booking window is shown as start "to" finish using each date's default
                // string.
                AddCell(builder, 13, $"{row.BookingStartDate} to {row.BookingFinishDate}");
                AddCell(builder, 14, OptionalDate(row.PlannedMobilisationDate));
                AddCell(builder, 15, OptionalDate(row.PlannedDemobilisationDate));
                AddCell(builder, 16, OrDash(row.ResponsiblePerson));
                AddCell(builder, 17, OrDash(row.SupplierReference));
                AddCell(builder, 18, WarningText(row.WarningCount));
                builder.OpenElement(19, "td");
                builder.OpenElement(20, "a");
                // Links to the schedule builder for the booking's own project through its
                // projectId query value.
                builder.AddAttribute(21, "href", "schedule-builder?projectId=" + row.ProjectId);
                builder.AddContent(22, "Schedule Builder");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Lists resource readiness; the warnings column shows Ready when the count is zero, otherwise
    /// every warning joined with "; ", so warnings A and B show as "A; B".
    /// </summary>
    private static void BuildReadiness(RenderTreeBuilder builder, int sequence, ResourceOperationsBoard board)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "summary-panel");
        builder.AddMarkupContent(2, "<h2>Unavailable and compliance readiness</h2>");
        if (board.Readiness.Count == 0)
        {
            builder.AddMarkupContent(3, "<p class=\"empty-state\">No readiness rows match the current filters.</p>");
        }
        else
        {
            builder.OpenElement(4, "table");
            builder.AddAttribute(5, "class", "data-table");
            builder.AddMarkupContent(6, "<thead><tr><th>Resource</th><th>Type / kind</th><th>Operational status</th><th>Warnings</th></tr></thead>");
            builder.OpenElement(7, "tbody");
            foreach (var row in board.Readiness)
            {
                builder.OpenElement(8, "tr");
                builder.AddAttribute(9, "class", row.WarningCount > 0 ? "attention-row" : null);
                AddCell(builder, 10, row.ResourceLabel);
                AddCell(builder, 11, $"{row.ResourceType} / {row.ResourceKind}");
                AddCell(builder, 12, row.OperationalStatus);
                AddCell(builder, 13, row.WarningCount == 0 ? "Ready" : string.Join("; ", row.Warnings));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Unlike the other tables this one has no empty check, so with no forecasts it renders only
    /// the header and an empty body.
    /// </summary>
    private static void BuildForecasts(RenderTreeBuilder builder, int sequence, ResourceOperationsBoard board)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "summary-panel");
        builder.AddMarkupContent(2, "<h2>Actual versus planned usage and forecast cost</h2>");
        builder.OpenElement(3, "table");
        builder.AddAttribute(4, "class", "data-table");
        builder.AddMarkupContent(5, "<thead><tr><th>Resource</th><th>Type / unit</th><th>Planned</th><th>Actual</th><th>Remaining</th><th>Rate</th><th>Planned cost</th><th>Actual cost</th><th>Forecast final</th><th>Assumption</th></tr></thead>");
        builder.OpenElement(6, "tbody");
        foreach (var row in board.Forecasts)
        {
            builder.OpenElement(7, "tr");
            AddCell(builder, 8, row.ResourceLabel);
            AddCell(builder, 9, $"{row.ResourceType} / {row.UnitOfMeasure}");
            AddCell(builder, 10, Quantity(row.PlannedUnits));
            AddCell(builder, 11, Quantity(row.ActualUnits));
            AddCell(builder, 12, Quantity(row.RemainingUnits));
            // The rate uses C2 and the costs use C0, so a cost of 1234.5 shows as 1,235 with the
            // current culture's currency symbol and separators.
            AddCell(builder, 13, row.CurrentEffectiveRate.ToString("C2"));
            AddCell(builder, 14, row.PlannedCost.ToString("C0"));
            AddCell(builder, 15, row.ActualCost.ToString("C0"));
            AddCell(builder, 16, row.ForecastFinalCost.ToString("C0"));
            AddCell(builder, 17, row.Assumption);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// One row per actual usage entry, showing quantities through Quantity and dashes for a missing
    /// downtime reason or entry author.
    /// </summary>
    private static void BuildActualUsage(RenderTreeBuilder builder, int sequence, ResourceOperationsBoard board)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "summary-panel");
        builder.AddMarkupContent(2, "<h2>Actual usage entries</h2>");
        if (board.ActualUsage.Count == 0)
        {
            builder.AddMarkupContent(3, "<p class=\"empty-state\">No actual usage entries match the current filters.</p>");
        }
        else
        {
            builder.OpenElement(4, "table");
            builder.AddAttribute(5, "class", "data-table");
            builder.AddMarkupContent(6, "<thead><tr><th>Date</th><th>Activity</th><th>Resource</th><th>Actual</th><th>Idle</th><th>Overtime</th><th>Downtime</th><th>Entered by</th></tr></thead>");
            builder.OpenElement(7, "tbody");
            foreach (var row in board.ActualUsage)
            {
                builder.OpenElement(8, "tr");
                // The usage date uses its default string in the current culture, matching
                // OptionalDate.
                AddCell(builder, 9, row.UsageDate.ToString());
                AddStackedCell(builder, 10, row.ActivityCode, row.ActivityName);
                AddCell(builder, 11, row.ResourceLabel);
                AddCell(builder, 12, Quantity(row.ActualQuantity));
                AddCell(builder, 13, Quantity(row.IdleQuantity));
                AddCell(builder, 14, Quantity(row.OvertimeQuantity));
                AddCell(builder, 15, OrDash(row.DowntimeReason));
                AddCell(builder, 16, OrDash(row.EnteredBy));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// AddContent encodes the text as plain content, so values from the board cannot inject markup;
    /// a null text renders an empty cell.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, string? text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        builder.AddContent(1, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Two values on separate lines in one cell; only the line break is raw markup, and both values
    /// stay encoded text.
    /// </summary>
    private static void AddStackedCell(RenderTreeBuilder builder, int sequence, string? first, string? second)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        builder.AddContent(1, first);
        builder.AddMarkupContent(2, "<br>");
        builder.AddContent(3, second);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Like AddStackedCell, but the second line sits in a span with the muted class, used for the
    /// type and kind details.
    /// </summary>
    private static void AddMutedCell(RenderTreeBuilder builder, int sequence, string? first, string muted)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        builder.AddContent(1, first);
        builder.AddMarkupContent(2, "<br>");
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "muted");
        builder.AddContent(5, muted);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Lets the class-level attribute above select interactive server rendering through a nested
    /// subclass of RenderModeAttribute.
    /// </summary>
    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
