/*
 * Serves the ITP / handover page at /itp-handover as an interactive server component whose markup
 * is built by hand with RenderTreeBuilder rather than Razor markup. Filter selections live in
 * private fields. Apply or Reset runs LoadAsync, which first refreshes the dropdown lists from a
 * short-lived DbContext and then asks ItpHandoverService for items matching an ItpHandoverFilter.
 * The create and edit form binds to the single `form` entity inside an EditForm. SaveAsync,
 * EditAsync and CancelEditAsync each replace that entity with a new one. Query-string ids seed
 * both the filters and the form before the first load, and the same lists feed the dropdowns of
 * both panels.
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

[Route("/itp-handover")]
[ItpHandover.InteractiveServerRenderMode]
public class ItpHandover : ComponentBase
{
    /// <summary>
    /// These lists are filled by LoadReferenceDataAsync and LoadAsync and read during rendering;
    /// they start empty, so the first render before loading completes shows empty dropdowns and the
    /// empty-state message.
    /// </summary>
    private List<ItpHandoverItem> items = new();
    private List<Project> projects = new();
    private List<Building> buildings = new();
    private List<Elevation> elevations = new();
    private List<Zone> zones = new();
    private List<FacadeActivity> activities = new();
    private List<QualityInspection> inspections = new();
    private List<QualityDefect> defects = new();
    /// <summary>
    /// Starts with the NewItem defaults; later code replaces this instance instead of clearing its
    /// fields, and the EditForm receives the new Model on the next render.
    /// </summary>
    private ItpHandoverItem form = NewItem();

    private string? searchText;
    /// <summary>
    /// Each filter id uses 0 for "no filter", matching the "0" placeholder options; LoadAsync turns
    /// any value of 0 or less into null before querying.
    /// </summary>
    private int projectId;
    private int buildingId;
    private int elevationId;
    private int zoneId;
    private int activityId;
    private int qualityInspectionId;
    private int qualityDefectId;
    /// <summary>
    /// Holds the enum name chosen in the type dropdown, or an empty string for all types; LoadAsync
    /// parses it back into ItpHandoverItemType.
    /// </summary>
    private string typeFilter = string.Empty;
    private string statusFilter = string.Empty;
    private bool showArchived;
    private bool isEditing;
    private string? errorMessage;
    private string? successMessage;

    /// <summary>
    /// Every defined enum value, used as the option list for both the filter and the form
    /// dropdowns.
    /// </summary>
    private readonly ItpHandoverItemType[] itemTypes = Enum.GetValues<ItpHandoverItemType>();
    private readonly ItpHandoverStatus[] statuses = Enum.GetValues<ItpHandoverStatus>();

    /// <summary>
    /// A new context is created for each reference-data load and disposed when that load ends, so
    /// no context outlives a single method call.
    /// </summary>
    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    [Inject]
    private ItpHandoverService HandoverService { get; set; } = default!;

    /// <summary>
    /// The three query-bound ids are read only in OnInitializedAsync, where values above 0 seed
    /// both the filter fields and the new form.
    /// </summary>
    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }

    [SupplyParameterFromQuery(Name = "qualityInspectionId")]
    public int? QualityInspectionId { get; set; }

    [SupplyParameterFromQuery(Name = "qualityDefectId")]
    public int? QualityDefectId { get; set; }

    /// <summary>
    /// Sequence numbers are fixed for each source position so Blazor can diff renders; helper
    /// methods open regions so their own numbering can restart at 0 without clashing with these
    /// numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "ITP / Handover")));
        builder.CloseComponent();

        builder.AddMarkupContent(2, "\n<header class=\"page-header\"><div><h1>ITP / Handover</h1>\n<p>Track ITP and handover items against facade project records.</p></div></header>\n");

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "summary-panel");
        builder.AddMarkupContent(5, "<h2>Filters</h2>\n");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "form-panel");

        AddField(builder, 8, "Search ",
            Input<InputText, string?>(searchText, value => searchText = value, () => searchText));
        AddField(builder, 9, "Project ",
            Select(projectId, value => { if (value != projectId) { buildingId = 0; elevationId = 0; zoneId = 0; } projectId = value; }, () => projectId,
                OptionList(projects, project => project.Id, project => $"{project.ProjectNumber} - {project.Name}", "0", "All projects")));
        AddField(builder, 10, "Building ",
            Select(buildingId, value => buildingId = value, () => buildingId,
                OptionList(buildings, building => building.Id, building => building.Name, "0", "All buildings")));
        AddField(builder, 11, "Elevation ",
            Select(elevationId, value => elevationId = value, () => elevationId,
                OptionList(elevations, elevation => elevation.Id, elevation => elevation.Name, "0", "All elevations")));
        AddField(builder, 12, "Zone ",
            Select(zoneId, value => zoneId = value, () => zoneId,
                OptionList(zones, zone => zone.Id, zone => zone.Name, "0", "All zones")));
        AddField(builder, 13, "Activity ",
            Select(activityId, value => activityId = value, () => activityId,
                OptionList(activities, activity => activity.Id, activity => $"{activity.ActivityCode} - {activity.Name}", "0", "All activities")));
        AddField(builder, 14, "Inspection ",
            Select(qualityInspectionId, value => qualityInspectionId = value, () => qualityInspectionId,
                OptionList(inspections, inspection => inspection.Id, inspection => inspection.InspectionNumber, "0", "All inspections")));
        AddField(builder, 15, "Defect ",
            Select(qualityDefectId, value => qualityDefectId = value, () => qualityDefectId,
                OptionList(defects, defect => defect.Id, defect => defect.DefectNumber, "0", "All defects")));
        AddField(builder, 16, "Item type ",
            Select(typeFilter, value => typeFilter = value, () => typeFilter,
                OptionList(itemTypes, type => type, type => type.ToString(), "", "All item types")));
        AddField(builder, 17, "Status ",
            Select(statusFilter, value => statusFilter = value, () => statusFilter,
                OptionList(statuses, status => status, status => status.ToString(), "", "All statuses")));

        builder.OpenElement(18, "label");
        builder.AddAttribute(19, "class", "checkbox-label");
        builder.AddContent(20, Input<InputCheckbox, bool>(showArchived, value => showArchived = value, () => showArchived));
        builder.AddContent(21, " Show archived");
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "form-actions");
        // The method is wrapped in a lambda because a method with a parameter, even an optional
        // one, cannot bind to Func<Task>; the call clears any error or success message before
        // reloading.
        AddButton(builder, 25, "Apply", null, () => LoadAsync());
        builder.AddMarkupContent(26, "\n");
        AddButton(builder, 27, "Reset", "secondary-button", ResetFiltersAsync);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(28, "\n");
        builder.OpenElement(29, "section");
        builder.AddAttribute(30, "class", "summary-panel");
        builder.OpenElement(31, "h2");
        builder.AddContent(32, isEditing ? "Edit ITP / handover item" : "Create ITP / handover item");
        builder.CloseElement();

        // Only one of these messages is set at a time after an action; LoadAsync with
        // preserveMessages keeps the success text visible across the reload that follows a save or
        // archive.
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(33, "p");
            builder.AddAttribute(34, "class", "validation-message");
            builder.AddContent(35, errorMessage);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(successMessage))
        {
            builder.OpenElement(36, "p");
            builder.AddAttribute(37, "class", "empty-state");
            builder.AddContent(38, successMessage);
            builder.CloseElement();
        }

        builder.OpenComponent<EditForm>(39);
        builder.AddComponentParameter(40, "Model", form);
        // Because this is OnValidSubmit, SaveAsync runs only after the DataAnnotationsValidator
        // inside BuildFormFields finds no errors on `form`.
        builder.AddComponentParameter(41, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
        // The EditContext argument is ignored; the fragment returns BuildFormFields so the inputs
        // render inside the form and receive its cascading EditContext.
        builder.AddComponentParameter(42, "ChildContent", (RenderFragment<EditContext>)(_ => BuildFormFields));
        builder.CloseComponent();
        builder.CloseElement();

        // The filters and the form are already complete at this point, so the early return drops
        // only the table.
        if (items.Count == 0)
        {
            builder.AddMarkupContent(43, "<p class=\"empty-state\">No ITP / handover items yet. Add an item after creating at least one project.</p>");
            return;
        }

        builder.OpenElement(44, "table");
        builder.AddAttribute(45, "class", "data-table");
        builder.AddMarkupContent(46, "<thead><tr><th>Item</th><th>Project</th><th>Type</th><th>Title</th><th>Status</th><th>Required by</th><th>Responsible</th><th>Target</th><th>Completed</th><th>Evidence</th><th>Inspection</th><th>Defect</th><th>Activity</th><th></th></tr></thead>\n");
        builder.OpenElement(47, "tbody");

        // Rows carry no key, so the diff matches them by position and every row reuses the same
        // sequence numbers.
        foreach (var item in items)
        {
            builder.OpenElement(48, "tr");
            // Archived items appear only when Show archived was ticked at the last load, and they
            // are marked here by a suffix on the item number.
            AddCell(builder, 49, $"{item.ItemNumber} {(item.IsArchived ? "(Archived)" : "")}");
            AddCell(builder, 50, item.Project?.ProjectNumber);
            AddCell(builder, 51, item.ItemType);
            AddCell(builder, 52, item.Title);
            AddCell(builder, 53, item.Status);
            AddCell(builder, 54, item.RequiredBy);
            AddCell(builder, 55, item.ResponsibleParty);
            AddCell(builder, 56, item.TargetDate);
            AddCell(builder, 57, item.CompletedDate);
            AddCell(builder, 58, item.EvidenceReference);
            AddCell(builder, 59, item.QualityInspection?.InspectionNumber);
            AddCell(builder, 60, item.QualityDefect?.DefectNumber);
            AddCell(builder, 61, item.FacadeActivity?.ActivityCode);

            builder.OpenElement(62, "td");
            builder.AddAttribute(63, "class", "row-actions");
            // The lambda captures this iteration's item, so each Edit button loads its own row by
            // id.
            AddButton(builder, 64, "Edit", "secondary-button", () => EditAsync(item.Id));
            // Archived rows get no Archive button, leaving Edit as their only action.
            if (!item.IsArchived)
            {
                AddButton(builder, 65, "Archive", "secondary-button", () => ArchiveAsync(item.Id));
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders inside the EditForm. The validator and summary read data annotations on
    /// ItpHandoverItem, and each ValidationFor shows messages for one bound field.
    /// </summary>
    private void BuildFormFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();
        builder.AddMarkupContent(1, "\n");
        builder.OpenComponent<ValidationSummary>(2);
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "form-panel");

        // The project dropdown uses a "0" placeholder. Until a project is picked the bound value
        // stays 0, and any resulting validation message appears beside the field.
        AddField(builder, 6, "Project ",
            Select(form.ProjectId, value => form.ProjectId = value, () => form.ProjectId,
                OptionList(projects, project => project.Id, project => $"{project.ProjectNumber} - {project.Name}", "0", "Select project")),
            ValidationFor(() => form.ProjectId));
        // The optional links use an empty-valued "None" option, which stands for no link to a
        // building, elevation, zone, activity, inspection or defect.
        AddField(builder, 7, "Building ",
            Select(form.BuildingId, value => form.BuildingId = value, () => form.BuildingId,
                OptionList(buildings, building => building.Id, building => building.Name, "", "None")));
        AddField(builder, 8, "Elevation ",
            Select(form.ElevationId, value => form.ElevationId = value, () => form.ElevationId,
                OptionList(elevations, elevation => elevation.Id, elevation => elevation.Name, "", "None")));
        AddField(builder, 9, "Zone ",
            Select(form.ZoneId, value => form.ZoneId = value, () => form.ZoneId,
                OptionList(zones, zone => zone.Id, zone => zone.Name, "", "None")));
        AddField(builder, 10, "Activity ",
            Select(form.FacadeActivityId, value => form.FacadeActivityId = value, () => form.FacadeActivityId,
                OptionList(activities, activity => activity.Id, activity => $"{activity.ActivityCode} - {activity.Name}", "", "None")));
        AddField(builder, 11, "Inspection ",
            Select(form.QualityInspectionId, value => form.QualityInspectionId = value, () => form.QualityInspectionId,
                OptionList(inspections, inspection => inspection.Id, inspection => inspection.InspectionNumber, "", "None")));
        AddField(builder, 12, "Defect ",
            Select(form.QualityDefectId, value => form.QualityDefectId = value, () => form.QualityDefectId,
                OptionList(defects, defect => defect.Id, defect => defect.DefectNumber, "", "None")));
        AddField(builder, 13, "Item number ",
            Input<InputText, string?>(form.ItemNumber, value => form.ItemNumber = value, () => form.ItemNumber),
            ValidationFor(() => form.ItemNumber));
        // Item type and status have no placeholder, so they always hold a value, starting from the
        // defaults set in NewItem.
        AddField(builder, 14, "Item type ",
            Select(form.ItemType, value => form.ItemType = value, () => form.ItemType,
                OptionList(itemTypes, type => type, type => type.ToString())));
        AddField(builder, 15, "Title ",
            Input<InputText, string?>(form.Title, value => form.Title = value, () => form.Title),
            ValidationFor(() => form.Title));
        AddField(builder, 16, "Status ",
            Select(form.Status, value => form.Status = value, () => form.Status,
                OptionList(statuses, status => status, status => status.ToString())));
        AddField(builder, 17, "Required by ",
            Input<InputText, string?>(form.RequiredBy, value => form.RequiredBy = value, () => form.RequiredBy),
            ValidationFor(() => form.RequiredBy));
        AddField(builder, 18, "Responsible party ",
            Input<InputText, string?>(form.ResponsibleParty, value => form.ResponsibleParty = value, () => form.ResponsibleParty),
            ValidationFor(() => form.ResponsibleParty));
        // The dates bind as nullable DateOnly, so leaving them blank keeps them null.
        AddField(builder, 19, "Target date ",
            Input<InputDate<DateOnly?>, DateOnly?>(form.TargetDate, value => form.TargetDate = value, () => form.TargetDate));
        AddField(builder, 20, "Completed date ",
            Input<InputDate<DateOnly?>, DateOnly?>(form.CompletedDate, value => form.CompletedDate = value, () => form.CompletedDate));
        AddField(builder, 21, "Evidence reference ",
            Input<InputText, string?>(form.EvidenceReference, value => form.EvidenceReference = value, () => form.EvidenceReference));
        AddField(builder, 22, "Description ",
            Input<InputTextArea, string?>(form.Description, value => form.Description = value, () => form.Description));
        AddField(builder, 23, "Notes ",
            Input<InputTextArea, string?>(form.Notes, value => form.Notes = value, () => form.Notes));

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "form-actions");
        // This is the only submit button; the buttons made by AddButton use type "button", so
        // Cancel does not trigger form validation.
        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "type", "submit");
        builder.AddContent(28, isEditing ? "Update item" : "Create item");
        builder.CloseElement();
        if (isEditing)
        {
            AddButton(builder, 29, "Cancel", "secondary-button", CancelEditAsync);
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Writes a caption followed by any number of fragments (an input, optionally a validation
    /// message) into one label element. The region gives these fixed inner numbers their own
    /// sequence space under the caller's number.
    /// </summary>
    private static void AddField(RenderTreeBuilder builder, int sequence, string caption, params RenderFragment[] content)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddContent(1, caption);
        foreach (var part in content)
        {
            builder.AddContent(2, part);
        }
        builder.CloseElement();
        builder.AddMarkupContent(3, "\n");
        builder.CloseRegion();
    }

    /// <summary>
    /// Content is passed as an object, so enums, dates and strings render as text; a null value,
    /// such as a missing related inspection, leaves the cell empty.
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
    /// The EventCallback is created with this component as receiver, so the page re-renders after
    /// the click handler's task completes. A null cssClass leaves the button without a class
    /// attribute.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, int sequence, string text, string? cssClass, Func<Task> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", cssClass);
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddContent(4, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Builds a fragment for any InputBase component. Value is captured when the fragment is
    /// created, ValueChanged writes edits back through setValue, and ValueExpression tells the
    /// EditContext which field to validate; input components require it.
    /// </summary>
    private RenderFragment Input<TComponent, TValue>(TValue value, Action<TValue> setValue, Expression<Func<TValue>> valueExpression)
        where TComponent : InputBase<TValue> => builder =>
    {
        builder.OpenComponent<TComponent>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.AddComponentParameter(3, "ValueExpression", valueExpression);
        builder.CloseComponent();
    };

    /// <summary>
    /// The same binding pattern as Input, but with an InputSelect whose options come from the
    /// supplied fragment. TValue is int for the filter ids, string for the enum filters and the
    /// entity's own property types in the form.
    /// </summary>
    private RenderFragment Select<TValue>(TValue value, Action<TValue> setValue, Expression<Func<TValue>> valueExpression, RenderFragment options) => builder =>
    {
        builder.OpenComponent<InputSelect<TValue>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.AddComponentParameter(3, "ValueExpression", valueExpression);
        builder.AddComponentParameter(4, "ChildContent", options);
        builder.CloseComponent();
    };

    /// <summary>
    /// The expression must name the same field that the matching input binds, or messages for that
    /// input will not appear.
    /// </summary>
    private static RenderFragment ValidationFor<TValue>(Expression<Func<TValue>> field) => builder =>
    {
        builder.OpenComponent<ValidationMessage<TValue>>(0);
        builder.AddComponentParameter(1, "For", field);
        builder.CloseComponent();
    };

    /// <summary>
    /// The placeholder option is written only when placeholderText is given; its value may be "0",
    /// "" or null depending on the caller. Each entry then becomes an option whose value is
    /// getValue's result as text. Example: a project with Id 7 becomes value="7".
    /// </summary>
    private static RenderFragment OptionList<TItem>(
        IEnumerable<TItem> source,
        Func<TItem, object> getValue,
        Func<TItem, string?> getText,
        string? placeholderValue = null,
        string? placeholderText = null) => builder =>
    {
        if (placeholderText is not null)
        {
            builder.OpenElement(0, "option");
            builder.AddAttribute(1, "value", placeholderValue);
            builder.AddContent(2, placeholderText);
            builder.CloseElement();
        }

        foreach (var entry in source)
        {
            builder.OpenElement(3, "option");
            builder.AddAttribute(4, "value", getValue(entry));
            builder.AddContent(5, getText(entry));
            builder.CloseElement();
        }
    };

    /// <summary>
    /// Query values above 0 both narrow the list and prefill the new form. Example: ?projectId=4
    /// sets the project filter and form.ProjectId to 4 before the first load, so lists and items
    /// are scoped to project 4.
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

        if (QualityDefectId is > 0)
        {
            qualityDefectId = QualityDefectId.Value;
            form.QualityDefectId = QualityDefectId.Value;
        }

        await LoadAsync();
    }

    /// <summary>
    /// Reference data loads before items, so dropdowns are refreshed even when the item query
    /// fails; messages are cleared unless the caller has just set one.
    /// </summary>
    private async Task LoadAsync(bool preserveMessages = false)
    {
        if (!preserveMessages)
        {
            errorMessage = null;
            successMessage = null;
        }

        await LoadReferenceDataAsync();

        var filter = new ItpHandoverFilter
        {
            ProjectId = projectId <= 0 ? null : projectId,
            BuildingId = buildingId <= 0 ? null : buildingId,
            ElevationId = elevationId <= 0 ? null : elevationId,
            ZoneId = zoneId <= 0 ? null : zoneId,
            FacadeActivityId = activityId <= 0 ? null : activityId,
            QualityInspectionId = qualityInspectionId <= 0 ? null : qualityInspectionId,
            QualityDefectId = qualityDefectId <= 0 ? null : qualityDefectId,
            SearchText = searchText,
            IncludeArchived = showArchived
        };

        // Parsing the empty string fails, so no type filter is set; "ItpChecklist" parses and
        // restricts the list to that type. The status filter works the same way.
        if (Enum.TryParse<ItpHandoverItemType>(typeFilter, out var itemType))
        {
            filter.ItemType = itemType;
        }

        if (Enum.TryParse<ItpHandoverStatus>(statusFilter, out var status))
        {
            filter.Status = status;
        }

        // The item list is replaced only when the service call returns; if it throws, the previous
        // rows stay.
        items = (await HandoverService.ListAsync(filter)).ToList();
    }

    /// <summary>
    /// Scopes every list to one project: the filter project if set, otherwise the form's project,
    /// otherwise none. Example: filter 0 and form project 5 gives 5. Lists exclude archived records
    /// and, for elevations and zones, records whose parent is archived. The building, elevation and
    /// zone filters narrow the lists beneath them, and the form dropdowns share these same narrowed
    /// lists.
    /// </summary>
    private async Task LoadReferenceDataAsync()
    {
        var selectedProjectId = projectId > 0 ? projectId : form.ProjectId > 0 ? form.ProjectId : 0;
        await using var db = await DbFactory.CreateDbContextAsync();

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

        buildings = await buildingQuery
            .OrderBy(building => building.Name)
            .ToListAsync();

        var elevationQuery = db.Elevations
            .Include(elevation => elevation.Building)
            .Where(elevation => !elevation.IsArchived && !elevation.Building.IsArchived);

        if (selectedProjectId > 0)
        {
            elevationQuery = elevationQuery.Where(elevation => elevation.Building.ProjectId == selectedProjectId);
        }

        // Elevations follow the building filter, zones follow the elevation filter and activities
        // follow the zone filter; these use the filter fields, not the form's own selections.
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
            .Where(zone =>
                !zone.IsArchived &&
                !zone.Elevation.IsArchived &&
                !zone.Elevation.Building.IsArchived);

        if (selectedProjectId > 0)
        {
            zoneQuery = zoneQuery.Where(zone => zone.Elevation.Building.ProjectId == selectedProjectId);
        }

        if (elevationId > 0)
        {
            zoneQuery = zoneQuery.Where(zone => zone.ElevationId == elevationId);
        }

        zones = await zoneQuery
            .OrderBy(zone => zone.Name)
            .ToListAsync();

        var activityQuery = db.FacadeActivities
            .Where(activity => !activity.IsArchived);

        if (selectedProjectId > 0)
        {
            activityQuery = activityQuery.Where(activity => activity.ProjectId == selectedProjectId);
        }

        if (zoneId > 0)
        {
            activityQuery = activityQuery.Where(activity => activity.ZoneId == zoneId);
        }

        activities = await activityQuery
            .OrderBy(activity => activity.ActivityCode)
            .ToListAsync();

        var inspectionQuery = db.QualityInspections
            .Where(inspection => !inspection.IsArchived);

        if (selectedProjectId > 0)
        {
            inspectionQuery = inspectionQuery.Where(inspection => inspection.ProjectId == selectedProjectId);
        }

        // Inspections and defects are listed newest first, with ties broken by their number.
        inspections = await inspectionQuery
            .OrderByDescending(inspection => inspection.InspectionDate)
            .ThenBy(inspection => inspection.InspectionNumber)
            .ToListAsync();

        var defectQuery = db.QualityDefects
            .Where(defect => !defect.IsArchived);

        if (selectedProjectId > 0)
        {
            defectQuery = defectQuery.Where(defect => defect.ProjectId == selectedProjectId);
        }

        defects = await defectQuery
            .OrderByDescending(defect => defect.DefectDate)
            .ThenBy(defect => defect.DefectNumber)
            .ToListAsync();
    }

    /// <summary>
    /// Creates or updates according to isEditing. On success it builds a fresh form that keeps the
    /// working context and reloads the list with the success message kept. On failure the exception
    /// text is shown, and the form and edit mode stay as they were so the user can correct and
    /// resubmit.
    /// </summary>
    private async Task SaveAsync()
    {
        errorMessage = null;
        successMessage = null;

        try
        {
            if (isEditing)
            {
                await HandoverService.UpdateAsync(form);
                successMessage = "ITP / handover item updated.";
            }
            else
            {
                await HandoverService.CreateAsync(form);
                successMessage = "ITP / handover item created.";
            }

            // These values are captured before `form` is replaced. The filter selection wins over
            // the saved value: with filter project 0 and a saved project 8 the next form gets 8,
            // while filter project 3 gives 3.
            var projectIdForNextForm = form.ProjectId;
            var inspectionIdForNextForm = qualityInspectionId > 0 ? qualityInspectionId : form.QualityInspectionId;
            var defectIdForNextForm = qualityDefectId > 0 ? qualityDefectId : form.QualityDefectId;

            form = NewItem();
            form.ProjectId = projectId > 0 ? projectId : projectIdForNextForm;
            form.QualityInspectionId = inspectionIdForNextForm;
            form.QualityDefectId = defectIdForNextForm;
            isEditing = false;
            await LoadAsync(preserveMessages: true);
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Copies the fetched item's scalar fields into a new entity instead of binding the fetched
    /// object. Navigation properties such as Project are left unset. If the id is not found, only
    /// an error is shown and the current form is kept.
    /// </summary>
    private async Task EditAsync(int id)
    {
        var item = await HandoverService.GetByIdAsync(id);
        if (item is null)
        {
            errorMessage = "ITP / handover item was not found.";
            return;
        }

        form = new ItpHandoverItem
        {
            Id = item.Id,
            ProjectId = item.ProjectId,
            BuildingId = item.BuildingId,
            ElevationId = item.ElevationId,
            ZoneId = item.ZoneId,
            FacadeActivityId = item.FacadeActivityId,
            QualityInspectionId = item.QualityInspectionId,
            QualityDefectId = item.QualityDefectId,
            ItemNumber = item.ItemNumber,
            ItemType = item.ItemType,
            Title = item.Title,
            Status = item.Status,
            RequiredBy = item.RequiredBy,
            ResponsibleParty = item.ResponsibleParty,
            TargetDate = item.TargetDate,
            CompletedDate = item.CompletedDate,
            EvidenceReference = item.EvidenceReference,
            Description = item.Description,
            Notes = item.Notes,
            IsArchived = item.IsArchived,
            CreatedAt = item.CreatedAt,
            UpdatedAt = item.UpdatedAt
        };

        isEditing = true;
        successMessage = null;
        errorMessage = null;
        // Refreshes the dropdowns so they scope to the edited item's project, unless a filter
        // project is set, which takes precedence in LoadReferenceDataAsync.
        await LoadReferenceDataAsync();
    }

    /// <summary>
    /// The list reloads only after a successful archive; the new success message survives because
    /// preserveMessages is true.
    /// </summary>
    private async Task ArchiveAsync(int id)
    {
        errorMessage = null;
        successMessage = null;

        try
        {
            await HandoverService.ArchiveAsync(id);
            successMessage = "ITP / handover item archived.";
            await LoadAsync(preserveMessages: true);
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Clears every filter, including the query-bound properties, then reloads. The form keeps its
    /// project, so reference lists stay scoped to that project through the fallback in
    /// LoadReferenceDataAsync.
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
        qualityDefectId = 0;
        QualityDefectId = null;
        typeFilter = string.Empty;
        statusFilter = string.Empty;
        showArchived = false;
        await LoadAsync();
    }

    /// <summary>
    /// Starts a new form seeded from the current filters. The project may be 0, and the inspection
    /// and defect become null when their filters are unset. Only the dropdown lists are reloaded,
    /// not the item table.
    /// </summary>
    private async Task CancelEditAsync()
    {
        form = NewItem();
        form.ProjectId = projectId;
        form.QualityInspectionId = qualityInspectionId > 0 ? qualityInspectionId : null;
        form.QualityDefectId = qualityDefectId > 0 ? qualityDefectId : null;
        isEditing = false;
        errorMessage = null;
        successMessage = null;
        await LoadReferenceDataAsync();
    }

    /// <summary>
    /// Static so it can initialise the `form` field; these defaults match the first values shown in
    /// the form's type and status dropdowns.
    /// </summary>
    private static ItpHandoverItem NewItem() =>
        new()
        {
            ItemType = ItpHandoverItemType.ItpChecklist,
            Status = ItpHandoverStatus.NotStarted
        };

    /// <summary>
    /// Supplies the InteractiveServer mode to the page through the RenderModeAttribute base type.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
