/*
 * Lists, filters, creates, edits and archives quality inspections on a Blazor page whose markup is
 * built by hand with RenderTreeBuilder. The filter panel and the editor form share the same
 * project, building, elevation, zone and activity lists, which LoadReferenceDataAsync reloads from
 * a fresh DbContext on each call. Inspections themselves come from
 * QualityInspectionService.ListAsync, using a filter that LoadAsync builds from the filter fields.
 * Changing a filter control only sets a field; the list and the narrowed option lists refresh only
 * when Apply, Reset, a save, an archive or initialization calls LoadAsync. Saving and archiving go
 * through the service and then reload while keeping the success message.
 */
using System.Linq.Expressions;
using FacadePM.Application.Quality;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

[Route("/quality-inspections")]
[InteractiveServerRenderMode]
public class QualityInspections : ComponentBase
{
    /// <summary>
    /// Creates a short-lived context for each reference-data load; the context is disposed at the
    /// end of LoadReferenceDataAsync.
    /// </summary>
    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    /// <summary>
    /// Handles listing, lookup, create, update and archive. Any exception from save or archive is
    /// shown to the user through its Message.
    /// </summary>
    [Inject]
    private QualityInspectionService InspectionService { get; set; } = default!;

    /// <summary>
    /// Read once in OnInitializedAsync to seed both the filter project and the form project.
    /// ResetFiltersAsync clears it.
    /// </summary>
    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }

    /// <summary>
    /// Holds the result of the last ListAsync. When it is empty, the table is not rendered.
    /// </summary>
    private List<QualityInspection> inspections = [];
    /// <summary>
    /// These lists feed both the filter selects and the editor selects, so the editor only offers
    /// items within the current filter scope.
    /// </summary>
    private List<Project> projects = [];
    private List<Building> buildings = [];
    private List<Elevation> elevations = [];
    private List<Zone> zones = [];
    private List<FacadeActivity> activities = [];
    /// <summary>
    /// Holds the editor model. It is replaced with a new instance on edit, save and cancel rather
    /// than cleared field by field, so EditForm receives a new Model.
    /// </summary>
    private QualityInspection form = NewInspection();
    private string? searchText;
    /// <summary>
    /// For the filter ids, 0 means no filter; LoadAsync turns any value of 0 or less into null.
    /// </summary>
    private int projectId;
    private int buildingId;
    private int elevationId;
    private int zoneId;
    private int activityId;
    private bool showArchived;
    private bool isEditing;
    /// <summary>
    /// An empty string means all statuses. Any other text is applied only if Enum.TryParse accepts
    /// it.
    /// </summary>
    private string statusFilter = string.Empty;
    private string resultFilter = string.Empty;
    private string? errorMessage;
    private string? successMessage;
    private readonly QualityInspectionStatus[] statuses = Enum.GetValues<QualityInspectionStatus>();
    private readonly QualityInspectionResult[] results = Enum.GetValues<QualityInspectionResult>();

    /// <summary>
    /// Each block is wrapped in its own region so each helper can number its sequences from 0
    /// without clashing with the others.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Quality Inspections")));
        builder.CloseComponent();
        builder.AddMarkupContent(2, "<header class=\"page-header\"><div><h1>Quality Inspections</h1>\n        <p>Inspection register for facade project quality checks.</p></div></header>\n\n");

        builder.OpenRegion(3);
        BuildFilterPanel(builder);
        builder.CloseRegion();

        builder.OpenRegion(4);
        BuildEditorPanel(builder);
        builder.CloseRegion();

        // The table is also skipped when filters exclude every row, so the empty-state text shows
        // even when inspections exist but none match.
        if (inspections.Count == 0)
        {
            builder.AddMarkupContent(5, "<p class=\"empty-state\">No quality inspections yet. Add an inspection after creating at least one project.</p>");
            return;
        }

        builder.OpenRegion(6);
        BuildInspectionTable(builder);
        builder.CloseRegion();
    }

    private void BuildFilterPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "summary-panel");
        builder.AddMarkupContent(2, "<h2>Filters</h2>\n    ");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "form-panel");

        AddInputField<InputText, string?>(builder, 5, "Search ", searchText, value => searchText = value, () => searchText);
        // Picking a different project clears the building, elevation and zone filters, because
        // those options are scoped to a project. The activity filter is kept. For example,
        // switching from project 3 to 5 sets all three to 0, while reselecting 3 leaves them
        // unchanged.
        AddSelectField(builder, 6, "Project ", projectId, value => { if (value != projectId) { buildingId = 0; elevationId = 0; zoneId = 0; } projectId = value; }, () => projectId,
            Options(projects, project => project.Id, project => $"{project.ProjectNumber} - {project.Name}", "0", "All projects"));
        AddSelectField(builder, 7, "Building ", buildingId, value => buildingId = value, () => buildingId,
            Options(buildings, building => building.Id, building => building.Name, "0", "All buildings"));
        AddSelectField(builder, 8, "Elevation ", elevationId, value => elevationId = value, () => elevationId,
            Options(elevations, elevation => elevation.Id, elevation => elevation.Name, "0", "All elevations"));
        AddSelectField(builder, 9, "Zone ", zoneId, value => zoneId = value, () => zoneId,
            Options(zones, zone => zone.Id, zone => zone.Name, "0", "All zones"));
        AddSelectField(builder, 10, "Activity ", activityId, value => activityId = value, () => activityId,
            Options(activities, activity => activity.Id, activity => $"{activity.ActivityCode} - {activity.Name}", "0", "All activities"));
        // The first option has an empty value, which LoadAsync reads as no status filter.
        AddSelectField(builder, 11, "Status ", statusFilter, value => statusFilter = value, () => statusFilter,
            Options(statuses, status => status, status => status.ToString(), string.Empty, "All statuses"));
        AddSelectField(builder, 12, "Result ", resultFilter, value => resultFilter = value, () => resultFilter,
            Options(results, result => result, result => result.ToString(), string.Empty, "All results"));

        // The checkbox is built inline rather than through AddInputField because its caption comes
        // after the input, not before it.
        builder.OpenElement(13, "label");
        builder.AddAttribute(14, "class", "checkbox-label");
        builder.OpenComponent<InputCheckbox>(15);
        builder.AddComponentParameter(16, "Value", showArchived);
        builder.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => showArchived = value));
        builder.AddComponentParameter(18, "ValueExpression", (Expression<Func<bool>>)(() => showArchived));
        builder.CloseComponent();
        builder.AddContent(19, " Show archived");
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "form-actions");
        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "type", "button");
        // Calls LoadAsync with its default, so any existing error or success message is cleared.
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadAsync()));
        builder.AddContent(25, "Apply");
        builder.CloseElement();
        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "type", "button");
        builder.AddAttribute(28, "class", "secondary-button");
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFiltersAsync));
        builder.AddContent(30, "Reset");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The heading and the submit label switch on isEditing. OnValidSubmit calls SaveAsync only
    /// after the DataAnnotations validation passes.
    /// </summary>
    private void BuildEditorPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "summary-panel");
        builder.OpenElement(2, "h2");
        builder.AddContent(3, isEditing ? "Edit inspection" : "Create inspection");
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(4, "p");
            builder.AddAttribute(5, "class", "validation-message");
            builder.AddContent(6, errorMessage);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(successMessage))
        {
            builder.OpenElement(7, "p");
            builder.AddAttribute(8, "class", "empty-state");
            builder.AddContent(9, successMessage);
            builder.CloseElement();
        }

        builder.OpenComponent<EditForm>(10);
        builder.AddComponentParameter(11, "Model", form);
        builder.AddComponentParameter(12, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
        // The EditContext argument is ignored; the fields are rendered by BuildEditorFields as a
        // plain fragment.
        builder.AddComponentParameter(13, "ChildContent", (RenderFragment<EditContext>)(_ => BuildEditorFields));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildEditorFields(RenderTreeBuilder builder)
    {
        // Turns on validation from the data-annotation attributes on QualityInspection.
        // ValidationSummary then lists every failure.
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();
        builder.OpenComponent<ValidationSummary>(1);
        builder.CloseComponent();
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "form-panel");

        // Changing the project here does not reload the building, elevation, zone or activity
        // options. Those lists reflect the last LoadReferenceDataAsync, which takes its project
        // from the filter before the form.
        AddSelectField(builder, 4, "Project ", form.ProjectId, value => form.ProjectId = value, () => form.ProjectId,
            Options(projects, project => project.Id, project => $"{project.ProjectNumber} - {project.Name}", "0", "Select project"),
            showValidation: true);
        // Unlike the project select, which uses a placeholder value of "0", these selects offer
        // "None" with an empty value.
        AddSelectField(builder, 5, "Building ", form.BuildingId, value => form.BuildingId = value, () => form.BuildingId,
            Options(buildings, building => building.Id, building => building.Name, string.Empty, "None"));
        AddSelectField(builder, 6, "Elevation ", form.ElevationId, value => form.ElevationId = value, () => form.ElevationId,
            Options(elevations, elevation => elevation.Id, elevation => elevation.Name, string.Empty, "None"));
        AddSelectField(builder, 7, "Zone ", form.ZoneId, value => form.ZoneId = value, () => form.ZoneId,
            Options(zones, zone => zone.Id, zone => zone.Name, string.Empty, "None"));
        AddSelectField(builder, 8, "Activity ", form.FacadeActivityId, value => form.FacadeActivityId = value, () => form.FacadeActivityId,
            Options(activities, activity => activity.Id, activity => $"{activity.ActivityCode} - {activity.Name}", string.Empty, "None"));
        AddInputField<InputText, string?>(builder, 9, "Inspection number ", form.InspectionNumber,
            value => form.InspectionNumber = value, () => form.InspectionNumber, showValidation: true);
        AddInputField<InputDate<DateOnly>, DateOnly>(builder, 10, "Inspection date ", form.InspectionDate,
            value => form.InspectionDate = value, () => form.InspectionDate);
        AddInputField<InputText, string?>(builder, 11, "Inspection type ", form.InspectionType,
            value => form.InspectionType = value, () => form.InspectionType, showValidation: true);
        AddInputField<InputText, string?>(builder, 12, "Inspector ", form.InspectorName,
            value => form.InspectorName = value, () => form.InspectorName, showValidation: true);
        // Status and result have no empty option, so the form always holds one of the enum values.
        AddSelectField(builder, 13, "Status ", form.Status, value => form.Status = value, () => form.Status,
            Options(statuses, status => status, status => status.ToString()));
        AddSelectField(builder, 14, "Result ", form.Result, value => form.Result = value, () => form.Result,
            Options(results, result => result, result => result.ToString()));
        AddInputField<InputText, string?>(builder, 15, "Location reference ", form.LocationReference,
            value => form.LocationReference = value, () => form.LocationReference);
        AddInputField<InputTextArea, string?>(builder, 16, "Description ", form.Description,
            value => form.Description = value, () => form.Description);
        AddInputField<InputTextArea, string?>(builder, 17, "Notes ", form.Notes,
            value => form.Notes = value, () => form.Notes);

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "form-actions");
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "submit");
        builder.AddContent(22, isEditing ? "Update inspection" : "Create inspection");
        builder.CloseElement();
        // Cancel appears only in edit mode; in create mode the form is simply left as it is.
        if (isEditing)
        {
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "class", "secondary-button");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEditAsync));
            builder.AddContent(27, "Cancel");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Each row carries Edit, links to the defect and ITP/handover pages, and an Archive button
    /// when the row is not archived.
    /// </summary>
    private void BuildInspectionTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "data-table");
        builder.AddMarkupContent(2, "<thead><tr><th>Inspection</th>\n                <th>Date</th>\n                <th>Project</th>\n                <th>Location</th>\n                <th>Type</th>\n                <th>Inspector</th>\n                <th>Status</th>\n                <th>Result</th>\n                <th></th></tr></thead>\n        ");
        builder.OpenElement(3, "tbody");

        foreach (var inspection in inspections)
        {
            builder.OpenElement(4, "tr");
            // Sequence numbers step by two because AddCell uses both sequence and sequence + 1.
            AddCell(builder, 5, $"{inspection.InspectionNumber} {(inspection.IsArchived ? "(Archived)" : string.Empty)}");
            AddCell(builder, 7, inspection.InspectionDate);
            // A missing Project navigation gives an empty cell instead of an exception.
            AddCell(builder, 9, inspection.Project?.ProjectNumber);
            AddCell(builder, 11, LocationText(inspection));
            AddCell(builder, 13, inspection.InspectionType);
            AddCell(builder, 15, inspection.InspectorName);
            AddCell(builder, 17, inspection.Status);
            AddCell(builder, 19, inspection.Result);

            builder.OpenElement(21, "td");
            builder.AddAttribute(22, "class", "row-actions");
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "class", "secondary-button");
            // The foreach variable is captured fresh on each iteration, so each Edit button opens
            // its own row's id.
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAsync(inspection.Id)));
            builder.AddContent(27, "Edit");
            builder.CloseElement();
            builder.OpenElement(28, "a");
            // Passes the inspection's project id and inspection id as query values so the target
            // page can open pre-filtered.
            builder.AddAttribute(29, "href", $"quality-defects?projectId={inspection.ProjectId}&qualityInspectionId={inspection.Id}");
            builder.AddContent(30, "Defects");
            builder.CloseElement();
            builder.OpenElement(31, "a");
            builder.AddAttribute(32, "href", $"itp-handover?projectId={inspection.ProjectId}&qualityInspectionId={inspection.Id}");
            builder.AddContent(33, "ITP / Handover");
            builder.CloseElement();
            // Archived rows, which appear only when Show archived is checked, have no Archive
            // button.
            if (!inspection.IsArchived)
            {
                builder.OpenElement(34, "button");
                builder.AddAttribute(35, "type", "button");
                builder.AddAttribute(36, "class", "secondary-button");
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ArchiveAsync(inspection.Id)));
                builder.AddContent(38, "Archive");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Uses two sequence numbers, sequence for the td and sequence + 1 for its content. Callers
    /// must leave a gap of at least two.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, object? content)
    {
        builder.OpenElement(sequence, "td");
        builder.AddContent(sequence + 1, content);
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps the value in InputSelect&lt;TValue&gt;. Unlike plain inputs, it always passes an
    /// options fragment.
    /// </summary>
    private void AddSelectField<TValue>(RenderTreeBuilder builder, int sequence, string caption, TValue value, Action<TValue> setValue, Expression<Func<TValue>> valueExpression, RenderFragment options, bool showValidation = false)
        => AddInputField<InputSelect<TValue>, TValue>(builder, sequence, caption, value, setValue, valueExpression, options, showValidation);

    /// <summary>
    /// Each field gets its own region and sits inside a label with its caption first. ValueChanged
    /// is created against this component, so each change re-renders the page. ValueExpression is
    /// passed because Blazor input components require it, and the same expression tells
    /// ValidationMessage which property's errors to show.
    /// </summary>
    private void AddInputField<TInput, TValue>(RenderTreeBuilder builder, int sequence, string caption, TValue value, Action<TValue> setValue, Expression<Func<TValue>> valueExpression, RenderFragment? options = null, bool showValidation = false)
        where TInput : IComponent
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddContent(1, caption);
        builder.OpenComponent<TInput>(2);
        builder.AddComponentParameter(3, "Value", value);
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<TValue>(this, setValue));
        builder.AddComponentParameter(5, "ValueExpression", valueExpression);
        if (options is not null)
        {
            builder.AddComponentParameter(6, "ChildContent", options);
        }

        builder.CloseComponent();
        if (showValidation)
        {
            builder.OpenComponent<ValidationMessage<TValue>>(7);
            builder.AddComponentParameter(8, "For", valueExpression);
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns a fragment that first renders an optional placeholder option, then one option per
    /// item. The placeholder is rendered only when emptyText is given, and its value is emptyValue,
    /// or an empty string if that is null. Every item reuses sequences 3 to 5 inside the loop.
    /// </summary>
    private static RenderFragment Options<TItem>(IEnumerable<TItem> items, Func<TItem, object?> value, Func<TItem, string?> text, string? emptyValue = null, string? emptyText = null) => builder =>
    {
        if (emptyText is not null)
        {
            builder.OpenElement(0, "option");
            builder.AddAttribute(1, "value", emptyValue ?? string.Empty);
            builder.AddContent(2, emptyText);
            builder.CloseElement();
        }

        foreach (var item in items)
        {
            builder.OpenElement(3, "option");
            builder.AddAttribute(4, "value", value(item));
            builder.AddContent(5, text(item));
            builder.CloseElement();
        }
    };

    protected override async Task OnInitializedAsync()
    {
        // The `is > 0` pattern skips both null and non-positive query values.
        if (ProjectId is > 0)
        {
            projectId = ProjectId.Value;
            form.ProjectId = ProjectId.Value;
        }

        await LoadAsync();
    }

    /// <summary>
    /// Save and archive pass true so their success message survives the reload. Reference data is
    /// refreshed before the inspection list.
    /// </summary>
    private async Task LoadAsync(bool preserveMessages = false)
    {
        if (!preserveMessages)
        {
            errorMessage = null;
            successMessage = null;
        }

        await LoadReferenceDataAsync();

        // Each id of 0 or less becomes null, meaning unfiltered. For example, buildingId 0 gives
        // null and 7 gives 7.
        var filter = new QualityInspectionFilter
        {
            ProjectId = projectId <= 0 ? null : projectId,
            BuildingId = buildingId <= 0 ? null : buildingId,
            ElevationId = elevationId <= 0 ? null : elevationId,
            ZoneId = zoneId <= 0 ? null : zoneId,
            FacadeActivityId = activityId <= 0 ? null : activityId,
            SearchText = searchText,
            IncludeArchived = showArchived,
        };

        // An empty string fails TryParse, so no status filter is set. A name such as "Planned"
        // sets Status to that member.
        if (Enum.TryParse<QualityInspectionStatus>(statusFilter, out var status))
        {
            filter.Status = status;
        }

        if (Enum.TryParse<QualityInspectionResult>(resultFilter, out var result))
        {
            filter.Result = result;
        }

        inspections = (await InspectionService.ListAsync(filter)).ToList();
    }

    /// <summary>
    /// Takes the project scope from the filter first, then the form, then none. For example, filter
    /// 0 with form project 4 gives 4, and both 0 gives 0, which loads every non-archived building.
    /// Each level is narrowed by the project and by the filter selection one level up.
    /// </summary>
    private async Task LoadReferenceDataAsync()
    {
        var selectedProjectId = projectId > 0 ? projectId : form.ProjectId > 0 ? form.ProjectId : 0;
        // The context is disposed when the method returns, after all five queries have run.
        await using var db = await DbFactory.CreateDbContextAsync();
        // Projects are never narrowed, so any non-archived project can be chosen.
        projects = await db.Projects
            .Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ToListAsync();

        var buildingQuery = db.Buildings
            .Where(building => !building.IsArchived);
        if (selectedProjectId > 0)
        {
            buildingQuery = buildingQuery.Where(building => building.ProjectId == selectedProjectId);
        }

        buildings = await buildingQuery.OrderBy(building => building.Name).ToListAsync();

        // Elevations under an archived building are excluded even when the elevation itself is not
        // archived.
        var elevationQuery = db.Elevations
            .Include(elevation => elevation.Building)
            .Where(elevation => !elevation.IsArchived && !elevation.Building.IsArchived);
        if (selectedProjectId > 0)
        {
            elevationQuery = elevationQuery.Where(elevation => elevation.Building.ProjectId == selectedProjectId);
        }

        // Uses the filter's buildingId, not form.BuildingId, so the editor's elevation options
        // follow the filter panel.
        if (buildingId > 0)
        {
            elevationQuery = elevationQuery.Where(elevation => elevation.BuildingId == buildingId);
        }

        elevations = await elevationQuery.OrderBy(elevation => elevation.Name).ToListAsync();

        // Zones are hidden if the zone, its elevation or that elevation's building is archived.
        var zoneQuery = db.Zones
            .Include(zone => zone.Elevation)
                .ThenInclude(elevation => elevation.Building)
            .Where(zone => !zone.IsArchived && !zone.Elevation.IsArchived && !zone.Elevation.Building.IsArchived);
        if (selectedProjectId > 0)
        {
            zoneQuery = zoneQuery.Where(zone => zone.Elevation.Building.ProjectId == selectedProjectId);
        }

        if (elevationId > 0)
        {
            zoneQuery = zoneQuery.Where(zone => zone.ElevationId == elevationId);
        }

        zones = await zoneQuery.OrderBy(zone => zone.Name).ToListAsync();

        var activityQuery = db.FacadeActivities
            .Where(activity => !activity.IsArchived);
        if (selectedProjectId > 0)
        {
            activityQuery = activityQuery.Where(activity => activity.ProjectId == selectedProjectId);
        }

        // Activities are narrowed by the filter zone, in the same way elevations follow the filter
        // building.
        if (zoneId > 0)
        {
            activityQuery = activityQuery.Where(activity => activity.ZoneId == zoneId);
        }

        activities = await activityQuery.OrderBy(activity => activity.ActivityCode).ToListAsync();
    }

    /// <summary>
    /// Chooses UpdateAsync or CreateAsync based on isEditing. On success it starts a fresh form and
    /// leaves edit mode. On failure the form and isEditing are left as they were, so the user can
    /// correct the input and resubmit.
    /// </summary>
    private async Task SaveAsync()
    {
        errorMessage = null;
        successMessage = null;

        try
        {
            if (isEditing)
            {
                await InspectionService.UpdateAsync(form);
                successMessage = "Quality inspection updated.";
            }
            else
            {
                await InspectionService.CreateAsync(form);
                successMessage = "Quality inspection created.";
            }

            var selectedProjectId = form.ProjectId;
            form = NewInspection();
            // Keeps the filter project if one is set, otherwise the project just saved. For
            // example, with filter 0 and a save to project 9, the new form starts on project 9.
            form.ProjectId = projectId > 0 ? projectId : selectedProjectId;
            isEditing = false;
            await LoadAsync(preserveMessages: true);
        }
        catch (Exception exception)
        {
            errorMessage = exception.Message;
        }
    }

    /// <summary>
    /// Copies each field into a new QualityInspection, so editing binds to form and not to the
    /// instance the service returned. If the id is not found, the current form and mode stay as
    /// they were. Only reference data is reloaded, not the list.
    /// </summary>
    private async Task EditAsync(int id)
    {
        var found = await InspectionService.GetByIdAsync(id);
        if (found is null)
        {
            errorMessage = "Quality inspection was not found.";
            return;
        }

        form = new QualityInspection
        {
            Id = found.Id,
            ProjectId = found.ProjectId,
            BuildingId = found.BuildingId,
            ElevationId = found.ElevationId,
            ZoneId = found.ZoneId,
            FacadeActivityId = found.FacadeActivityId,
            InspectionNumber = found.InspectionNumber,
            InspectionDate = found.InspectionDate,
            InspectionType = found.InspectionType,
            InspectorName = found.InspectorName,
            Status = found.Status,
            Result = found.Result,
            LocationReference = found.LocationReference,
            Description = found.Description,
            Notes = found.Notes,
            IsArchived = found.IsArchived,
            CreatedAt = found.CreatedAt,
            UpdatedAt = found.UpdatedAt,
        };
        isEditing = true;
        successMessage = null;
        errorMessage = null;
        await LoadReferenceDataAsync();
    }

    /// <summary>
    /// On success it reloads the list with the success message kept; on failure it shows the
    /// exception message and leaves the list as it is.
    /// </summary>
    private async Task ArchiveAsync(int id)
    {
        errorMessage = null;
        successMessage = null;
        try
        {
            await InspectionService.ArchiveAsync(id);
            successMessage = "Quality inspection archived.";
            await LoadAsync(preserveMessages: true);
        }
        catch (Exception exception)
        {
            errorMessage = exception.Message;
        }
    }

    /// <summary>
    /// Clears every filter, including the ProjectId query parameter. form.ProjectId is not reset,
    /// so LoadReferenceDataAsync may still scope the option lists to the form's project.
    /// </summary>
    private async Task ResetFiltersAsync()
    {
        searchText = null;
        projectId = 0;
        ProjectId = null;
        buildingId = 0;
        elevationId = 0;
        zoneId = 0;
        activityId = 0;
        statusFilter = string.Empty;
        resultFilter = string.Empty;
        showArchived = false;
        await LoadAsync();
    }

    private async Task CancelEditAsync()
    {
        form = NewInspection();
        // Takes the filter project, which may be 0, leaving the new form with no project selected.
        form.ProjectId = projectId;
        isEditing = false;
        errorMessage = null;
        successMessage = null;
        await LoadReferenceDataAsync();
    }

    /// <summary>
    /// Defaults a new inspection to today's date on the server clock, status Planned and result
    /// Pending.
    /// </summary>
    private static QualityInspection NewInspection()
    {
        return new QualityInspection
        {
            InspectionDate = DateOnly.FromDateTime(DateTime.Today),
            Status = QualityInspectionStatus.Planned,
            Result = QualityInspectionResult.Pending,
        };
    }

    /// <summary>
    /// Prefers the free-text location reference, then the most specific loaded navigation. For
    /// example, with no reference, no zone and elevation "North", it returns "North".
    /// </summary>
    private static string LocationText(QualityInspection inspection)
    {
        if (!string.IsNullOrWhiteSpace(inspection.LocationReference))
        {
            return inspection.LocationReference;
        }

        return inspection.Zone?.Name
            ?? inspection.Elevation?.Name
            ?? inspection.Building?.Name
            ?? string.Empty;
    }

    /// <summary>
    /// Supplies the interactive server render mode, so onclick and ValueChanged callbacks run over
    /// a live server connection.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
