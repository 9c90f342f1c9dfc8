/*
 * Renders a page, built by hand as a render tree, where users filter project RFIs, create and edit
 * them, archive them, and run a per-RFI workflow of responses, status moves, closing and history.
 * The filter inputs only write private fields. Nothing is queried until Apply or Reset calls
 * LoadAsync, which reloads the project list and the RFI rows through ProjectRfiService and rebinds
 * the selected row. The create/edit form and the response form are separate request objects, each
 * replaced after a successful save. Picking a row with Workflow sets selectedRfi, which alone
 * decides whether the workflow panels render. Each successful workflow action ends by reloading
 * the rows and that RFI's history.
 */
using System.Linq.Expressions;
using FacadePM.Application.Documents;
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
/// Served at /project-rfis. An optional projectId query value preselects both the project filter
/// and the form's project on first load. Interactive server rendering is required because every
/// input and button here is wired to server-side event callbacks.
/// </summary>
[Route("/project-rfis")]
[RenderModeInteractiveServer]
public class ProjectRfis : ComponentBase
{
    /// <summary>
    /// Rows returned by ProjectRfiService.ListAsync for the current filters. LoadAsync replaces the
    /// whole list each time, and BuildRfiTable renders it.
    /// </summary>
    private List<ProjectRfiRow> rfis = [];
    /// <summary>
    /// Status history of selectedRfi only. LoadHistoryAsync replaces it, and it is emptied when the
    /// selected RFI is archived.
    /// </summary>
    private List<ProjectRfiHistoryRow> history = [];
    /// <summary>
    /// Non-archived projects in project-number order, feeding both the filter and editor project
    /// dropdowns. Every LoadAsync refreshes it.
    /// </summary>
    private List<Project> projects = [];
    /// <summary>
    /// Non-archived documents of the form's project, or of the filter project when the form has
    /// none. They feed the Linked document dropdown.
    /// </summary>
    private List<ProjectDocument> linkedDocuments = [];

    /// <summary>
    /// Request bound to the main EditForm. It is replaced by a fresh NewForm after a successful
    /// save or cancel, and by a copy of the stored RFI when editing starts.
    /// </summary>
    private ProjectRfiRequest form = NewForm();
    /// <summary>
    /// Request bound to the workflow EditForm. It is reseeded from the selected row whenever a row
    /// is selected or refreshed.
    /// </summary>
    private ProjectRfiResponseRequest responseForm = NewResponseForm();
    /// <summary>
    /// Row whose workflow panels are shown; null hides them. LoadAsync swaps it for the matching
    /// freshly loaded instance, so the panels show reloaded values.
    /// </summary>
    private ProjectRfiRow? selectedRfi;
    /// <summary>
    /// Project filter. Zero, the value of the All projects option, means no project filter and
    /// reaches the service as null.
    /// </summary>
    private int projectId;
    /// <summary>
    /// Holds an enum name chosen in the status dropdown, or empty for All statuses. LoadAsync
    /// applies it only when it parses as ProjectRfiStatus.
    /// </summary>
    private string statusFilter = string.Empty;
    /// <summary>
    /// Same scheme as statusFilter, parsed as ProjectRfiPriority.
    /// </summary>
    private string priorityFilter = string.Empty;
    private string? searchText;
    private string? responsibleFilter;
    private string? raisedByFilter;
    private DateOnly? dueFrom;
    private DateOnly? dueTo;
    private bool showArchived;
    /// <summary>
    /// True while form holds an existing RFI. It makes SaveAsync call UpdateAsync instead of
    /// CreateAsync and changes the heading and submit caption.
    /// </summary>
    private bool isEditing;
    /// <summary>
    /// Both messages render above the main form. Most actions clear them first, while
    /// LoadAsync(true) keeps them, so a success note survives the reload that follows the action.
    /// </summary>
    private string? errorMessage;
    private string? successMessage;

    /// <summary>
    /// Enum values are read once per component instance and reused by the filter, editor and
    /// response dropdowns.
    /// </summary>
    private readonly ProjectRfiStatus[] statuses = Enum.GetValues<ProjectRfiStatus>();
    private readonly ProjectRfiPriority[] priorities = Enum.GetValues<ProjectRfiPriority>();

    /// <summary>
    /// Each query method creates its own context and disposes it before returning, so no context
    /// lives across renders or event handlers.
    /// </summary>
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;
    [Inject] private ProjectRfiService RfiService { get; set; } = default!;
    /// <summary>
    /// Read only in OnInitializedAsync, apart from being cleared on reset. Later project filtering
    /// goes through projectId.
    /// </summary>
    [SupplyParameterFromQuery(Name = "projectId")] public int? ProjectId { get; set; }

