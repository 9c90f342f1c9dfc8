/*
 * Serves a server-interactive page where users filter safety observations, create, edit and
 * archive them, and manage the follow-up actions of one selected observation. Filter state lives
 * in plain fields. LoadAsync turns these fields into a SafetyObservationFilter for
 * SafetyService.ListAsync, after LoadReferenceDataAsync has filled the dropdown lists straight
 * from a short-lived DbContext. Two EditForms bind to observationForm and actionForm. Each submit
 * goes through the service, then the form is replaced with a fresh instance and the lists are
 * reloaded. selectedObservation scopes the action panel, and the markup is built by hand with
 * RenderTreeBuilder.
 */
#pragma warning disable 1591

namespace FacadePM.Web.Components.Pages
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading.Tasks;
    using FacadePM.Application.Safety;
    using FacadePM.Domain.Enums;
    using FacadePM.Domain.Entities;
    using FacadePM.Infrastructure.Data;
    using global::Microsoft.AspNetCore.Components;
    using global::Microsoft.AspNetCore.Components.Forms;
    using global::Microsoft.AspNetCore.Components.Rendering;
    using global::Microsoft.AspNetCore.Components.Web;
    using global::Microsoft.EntityFrameworkCore;

    [global::Microsoft.AspNetCore.Components.RouteAttribute("/safety-observations")]
    [SafetyObservations.InteractiveServerRenderMode]
    public class SafetyObservations : ComponentBase
    {
        /// <summary>
        /// Observation whose action panel is shown. While it is null the panel is not rendered, and
        /// SaveActionAsync and ArchiveActionAsync return without doing anything.
        /// </summary>
        private SafetyObservation? selectedObservation;
        private string? searchText;
        /// <summary>
        /// The filter ids below use 0 to mean "all". LoadAsync maps any value of 0 or less to null.
        /// The same ids also narrow the cascading reference lists in LoadReferenceDataAsync.
        /// </summary>
        private int projectId;
        private int buildingId;
        private int elevationId;
        private int zoneId;
        private int activityId;
        private bool showArchived;
        /// <summary>
        /// These flags choose between the Update and Create service calls and decide the form
        /// captions and whether the Cancel buttons appear.
        /// </summary>
        private bool isEditingObservation;
        private bool isEditingAction;
        /// <summary>
        /// Both messages render above the observation form, including those from action operations.
        /// LoadAsync clears them unless it is called with preserveMessages.
        /// </summary>
        private string? errorMessage;
        private string? successMessage;

        private List<SafetyObservation> observations = new List<SafetyObservation>();
        private List<SafetyAction> actions = new List<SafetyAction>();
        private List<Project> projects = new List<Project>();
        private List<Building> buildings = new List<Building>();
        private List<Elevation> elevations = new List<Elevation>();
        private List<Zone> zones = new List<Zone>();
        private List<FacadeActivity> activities = new List<FacadeActivity>();
        /// <summary>
        /// Model of the observation EditForm. After a save or cancel it is replaced with a new
        /// instance rather than cleared field by field, so the form starts from the defaults in
        /// NewObservation.
        /// </summary>
        private SafetyObservation observationForm = NewObservation();
        private SafetyAction actionForm = NewAction();
        /// <summary>
        /// The enum filters are held as strings. The empty string is the "all" choice because
        /// Enum.TryParse fails on it, which leaves the matching filter property unset.
        /// </summary>
        private string typeFilter = string.Empty;
        private string statusFilter = string.Empty;
        private string severityFilter = string.Empty;
        /// <summary>
        /// Option lists for the enum selects, computed once per component instance.
        /// </summary>
        private readonly SafetyObservationType[] observationTypes = Enum.GetValues<SafetyObservationType>();
        private readonly SafetyObservationStatus[] observationStatuses = Enum.GetValues<SafetyObservationStatus>();
        private readonly SafetySeverity[] severities = Enum.GetValues<SafetySeverity>();
        private readonly SafetyActionStatus[] actionStatuses = Enum.GetValues<SafetyActionStatus>();

        /// <summary>
        /// Each LoadReferenceDataAsync call creates its own context from this factory and disposes
        /// it when the method ends.
        /// </summary>
        [Inject]
        private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

        [Inject]
        private SafetyObservationService SafetyService { get; set; } = default!;

        /// <summary>
        /// Optional projectId query-string value. It is read only in OnInitializedAsync, and a
        /// missing, zero or negative value is ignored.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.SupplyParameterFromQuery(Name = "projectId")]
        public int? ProjectId { get; set; }

        protected override async global::System.Threading.Tasks.Task OnInitializedAsync()
        {
            // The pattern `is > 0` is false for null as well as for non-positive values.
            if (ProjectId is > 0)
            {
                projectId = ProjectId.Value;
                // Pre-fills the create form with the project from the query string, in addition to
                // filtering by it.
                observationForm.ProjectId = ProjectId.Value;
            }

            await LoadAsync();
        }

        /// <summary>
        /// Order matters here: messages are cleared first, then the reference lists are rebuilt for
        /// the current filter ids, then the observation list is fetched, and finally the actions of
        /// the selected observation are refreshed.
        /// </summary>
        private async Task LoadAsync(bool preserveMessages = false)
        {
            if (!preserveMessages)
            {
                errorMessage = null;
                successMessage = null;
            }

            await LoadReferenceDataAsync();

            // Ids of 0 or less become null, meaning no constraint. For example, projectId 0 gives
            // ProjectId null, and projectId 7 gives ProjectId 7.
            var filter = new SafetyObservationFilter
            {
                ProjectId = projectId <= 0 ? null : projectId,
                BuildingId = buildingId <= 0 ? null : buildingId,
                ElevationId = elevationId <= 0 ? null : elevationId,
                ZoneId = zoneId <= 0 ? null : zoneId,
                FacadeActivityId = activityId <= 0 ? null : activityId,
                SearchText = searchText,
                IncludeArchived = showArchived
            };

            // A name picked from the observationTypes options parses and sets the filter. The "All
            // types" option posts an empty string, the parse fails, and ObservationType is left
            // unset.
            if (Enum.TryParse<SafetyObservationType>(typeFilter, out var observationType))
            {
                filter.ObservationType = observationType;
            }

            if (Enum.TryParse<SafetyObservationStatus>(statusFilter, out var status))
            {
                filter.Status = status;
            }

            if (Enum.TryParse<SafetySeverity>(severityFilter, out var severity))
            {
                filter.Severity = severity;
            }

            // The result is materialized into a List so that rendering can read Count and iterate
            // it.
            observations = (await SafetyService.ListAsync(filter)).ToList();

            // Only the actions list is reloaded here. selectedObservation keeps the instance
            // fetched when it was selected.
            if (selectedObservation is not null)
            {
                await LoadActionsAsync(selectedObservation.Id);
            }
        }

        /// <summary>
        /// The project used to narrow the lists is the filter's projectId if positive, otherwise
        /// the form's ProjectId, otherwise 0 for no narrowing. For example, with filter 0 and an
        /// edited observation in project 5, buildings, elevations, zones and activities are limited
        /// to project 5.
        /// </summary>
        private async Task LoadReferenceDataAsync()
        {
            var selectedProjectId = projectId > 0 ? projectId : observationForm.ProjectId > 0 ? observationForm.ProjectId : 0;
            await using var db = await DbFactory.CreateDbContextAsync();

            // Projects are never narrowed. Every non-archived project is listed, ordered by
            // project number.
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

            // Include loads the building with each elevation. The archived and project conditions
            // on Building are applied in the query itself.
            var elevationQuery = db.Elevations
                .Include(elevation => elevation.Building)
                .Where(elevation => !elevation.IsArchived && !elevation.Building.IsArchived);

            if (selectedProjectId > 0)
            {
                elevationQuery = elevationQuery.Where(elevation => elevation.Building.ProjectId == selectedProjectId);
            }

            // This narrows by the filter's buildingId, not the form's BuildingId. The observation
            // form's Elevation choices therefore follow the filter panel's selection.
            if (buildingId > 0)
            {
                elevationQuery = elevationQuery.Where(elevation => elevation.BuildingId == buildingId);
            }

            elevations = await elevationQuery
                .OrderBy(elevation => elevation.Name)
                .ToListAsync();

            // A zone is listed only when the zone, its elevation and that elevation's building are
            // all unarchived.
            var zoneQuery = db.Zones
                .Include(zone => zone.Elevation)
                .ThenInclude(elevation => elevation.Building)
                .Where(zone => !zone.IsArchived && !zone.Elevation.IsArchived && !zone.Elevation.Building.IsArchived);

            if (selectedProjectId > 0)
            {
                zoneQuery = zoneQuery.Where(zone => zone.Elevation.Building.ProjectId == selectedProjectId);
            }

            // As with elevations, zones are narrowed by the filter's elevationId.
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

            // Activities are narrowed by project and zone only, so a building or elevation choice
            // affects them only through the zone.
            if (zoneId > 0)
            {
                activityQuery = activityQuery.Where(activity => activity.ZoneId == zoneId);
            }

            activities = await activityQuery
                .OrderBy(activity => activity.ActivityCode)
                .ToListAsync();
        }

        /// <summary>
        /// This runs only from the observation EditForm's OnValidSubmit, so data-annotation
        /// validation has already passed. Any exception from the service is shown as errorMessage,
        /// and the form keeps its values so the user can correct them.
        /// </summary>
        private async Task SaveObservationAsync()
        {
            errorMessage = null;
            successMessage = null;

            try
            {
                if (isEditingObservation)
                {
                    await SafetyService.UpdateAsync(observationForm);
                    successMessage = "Safety observation updated.";
                }
                else
                {
                    await SafetyService.CreateAsync(observationForm);
                    successMessage = "Safety observation created.";
                }

                // The project is captured before the form is replaced. The filter project takes
                // precedence, otherwise the saved one is kept. For example, with filter 0 and a
                // save for project 3, the new blank form starts on project 3.
                var preservedProjectId = observationForm.ProjectId;
                observationForm = NewObservation();
                observationForm.ProjectId = projectId > 0 ? projectId : preservedProjectId;
                isEditingObservation = false;
                // preserveMessages keeps the success message set above, which LoadAsync would
                // otherwise clear.
                await LoadAsync(preserveMessages: true);
            }
            catch (Exception exception)
            {
                errorMessage = exception.Message;
            }
        }

        /// <summary>
        /// The observation is fetched fresh and copied with CopyObservation, so typing in the form
        /// changes only the copy until Update is submitted.
        /// </summary>
        private async Task EditObservationAsync(int id)
        {
            var observation = await SafetyService.GetByIdAsync(id);
            if (observation is null)
            {
                errorMessage = "Safety observation was not found.";
                return;
            }

            observationForm = CopyObservation(observation);
            isEditingObservation = true;
            successMessage = null;
            errorMessage = null;
            // Reloading the reference data narrows the dropdowns to the edited observation's
            // project when no filter project is set.
            await LoadReferenceDataAsync();
        }

        /// <summary>
        /// If the id is not found, selectedObservation becomes null and the panel hides, but the
        /// actions list keeps its previous contents.
        /// </summary>
        private async Task SelectObservationAsync(int id)
        {
            selectedObservation = await SafetyService.GetByIdAsync(id);
            actionForm = NewAction();
            isEditingAction = false;

            if (selectedObservation is not null)
            {
                // The new action form is linked to the selected observation and its project before
                // anything is typed.
                actionForm.SafetyObservationId = selectedObservation.Id;
                actionForm.ProjectId = selectedObservation.ProjectId;
                await LoadActionsAsync(selectedObservation.Id);
            }
        }

        private async Task LoadActionsAsync(int observationId)
        {
            actions = (await SafetyService.ListActionsAsync(new SafetyActionFilter
            {
                SafetyObservationId = observationId
            })).ToList();
        }

        /// <summary>
        /// Like the observation save, this runs only after validation passes, and service
        /// exceptions become errorMessage.
        /// </summary>
        private async Task SaveActionAsync()
        {
            if (selectedObservation is null)
            {
                return;
            }

            errorMessage = null;
            successMessage = null;

            try
            {
                // The links are re-stamped from the current selection, so the saved action always
                // belongs to the selected observation whatever the form carried.
                actionForm.SafetyObservationId = selectedObservation.Id;
                actionForm.ProjectId = selectedObservation.ProjectId;

                if (isEditingAction)
                {
                    await SafetyService.UpdateActionAsync(actionForm);
                    successMessage = "Safety action updated.";
                }
                else
                {
                    await SafetyService.CreateActionAsync(actionForm);
                    successMessage = "Safety action created.";
                }

                // The form is reset but stays linked to the same observation, ready for the next
                // action.
                actionForm = NewAction();
                actionForm.SafetyObservationId = selectedObservation.Id;
                actionForm.ProjectId = selectedObservation.ProjectId;
                isEditingAction = false;
                await LoadActionsAsync(selectedObservation.Id);
            }
            catch (Exception exception)
            {
                errorMessage = exception.Message;
            }
        }

        /// <summary>
        /// The action's fields are copied into a new SafetyAction so the form edits a separate
        /// instance. Messages are not cleared here.
        /// </summary>
        private async Task EditActionAsync(int id)
        {
            var action = await SafetyService.GetActionByIdAsync(id);
            if (action is null)
            {
                errorMessage = "Safety action was not found.";
                return;
            }

            actionForm = new SafetyAction
            {
                Id = action.Id,
                SafetyObservationId = action.SafetyObservationId,
                ProjectId = action.ProjectId,
                ActionNumber = action.ActionNumber,
                Description = action.Description,
                ResponsibleParty = action.ResponsibleParty,
                Status = action.Status,
                DueDate = action.DueDate,
                CompletedDate = action.CompletedDate,
                Notes = action.Notes,
                IsArchived = action.IsArchived,
                CreatedAt = action.CreatedAt,
                UpdatedAt = action.UpdatedAt
            };

            isEditingAction = true;
        }

        /// <summary>
        /// If the archived observation was the selected one, the selection and its actions are
        /// dropped so the panel hides.
        /// </summary>
        private async Task ArchiveObservationAsync(int id)
        {
            await SafetyService.ArchiveObservationAsync(id);
            if (selectedObservation?.Id == id)
            {
                selectedObservation = null;
                actions = new List<SafetyAction>();
            }

            successMessage = "Safety observation archived.";
            // preserveMessages keeps the "archived" message through the reload.
            await LoadAsync(preserveMessages: true);
        }

        /// <summary>
        /// A selection is required because the action list is reloaded for the selected observation
        /// afterwards.
        /// </summary>
        private async Task ArchiveActionAsync(int id)
        {
            if (selectedObservation is null)
            {
                return;
            }

            await SafetyService.ArchiveActionAsync(id);
            successMessage = "Safety action archived.";
            await LoadActionsAsync(selectedObservation.Id);
        }

        /// <summary>
        /// ProjectId is also cleared, so the query-string value no longer applies to this component
        /// instance. observationForm.ProjectId is untouched, so the reference lists may still be
        /// narrowed by the form's project.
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
            typeFilter = string.Empty;
            statusFilter = string.Empty;
            severityFilter = string.Empty;
            showArchived = false;
            // This call uses the default preserveMessages, so any open message is cleared.
            await LoadAsync();
        }

        /// <summary>
        /// Unlike SaveObservationAsync, the new form takes only the filter projectId, which may be
        /// 0, and does not fall back to the previous form's project.
        /// </summary>
        private async Task CancelObservationEditAsync()
        {
            observationForm = NewObservation();
            observationForm.ProjectId = projectId;
            isEditingObservation = false;
            await LoadReferenceDataAsync();
        }

        /// <summary>
        /// This is synchronous. BuildActionForm wraps it in a lambda that returns
        /// Task.CompletedTask to fit AddButton.
        /// </summary>
        private void CancelActionEdit()
        {
            actionForm = NewAction();
            if (selectedObservation is not null)
            {
                actionForm.SafetyObservationId = selectedObservation.Id;
                actionForm.ProjectId = selectedObservation.ProjectId;
            }

            isEditingAction = false;
        }

        /// <summary>
        /// Defaults for a blank observation form: the server's local date for today, the first
        /// choices for type, severity and status, and no project.
        /// </summary>
        private static SafetyObservation NewObservation() => new()
        {
            ObservationDate = DateOnly.FromDateTime(DateTime.Today),
            ObservationType = SafetyObservationType.Other,
            Severity = SafetySeverity.Low,
            Status = SafetyObservationStatus.Open
        };

        private static SafetyAction NewAction() => new()
        {
            Status = SafetyActionStatus.Open
        };

        /// <summary>
        /// Copies scalar and foreign-key fields only. Navigation properties such as Project or Zone
        /// stay unset on the copy.
        /// </summary>
        private static SafetyObservation CopyObservation(SafetyObservation observation) => new()
        {
            Id = observation.Id,
            ProjectId = observation.ProjectId,
            BuildingId = observation.BuildingId,
            ElevationId = observation.ElevationId,
            ZoneId = observation.ZoneId,
            FacadeActivityId = observation.FacadeActivityId,
            ObservationNumber = observation.ObservationNumber,
            ObservationDate = observation.ObservationDate,
            ObservationType = observation.ObservationType,
            Severity = observation.Severity,
            Status = observation.Status,
            LocationReference = observation.LocationReference,
            Description = observation.Description,
            ReportedBy = observation.ReportedBy,
            ResponsibleParty = observation.ResponsibleParty,
            DueDate = observation.DueDate,
            ClosedDate = observation.ClosedDate,
            Notes = observation.Notes,
            IsArchived = observation.IsArchived,
            CreatedAt = observation.CreatedAt,
            UpdatedAt = observation.UpdatedAt
        };

        /// <summary>
        /// An explicit location reference wins. Otherwise the most specific loaded navigation name
        /// is used, in the order zone, elevation, building. For example, no reference, a null Zone
        /// and an Elevation named "North" give "North". If nothing is loaded, the result is empty.
        /// </summary>
        private static string LocationText(SafetyObservation observation)
        {
            if (!string.IsNullOrWhiteSpace(observation.LocationReference))
            {
                return observation.LocationReference;
            }

            return observation.Zone?.Name
                ?? observation.Elevation?.Name
                ?? observation.Building?.Name
                ?? string.Empty;
        }

        /// <summary>
        /// Sequence numbers are fixed per call site so the renderer can match frames between
        /// renders. Rows in loops reuse the same numbers for each iteration.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Safety Observations")));
            builder.CloseComponent();
            builder.AddMarkupContent(2, "<header class=\"page-header\"><div><h1>Safety Observations</h1>\n        <p>Record safety observations and follow-up actions for facade work.</p></div></header>");

            builder.OpenElement(3, "section");
            builder.AddAttribute(4, "class", "summary-panel");
            builder.AddMarkupContent(5, "<h2>Filters</h2>");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "form-panel");
            AddTextField(builder, 8, "Search", searchText, value => searchText = value, () => searchText, multiline: false, showValidation: false);
            // Choosing a different project clears building, elevation and zone, since they may
            // belong to the old project. activityId is kept. The dropdown lists are rebuilt only
            // when Apply runs LoadAsync.
            AddSelectField(builder, 9, "Project", projectId, value => { if (value != projectId) { buildingId = 0; elevationId = 0; zoneId = 0; } projectId = value; }, () => projectId,
                Options("<option value=\"0\">All projects</option>", projects, project => project.Id, project => $"{project.ProjectNumber} - {project.Name}"));
            AddSelectField(builder, 10, "Building", buildingId, value => buildingId = value, () => buildingId,
                Options("<option value=\"0\">All buildings</option>", buildings, building => building.Id, building => building.Name));
            AddSelectField(builder, 11, "Elevation", elevationId, value => elevationId = value, () => elevationId,
                Options("<option value=\"0\">All elevations</option>", elevations, elevation => elevation.Id, elevation => elevation.Name));
            AddSelectField(builder, 12, "Zone", zoneId, value => zoneId = value, () => zoneId,
                Options("<option value=\"0\">All zones</option>", zones, zone => zone.Id, zone => zone.Name));
            AddSelectField(builder, 13, "Activity", activityId, value => activityId = value, () => activityId,
                Options("<option value=\"0\">All activities</option>", activities, activity => activity.Id, activity => $"{activity.ActivityCode} - {activity.Name}"));
            // The bare `<option value>` posts an empty string, which leaves the string filter at
            // "all". Enum options render their names because the value attribute is the enum's
            // ToString.
            AddSelectField(builder, 14, "Type", typeFilter, value => typeFilter = value, () => typeFilter,
                Options("<option value>All types</option>", observationTypes, type => type, type => type.ToString()));
            AddSelectField(builder, 15, "Status", statusFilter, value => statusFilter = value, () => statusFilter,
                Options("<option value>All statuses</option>", observationStatuses, status => status, status => status.ToString()));
            AddSelectField(builder, 16, "Severity", severityFilter, value => severityFilter = value, () => severityFilter,
                Options("<option value>All severities</option>", severities, severity => severity, severity => severity.ToString()));

            builder.OpenElement(17, "label");
            builder.AddAttribute(18, "class", "checkbox-label");
            builder.OpenComponent<InputCheckbox>(19);
            // InputCheckbox needs Value, ValueChanged and ValueExpression together. The expression
            // lets it identify the bound field.
            builder.AddComponentParameter(20, "Value", showArchived);
            builder.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => showArchived = value));
            builder.AddComponentParameter(22, "ValueExpression", (Expression<Func<bool>>)(() => showArchived));
            builder.CloseComponent();
            builder.AddContent(23, " Show archived");
            builder.CloseElement();

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "form-actions");
            // The lambda is needed because LoadAsync's optional parameter stops the method group
            // from converting to Func<Task>. Calling it this way clears messages.
            AddButton(builder, 26, "Apply", () => LoadAsync());
            AddButton(builder, 27, "Reset", ResetFiltersAsync, "secondary-button");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(30, "section");
            builder.AddAttribute(31, "class", "summary-panel");
            builder.OpenElement(32, "h2");
            builder.AddContent(33, isEditingObservation ? "Edit safety observation" : "Create safety observation");
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                builder.OpenElement(34, "p");
                builder.AddAttribute(35, "class", "validation-message");
                builder.AddContent(36, errorMessage);
                builder.CloseElement();
            }

            if (!string.IsNullOrWhiteSpace(successMessage))
            {
                builder.OpenElement(37, "p");
                builder.AddAttribute(38, "class", "empty-state");
                builder.AddContent(39, successMessage);
                builder.CloseElement();
            }

            // OnValidSubmit fires only after the DataAnnotationsValidator inside the form reports
            // no errors.
            builder.OpenComponent<EditForm>(40);
            builder.AddComponentParameter(41, "Model", observationForm);
            builder.AddComponentParameter(42, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveObservationAsync));
            // The EditContext argument is ignored. The form body is rendered from observationForm
            // directly by BuildObservationForm.
            builder.AddAttribute(43, "ChildContent", (RenderFragment<EditContext>)(context => BuildObservationForm));
            builder.CloseComponent();
            builder.CloseElement();

            if (observations.Count == 0)
            {
                builder.AddMarkupContent(50, "<p class=\"empty-state\">No safety observations yet. Add an observation after creating at least one project.</p>");
            }
            else
            {
                builder.OpenElement(51, "table");
                builder.AddAttribute(52, "class", "data-table");
                builder.AddMarkupContent(53, "<thead><tr><th>Observation</th>\n                <th>Project</th>\n                <th>Date</th>\n                <th>Type</th>\n                <th>Severity</th>\n                <th>Status</th>\n                <th>Location</th>\n                <th>Reported by</th>\n                <th>Responsible</th>\n                <th>Due</th>\n                <th>Closed</th>\n                <th>Activity</th>\n                <th></th></tr></thead>");
                builder.OpenElement(54, "tbody");

                // The foreach variable is fresh on each iteration, so each row's button lambdas
                // capture their own observation.
                foreach (var observation in observations)
                {
                    builder.OpenElement(55, "tr");
                    builder.OpenElement(56, "td");
                    builder.AddContent(57, observation.ObservationNumber);
                    builder.AddContent(58, " ");
                    builder.AddContent(59, observation.IsArchived ? "(Archived)" : "");
                    builder.CloseElement();
                    AddCell(builder, 60, observation.Project?.ProjectNumber);
                    AddCell(builder, 62, observation.ObservationDate);
                    AddCell(builder, 64, observation.ObservationType);
                    AddCell(builder, 66, observation.Severity);
                    AddCell(builder, 68, observation.Status);
                    AddCell(builder, 70, LocationText(observation));
                    AddCell(builder, 72, observation.ReportedBy);
                    AddCell(builder, 74, observation.ResponsibleParty);
                    AddCell(builder, 76, observation.DueDate);
                    AddCell(builder, 78, observation.ClosedDate);
                    AddCell(builder, 80, observation.FacadeActivity?.ActivityCode);

                    builder.OpenElement(82, "td");
                    builder.AddAttribute(83, "class", "row-actions");
                    AddButton(builder, 84, "Actions", () => SelectObservationAsync(observation.Id), "secondary-button");
                    AddButton(builder, 85, "Edit", () => EditObservationAsync(observation.Id), "secondary-button");
                    // Archived rows keep Actions and Edit but lose Archive.
                    if (!observation.IsArchived)
                    {
                        AddButton(builder, 86, "Archive", () => ArchiveObservationAsync(observation.Id), "secondary-button");
                    }

                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            // The action panel exists only while an observation is selected. It combines an action
            // form and the action table.
            if (selectedObservation is not null)
            {
                builder.OpenElement(90, "section");
                builder.AddAttribute(91, "class", "summary-panel");
                builder.OpenElement(92, "h2");
                builder.AddContent(93, "Actions for ");
                builder.AddContent(94, selectedObservation.ObservationNumber);
                builder.CloseElement();

                builder.OpenComponent<EditForm>(95);
                builder.AddComponentParameter(96, "Model", actionForm);
                builder.AddComponentParameter(97, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveActionAsync));
                // As with the observation form, the context is ignored and BuildActionForm reads
                // actionForm.
                builder.AddAttribute(98, "ChildContent", (RenderFragment<EditContext>)(context => BuildActionForm));
                builder.CloseComponent();

                if (actions.Count == 0)
                {
                    builder.AddMarkupContent(100, "<p class=\"empty-state\">No actions have been added for this observation.</p>");
                }
                else
                {
                    builder.OpenElement(101, "table");
                    builder.AddAttribute(102, "class", "data-table");
                    builder.AddMarkupContent(103, "<thead><tr><th>Action</th><th>Description</th><th>Responsible</th><th>Status</th><th>Due</th><th>Completed</th><th></th></tr></thead>");
                    builder.OpenElement(104, "tbody");

                    foreach (var action in actions)
                    {
                        builder.OpenElement(105, "tr");
                        builder.OpenElement(106, "td");
                        builder.AddContent(107, action.ActionNumber);
                        builder.AddContent(108, " ");
                        builder.AddContent(109, action.IsArchived ? "(Archived)" : "");
                        builder.CloseElement();
                        AddCell(builder, 110, action.Description);
                        AddCell(builder, 112, action.ResponsibleParty);
                        AddCell(builder, 114, action.Status);
                        AddCell(builder, 116, action.DueDate);
                        AddCell(builder, 118, action.CompletedDate);

                        builder.OpenElement(120, "td");
                        builder.AddAttribute(121, "class", "row-actions");
                        AddButton(builder, 122, "Edit", () => EditActionAsync(action.Id), "secondary-button");
                        // Archived actions keep Edit but lose Archive.
                        if (!action.IsArchived)
                        {
                            AddButton(builder, 123, "Archive", () => ArchiveActionAsync(action.Id), "secondary-button");
                        }

                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
        }

        /// <summary>
        /// Runs as the EditForm's child content. Sequence numbers start again at 0 because this is
        /// a separate render fragment.
        /// </summary>
        private void BuildObservationForm(RenderTreeBuilder builder)
        {
            // The validator adds data-annotation rules to the form's EditContext, and the summary
            // lists every current error.
            builder.OpenComponent<DataAnnotationsValidator>(0);
            builder.CloseComponent();
            builder.OpenComponent<ValidationSummary>(1);
            builder.CloseComponent();
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "form-panel");

            // Project is the only select here that shows its own validation message. Its "Select
            // project" placeholder posts 0.
            AddSelectField(builder, 4, "Project", observationForm.ProjectId, value => observationForm.ProjectId = value, () => observationForm.ProjectId,
                Options("<option value=\"0\">Select project</option>", projects, project => project.Id, project => $"{project.ProjectNumber} - {project.Name}"),
                showValidation: true);
            AddSelectField(builder, 5, "Building", observationForm.BuildingId, value => observationForm.BuildingId = value, () => observationForm.BuildingId,
                Options("<option value>None</option>", buildings, building => building.Id, building => building.Name));
            AddSelectField(builder, 6, "Elevation", observationForm.ElevationId, value => observationForm.ElevationId = value, () => observationForm.ElevationId,
                Options("<option value>None</option>", elevations, elevation => elevation.Id, elevation => elevation.Name));
            AddSelectField(builder, 7, "Zone", observationForm.ZoneId, value => observationForm.ZoneId = value, () => observationForm.ZoneId,
                Options("<option value>None</option>", zones, zone => zone.Id, zone => zone.Name));
            AddSelectField(builder, 8, "Activity", observationForm.FacadeActivityId, value => observationForm.FacadeActivityId = value, () => observationForm.FacadeActivityId,
                Options("<option value>None</option>", activities, activity => activity.Id, activity => $"{activity.ActivityCode} - {activity.Name}"));
            AddTextField(builder, 9, "Observation number", observationForm.ObservationNumber, value => observationForm.ObservationNumber = value, () => observationForm.ObservationNumber, multiline: false, showValidation: true);
            AddDateField(builder, 10, "Observation date", observationForm.ObservationDate, value => observationForm.ObservationDate = value, () => observationForm.ObservationDate);
            // The enum selects have no placeholder, so one value is always chosen. The defaults
            // come from NewObservation.
            AddSelectField(builder, 11, "Type", observationForm.ObservationType, value => observationForm.ObservationType = value, () => observationForm.ObservationType,
                Options(null, observationTypes, type => type, type => type.ToString()));
            AddSelectField(builder, 12, "Severity", observationForm.Severity, value => observationForm.Severity = value, () => observationForm.Severity,
                Options(null, severities, severity => severity, severity => severity.ToString()));
            AddSelectField(builder, 13, "Status", observationForm.Status, value => observationForm.Status = value, () => observationForm.Status,
                Options(null, observationStatuses, status => status, status => status.ToString()));
            AddTextField(builder, 14, "Location reference", observationForm.LocationReference, value => observationForm.LocationReference = value, () => observationForm.LocationReference, multiline: false, showValidation: false);
            AddTextField(builder, 15, "Reported by", observationForm.ReportedBy, value => observationForm.ReportedBy = value, () => observationForm.ReportedBy, multiline: false, showValidation: true);
            AddTextField(builder, 16, "Responsible party", observationForm.ResponsibleParty, value => observationForm.ResponsibleParty = value, () => observationForm.ResponsibleParty, multiline: false, showValidation: true);
            AddDateField(builder, 17, "Due date", observationForm.DueDate, value => observationForm.DueDate = value, () => observationForm.DueDate);
            AddDateField(builder, 18, "Closed date", observationForm.ClosedDate, value => observationForm.ClosedDate = value, () => observationForm.ClosedDate);
            AddTextField(builder, 19, "Description", observationForm.Description, value => observationForm.Description = value, () => observationForm.Description, multiline: true, showValidation: true);
            AddTextField(builder, 20, "Notes", observationForm.Notes, value => observationForm.Notes = value, () => observationForm.Notes, multiline: true, showValidation: false);

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "form-actions");
            // This is the only submit-type button. The Cancel button from AddButton is type
            // "button" and so does not submit the form.
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "type", "submit");
            builder.AddContent(25, isEditingObservation ? "Update observation" : "Create observation");
            builder.CloseElement();
            if (isEditingObservation)
            {
                AddButton(builder, 26, "Cancel", CancelObservationEditAsync, "secondary-button");
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Action counterpart of BuildObservationForm. It has no location fields, because
        /// SaveActionAsync stamps the links from the selected observation.
        /// </summary>
        private void BuildActionForm(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DataAnnotationsValidator>(0);
            builder.CloseComponent();
            builder.OpenComponent<ValidationSummary>(1);
            builder.CloseComponent();
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "form-panel");

            AddTextField(builder, 4, "Action number", actionForm.ActionNumber, value => actionForm.ActionNumber = value, () => actionForm.ActionNumber, multiline: false, showValidation: true);
            AddTextField(builder, 5, "Description", actionForm.Description, value => actionForm.Description = value, () => actionForm.Description, multiline: true, showValidation: true);
            AddTextField(builder, 6, "Responsible party", actionForm.ResponsibleParty, value => actionForm.ResponsibleParty = value, () => actionForm.ResponsibleParty, multiline: false, showValidation: true);
            AddSelectField(builder, 7, "Status", actionForm.Status, value => actionForm.Status = value, () => actionForm.Status,
                Options(null, actionStatuses, status => status, status => status.ToString()));
            AddDateField(builder, 8, "Due date", actionForm.DueDate, value => actionForm.DueDate = value, () => actionForm.DueDate);
            AddDateField(builder, 9, "Completed date", actionForm.CompletedDate, value => actionForm.CompletedDate = value, () => actionForm.CompletedDate);
            AddTextField(builder, 10, "Notes", actionForm.Notes, value => actionForm.Notes = value, () => actionForm.Notes, multiline: true, showValidation: false);

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "form-actions");
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "type", "submit");
            builder.AddContent(15, isEditingAction ? "Update action" : "Create action");
            builder.CloseElement();
            if (isEditingAction)
            {
                AddButton(builder, 16, "Cancel", () =>
                {
                    CancelActionEdit();
                    return Task.CompletedTask;
                }, "secondary-button");
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The region scopes the inner sequence numbers 0 to 8, so every field can reuse them
        /// without clashing with the caller's numbers. The two component types get distinct
        /// sequences, 2 and 3, so the renderer never treats one as the other.
        /// </summary>
        private void AddTextField(RenderTreeBuilder builder, int sequence, string label, string? value, Action<string?> setter, Expression<Func<string?>> expression, bool multiline, bool showValidation)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "label");
            builder.AddContent(1, label + " ");
            if (multiline)
            {
                builder.OpenComponent<InputTextArea>(2);
            }
            else
            {
                builder.OpenComponent<InputText>(3);
            }

            builder.AddComponentParameter(4, "Value", value);
            // Creating the callback with this as receiver makes the component re-render after the
            // setter runs, so the new value flows back as Value.
            builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create(this, setter));
            builder.AddComponentParameter(6, "ValueExpression", expression);
            builder.CloseComponent();
            if (showValidation)
            {
                AddValidationMessage(builder, 7, expression);
            }

            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// TValue is inferred from the bound value, for example int for ids, string for the filter
        /// selects, or an enum for the form's type. The options fragment supplies the option
        /// elements.
        /// </summary>
        private void AddSelectField<TValue>(RenderTreeBuilder builder, int sequence, string label, TValue value, Action<TValue> setter, Expression<Func<TValue>> expression, RenderFragment options, bool showValidation = false)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "label");
            builder.AddContent(1, label + " ");
            builder.OpenComponent<InputSelect<TValue>>(2);
            builder.AddComponentParameter(3, "Value", value);
            builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create(this, setter));
            builder.AddComponentParameter(5, "ValueExpression", expression);
            builder.AddComponentParameter(6, "ChildContent", options);
            builder.CloseComponent();
            if (showValidation)
            {
                AddValidationMessage(builder, 7, expression);
            }

            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Like AddSelectField but with InputDate and no validation message. TValue carries the
        /// date type of the bound property.
        /// </summary>
        private void AddDateField<TValue>(RenderTreeBuilder builder, int sequence, string label, TValue value, Action<TValue> setter, Expression<Func<TValue>> expression)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "label");
            builder.AddContent(1, label + " ");
            builder.OpenComponent<InputDate<TValue>>(2);
            builder.AddComponentParameter(3, "Value", value);
            builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create(this, setter));
            builder.AddComponentParameter(5, "ValueExpression", expression);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Uses sequence and sequence + 1. Callers pass 7, so inside their region the message
        /// occupies 7 and 8.
        /// </summary>
        private static void AddValidationMessage<TValue>(RenderTreeBuilder builder, int sequence, Expression<Func<TValue>> expression)
        {
            builder.OpenComponent<ValidationMessage<TValue>>(sequence);
            builder.AddComponentParameter(sequence + 1, "For", expression);
            builder.CloseComponent();
        }

        /// <summary>
        /// type="button" keeps these buttons from submitting an enclosing EditForm, which matters
        /// for the Cancel buttons that sit inside the forms. The class attribute is added only when
        /// one is given.
        /// </summary>
        private void AddButton(RenderTreeBuilder builder, int sequence, string text, Func<Task> onClick, string? cssClass = null)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            if (cssClass is not null)
            {
                builder.AddAttribute(2, "class", cssClass);
            }

            // Creating the callback with this makes the page re-render once the returned task
            // finishes, so state changed by the handler shows up.
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.AddContent(4, text);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Each cell uses two sequence numbers, which is why callers step by two (60, 62, 64 and so
        /// on). The value is rendered as text, and a null value renders no text.
        /// </summary>
        private static void AddCell(RenderTreeBuilder builder, int sequence, object? value)
        {
            builder.OpenElement(sequence, "td");
            builder.AddContent(sequence + 1, value);
            builder.CloseElement();
        }

        /// <summary>
        /// Returns a fragment that is evaluated when InputSelect renders, so items are enumerated
        /// at that point rather than when Options is called. The placeholder is inserted as raw
        /// markup before the items.
        /// </summary>
        private static RenderFragment Options<TItem>(string? placeholderMarkup, IEnumerable<TItem> items, Func<TItem, object> value, Func<TItem, string?> text) => builder =>
        {
            if (placeholderMarkup is not null)
            {
                builder.AddMarkupContent(0, placeholderMarkup);
            }

            foreach (var item in items)
            {
                // Every option uses the same sequence numbers, matching the loop convention in
                // BuildRenderTree.
                builder.OpenElement(1, "option");
                builder.AddAttribute(2, "value", value(item));
                builder.AddContent(3, text(item));
                builder.CloseElement();
            }
        };

        /// <summary>
        /// Supplies the render mode used by the attribute on the page class.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => global::Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer;
        }
    }
}
#pragma warning restore 1591
