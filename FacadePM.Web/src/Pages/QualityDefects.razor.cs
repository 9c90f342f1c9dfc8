/*
 * Renders the quality defect (NCR) register as a routed Blazor component that builds its render
 * tree by hand: a filter panel, a create/edit form and a results table. Filter choices live in
 * private fields, and are turned into a QualityDefectFilter only when LoadAsync runs, which
 * happens on init, Apply, Reset, save and archive. LoadAsync first calls LoadReferenceDataAsync,
 * which rebuilds the dropdown lists from the database. Those lists are narrowed by the filter
 * project (or the form's project) and by the chosen building, elevation and zone. The form and the
 * filter panel share those same lists, and SaveAsync picks create or update through the isEditing
 * flag before resetting the form and reloading.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using FacadePM.Application.Quality;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;

namespace FacadePM.Web.Components.Pages;

/// <summary>
/// Query parameters for this route are bound to ProjectId and QualityInspectionId below and are
/// only read once, in OnInitializedAsync.
/// </summary>
[Route("/quality-defects")]
[QualityDefects.InteractiveServerRenderMode]
public class QualityDefects : ComponentBase
{
    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    [Inject]
    private QualityDefectService DefectService { get; set; } = default!;

    private List<QualityDefect> defects = [];
    /// <summary>
    /// These reference lists feed both the filter dropdowns and the form dropdowns.
    /// LoadReferenceDataAsync replaces them on every call, so a filter selection also narrows what
    /// the form can pick.
    /// </summary>
    private List<Project> projects = [];
    private List<Building> buildings = [];
    private List<Elevation> elevations = [];
    private List<Zone> zones = [];
    private List<FacadeActivity> activities = [];
    private List<QualityInspection> inspections = [];
    /// <summary>
    /// Model of the EditForm. It is swapped for a new instance on save, cancel and edit rather than
    /// mutated back to defaults.
    /// </summary>
    private QualityDefect form = NewDefect();
    private string? searchText;
    /// <summary>
    /// For the integer filter ids, 0 means "all". LoadAsync maps any value of 0 or less to null in
    /// the filter.
    /// </summary>
    private int projectId;
    private int buildingId;
    private int elevationId;
    private int zoneId;
    private int activityId;
    private int qualityInspectionId;
    /// <summary>
    /// An empty string means no status filter. Other values come from enum option names and are
    /// parsed back with Enum.TryParse in LoadAsync.
    /// </summary>
    private string statusFilter = string.Empty;
    private string severityFilter = string.Empty;
    private bool showArchived;
    /// <summary>
    /// Chooses UpdateAsync over CreateAsync in SaveAsync, and switches the heading, the submit
    /// caption and the Cancel button.
    /// </summary>
    private bool isEditing;
    private string? errorMessage;
    private string? successMessage;
    /// <summary>
    /// Each enum array is built once and reused for both the filter select and the form select.
    /// </summary>
    private readonly QualityDefectStatus[] statuses = Enum.GetValues<QualityDefectStatus>();
    private readonly QualityDefectSeverity[] severities = Enum.GetValues<QualityDefectSeverity>();

    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }

    [SupplyParameterFromQuery(Name = "qualityInspectionId")]
    public int? QualityInspectionId { get; set; }

    /// <summary>
    /// Sequence numbers are fixed literals so the diff stays stable between renders. BuildFilters
    /// and BuildTable open their own regions, so their inner numbering can restart at 0 without
    /// clashing with the numbers used here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Quality Defects")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<header class=\"page-header\"><div><h1>Quality Defects</h1>\n        <p>Defect / NCR register for facade quality issues.</p></div></header>\n\n");

        BuildFilters(builder);

        builder.OpenElement(20, "section");
        builder.AddAttribute(21, "class", "summary-panel");
        builder.OpenElement(22, "h2");
        builder.AddContent(23, isEditing ? "Edit defect / NCR" : "Create defect / NCR");
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(24, "p");
            builder.AddAttribute(25, "class", "validation-message");
            builder.AddContent(26, errorMessage);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(successMessage))
        {
            builder.OpenElement(27, "p");
            builder.AddAttribute(28, "class", "empty-state");
            builder.AddContent(29, successMessage);
            builder.CloseElement();
        }

        // The EditContext argument is ignored. The lambda returns the BuildFormFields method
        // group, which matches the RenderFragment signature, so the form body is rendered inside
        // EditForm's cascading EditContext.
        RenderFragment<EditContext> formContent = _ => BuildFormFields;
        builder.OpenComponent<EditForm>(30);
        builder.AddComponentParameter(31, "Model", form);
        // OnValidSubmit only fires after the DataAnnotationsValidator inside the form passes, so
        // SaveAsync never sees a form that failed annotation validation.
        builder.AddComponentParameter(32, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
        builder.AddComponentParameter(33, "ChildContent", formContent);
        builder.CloseComponent();
        builder.CloseElement();

        // This message also shows when filters exclude every defect, not only when none exist.
        // Returning early skips the table entirely.
        if (defects.Count == 0)
        {
            builder.AddMarkupContent(34, "<p class=\"empty-state\">No quality defects yet. Add a defect after creating at least one project.</p>");
            return;
        }

        BuildTable(builder);
    }

    /// <summary>
    /// Region 5 gives this panel its own sequence space, numbered 0 to 31 inside it.
    /// </summary>
    private void BuildFilters(RenderTreeBuilder builder)
    {
        builder.OpenRegion(5);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "summary-panel");
        builder.AddMarkupContent(2, "<h2>Filters</h2>\n    ");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "form-panel");

        AddInput<InputText, string?>(builder, 5, "Search ", searchText, value => searchText = value, () => searchText);
        // A project change clears building, elevation and zone, because LoadReferenceDataAsync
        // scopes those lists by project. Activity and inspection keep their values, and the
        // dropdown lists themselves only refresh when Apply reloads.
        AddSelect(builder, 6, "Project ", projectId, value => { if (value != projectId) { buildingId = 0; elevationId = 0; zoneId = 0; } projectId = value; }, () => projectId,
            Options("<option value=\"0\">All projects</option>", projects, project => project.Id, project => $"{project.ProjectNumber} - {project.Name}"));
        AddSelect(builder, 7, "Building ", buildingId, value => buildingId = value, () => buildingId,
            Options("<option value=\"0\">All buildings</option>", buildings, building => building.Id, building => building.Name));
        AddSelect(builder, 8, "Elevation ", elevationId, value => elevationId = value, () => elevationId,
            Options("<option value=\"0\">All elevations</option>", elevations, elevation => elevation.Id, elevation => elevation.Name));
        AddSelect(builder, 9, "Zone ", zoneId, value => zoneId = value, () => zoneId,
            Options("<option value=\"0\">All zones</option>", zones, zone => zone.Id, zone => zone.Name));
        AddSelect(builder, 10, "Activity ", activityId, value => activityId = value, () => activityId,
            Options("<option value=\"0\">All activities</option>", activities, activity => activity.Id, activity => $"{activity.ActivityCode} - {activity.Name}"));
        AddSelect(builder, 11, "Inspection ", qualityInspectionId, value => qualityInspectionId = value, () => qualityInspectionId,
            Options("<option value=\"0\">All inspections</option>", inspections, inspection => inspection.Id, inspection => inspection.InspectionNumber));
        // The bare value attribute on the placeholder yields an empty string, which TryParse
        // rejects, so "All statuses" applies no status filter.
        AddSelect(builder, 12, "Status ", statusFilter, value => statusFilter = value, () => statusFilter,
            Options("<option value>All statuses</option>", statuses, status => status, status => status.ToString()));
        AddSelect(builder, 13, "Severity ", severityFilter, value => severityFilter = value, () => severityFilter,
            Options("<option value>All severities</option>", severities, severity => severity, severity => severity.ToString()));

        builder.OpenElement(14, "label");
        builder.AddAttribute(15, "class", "checkbox-label");
        builder.OpenComponent<InputCheckbox>(16);
        builder.AddComponentParameter(17, "Value", showArchived);
        builder.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => showArchived = value));
        builder.AddComponentParameter(19, "ValueExpression", (Expression<Func<bool>>)(() => showArchived));
        builder.CloseComponent();
        builder.AddContent(20, " Show archived");
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "form-actions");
        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "type", "button");
        // Apply calls LoadAsync without preserving messages, so any earlier success or error text
        // is cleared.
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadAsync()));
        builder.AddContent(26, "Apply");
        builder.CloseElement();
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "type", "button");
        builder.AddAttribute(29, "class", "secondary-button");
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFiltersAsync));
        builder.AddContent(31, "Reset");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders inside EditForm. The validator checks the form model's data annotations, and the
    /// summary lists every failure, while the per-field messages appear only where showValidation
    /// is true.
    /// </summary>
    private void BuildFormFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();
        builder.OpenComponent<ValidationSummary>(1);
        builder.CloseComponent();
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "form-panel");

        // The "0" placeholder leaves ProjectId at 0 until a project is picked. After a cancel with
        // no project filter, the form starts on this placeholder.
        AddSelect(builder, 4, "Project ", form.ProjectId, value => form.ProjectId = value, () => form.ProjectId,
            Options("<option value=\"0\">Select project</option>", projects, project => project.Id, project => $"{project.ProjectNumber} - {project.Name}"),
            showValidation: true);
        // The optional location links use an empty option value for "None", so the link can be
        // left unset.
        AddSelect(builder, 5, "Building ", form.BuildingId, value => form.BuildingId = value, () => form.BuildingId,
            Options("<option value>None</option>", buildings, building => building.Id, building => building.Name));
        AddSelect(builder, 6, "Elevation ", form.ElevationId, value => form.ElevationId = value, () => form.ElevationId,
            Options("<option value>None</option>", elevations, elevation => elevation.Id, elevation => elevation.Name));
        AddSelect(builder, 7, "Zone ", form.ZoneId, value => form.ZoneId = value, () => form.ZoneId,
            Options("<option value>None</option>", zones, zone => zone.Id, zone => zone.Name));
        AddSelect(builder, 8, "Activity ", form.FacadeActivityId, value => form.FacadeActivityId = value, () => form.FacadeActivityId,
            Options("<option value>None</option>", activities, activity => activity.Id, activity => $"{activity.ActivityCode} - {activity.Name}"));
        AddSelect(builder, 9, "Inspection ", form.QualityInspectionId, value => form.QualityInspectionId = value, () => form.QualityInspectionId,
            Options("<option value>None</option>", inspections, inspection => inspection.Id, inspection => inspection.InspectionNumber));
        AddInput<InputText, string?>(builder, 10, "Defect number ", form.DefectNumber, value => form.DefectNumber = value!, () => form.DefectNumber, showValidation: true);
        // The defect date is a non-nullable DateOnly and always holds a value, which defaults to
        // today via NewDefect. The target and closed dates further down are nullable and can be
        // cleared.
        AddInput<InputDate<DateOnly>, DateOnly>(builder, 11, "Defect date ", form.DefectDate, value => form.DefectDate = value, () => form.DefectDate);
        AddInput<InputText, string?>(builder, 12, "Defect type ", form.DefectType, value => form.DefectType = value!, () => form.DefectType, showValidation: true);
        // Passing no placeholder means an enum member is always selected, with Medium and Open as
        // the defaults from NewDefect.
        AddSelect(builder, 13, "Severity ", form.Severity, value => form.Severity = value, () => form.Severity,
            Options(null, severities, severity => severity, severity => severity.ToString()));
        AddSelect(builder, 14, "Status ", form.Status, value => form.Status = value, () => form.Status,
            Options(null, statuses, status => status, status => status.ToString()));
        AddInput<InputText, string?>(builder, 15, "Location reference ", form.LocationReference, value => form.LocationReference = value!, () => form.LocationReference);
        AddInput<InputText, string?>(builder, 16, "Raised by ", form.RaisedBy, value => form.RaisedBy = value!, () => form.RaisedBy, showValidation: true);
        AddInput<InputText, string?>(builder, 17, "Responsible party ", form.ResponsibleParty, value => form.ResponsibleParty = value!, () => form.ResponsibleParty, showValidation: true);
        AddInput<InputDate<DateOnly?>, DateOnly?>(builder, 18, "Target close date ", form.TargetCloseDate, value => form.TargetCloseDate = value, () => form.TargetCloseDate);
        AddInput<InputDate<DateOnly?>, DateOnly?>(builder, 19, "Closed date ", form.ClosedDate, value => form.ClosedDate = value, () => form.ClosedDate);
        AddInput<InputTextArea, string?>(builder, 20, "Description ", form.Description, value => form.Description = value!, () => form.Description, showValidation: true);
        AddInput<InputTextArea, string?>(builder, 21, "Corrective action ", form.CorrectiveAction, value => form.CorrectiveAction = value!, () => form.CorrectiveAction);
        AddInput<InputTextArea, string?>(builder, 22, "Notes ", form.Notes, value => form.Notes = value!, () => form.Notes);

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "form-actions");
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "type", "submit");
        builder.AddContent(27, isEditing ? "Update defect" : "Create defect");
        builder.CloseElement();
        // Cancel is offered only while editing. In create mode the form is reset only by a
        // successful save.
        if (isEditing)
        {
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "type", "button");
            builder.AddAttribute(30, "class", "secondary-button");
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEditAsync));
            builder.AddContent(32, "Cancel");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Region 35 scopes the table's numbering. Rows reuse the same sequence numbers each loop pass
    /// and no key is set, so rows are diffed by position.
    /// </summary>
    private void BuildTable(RenderTreeBuilder builder)
    {
        builder.OpenRegion(35);
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "data-table");
        builder.AddMarkupContent(2, "<thead><tr><th>Defect</th>\n                <th>Project</th>\n                <th>Date</th>\n                <th>Type</th>\n                <th>Severity</th>\n                <th>Status</th>\n                <th>Location</th>\n                <th>Raised by</th>\n                <th>Responsible</th>\n                <th>Target close</th>\n                <th>Inspection</th>\n                <th>Activity</th>\n                <th></th></tr></thead>\n        ");
        builder.OpenElement(3, "tbody");

        foreach (var defect in defects)
        {
            builder.OpenElement(4, "tr");

            builder.OpenElement(5, "td");
            builder.AddContent(6, defect.DefectNumber);
            builder.AddContent(7, " ");
            // The archived marker only appears when "Show archived" was applied, since archived
            // rows are otherwise excluded by IncludeArchived.
            builder.AddContent(8, defect.IsArchived ? "(Archived)" : "");
            builder.CloseElement();

            // Null-conditional access leaves the cell empty when a navigation property is null on
            // the listed defect.
            AddCell(builder, 9, defect.Project?.ProjectNumber);
            AddCell(builder, 10, defect.DefectDate);
            AddCell(builder, 11, defect.DefectType);
            AddCell(builder, 12, defect.Severity);
            AddCell(builder, 13, defect.Status);
            AddCell(builder, 14, LocationText(defect));
            AddCell(builder, 15, defect.RaisedBy);
            AddCell(builder, 16, defect.ResponsibleParty);
            AddCell(builder, 17, defect.TargetCloseDate);
            AddCell(builder, 18, defect.QualityInspection?.InspectionNumber);
            AddCell(builder, 19, defect.FacadeActivity?.ActivityCode);

            builder.OpenElement(20, "td");
            builder.AddAttribute(21, "class", "row-actions");
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "type", "button");
            builder.AddAttribute(24, "class", "secondary-button");
            // A C# foreach gives each iteration its own variable, so each button's lambda captures
            // its own row's id.
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAsync(defect.Id)));
            builder.AddContent(26, "Edit");
            builder.CloseElement();
            builder.OpenElement(27, "a");
            // Relative link that passes this defect's project and id as query parameters to the
            // ITP / Handover page.
            builder.AddAttribute(28, "href", $"itp-handover?projectId={defect.ProjectId}&qualityDefectId={defect.Id}");
            builder.AddContent(29, "ITP / Handover");
            builder.CloseElement();
            // Archive is hidden for rows that are already archived, so ArchiveAsync is only
            // offered for active defects.
            if (!defect.IsArchived)
            {
                builder.OpenElement(30, "button");
                builder.AddAttribute(31, "type", "button");
                builder.AddAttribute(32, "class", "secondary-button");
                builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ArchiveAsync(defect.Id)));
                builder.AddContent(34, "Archive");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Each cell gets its own region keyed by the caller's sequence, so the inner 0 and 1 numbering
    /// can repeat across cells. The content is an object so dates and enums can be passed directly,
    /// and null renders as an empty cell.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, object? content)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        builder.AddContent(1, content);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps an InputSelect in a label inside a region at the caller's sequence number. The same
    /// expression serves as ValueExpression, which identifies the field to the EditContext, and as
    /// the For of the optional ValidationMessage.
    /// </summary>
    private void AddSelect<TValue>(
        RenderTreeBuilder builder,
        int sequence,
        string caption,
        TValue value,
        Action<TValue> onChange,
        Expression<Func<TValue>> valueExpression,
        RenderFragment options,
        bool showValidation = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddContent(1, caption);
        builder.OpenComponent<InputSelect<TValue>>(2);
        builder.AddComponentParameter(3, "Value", value);
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<TValue>(this, onChange));
        builder.AddComponentParameter(5, "ValueExpression", valueExpression);
        builder.AddComponentParameter(6, "ChildContent", options);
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
    /// The constraint only requires IComponent, so TComponent must expose Value, ValueChanged and
    /// ValueExpression parameters of type TValue. A mismatch surfaces when the component is
    /// rendered rather than at compile time.
    /// </summary>
    private void AddInput<TComponent, TValue>(
        RenderTreeBuilder builder,
        int sequence,
        string caption,
        TValue value,
        Action<TValue> onChange,
        Expression<Func<TValue>> valueExpression,
        bool showValidation = false)
        where TComponent : IComponent
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddContent(1, caption);
        builder.OpenComponent<TComponent>(2);
        builder.AddComponentParameter(3, "Value", value);
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<TValue>(this, onChange));
        builder.AddComponentParameter(5, "ValueExpression", valueExpression);
        builder.CloseComponent();
        if (showValidation)
        {
            builder.OpenComponent<ValidationMessage<TValue>>(6);
            builder.AddComponentParameter(7, "For", valueExpression);
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns a closure that reads items when the select renders its options. For example, a
    /// project with Id 3, number "P-01" and name "Tower" yields an option with value 3 and text
    /// "P-01 - Tower". A null placeholder adds no leading option.
    /// </summary>
    private static RenderFragment Options<TItem>(
        string? placeholderMarkup,
        IEnumerable<TItem> items,
        Func<TItem, object> optionValue,
        Func<TItem, string?> optionText)
    {
        return builder =>
        {
            if (placeholderMarkup is not null)
            {
                builder.AddMarkupContent(0, placeholderMarkup);
            }

            foreach (var item in items)
            {
                builder.OpenElement(1, "option");
                // The value is boxed as object so ints and enum members share one helper. Enum
                // members render as their names, which Enum.TryParse maps back.
                builder.AddAttribute(2, "value", optionValue(item));
                builder.AddContent(3, optionText(item));
                builder.CloseElement();
            }
        };
    }

    /// <summary>
    /// The "is &gt; 0" pattern is false for null and for non-positive values. With ?projectId=7,
    /// both the filter and the new form start on project 7, so the first load already narrows the
    /// lists to it.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (ProjectId is > 0)
        {
            projectId = ProjectId.Value;
            form.ProjectId = ProjectId.Value;
        }

        if (QualityInspectionId is > 0)
        {
            qualityInspectionId = QualityInspectionId.Value;
            form.QualityInspectionId = QualityInspectionId.Value;
        }

        await LoadAsync();
    }

    /// <summary>
    /// preserveMessages is true only after save and archive, so their success text survives the
    /// reload. Every other caller clears both messages before loading.
    /// </summary>
    private async Task LoadAsync(bool preserveMessages = false)
    {
        if (!preserveMessages)
        {
            errorMessage = null;
            successMessage = null;
        }

        // Reference lists are reloaded before the defect query, so the dropdowns reflect the same
        // filter fields used for the results.
        await LoadReferenceDataAsync();

        var filter = new QualityDefectFilter
        {
            ProjectId = projectId > 0 ? projectId : null,
            BuildingId = buildingId > 0 ? buildingId : null,
            ElevationId = elevationId > 0 ? elevationId : null,
            ZoneId = zoneId > 0 ? zoneId : null,
            FacadeActivityId = activityId > 0 ? activityId : null,
            QualityInspectionId = qualityInspectionId > 0 ? qualityInspectionId : null,
            SearchText = searchText,
            IncludeArchived = showArchived
        };

        // An empty or unknown string fails TryParse and leaves filter.Status unset, which the
        // empty "All statuses" option relies on.
        if (Enum.TryParse<QualityDefectStatus>(statusFilter, out var status))
        {
            filter.Status = status;
        }

        if (Enum.TryParse<QualityDefectSeverity>(severityFilter, out var severity))
        {
            filter.Severity = severity;
        }

        defects = (await DefectService.ListAsync(filter)).ToList();
    }

    /// <summary>
    /// The filter project wins over the form's project. For example, a filter of 0 and a form
    /// ProjectId of 4 gives 4, and 0 in both leaves every list unscoped. Each call opens a fresh
    /// context from the factory and disposes it when the method returns.
    /// </summary>
    private async Task LoadReferenceDataAsync()
    {
        var selectedProjectId = projectId > 0 ? projectId : form.ProjectId > 0 ? form.ProjectId : 0;

        await using var db = await DbFactory.CreateDbContextAsync();
        // Projects are never narrowed by the selection, so every non-archived project stays
        // pickable.
        projects = await db.Projects.Where(project => !project.IsArchived).OrderBy(project => project.ProjectNumber).ToListAsync();

        var buildingQuery = db.Buildings.Where(building => !building.IsArchived);
        if (selectedProjectId > 0)
        {
            buildingQuery = buildingQuery.Where(building => building.ProjectId == selectedProjectId);
        }

        buildings = await buildingQuery.OrderBy(building => building.Name).ToListAsync();

        // Elevations under an archived building are excluded too. The Include loads each
        // elevation's Building, which the filters below navigate.
        var elevationQuery = db.Elevations
            .Include(elevation => elevation.Building)
            .Where(elevation => !elevation.IsArchived && !elevation.Building.IsArchived);
        if (selectedProjectId > 0)
        {
            elevationQuery = elevationQuery.Where(elevation => elevation.Building.ProjectId == selectedProjectId);
        }

        // Narrowing uses the filter's buildingId, not form.BuildingId, so a building filter also
        // limits which elevations the form can choose.
        if (buildingId > 0)
        {
            elevationQuery = elevationQuery.Where(elevation => elevation.BuildingId == buildingId);
        }

        elevations = await elevationQuery.OrderBy(elevation => elevation.Name).ToListAsync();

        // Zones are dropped when the zone, its elevation or that elevation's building is archived.
        // The elevation filter narrows them the same way the building filter narrows elevations.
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

        var activityQuery = db.FacadeActivities.Where(activity => !activity.IsArchived);
        if (selectedProjectId > 0)
        {
            activityQuery = activityQuery.Where(activity => activity.ProjectId == selectedProjectId);
        }

        // Activities are narrowed by the filter zone rather than by elevation or building.
        if (zoneId > 0)
        {
            activityQuery = activityQuery.Where(activity => activity.ZoneId == zoneId);
        }

        activities = await activityQuery.OrderBy(activity => activity.ActivityCode).ToListAsync();

        var inspectionQuery = db.QualityInspections.Where(inspection => !inspection.IsArchived);
        if (selectedProjectId > 0)
        {
            inspectionQuery = inspectionQuery.Where(inspection => inspection.ProjectId == selectedProjectId);
        }

        // Inspections are listed newest first, and the inspection number breaks ties on the same
        // date.
        inspections = await inspectionQuery
            .OrderByDescending(inspection => inspection.InspectionDate)
            .ThenBy(inspection => inspection.InspectionNumber)
            .ToListAsync();
    }

    /// <summary>
    /// On success, the new form keeps the project and the inspection. For example, with a project
    /// filter of 0, a saved project of 5, an inspection filter of 0 and a form inspection of 9, the
    /// next form starts on project 5 and inspection 9. On failure, the form and isEditing stay as
    /// they were so the input can be corrected.
    /// </summary>
    private async Task SaveAsync()
    {
        errorMessage = null;
        successMessage = null;

        try
        {
            if (isEditing)
            {
                await DefectService.UpdateAsync(form);
                successMessage = "Quality defect updated.";
            }
            else
            {
                await DefectService.CreateAsync(form);
                successMessage = "Quality defect created.";
            }

            var savedProjectId = form.ProjectId;
            // A nonzero inspection filter takes precedence over the saved defect's inspection.
            var savedInspectionId = qualityInspectionId > 0 ? qualityInspectionId : form.QualityInspectionId;
            form = NewDefect();
            form.ProjectId = projectId > 0 ? projectId : savedProjectId;
            form.QualityInspectionId = savedInspectionId;
            isEditing = false;
            await LoadAsync(preserveMessages: true);
        }
        catch (Exception exception)
        {
            // Any exception from the service is shown as its message instead of propagating to the
            // renderer.
            errorMessage = exception.Message;
        }
    }

    /// <summary>
    /// The loaded entity is copied field by field, with navigation properties left out, so edits
    /// touch a separate instance until SaveAsync hands it to UpdateAsync. A missing id leaves the
    /// form unchanged and only sets an error.
    /// </summary>
    private async Task EditAsync(int id)
    {
        var defect = await DefectService.GetByIdAsync(id);
        if (defect is null)
        {
            errorMessage = "Quality defect was not found.";
            return;
        }

        form = new QualityDefect
        {
            Id = defect.Id,
            ProjectId = defect.ProjectId,
            BuildingId = defect.BuildingId,
            ElevationId = defect.ElevationId,
            ZoneId = defect.ZoneId,
            FacadeActivityId = defect.FacadeActivityId,
            QualityInspectionId = defect.QualityInspectionId,
            DefectNumber = defect.DefectNumber,
            DefectDate = defect.DefectDate,
            DefectType = defect.DefectType,
            Severity = defect.Severity,
            Status = defect.Status,
            Description = defect.Description,
            LocationReference = defect.LocationReference,
            RaisedBy = defect.RaisedBy,
            ResponsibleParty = defect.ResponsibleParty,
            TargetCloseDate = defect.TargetCloseDate,
            ClosedDate = defect.ClosedDate,
            CorrectiveAction = defect.CorrectiveAction,
            Notes = defect.Notes,
            IsArchived = defect.IsArchived,
            CreatedAt = defect.CreatedAt,
            UpdatedAt = defect.UpdatedAt
        };
        isEditing = true;
        successMessage = null;
        errorMessage = null;
        // Reference data is reloaded so that, when no project filter is set, the dropdowns follow
        // the edited defect's project. The defect list is not reloaded.
        await LoadReferenceDataAsync();
    }

    private async Task ArchiveAsync(int id)
    {
        errorMessage = null;
        successMessage = null;

        try
        {
            await DefectService.ArchiveAsync(id);
            successMessage = "Quality defect archived.";
            // When archived rows are hidden, the reload drops the archived row from the table
            // while keeping the success message.
            await LoadAsync(preserveMessages: true);
        }
        catch (Exception exception)
        {
            errorMessage = exception.Message;
        }
    }

    /// <summary>
    /// Both the backing filter fields and the query-bound properties are cleared, then the full
    /// list is reloaded. The form is left untouched, so reference lists still follow form.ProjectId
    /// when it is set.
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
        qualityInspectionId = 0;
        QualityInspectionId = null;
        statusFilter = string.Empty;
        severityFilter = string.Empty;
        showArchived = false;
        await LoadAsync();
    }

    /// <summary>
    /// The form returns to the current filter scope. ProjectId may be 0, which shows the "Select
    /// project" placeholder, and an inspection filter of 0 becomes null. Only the reference lists
    /// are reloaded.
    /// </summary>
    private async Task CancelEditAsync()
    {
        form = NewDefect();
        form.ProjectId = projectId;
        form.QualityInspectionId = qualityInspectionId > 0 ? qualityInspectionId : null;
        isEditing = false;
        errorMessage = null;
        successMessage = null;
        await LoadReferenceDataAsync();
    }

    /// <summary>
    /// DateTime.Today is the server process's local date, since this component runs with
    /// interactive server rendering.
    /// </summary>
    private static QualityDefect NewDefect()
    {
        return new QualityDefect { DefectDate = DateOnly.FromDateTime(DateTime.Today), Severity = QualityDefectSeverity.Medium, Status = QualityDefectStatus.Open };
    }

    /// <summary>
    /// A non-blank reference wins. Otherwise the most specific linked name is used: zone, then
    /// elevation, then building. For example, a whitespace-only reference with zone "Z1" shows
    /// "Z1", and with nothing linked the cell is empty.
    /// </summary>
    private static string LocationText(QualityDefect defect)
    {
        return !string.IsNullOrWhiteSpace(defect.LocationReference)
            ? defect.LocationReference
            : defect.Zone?.Name ?? defect.Elevation?.Name ?? defect.Building?.Name ?? string.Empty;
    }

    /// <summary>
    /// Nested so that the attribute on the class can select InteractiveServer by overriding Mode,
    /// with no render mode directive elsewhere.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