    /// <summary>
    /// Each top-level block sits in its own region. This lets helper methods number their frames
    /// from 0 without clashing with the page's sequence numbers or with each other.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Project RFIs")));
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\n\n<header class=\"page-header\"><div><h1>Project RFIs</h1>\n        <p>Raise, track, respond to, and close project RFIs.</p></div></header>\n\n");

        builder.OpenRegion(3);
        BuildFilterPanel(builder);
        builder.CloseRegion();
        builder.AddMarkupContent(4, "\n\n");

        builder.OpenRegion(5);
        BuildRfiEditor(builder);
        builder.CloseRegion();

        builder.OpenRegion(6);
        BuildRfiTable(builder);
        builder.CloseRegion();

        // The workflow panels exist only while an RFI is selected. ArchiveAsync and
        // RefreshSelectedRfiAsync can null the selection and so remove them.
        if (selectedRfi is not null)
        {
            builder.OpenRegion(7);
            BuildWorkflowPanels(builder, selectedRfi);
            builder.CloseRegion();
        }
    }

    /// <summary>
    /// The filter controls only update fields through Changed callbacks. The list stays as it was
    /// until Apply or Reset runs LoadAsync.
    /// </summary>
    private void BuildFilterPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "summary-panel");
        builder.AddMarkupContent(2, "<h2>Filters</h2>\n    ");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "form-panel");

        // Each call passes its own sequence number, which becomes a region id. That lets
        // AddLabeledInput reuse inner numbers 0 to 9 for every field.
        AddLabeledInput<InputText, string?>(builder, 5, "Search ", searchText, Changed<string?>(value => searchText = value), () => searchText);
        AddLabeledInput<InputSelect<int>, int>(builder, 6, "Project ", projectId, Changed<int>(value => projectId = value), () => projectId, ProjectOptions("All projects"));
        // Status and priority filters bind as strings so the empty All option can be told apart
        // from a real enum value. A non-nullable enum binding could not hold no value.
        AddLabeledInput<InputSelect<string>, string>(builder, 7, "Status ", statusFilter, Changed<string>(value => statusFilter = value), () => statusFilter, EnumOptions(statuses, "All statuses"));
        AddLabeledInput<InputSelect<string>, string>(builder, 8, "Priority ", priorityFilter, Changed<string>(value => priorityFilter = value), () => priorityFilter, EnumOptions(priorities, "All priorities"));
        AddLabeledInput<InputText, string?>(builder, 9, "Raised by ", raisedByFilter, Changed<string?>(value => raisedByFilter = value), () => raisedByFilter);
        AddLabeledInput<InputText, string?>(builder, 10, "Responsible ", responsibleFilter, Changed<string?>(value => responsibleFilter = value), () => responsibleFilter);
        AddLabeledInput<InputDate<DateOnly?>, DateOnly?>(builder, 11, "Due from ", dueFrom, Changed<DateOnly?>(value => dueFrom = value), () => dueFrom);
        AddLabeledInput<InputDate<DateOnly?>, DateOnly?>(builder, 12, "Due to ", dueTo, Changed<DateOnly?>(value => dueTo = value), () => dueTo);

        builder.OpenElement(13, "label");
        builder.AddAttribute(14, "class", "checkbox-label");
        // The checkbox is built inline, not through AddLabeledInput, because its caption follows
        // the box instead of preceding it.
        builder.OpenComponent<InputCheckbox>(15);
        builder.AddComponentParameter(16, "Value", showArchived);
        builder.AddComponentParameter(17, "ValueChanged", Changed<bool>(value => showArchived = value));
        builder.AddComponentParameter(18, "ValueExpression", (Expression<Func<bool>>)(() => showArchived));
        builder.CloseComponent();
        builder.AddContent(19, " Show archived");
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n        ");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "form-actions");
        // Passing null as the CSS class leaves Apply without the secondary-button style. The
        // lambda calls LoadAsync with its default, so old messages are cleared on apply.
        AddButton(builder, 23, "Apply", () => LoadAsync(), null);
        builder.AddMarkupContent(24, "\n            ");
        AddButton(builder, 25, "Reset", ResetFiltersAsync);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildRfiEditor(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "summary-panel");
        builder.OpenElement(2, "h2");
        // Heading, submit caption and the Cancel button all switch on isEditing.
        builder.AddContent(3, isEditing ? "Edit RFI" : "Create RFI");
        builder.CloseElement();

        // Messages render inside the editor panel even when they come from table or workflow
        // actions, so results of those actions also appear here.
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
        // OnValidSubmit runs SaveAsync only after DataAnnotationsValidator accepts the request, so
        // invalid input never reaches the service.
        builder.AddComponentParameter(12, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
        // The EditContext argument is ignored. The fields bind straight to the form field, which
        // is read again on every render, so replacing form shows the new values.
        builder.AddComponentParameter(13, "ChildContent", (RenderFragment<EditContext>)(_ => BuildRfiFields));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildRfiFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();
        builder.AddMarkupContent(1, "\n        ");
        builder.OpenComponent<ValidationSummary>(2);
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n        ");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "form-panel");

        // Choosing a project here stores it and then reloads the linked-document choices, so the
        // dropdown offers only that project's documents.
        AddLabeledInput<InputSelect<int>, int>(builder, 6, "Project ", form.ProjectId,
            EventCallback.Factory.Create<int>(this, async value =>
            {
                form.ProjectId = value;
                await LoadLinkedDocumentsAsync();
            }),
            () => form.ProjectId, ProjectOptions("Select project"), showValidation: true);
        // With showValidation the field gets a ValidationMessage bound to the same expression,
        // placed inside its label. Fields without it still report through the ValidationSummary.
        AddLabeledInput<InputText, string?>(builder, 7, "RFI number ", form.RfiNumber, Changed<string?>(value => form.RfiNumber = value!), () => form.RfiNumber, showValidation: true);
        AddLabeledInput<InputText, string?>(builder, 8, "Title ", form.Title, Changed<string?>(value => form.Title = value!), () => form.Title, showValidation: true);
        AddLabeledInput<InputTextArea, string?>(builder, 9, "Question ", form.Question, Changed<string?>(value => form.Question = value!), () => form.Question, showValidation: true);
        AddLabeledInput<InputSelect<ProjectRfiStatus>, ProjectRfiStatus>(builder, 10, "Status ", form.Status, Changed<ProjectRfiStatus>(value => form.Status = value), () => form.Status, EnumOptions(statuses));
        AddLabeledInput<InputSelect<ProjectRfiPriority>, ProjectRfiPriority>(builder, 11, "Priority ", form.Priority, Changed<ProjectRfiPriority>(value => form.Priority = value), () => form.Priority, EnumOptions(priorities));
        AddLabeledInput<InputText, string?>(builder, 12, "Discipline / package ", form.Discipline, Changed<string?>(value => form.Discipline = value!), () => form.Discipline);
        AddLabeledInput<InputText, string?>(builder, 13, "Raised by ", form.RaisedBy, Changed<string?>(value => form.RaisedBy = value!), () => form.RaisedBy, showValidation: true);
        AddLabeledInput<InputText, string?>(builder, 14, "Responsible party ", form.ResponsibleParty, Changed<string?>(value => form.ResponsibleParty = value!), () => form.ResponsibleParty, showValidation: true);
        AddLabeledInput<InputDate<DateOnly>, DateOnly>(builder, 15, "Date raised ", form.DateRaised, Changed<DateOnly>(value => form.DateRaised = value), () => form.DateRaised);
        AddLabeledInput<InputDate<DateOnly?>, DateOnly?>(builder, 16, "Due date ", form.DueDate, Changed<DateOnly?>(value => form.DueDate = value), () => form.DueDate);
        AddLabeledInput<InputDate<DateOnly?>, DateOnly?>(builder, 17, "Response date ", form.ResponseDate, Changed<DateOnly?>(value => form.ResponseDate = value), () => form.ResponseDate);
        AddLabeledInput<InputDate<DateOnly?>, DateOnly?>(builder, 18, "Closed date ", form.ClosedDate, Changed<DateOnly?>(value => form.ClosedDate = value), () => form.ClosedDate);
        // The None option has an empty value, which InputSelect<int?> turns into null, leaving the
        // RFI unlinked.
        AddLabeledInput<InputSelect<int?>, int?>(builder, 19, "Linked document ", form.LinkedProjectDocumentId, Changed<int?>(value => form.LinkedProjectDocumentId = value), () => form.LinkedProjectDocumentId, DocumentOptions());
        AddLabeledInput<InputTextArea, string?>(builder, 20, "Response summary ", form.ResponseSummary, Changed<string?>(value => form.ResponseSummary = value!), () => form.ResponseSummary);
        AddLabeledInput<InputTextArea, string?>(builder, 21, "Notes ", form.Notes, Changed<string?>(value => form.Notes = value!), () => form.Notes);

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "form-actions");
        // This is a real submit button so the EditForm runs validation and raises OnValidSubmit.
        // The Cancel button beside it is type button and bypasses both.
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "type", "submit");
        builder.AddContent(26, isEditing ? "Update RFI" : "Create RFI");
        builder.CloseElement();
        // Cancel appears only while editing. In create mode a half-filled form stays as it is
        // until it is saved.
        if (isEditing)
        {
            AddButton(builder, 27, "Cancel", CancelEditAsync);
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildRfiTable(RenderTreeBuilder builder)
    {
        // Returns early with an empty-state line, so no table or header is emitted when no rows
        // match.
        if (rfis.Count == 0)
        {
            builder.AddMarkupContent(0, "<p class=\"empty-state\">No RFIs match the current filters.</p>");
            return;
        }

        builder.OpenElement(1, "table");
        builder.AddAttribute(2, "class", "data-table");
        builder.AddMarkupContent(3, "<thead><tr><th>RFI</th>\n                <th>Project</th>\n                <th>Status</th>\n                <th>People</th>\n                <th>Dates</th>\n                <th>Response</th>\n                <th></th></tr></thead>\n        ");
        builder.OpenElement(4, "tbody");
        // Every iteration reuses the same sequence numbers, so rows are diffed by position. Each
        // lambda captures this iteration's rfi: Workflow on the third row acts on the third row's
        // Id.
        foreach (var rfi in rfis)
        {
            builder.OpenElement(5, "tr");

            builder.OpenElement(6, "td");
            builder.OpenElement(7, "strong");
            builder.AddContent(8, rfi.RfiNumber);
            builder.CloseElement();
            builder.AddContent(9, " ");
            // Archived rows show a marker after the number. Unarchived rows add an empty text
            // frame, which keeps the frame layout the same for every row.
            builder.AddContent(10, rfi.IsArchived ? "(Archived)" : "");
            builder.AddMarkupContent(11, "<br>");
            builder.AddContent(12, rfi.Title);
            builder.AddMarkupContent(13, "<br>");
            // The row already carries the linked document number, so no per-row lookup happens
            // while rendering.
            builder.AddContent(14, string.IsNullOrWhiteSpace(rfi.LinkedProjectDocumentNumber) ? "No linked document" : "Document " + rfi.LinkedProjectDocumentNumber);
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n                    ");

            builder.OpenElement(16, "td");
            builder.AddContent(17, rfi.ProjectNumber);
            builder.AddMarkupContent(18, "<br>");
            builder.AddContent(19, rfi.ProjectName);
            builder.CloseElement();
            builder.AddMarkupContent(20, "\n                    ");

            builder.OpenElement(21, "td");
            // Enum values render through their ToString, so the cell shows the member name.
            builder.AddContent(22, rfi.Status);
            builder.AddMarkupContent(23, "<br>");
            builder.AddContent(24, rfi.Priority);
            builder.AddMarkupContent(25, "<br>");
            builder.AddContent(26, string.IsNullOrWhiteSpace(rfi.Discipline) ? "No package" : rfi.Discipline);
            builder.CloseElement();
            builder.AddMarkupContent(27, "\n                    ");

            builder.OpenElement(28, "td");
            builder.AddContent(29, "Raised ");
            builder.AddContent(30, rfi.RaisedBy);
            builder.AddMarkupContent(31, "<br>Responsible ");
            builder.AddContent(32, rfi.ResponsibleParty);
            builder.CloseElement();
            builder.AddMarkupContent(33, "\n                    ");

            builder.OpenElement(34, "td");
            builder.AddContent(35, "Raised ");
            builder.AddContent(36, DateText(rfi.DateRaised));
            builder.AddMarkupContent(37, "<br>Due ");
            builder.AddContent(38, DateText(rfi.DueDate));
            builder.AddMarkupContent(39, "<br>");
            // The due label comes ready-made on the row and is shown as given.
            builder.AddContent(40, rfi.DueStatusLabel);
            builder.CloseElement();
            builder.AddMarkupContent(41, "\n                    ");

            builder.OpenElement(42, "td");
            builder.AddContent(43, string.IsNullOrWhiteSpace(rfi.ResponseSummary) ? "No response." : rfi.ResponseSummary);
            builder.CloseElement();
            builder.AddMarkupContent(44, "\n                    ");

            builder.OpenElement(45, "td");
            builder.AddAttribute(46, "class", "row-actions");
            AddButton(builder, 47, "Workflow", () => SelectRfiAsync(rfi.Id));
            builder.AddMarkupContent(48, "\n                        ");
            AddButton(builder, 49, "Edit", () => EditAsync(rfi.Id));
            // Archive is offered only for rows not already archived. Workflow and Edit stay
            // available for archived rows.
            if (!rfi.IsArchived)
            {
                AddButton(builder, 50, "Archive", () => ArchiveAsync(rfi.Id));
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The caller passes the row after its null check. Three sections follow: a summary of the
    /// selected RFI, the response form, and the recorded history.
    /// </summary>
    private void BuildWorkflowPanels(RenderTreeBuilder builder, ProjectRfiRow rfi)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "summary-panel");
        builder.OpenElement(2, "h2");
        builder.AddContent(3, "RFI workflow - ");
        builder.AddContent(4, rfi.RfiNumber);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n        ");
        builder.OpenElement(6, "ul");
        builder.AddAttribute(7, "class", "summary-list");

        builder.OpenElement(8, "li");
        builder.AddMarkupContent(9, "<span>Status</span>");
        builder.OpenElement(10, "strong");
        builder.AddContent(11, rfi.Status);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n            ");

        builder.OpenElement(13, "li");
        builder.AddMarkupContent(14, "<span>Priority</span>");
        builder.OpenElement(15, "strong");
        builder.AddContent(16, rfi.Priority);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n            ");

        builder.OpenElement(18, "li");
        builder.AddMarkupContent(19, "<span>Due</span>");
        builder.OpenElement(20, "strong");
        builder.AddContent(21, DateText(rfi.DueDate));
        builder.AddContent(22, " - ");
        builder.AddContent(23, rfi.DueStatusLabel);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n            ");

        builder.OpenElement(25, "li");
        builder.AddMarkupContent(26, "<span>Responsible</span>");
        builder.OpenElement(27, "strong");
        builder.AddContent(28, rfi.ResponsibleParty);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(29, "section");
        builder.AddAttribute(30, "class", "summary-panel");
        builder.AddMarkupContent(31, "<h2>Add response</h2>\n        ");
        builder.OpenComponent<EditForm>(32);
        builder.AddComponentParameter(33, "Model", responseForm);
        builder.AddComponentParameter(34, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, AddResponseAsync));
        // Same pattern as the editor: the EditContext is ignored and the fields bind straight to
        // responseForm.
        builder.AddComponentParameter(35, "ChildContent", (RenderFragment<EditContext>)(_ => BuildResponseFields));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(36, "section");
        builder.AddAttribute(37, "class", "summary-panel");
        builder.AddMarkupContent(38, "<h2>RFI history</h2>");
        // When the list is empty, a message replaces the history table.
        if (history.Count == 0)
        {
            builder.AddMarkupContent(39, "<p class=\"empty-state\">No RFI history has been recorded.</p>");
        }
        else
        {
            builder.OpenElement(40, "table");
            builder.AddAttribute(41, "class", "data-table");
            builder.AddMarkupContent(42, "<thead><tr><th>Status date</th><th>Status</th><th>Dates</th><th>People</th><th>Response / comments</th></tr></thead>\n                ");
            builder.OpenElement(43, "tbody");
            foreach (var entry in history)
            {
                builder.OpenElement(44, "tr");

                builder.OpenElement(45, "td");
                // ToLocalTime runs in the server process under interactive server rendering, so
                // the time shown follows the server's time zone.
                builder.AddContent(46, entry.StatusDate.ToLocalTime());
                builder.CloseElement();
                builder.AddMarkupContent(47, "\n                            ");

                builder.OpenElement(48, "td");
                builder.AddContent(49, entry.Status);
                builder.CloseElement();
                builder.AddMarkupContent(50, "\n                            ");

                builder.OpenElement(51, "td");
                builder.AddContent(52, "Due ");
                builder.AddContent(53, DateText(entry.DueDate));
                builder.AddMarkupContent(54, "<br>Responded ");
                builder.AddContent(55, DateText(entry.ResponseDate));
                builder.AddMarkupContent(56, "<br>Closed ");
                builder.AddContent(57, DateText(entry.ClosedDate));
                builder.CloseElement();
                builder.AddMarkupContent(58, "\n                            ");

                builder.OpenElement(59, "td");
                builder.AddContent(60, "Action by ");
                // Action by and responsible party may be missing on an entry, in which case n/a is
                // shown.
                builder.AddContent(61, entry.ActionBy ?? "n/a");
                builder.AddMarkupContent(62, "<br>Responsible ");
                builder.AddContent(63, entry.ResponsibleParty ?? "n/a");
                builder.CloseElement();
                builder.AddMarkupContent(64, "\n                            ");

                builder.OpenElement(65, "td");
                builder.AddContent(66, string.IsNullOrWhiteSpace(entry.ResponseSummary) ? "No response." : entry.ResponseSummary);
                builder.AddMarkupContent(67, "<br>");
                builder.AddContent(68, string.IsNullOrWhiteSpace(entry.Comments) ? "No comments." : entry.Comments);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Save response submits and validates the whole response form. Submit, Under review and Close
    /// are type button, so they skip validation and read only the action-by, comments and
    /// closed-date fields.
    /// </summary>
    private void BuildResponseFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();
        builder.AddMarkupContent(1, "\n            ");
        builder.OpenComponent<ValidationSummary>(2);
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n            ");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "form-panel");

        // This status choice is sent only by Save response. The status buttons below pass their
        // own fixed statuses instead.
        AddLabeledInput<InputSelect<ProjectRfiStatus>, ProjectRfiStatus>(builder, 6, "Status ", responseForm.Status, Changed<ProjectRfiStatus>(value => responseForm.Status = value), () => responseForm.Status, EnumOptions(statuses));
        AddLabeledInput<InputDate<DateOnly?>, DateOnly?>(builder, 7, "Response date ", responseForm.ResponseDate, Changed<DateOnly?>(value => responseForm.ResponseDate = value), () => responseForm.ResponseDate);
        AddLabeledInput<InputDate<DateOnly?>, DateOnly?>(builder, 8, "Due date ", responseForm.DueDate, Changed<DateOnly?>(value => responseForm.DueDate = value), () => responseForm.DueDate);
        AddLabeledInput<InputDate<DateOnly?>, DateOnly?>(builder, 9, "Closed date ", responseForm.ClosedDate, Changed<DateOnly?>(value => responseForm.ClosedDate = value), () => responseForm.ClosedDate);
        AddLabeledInput<InputText, string?>(builder, 10, "Action by ", responseForm.ActionBy, Changed<string?>(value => responseForm.ActionBy = value!), () => responseForm.ActionBy);
        AddLabeledInput<InputText, string?>(builder, 11, "Responsible party ", responseForm.ResponsibleParty, Changed<string?>(value => responseForm.ResponsibleParty = value!), () => responseForm.ResponsibleParty);
        // Only the response summary shows an inline validation message, so its rule is the one a
        // user sees next to a field.
        AddLabeledInput<InputTextArea, string?>(builder, 12, "Response summary ", responseForm.ResponseSummary, Changed<string?>(value => responseForm.ResponseSummary = value!), () => responseForm.ResponseSummary, showValidation: true);
        AddLabeledInput<InputTextArea, string?>(builder, 13, "Comments ", responseForm.Comments, Changed<string?>(value => responseForm.Comments = value!), () => responseForm.Comments);

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "form-actions");
        builder.AddMarkupContent(16, "<button type=\"submit\">Save response</button>\n                    ");
        // Each button sends a fixed status through MoveStatusAsync. The dropdown above has no
        // effect on it.
        AddButton(builder, 17, "Submit", () => MoveStatusAsync(ProjectRfiStatus.Submitted));
        builder.AddMarkupContent(18, "\n                    ");
        AddButton(builder, 19, "Under review", () => MoveStatusAsync(ProjectRfiStatus.UnderReview));
        builder.AddMarkupContent(20, "\n                    ");
        AddButton(builder, 21, "Close", CloseSelectedAsync);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Emits a label holding the caption, the input component and an optional validation message,
    /// all inside a region keyed by sequence. Value, ValueChanged and ValueExpression are all
    /// passed because InputBase bindings need them together. The expression also identifies the
    /// field for validation.
    /// </summary>
    private void AddLabeledInput<TComponent, TValue>(
        RenderTreeBuilder builder,
        int sequence,
        string caption,
        TValue value,
        EventCallback<TValue> valueChanged,
        Expression<Func<TValue>> valueExpression,
        RenderFragment? options = null,
        bool showValidation = false)
        where TComponent : InputBase<TValue>
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddContent(1, caption);
        builder.OpenComponent<TComponent>(2);
        builder.AddComponentParameter(3, "Value", value);
        builder.AddComponentParameter(4, "ValueChanged", valueChanged);
        builder.AddComponentParameter(5, "ValueExpression", valueExpression);
        // Options are given only for select components. Text, date and area inputs get no
        // ChildContent.
        if (options is not null)
        {
            builder.AddComponentParameter(6, "ChildContent", options);
        }
        builder.CloseComponent();
        // The ValidationMessage reuses valueExpression, so its messages match the field the input
        // edits.
        if (showValidation)
        {
            builder.OpenComponent<ValidationMessage<TValue>>(7);
            builder.AddComponentParameter(8, "For", valueExpression);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n            ");
        builder.CloseRegion();
    }

    /// <summary>
    /// Buttons are type button so they never submit an enclosing EditForm. The default class is
    /// secondary-button, and null omits the attribute. The callback targets this component, so it
    /// re-renders once the task completes.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, int sequence, string text, Func<Task> onClick, string? cssClass = "secondary-button")
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        if (cssClass is not null)
        {
            builder.AddAttribute(2, "class", cssClass);
        }
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddContent(4, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps a setter as an EventCallback aimed at this component, so each value change also
    /// triggers a re-render.
    /// </summary>
    private EventCallback<TValue> Changed<TValue>(Action<TValue> setter) => EventCallback.Factory.Create(this, setter);

    /// <summary>
    /// The first option posts 0. The filter reads 0 as all projects, and in the editor Select
    /// project leaves ProjectId at 0. Each project posts its Id and shows its number and name.
    /// </summary>
    private RenderFragment ProjectOptions(string emptyText) => options =>
    {
        options.AddMarkupContent(0, $"<option value=\"0\">{emptyText}</option>");
        foreach (var project in projects)
        {
            options.OpenElement(1, "option");
            options.AddAttribute(2, "value", (object)project.Id);
            options.AddContent(3, project.ProjectNumber);
            options.AddContent(4, " - ");
            options.AddContent(5, project.Name);
            options.CloseElement();
        }
    };

    /// <summary>
    /// Reads linkedDocuments at render time. Once LoadLinkedDocumentsAsync replaces the list, the
    /// next render offers the new documents.
    /// </summary>
    private RenderFragment DocumentOptions() => options =>
    {
        options.AddMarkupContent(0, "<option value>None</option>");
        foreach (var document in linkedDocuments)
        {
            options.OpenElement(1, "option");
            options.AddAttribute(2, "value", (object)document.Id);
            options.AddContent(3, document.DocumentNumber);
            options.AddContent(4, " - ");
            options.AddContent(5, document.Title);
            options.CloseElement();
        }
    };

    /// <summary>
    /// Static because it reads only its arguments. With emptyText, an empty-valued option comes
    /// first; in the string-bound filters that empty value fails Enum.TryParse and means no filter.
    /// Each value posts and shows its name, for example Open.
    /// </summary>
    private static RenderFragment EnumOptions<TEnum>(IEnumerable<TEnum> values, string? emptyText = null)
        where TEnum : struct, Enum => options =>
    {
        if (emptyText is not null)
        {
            options.AddMarkupContent(0, $"<option value>{emptyText}</option>");
        }
        foreach (var value in values)
        {
            options.OpenElement(1, "option");
            options.AddAttribute(2, "value", (object)value);
            options.AddContent(3, (object)value);
            options.CloseElement();
        }
    };

    protected override async Task OnInitializedAsync()
    {
        // ProjectId > 0 is false when the query value is absent, so only a positive id preselects.
        // Zero or negative ids are ignored.
        if (ProjectId > 0)
        {
            projectId = ProjectId.Value;
            form.ProjectId = ProjectId.Value;
        }

        // Rows load before documents. Both read the project just set, so a preselected project
        // filters the list and fills the document choices.
        await LoadAsync();
        await LoadLinkedDocumentsAsync();
    }

    private async Task LoadAsync(bool preserveMessages = false)
    {
        // preserveMessages true keeps a message the caller set just before reloading, such as "RFI
        // created.".
        if (!preserveMessages)
        {
            errorMessage = null;
            successMessage = null;
        }

        await using var db = await DbFactory.CreateDbContextAsync();
        // Projects are reloaded on every call, so the dropdowns pick up project changes made since
        // the last load.
        projects = await db.Projects
            .Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ToListAsync();

        // Text and date filters are passed as they stand. Only projectId and the two enum strings
        // are translated here.
        var filter = new ProjectRfiFilter
        {
            ProjectId = projectId <= 0 ? null : projectId,
            SearchText = searchText,
            ResponsibleParty = responsibleFilter,
            RaisedBy = raisedByFilter,
            DueFrom = dueFrom,
            DueTo = dueTo,
            IncludeArchived = showArchived
        };
        // An empty string fails TryParse, so Status stays unset. A name such as UnderReview parses
        // and restricts the list.
        if (Enum.TryParse<ProjectRfiStatus>(statusFilter, out var status))
        {
            filter.Status = status;
        }
        if (Enum.TryParse<ProjectRfiPriority>(priorityFilter, out var priority))
        {
            filter.Priority = priority;
        }
        rfis = (await RfiService.ListAsync(filter)).ToList();
        // Rebinds the selection to the reloaded row so the workflow summary shows fresh values. If
        // that id is no longer in the list, the earlier instance is kept as it was.
        if (selectedRfi is not null && rfis.Any(rfi => rfi.Id == selectedRfi.Id))
        {
            selectedRfi = rfis.First(rfi => rfi.Id == selectedRfi.Id);
        }
    }

    private async Task LoadLinkedDocumentsAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        // The form's project wins over the filter project. With filter 5 and form 8, project 8's
        // documents load; with both at 0 the list is emptied without a query.
        var selectedProjectId = form.ProjectId > 0 ? form.ProjectId : projectId;
        linkedDocuments = selectedProjectId > 0
            ? await db.ProjectDocuments
                .Where(document => document.ProjectId == selectedProjectId && !document.IsArchived)
                .OrderBy(document => document.DocumentNumber)
                .ToListAsync()
            : [];
    }

    /// <summary>
    /// Both branches send the whole form. On failure the exception text is shown, isEditing stays
    /// as it was, and the form keeps what was entered so it can be corrected and resubmitted.
    /// </summary>
    private async Task SaveAsync()
    {
        errorMessage = null;
        successMessage = null;
        try
        {
            if (isEditing)
            {
                await RfiService.UpdateAsync(form);
                successMessage = "RFI updated.";
            }
            else
            {
                await RfiService.CreateAsync(form);
                successMessage = "RFI created.";
            }

            // The project is read before the form is replaced. It carries over when no project
            // filter is set: filter 0 with saved project 8 leaves the new form on project 8.
            var currentProjectId = form.ProjectId;
            form = NewForm();
            form.ProjectId = projectId > 0 ? projectId : currentProjectId;
            isEditing = false;
            // Passes true so the success message set above survives the reload. Documents then
            // reload for the new form's project.
            await LoadAsync(true);
            await LoadLinkedDocumentsAsync();
        }
        catch (Exception error)
        {
            errorMessage = error.Message;
        }
    }

    private async Task EditAsync(int id)
    {
        // A missing RFI shows an error and leaves the current form and mode unchanged.
        var rfi = await RfiService.GetByIdAsync(id);
        if (rfi is null)
        {
            errorMessage = "RFI was not found.";
            return;
        }

        // Copies each editable field of the stored RFI into a fresh request rather than binding
        // the fetched object, and carries the Id that UpdateAsync needs.
        form = new ProjectRfiRequest
        {
            Id = rfi.Id,
            ProjectId = rfi.ProjectId,
            RfiNumber = rfi.RfiNumber,
            Title = rfi.Title,
            Question = rfi.Question,
            Status = rfi.Status,
            Priority = rfi.Priority,
            Discipline = rfi.Discipline,
            RaisedBy = rfi.RaisedBy,
            ResponsibleParty = rfi.ResponsibleParty,
            DateRaised = rfi.DateRaised,
            DueDate = rfi.DueDate,
            ResponseDate = rfi.ResponseDate,
            ClosedDate = rfi.ClosedDate,
            ResponseSummary = rfi.ResponseSummary,
            LinkedProjectDocumentId = rfi.LinkedProjectDocumentId,
            Notes = rfi.Notes
        };
        isEditing = true;
        errorMessage = null;
        successMessage = null;
        // Documents reload for the RFI's own project, because form.ProjectId now holds it.
        await LoadLinkedDocumentsAsync();
    }

    private async Task ArchiveAsync(int id)
    {
        // Archives first, then clears the selection and history if the archived RFI was the
        // selected one, which removes its workflow panels. LoadAsync(true) keeps the success
        // message.
        await RfiService.ArchiveAsync(id);
        successMessage = "RFI archived.";
        if (selectedRfi?.Id == id)
        {
            selectedRfi = null;
            history = [];
        }
        await LoadAsync(true);
    }

    private async Task SelectRfiAsync(int id)
    {
        // Prefers the row already listed. Otherwise it fetches every RFI, archived included, with
        // no other filter and picks by id, so a row outside the current filters can still be
        // opened.
        selectedRfi = rfis.FirstOrDefault(rfi => rfi.Id == id);
        selectedRfi ??= (await RfiService.ListAsync(new ProjectRfiFilter { IncludeArchived = true })).FirstOrDefault(rfi => rfi.Id == id);
        if (selectedRfi is null)
        {
            errorMessage = "RFI was not found.";
            return;
        }

        // Seeds the response form from the selected row before loading its history, so both panels
        // describe the same RFI.
        responseForm = NewResponseForm(selectedRfi);
        await LoadHistoryAsync();
    }

    private async Task AddResponseAsync()
    {
        if (selectedRfi is null)
        {
            return;
        }

        errorMessage = null;
        successMessage = null;
        try
        {
            // The ids come from the selected row just before saving, so the request targets the
            // RFI whose panels are shown, whatever the form held before.
            responseForm.ProjectRfiId = selectedRfi.Id;
            responseForm.ProjectId = selectedRfi.ProjectId;
            await RfiService.AddResponseAsync(responseForm);
            successMessage = "RFI response saved.";
            await RefreshSelectedRfiAsync();
        }
        catch (Exception error)
        {
            errorMessage = error.Message;
        }
    }

    private async Task MoveStatusAsync(ProjectRfiStatus status)
    {
        if (selectedRfi is null)
        {
            return;
        }

        errorMessage = null;
        successMessage = null;
        try
        {
            // Sends the action-by and comments typed in the response form together with the fixed
            // status from the button that was pressed.
            await RfiService.UpdateStatusAsync(selectedRfi.ProjectId, selectedRfi.Id, status, responseForm.ActionBy, responseForm.Comments);
            successMessage = $"RFI moved to {status}.";
            await RefreshSelectedRfiAsync();
        }
        catch (Exception error)
        {
            errorMessage = error.Message;
        }
    }

    private async Task CloseSelectedAsync()
    {
        if (selectedRfi is null)
        {
            return;
        }

        errorMessage = null;
        successMessage = null;
        try
        {
            // The closed date, action-by and comments come from the response form. A closed date
            // left blank is passed on as null.
            await RfiService.CloseAsync(selectedRfi.ProjectId, selectedRfi.Id, responseForm.ClosedDate, responseForm.ActionBy, responseForm.Comments);
            successMessage = "RFI closed.";
            await RefreshSelectedRfiAsync();
        }
        catch (Exception error)
        {
            errorMessage = error.Message;
        }
    }

    private async Task RefreshSelectedRfiAsync()
    {
        if (selectedRfi is null)
        {
            return;
        }

        // The id is captured before reloading, then the row is found again in the new list. If the
        // RFI no longer matches the filters, for example it was just closed while the status
        // filter is Open, selectedRfi becomes null and the panels disappear.
        var selectedId = selectedRfi.Id;
        await LoadAsync(true);
        selectedRfi = rfis.FirstOrDefault(rfi => rfi.Id == selectedId);
        if (selectedRfi is not null)
        {
            // The response form is reseeded from the refreshed row, so its defaults follow the
            // saved values and earlier input is dropped.
            responseForm = NewResponseForm(selectedRfi);
            await LoadHistoryAsync();
        }
    }

    private async Task LoadHistoryAsync()
    {
        // Returns an empty list without calling the service when nothing is selected. Otherwise it
        // asks for the selected RFI's history within its project.
        history = selectedRfi is null
            ? []
            : (await RfiService.ListHistoryAsync(selectedRfi.ProjectId, selectedRfi.Id)).ToList();
    }

    private async Task CancelEditAsync()
    {
        // The fresh form takes the filter project, which may be 0, leaving no project chosen.
        // LoadAsync then clears messages and documents reload for that project.
        form = NewForm();
        form.ProjectId = projectId;
        isEditing = false;
        await LoadAsync();
        await LoadLinkedDocumentsAsync();
    }

    private async Task ResetFiltersAsync()
    {
        // Also clears ProjectId, the value from the query string, so it matches the cleared
        // filter. Linked documents and the form are left alone.
        projectId = 0;
        ProjectId = null;
        searchText = null;
        statusFilter = string.Empty;
        priorityFilter = string.Empty;
        responsibleFilter = null;
        raisedByFilter = null;
        dueFrom = null;
        dueTo = null;
        showArchived = false;
        await LoadAsync();
    }

    /// <summary>
    /// Defaults for a new RFI: status Open, priority Normal, and the date raised set to today's
    /// date on the server clock.
    /// </summary>
    private static ProjectRfiRequest NewForm() => new()
    {
        Status = ProjectRfiStatus.Open,
        Priority = ProjectRfiPriority.Normal,
        DateRaised = DateOnly.FromDateTime(DateTime.Today)
    };

    /// <summary>
    /// Seeds the response form from a row: Answered as the default status, today's response date,
    /// and the row's due date, responsible party and response summary. Without a row, both ids are
    /// 0 and the summary is empty. Action by, comments and closed date are not set here.
    /// </summary>
    private static ProjectRfiResponseRequest NewResponseForm(ProjectRfiRow? rfi = null) => new()
    {
        ProjectRfiId = rfi?.Id ?? 0,
        ProjectId = rfi?.ProjectId ?? 0,
        Status = ProjectRfiStatus.Answered,
        ResponseDate = DateOnly.FromDateTime(DateTime.Today),
        DueDate = rfi?.DueDate,
        ResponsibleParty = rfi?.ResponsibleParty,
        ResponseSummary = rfi?.ResponseSummary ?? string.Empty
    };

    /// <summary>
    /// DateOnly.ToString uses the current culture's short date pattern. A null date shows n/a.
    /// </summary>
    private static string DateText(DateOnly? date) => date?.ToString() ?? "n/a";
}
