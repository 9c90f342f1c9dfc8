/*
 * Renders an interactive page for project document metadata. Users filter a document list, create,
 * edit and archive documents, and open one document's workflow: creating revisions, appending
 * review status updates, marking a revision current, and reading revision and review history. The
 * markup is built in code: BuildRenderTree calls one renderer per section, and they share helpers
 * that emit bound inputs, validated edit forms, buttons and option lists. All state sits in the
 * component's fields; event handlers call ProjectDocumentService, then refresh through LoadAsync
 * and, for the selected document, LoadWorkflowAsync. Active projects come straight from a
 * DbContext built by the factory, while documents, revisions and history come through the service.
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
/// Routable page component; the nested attribute applied below makes it run with interactive server
/// rendering, so every button and form event is handled on the server.
/// </summary>
[Route("/project-documents")]
[ProjectDocuments.InteractiveServerRenderMode]
public class ProjectDocuments : ComponentBase
{
    /// <summary>
    /// Read only once, in OnInitializedAsync, where a positive value presets both the project
    /// filter and the new-document form; ResetFiltersAsync clears it back to null.
    /// </summary>
    [SupplyParameterFromQuery(Name = "projectId")] public int? ProjectId { get; set; }
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;
    [Inject] private ProjectDocumentService DocumentService { get; set; } = default!;

    /// <summary>
    /// Filtered rows from the last LoadAsync; the table, the selection lookups and the workflow
    /// refresh all read this list.
    /// </summary>
    private List<ProjectDocumentRow> documents = new();
    private List<Project> projects = new();
    /// <summary>
    /// The next two lists hold the selected document's workflow data; LoadWorkflowAsync fills them,
    /// and they are emptied when the selection is dropped by archiving.
    /// </summary>
    private List<ProjectDocumentRevisionRow> revisions = new();
    private List<ProjectDocumentReviewHistoryRow> history = new();
    /// <summary>
    /// Non-null only after the Workflow button resolves a row; while it is null, RenderWorkflow is
    /// skipped and the three workflow handlers return early.
    /// </summary>
    private ProjectDocumentRow? selectedDocument;
    /// <summary>
    /// These three request objects are the models of the three EditForms; handlers replace them
    /// with new instances, not field by field, after a save or a selection.
    /// </summary>
    private ProjectDocumentRequest form = NewForm();
    private ProjectDocumentRevisionRequest revisionForm = NewRevisionForm();
    private ProjectDocumentStatusUpdateRequest statusForm = NewStatusForm();
    /// <summary>
    /// Project filter value, where 0 means all projects; LoadAsync turns any value of 0 or below
    /// into a null ProjectId filter.
    /// </summary>
    private int projectId;
    private string? searchText;
    /// <summary>
    /// The type and status filters are kept as strings so that the empty option can mean no filter;
    /// LoadAsync parses them into enum values.
    /// </summary>
    private string typeFilter = string.Empty;
    private string statusFilter = string.Empty;
    private string? responsibleFilter;
    private string? originatorFilter;
    private DateOnly? dueFrom;
    private DateOnly? dueTo;
    private bool showArchived;
    /// <summary>
    /// Decides whether SaveAsync calls UpdateAsync or CreateAsync, and which heading, submit
    /// caption and Cancel button the form shows.
    /// </summary>
    private bool isEditing;
    /// <summary>
    /// Both messages are cleared at the start of most actions; LoadAsync(true) keeps them across
    /// the reload that follows a successful action.
    /// </summary>
    private string? errorMessage;
    private string? successMessage;
    /// <summary>
    /// The enum values are read once per component instance and reused by every EnumOptions call.
    /// </summary>
    private readonly ProjectDocumentType[] documentTypes = Enum.GetValues<ProjectDocumentType>();
    private readonly ProjectDocumentStatus[] statuses = Enum.GetValues<ProjectDocumentStatus>();

    /// <summary>
    /// Sections render in a fixed order: title, header, filters, document form, table, then the
    /// workflow panels only when a document is selected. Each literal sequence number is tied to
    /// one call site so Blazor's diff can match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(2, "Project Documents")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<header class=\"page-header\"><div><h1>Project Documents</h1>\n        <p>Track project document metadata, revisions, due dates, and review status without file storage.</p></div></header>\n\n");
        RenderFilters(builder);
        builder.AddMarkupContent(104, "\n\n");
        RenderDocumentForm(builder);
        RenderDocumentTable(builder);
        // A local copy is null-checked and passed on, so RenderWorkflow works with a non-null row.
        var selected = selectedDocument;
        if (selected is not null)
            RenderWorkflow(builder, selected);
    }

    /// <summary>
    /// Every filter input only writes its field; nothing reloads until Apply or Reset is clicked.
    /// Gaps between sequence numbers leave room for the extra numbers each helper uses past its
    /// base value.
    /// </summary>
    private void RenderFilters(RenderTreeBuilder builder)
    {
        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "class", "summary-panel");
        builder.AddMarkupContent(7, "<h2>Filters</h2>\n    ");
        builder.AddMarkupContent(8, "<p class=\"empty-state\">Document control is metadata-only in this foundation milestone. No file upload or file storage is included.</p>\n    ");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "form-panel");

        builder.OpenElement(11, "label");
        builder.AddContent(12, "Search ");
        // AddBoundInput takes five numbers from its base, so Search uses 13 to 17 and the next
        // label starts at 18.
        AddBoundInput<InputText, string?>(builder, 13, searchText, value => searchText = value, () => searchText);
        builder.CloseElement();

        builder.OpenElement(18, "label");
        builder.AddContent(19, "Project ");
        // ProjectOptions puts a value "0" option first, which maps to projectId 0 and so to no
        // project filter.
        AddBoundInput<InputSelect<int>, int>(builder, 20, projectId, value => projectId = value, () => projectId, ProjectOptions("All projects"));
        builder.CloseElement();

        builder.OpenElement(32, "label");
        builder.AddContent(33, "Type ");
        // Passing an empty label adds an option with value "", which Enum.TryParse in LoadAsync
        // rejects, so no type filter is applied.
        AddBoundInput<InputSelect<string>, string>(builder, 34, typeFilter, value => typeFilter = value, () => typeFilter, EnumOptions(documentTypes, "All types"));
        builder.CloseElement();

        builder.OpenElement(44, "label");
        builder.AddContent(45, "Status ");
        AddBoundInput<InputSelect<string>, string>(builder, 46, statusFilter, value => statusFilter = value, () => statusFilter, EnumOptions(statuses, "All statuses"));
        builder.CloseElement();

        builder.OpenElement(56, "label");
        builder.AddContent(57, "Originator ");
        AddBoundInput<InputText, string?>(builder, 58, originatorFilter, value => originatorFilter = value, () => originatorFilter);
        builder.CloseElement();

        builder.OpenElement(63, "label");
        builder.AddContent(64, "Responsible ");
        AddBoundInput<InputText, string?>(builder, 65, responsibleFilter, value => responsibleFilter = value, () => responsibleFilter);
        builder.CloseElement();

        builder.OpenElement(70, "label");
        builder.AddContent(71, "Due from ");
        AddBoundInput<InputDate<DateOnly?>, DateOnly?>(builder, 72, dueFrom, value => dueFrom = value, () => dueFrom);
        builder.CloseElement();

        builder.OpenElement(77, "label");
        builder.AddContent(78, "Due to ");
        AddBoundInput<InputDate<DateOnly?>, DateOnly?>(builder, 79, dueTo, value => dueTo = value, () => dueTo);
        builder.CloseElement();

        builder.OpenElement(84, "label");
        builder.AddAttribute(85, "class", "checkbox-label");
        AddBoundInput<InputCheckbox, bool>(builder, 86, showArchived, value => showArchived = value, () => showArchived);
        builder.AddContent(90, " Show archived");
        builder.CloseElement();

        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "form-actions");
        // Apply calls LoadAsync with its default argument, so the error and success messages are
        // cleared before the list is fetched again.
        AddButton(builder, 94, null, "Apply", () => LoadAsync());
        AddButton(builder, 99, "secondary-button", "Reset", ResetFiltersAsync);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The document form serves both create and edit; the target is chosen by isEditing, and the
    /// bound model is the current form instance.
    /// </summary>
    private void RenderDocumentForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(105, "section");
        builder.AddAttribute(106, "class", "summary-panel");
        builder.OpenElement(107, "h2");
        builder.AddContent(108, isEditing ? "Edit document metadata" : "Create document metadata");
        builder.CloseElement();
        // Each message paragraph renders only when its text is not null, empty or whitespace.
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(109, "p");
            builder.AddAttribute(110, "class", "validation-message");
            builder.AddContent(111, errorMessage);
            builder.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(successMessage))
        {
            builder.OpenElement(112, "p");
            builder.AddAttribute(113, "class", "empty-state");
            builder.AddContent(114, successMessage);
            builder.CloseElement();
        }
        // SaveAsync is the form's valid-submit callback, so it runs only after
        // DataAnnotationsValidator has passed the current form.
        AddEditForm(builder, 115, form, SaveAsync, fieldBuilder =>
        {
            fieldBuilder.OpenElement(123, "div");
            fieldBuilder.AddAttribute(124, "class", "form-panel");

            fieldBuilder.OpenElement(125, "label");
            fieldBuilder.AddContent(126, "Project ");
            // Option 0 here reads "Select project"; the validation message below shows whatever
            // errors the validator raises for ProjectId.
            AddBoundInput<InputSelect<int>, int>(fieldBuilder, 127, form.ProjectId, value => form.ProjectId = value, () => form.ProjectId, ProjectOptions("Select project"));
            AddValidationMessage(fieldBuilder, 138, () => form.ProjectId);
            fieldBuilder.CloseElement();

            fieldBuilder.OpenElement(141, "label");
            fieldBuilder.AddContent(142, "Document number ");
            AddBoundInput<InputText, string?>(fieldBuilder, 143, form.DocumentNumber, value => form.DocumentNumber = value, () => form.DocumentNumber);
            AddValidationMessage(fieldBuilder, 147, () => form.DocumentNumber);
            fieldBuilder.CloseElement();

            fieldBuilder.OpenElement(150, "label");
            fieldBuilder.AddContent(151, "Title ");
            AddBoundInput<InputText, string?>(fieldBuilder, 152, form.Title, value => form.Title = value, () => form.Title);
            AddValidationMessage(fieldBuilder, 156, () => form.Title);
            fieldBuilder.CloseElement();

            fieldBuilder.OpenElement(159, "label");
            fieldBuilder.AddContent(160, "Type ");
            // The enum selects get no empty option, so the bound value is always one of the enum's
            // values; NewForm starts them on valid members.
            AddBoundInput<InputSelect<ProjectDocumentType>, ProjectDocumentType>(fieldBuilder, 161, form.DocumentType, value => form.DocumentType = value, () => form.DocumentType, EnumOptions(documentTypes));
            fieldBuilder.CloseElement();

            fieldBuilder.OpenElement(170, "label");
            fieldBuilder.AddContent(171, "Revision ");
            AddBoundInput<InputText, string?>(fieldBuilder, 172, form.Revision, value => form.Revision = value, () => form.Revision);
            fieldBuilder.CloseElement();

            fieldBuilder.OpenElement(177, "label");
            fieldBuilder.AddContent(178, "Status ");
            AddBoundInput<InputSelect<ProjectDocumentStatus>, ProjectDocumentStatus>(fieldBuilder, 179, form.Status, value => form.Status = value, () => form.Status, EnumOptions(statuses));
            fieldBuilder.CloseElement();

            fieldBuilder.OpenElement(188, "label");
            fieldBuilder.AddContent(189, "Discipline / package ");
            AddBoundInput<InputText, string?>(fieldBuilder, 190, form.Discipline, value => form.Discipline = value, () => form.Discipline);
            fieldBuilder.CloseElement();

            fieldBuilder.OpenElement(195, "label");
            fieldBuilder.AddContent(196, "Originator ");
            AddBoundInput<InputText, string?>(fieldBuilder, 197, form.Originator, value => form.Originator = value, () => form.Originator);
            fieldBuilder.CloseElement();

            fieldBuilder.OpenElement(202, "label");
            fieldBuilder.AddContent(203, "Recipient / responsible party ");
            AddBoundInput<InputText, string?>(fieldBuilder, 204, form.ResponsibleParty, value => form.ResponsibleParty = value, () => form.ResponsibleParty);
            fieldBuilder.CloseElement();

            fieldBuilder.OpenElement(209, "label");
            fieldBuilder.AddContent(210, "Date received ");
            AddBoundInput<InputDate<DateOnly?>, DateOnly?>(fieldBuilder, 211, form.DateReceived, value => form.DateReceived = value, () => form.DateReceived);
            fieldBuilder.CloseElement();

            fieldBuilder.OpenElement(216, "label");
            fieldBuilder.AddContent(217, "Date issued ");
            AddBoundInput<InputDate<DateOnly?>, DateOnly?>(fieldBuilder, 218, form.DateIssued, value => form.DateIssued = value, () => form.DateIssued);
            fieldBuilder.CloseElement();

            fieldBuilder.OpenElement(223, "label");
            fieldBuilder.AddContent(224, "Due date ");
            AddBoundInput<InputDate<DateOnly?>, DateOnly?>(fieldBuilder, 225, form.DueDate, value => form.DueDate = value, () => form.DueDate);
            fieldBuilder.CloseElement();

            fieldBuilder.OpenElement(230, "label");
            fieldBuilder.AddContent(231, "Closed date ");
            AddBoundInput<InputDate<DateOnly?>, DateOnly?>(fieldBuilder, 232, form.ClosedDate, value => form.ClosedDate = value, () => form.ClosedDate);
            fieldBuilder.CloseElement();

            fieldBuilder.OpenElement(237, "label");
            fieldBuilder.AddContent(238, "Notes ");
            AddBoundInput<InputTextArea, string?>(fieldBuilder, 239, form.Notes, value => form.Notes = value, () => form.Notes);
            fieldBuilder.CloseElement();

            fieldBuilder.OpenElement(244, "div");
            fieldBuilder.AddAttribute(245, "class", "form-actions");
            fieldBuilder.OpenElement(246, "button");
            fieldBuilder.AddAttribute(247, "type", "submit");
            fieldBuilder.AddContent(248, isEditing ? "Update document" : "Create document");
            fieldBuilder.CloseElement();
            // AddButton renders type="button", so Cancel inside the EditForm does not submit the
            // form.
            if (isEditing)
                AddButton(fieldBuilder, 249, "secondary-button", "Cancel", CancelEditAsync);
            fieldBuilder.CloseElement();

            fieldBuilder.CloseElement();
        });
        builder.CloseElement();
    }

    /// <summary>
    /// With no rows, only a notice is rendered and no table markup at all.
    /// </summary>
    private void RenderDocumentTable(RenderTreeBuilder builder)
    {
        if (documents.Count == 0)
        {
            builder.AddMarkupContent(254, "<p class=\"empty-state\">No project documents match the current filters.</p>");
            return;
        }
        builder.OpenElement(255, "table");
        builder.AddAttribute(256, "class", "data-table");
        builder.AddMarkupContent(257, "<thead><tr><th>Document</th>\n                <th>Project</th>\n                <th>Type / status</th>\n                <th>People</th>\n                <th>Dates</th>\n                <th>Due</th>\n                <th>Notes</th>\n                <th></th></tr></thead>\n        ");
        builder.OpenElement(258, "tbody");
        // Each row's buttons capture that iteration's document variable, so each click acts on its
        // own row's Id.
        foreach (var document in documents)
        {
            builder.OpenElement(259, "tr");

            builder.OpenElement(260, "td");
            builder.OpenElement(261, "strong");
            builder.AddContent(262, document.DocumentNumber);
            builder.CloseElement();
            builder.AddContent(263, " ");
            // Archived rows show only when showArchived was on at the last load; they are tagged
            // here and get no Archive button below.
            builder.AddContent(264, document.IsArchived ? "(Archived)" : "");
            builder.AddMarkupContent(265, "<br>");
            builder.AddContent(266, document.Title);
            builder.AddMarkupContent(267, "<br>Rev ");
            builder.AddContent(268, string.IsNullOrWhiteSpace(document.Revision) ? "n/a" : document.Revision);
            builder.CloseElement();

            builder.OpenElement(270, "td");
            builder.AddContent(271, document.ProjectNumber);
            builder.AddMarkupContent(272, "<br>");
            builder.AddContent(273, document.ProjectName);
            builder.CloseElement();

            builder.OpenElement(275, "td");
            builder.AddContent(276, document.DocumentType);
            builder.AddMarkupContent(277, "<br>");
            builder.AddContent(278, document.Status);
            builder.AddMarkupContent(279, "<br>");
            builder.AddContent(280, string.IsNullOrWhiteSpace(document.Discipline) ? "No package" : document.Discipline);
            builder.CloseElement();

            builder.OpenElement(282, "td");
            builder.AddContent(283, "Originator ");
            builder.AddContent(284, document.Originator ?? "n/a");
            builder.AddMarkupContent(285, "<br>Responsible ");
            builder.AddContent(286, document.ResponsibleParty ?? "n/a");
            builder.CloseElement();

            builder.OpenElement(288, "td");
            builder.AddContent(289, "Received ");
            builder.AddContent(290, DateText(document.DateReceived));
            builder.AddMarkupContent(291, "<br>Issued ");
            builder.AddContent(292, DateText(document.DateIssued));
            builder.AddMarkupContent(293, "<br>Closed ");
            builder.AddContent(294, DateText(document.ClosedDate));
            builder.CloseElement();

            builder.OpenElement(296, "td");
            builder.AddContent(297, DateText(document.DueDate));
            builder.AddMarkupContent(298, "<br>");
            builder.AddContent(299, document.DueStatusLabel);
            builder.CloseElement();

            builder.OpenElement(301, "td");
            builder.AddContent(302, string.IsNullOrWhiteSpace(document.Notes) ? "No notes." : document.Notes);
            builder.CloseElement();

            builder.OpenElement(304, "td");
            builder.AddAttribute(305, "class", "row-actions");
            // Workflow, Edit and Archive hold base sequences 306, 312 and 317, and AddButton uses
            // up to base plus 4, so the three ranges do not overlap.
            AddButton(builder, 306, "secondary-button", "Workflow", () => SelectDocumentAsync(document.Id));
            AddButton(builder, 312, "secondary-button", "Edit", () => EditAsync(document.Id));
            if (!document.IsArchived)
                AddButton(builder, 317, "secondary-button", "Archive", () => ArchiveAsync(document.Id));
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders four panels for the selected row: a summary, a revision form, a status update form,
    /// then the revision and review history tables. The forms' default values come from
    /// NewRevisionForm and NewStatusForm when the document is selected.
    /// </summary>
    private void RenderWorkflow(RenderTreeBuilder builder, ProjectDocumentRow selected)
    {
        builder.OpenElement(322, "section");
        builder.AddAttribute(323, "class", "summary-panel");
        builder.OpenElement(324, "h2");
        builder.AddContent(325, "Document workflow - ");
        builder.AddContent(326, selected.DocumentNumber);
        builder.CloseElement();
        builder.OpenElement(328, "ul");
        builder.AddAttribute(329, "class", "summary-list");
        builder.OpenElement(330, "li");
        builder.AddMarkupContent(331, "<span>Current revision</span>");
        builder.OpenElement(332, "strong");
        builder.AddContent(333, string.IsNullOrWhiteSpace(selected.Revision) ? "n/a" : selected.Revision);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(335, "li");
        builder.AddMarkupContent(336, "<span>Status</span>");
        builder.OpenElement(337, "strong");
        builder.AddContent(338, selected.Status);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(340, "li");
        builder.AddMarkupContent(341, "<span>Review due</span>");
        builder.OpenElement(342, "strong");
        builder.AddContent(343, DateText(selected.DueDate));
        builder.AddContent(344, " - ");
        builder.AddContent(345, selected.DueStatusLabel);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(347, "li");
        builder.AddMarkupContent(348, "<span>Responsible</span>");
        builder.OpenElement(349, "strong");
        builder.AddContent(350, selected.ResponsibleParty ?? "n/a");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(351, "section");
        builder.AddAttribute(352, "class", "summary-panel");
        builder.AddMarkupContent(353, "<h2>Create revision</h2>\n        ");
        // The revision form's ProjectDocumentId and ProjectId are overwritten from the selection
        // in CreateRevisionAsync before submission, so the form never needs inputs for them.
        AddEditForm(builder, 354, revisionForm, CreateRevisionAsync, fieldBuilder =>
        {
            fieldBuilder.OpenElement(362, "div");
            fieldBuilder.AddAttribute(363, "class", "form-panel");

            fieldBuilder.OpenElement(364, "label");
            fieldBuilder.AddContent(365, "Revision ");
            AddBoundInput<InputText, string?>(fieldBuilder, 366, revisionForm.Revision, value => revisionForm.Revision = value, () => revisionForm.Revision);
            AddValidationMessage(fieldBuilder, 370, () => revisionForm.Revision);
            fieldBuilder.CloseElement();

            fieldBuilder.OpenElement(373, "label");
            fieldBuilder.AddContent(374, "Status ");
            AddBoundInput<InputSelect<ProjectDocumentStatus>, ProjectDocumentStatus>(fieldBuilder, 375, revisionForm.Status, value => revisionForm.Status = value, () => revisionForm.Status, EnumOptions(statuses));
            fieldBuilder.CloseElement();

            fieldBuilder.OpenElement(384, "label");
            fieldBuilder.AddContent(385, "Review due date ");
            AddBoundInput<InputDate<DateOnly?>, DateOnly?>(fieldBuilder, 386, revisionForm.ReviewDueDate, value => revisionForm.ReviewDueDate = value, () => revisionForm.ReviewDueDate);
            fieldBuilder.CloseElement();

            fieldBuilder.OpenElement(391, "label");
            fieldBuilder.AddContent(392, "Reviewed by ");
            AddBoundInput<InputText, string?>(fieldBuilder, 393, revisionForm.ReviewedBy, value => revisionForm.ReviewedBy = value, () => revisionForm.ReviewedBy);
            fieldBuilder.CloseElement();

            fieldBuilder.OpenElement(398, "label");
            fieldBuilder.AddContent(399, "Responsible party ");
            AddBoundInput<InputText, string?>(fieldBuilder, 400, revisionForm.ResponsibleParty, value => revisionForm.ResponsibleParty = value, () => revisionForm.ResponsibleParty);
            fieldBuilder.CloseElement();

            fieldBuilder.OpenElement(405, "label");
            fieldBuilder.AddContent(406, "Comments ");
            AddBoundInput<InputTextArea, string?>(fieldBuilder, 407, revisionForm.Comments, value => revisionForm.Comments = value, () => revisionForm.Comments);
            fieldBuilder.CloseElement();

            fieldBuilder.AddMarkupContent(412, "<div class=\"form-actions\"><button type=\"submit\">Create current revision</button></div>");
            fieldBuilder.CloseElement();
        });
        builder.CloseElement();

        builder.OpenElement(413, "section");
        builder.AddAttribute(414, "class", "summary-panel");
        builder.AddMarkupContent(415, "<h2>Update review status</h2>\n        ");
        // The status form uses the same overwrite of document and project ids in
        // UpdateStatusAsync.
        AddEditForm(builder, 416, statusForm, UpdateStatusAsync, fieldBuilder =>
        {
            fieldBuilder.OpenElement(424, "div");
            fieldBuilder.AddAttribute(425, "class", "form-panel");

            fieldBuilder.OpenElement(426, "label");
            fieldBuilder.AddContent(427, "Revision ");
            // RevisionOptions offers an empty-valued "Current revision" option first; selecting it
            // binds null to ProjectDocumentRevisionId, and any other option binds that revision's
            // Id.
            AddBoundInput<InputSelect<int?>, int?>(fieldBuilder, 428, statusForm.ProjectDocumentRevisionId, value => statusForm.ProjectDocumentRevisionId = value, () => statusForm.ProjectDocumentRevisionId, RevisionOptions());
            fieldBuilder.CloseElement();

            fieldBuilder.OpenElement(440, "label");
            fieldBuilder.AddContent(441, "Status ");
            AddBoundInput<InputSelect<ProjectDocumentStatus>, ProjectDocumentStatus>(fieldBuilder, 442, statusForm.Status, value => statusForm.Status = value, () => statusForm.Status, EnumOptions(statuses));
            fieldBuilder.CloseElement();

            fieldBuilder.OpenElement(451, "label");
            fieldBuilder.AddContent(452, "Review due date ");
            AddBoundInput<InputDate<DateOnly?>, DateOnly?>(fieldBuilder, 453, statusForm.ReviewDueDate, value => statusForm.ReviewDueDate = value, () => statusForm.ReviewDueDate);
            fieldBuilder.CloseElement();

            fieldBuilder.OpenElement(458, "label");
            fieldBuilder.AddContent(459, "Reviewed by ");
            AddBoundInput<InputText, string?>(fieldBuilder, 460, statusForm.ReviewedBy, value => statusForm.ReviewedBy = value, () => statusForm.ReviewedBy);
            fieldBuilder.CloseElement();

            fieldBuilder.OpenElement(465, "label");
            fieldBuilder.AddContent(466, "Responsible party ");
            AddBoundInput<InputText, string?>(fieldBuilder, 467, statusForm.ResponsibleParty, value => statusForm.ResponsibleParty = value, () => statusForm.ResponsibleParty);
            fieldBuilder.CloseElement();

            fieldBuilder.OpenElement(472, "label");
            fieldBuilder.AddContent(473, "Comments ");
            AddBoundInput<InputTextArea, string?>(fieldBuilder, 474, statusForm.Comments, value => statusForm.Comments = value, () => statusForm.Comments);
            fieldBuilder.CloseElement();

            fieldBuilder.AddMarkupContent(479, "<div class=\"form-actions\"><button type=\"submit\">Append status update</button></div>");
            fieldBuilder.CloseElement();
        });
        builder.CloseElement();

        builder.OpenElement(480, "section");
        builder.AddAttribute(481, "class", "summary-panel");
        builder.AddMarkupContent(482, "<h2>Revision history</h2>");
        // The revisions list comes from ListRevisionHistoryAsync, which LoadWorkflowAsync calls on
        // selection and after each workflow action.
        if (revisions.Count == 0)
        {
            builder.AddMarkupContent(483, "<p class=\"empty-state\">No revisions have been recorded for this document.</p>");
        }
        else
        {
            builder.OpenElement(484, "table");
            builder.AddAttribute(485, "class", "data-table");
            builder.AddMarkupContent(486, "<thead><tr><th>Revision</th><th>Status</th><th>Review due</th><th>People</th><th>Comments</th><th></th></tr></thead>\n                ");
            builder.OpenElement(487, "tbody");
            foreach (var revision in revisions)
            {
                builder.OpenElement(488, "tr");

                builder.OpenElement(489, "td");
                builder.OpenElement(490, "strong");
                builder.AddContent(491, revision.Revision);
                builder.CloseElement();
                builder.AddMarkupContent(492, "<br>");
                builder.AddContent(493, revision.IsCurrentRevision ? "Current" : "Superseded");
                builder.CloseElement();

                builder.OpenElement(495, "td");
                builder.AddContent(496, revision.Status);
                builder.AddMarkupContent(497, "<br>");
                // StatusDate is converted with ToLocalTime on the server, because the component
                // renders there under interactive server mode.
                builder.AddContent(498, revision.StatusDate.ToLocalTime());
                builder.CloseElement();

                builder.OpenElement(500, "td");
                builder.AddContent(501, DateText(revision.ReviewDueDate));
                builder.AddMarkupContent(502, "<br>");
                builder.AddContent(503, revision.ReviewDueStatusLabel);
                builder.CloseElement();

                builder.OpenElement(505, "td");
                builder.AddContent(506, "Reviewed ");
                builder.AddContent(507, revision.ReviewedBy ?? "n/a");
                builder.AddMarkupContent(508, "<br>Responsible ");
                builder.AddContent(509, revision.ResponsibleParty ?? "n/a");
                builder.CloseElement();

                builder.OpenElement(511, "td");
                builder.AddContent(512, string.IsNullOrWhiteSpace(revision.Comments) ? "No comments." : revision.Comments);
                builder.CloseElement();

                builder.OpenElement(514, "td");
                // The current revision gets no button; MarkCurrentAsync receives the Id of a
                // superseded revision.
                if (!revision.IsCurrentRevision)
                    AddButton(builder, 515, "secondary-button", "Mark current", () => MarkCurrentAsync(revision.Id));
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(520, "section");
        builder.AddAttribute(521, "class", "summary-panel");
        builder.AddMarkupContent(522, "<h2>Review history</h2>");
        if (history.Count == 0)
        {
            builder.AddMarkupContent(523, "<p class=\"empty-state\">No status or review history has been recorded for this document.</p>");
        }
        else
        {
            builder.OpenElement(524, "table");
            builder.AddAttribute(525, "class", "data-table");
            builder.AddMarkupContent(526, "<thead><tr><th>Status date</th><th>Revision</th><th>Status</th><th>Review due</th><th>People</th><th>Comments</th></tr></thead>\n                ");
            builder.OpenElement(527, "tbody");
            foreach (var entry in history)
            {
                builder.OpenElement(528, "tr");

                builder.OpenElement(529, "td");
                builder.AddContent(530, entry.StatusDate.ToLocalTime());
                builder.CloseElement();

                builder.OpenElement(532, "td");
                builder.AddContent(533, entry.Revision);
                builder.CloseElement();

                builder.OpenElement(535, "td");
                builder.AddContent(536, entry.Status);
                builder.CloseElement();

                builder.OpenElement(538, "td");
                builder.AddContent(539, DateText(entry.ReviewDueDate));
                builder.CloseElement();

                builder.OpenElement(541, "td");
                builder.AddContent(542, "Reviewed ");
                builder.AddContent(543, entry.ReviewedBy ?? "n/a");
                builder.AddMarkupContent(544, "<br>Responsible ");
                builder.AddContent(545, entry.ResponsibleParty ?? "n/a");
                builder.CloseElement();

                builder.OpenElement(547, "td");
                builder.AddContent(548, string.IsNullOrWhiteSpace(entry.Comments) ? "No comments." : entry.Comments);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Emits an input component with the Value, ValueChanged and ValueExpression parameters that
    /// two-way binding needs, using numbers sequence to sequence+4. The setter writes the field;
    /// because the callback is created with this as receiver, the component re-renders after each
    /// change.
    /// </summary>
    private void AddBoundInput<TComponent, TValue>(RenderTreeBuilder builder, int sequence, TValue value, Action<TValue> setter, Expression<Func<TValue>> expression, RenderFragment? childContent = null)
        where TComponent : IComponent
    {
        builder.OpenComponent<TComponent>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", value);
        builder.AddComponentParameter(sequence + 2, "ValueChanged", EventCallback.Factory.Create<TValue>(this, setter));
        // Blazor's input components require ValueExpression to identify the bound field in the
        // EditContext; validation messages for that field are looked up through the same
        // expression.
        builder.AddComponentParameter(sequence + 3, "ValueExpression", expression);
        // Only selects pass child content, which holds their option list; text, date, checkbox and
        // text area inputs leave it out.
        if (childContent is not null)
            builder.AddComponentParameter(sequence + 4, "ChildContent", childContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// The For expression must point to the same field as the input's ValueExpression, or this
    /// component shows none of that field's messages.
    /// </summary>
    private static void AddValidationMessage<TValue>(RenderTreeBuilder builder, int sequence, Expression<Func<TValue>> field)
    {
        builder.OpenComponent<ValidationMessage<TValue>>(sequence);
        builder.AddComponentParameter(sequence + 1, "For", field);
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps the fields in an EditForm over the given model, using numbers sequence to sequence+3.
    /// When a handler assigns a new model object, the EditForm builds a new EditContext for it, so
    /// old validation state is dropped.
    /// </summary>
    private void AddEditForm(RenderTreeBuilder builder, int sequence, object model, Func<Task> onValidSubmit, RenderFragment fields)
    {
        builder.OpenComponent<EditForm>(sequence);
        builder.AddComponentParameter(sequence + 1, "Model", model);
        builder.AddComponentParameter(sequence + 2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, onValidSubmit));
        // The EditContext argument is unused; the validator and summary sit first, inside the
        // form, so they attach to the form's cascaded context. Because this is a separate
        // fragment, its numbers 0 to 2 do not clash with the outer ones.
        builder.AddComponentParameter(sequence + 3, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder =>
        {
            formBuilder.OpenComponent<DataAnnotationsValidator>(0);
            formBuilder.CloseComponent();
            formBuilder.OpenComponent<ValidationSummary>(1);
            formBuilder.CloseComponent();
            formBuilder.AddContent(2, fields);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders a non-submitting button whose click runs onClick and then re-renders this component;
    /// it uses numbers sequence to sequence+4, with +2 left out when no class is given.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, int sequence, string? cssClass, string text, Func<Task> onClick)
    {
        builder.OpenElement(sequence, "button");
        builder.AddAttribute(sequence + 1, "type", "button");
        if (cssClass is not null)
            builder.AddAttribute(sequence + 2, "class", cssClass);
        // Any exception thrown by onClick is not caught here; only handlers with their own
        // try/catch turn failures into errorMessage.
        builder.AddAttribute(sequence + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddContent(sequence + 4, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Reads the projects field each time the fragment renders, so the options follow the latest
    /// LoadAsync, which lists only non-archived projects ordered by ProjectNumber.
    /// </summary>
    private RenderFragment ProjectOptions(string emptyLabel) => optionBuilder =>
    {
        optionBuilder.OpenElement(0, "option");
        // Value "0" maps to int 0 in both project selects, meaning "all projects" in the filter
        // and "none chosen" in the form.
        optionBuilder.AddAttribute(1, "value", "0");
        optionBuilder.AddContent(2, emptyLabel);
        optionBuilder.CloseElement();
        foreach (var project in projects)
        {
            optionBuilder.OpenElement(3, "option");
            optionBuilder.AddAttribute(4, "value", project.Id);
            optionBuilder.AddContent(5, project.ProjectNumber);
            optionBuilder.AddContent(6, " - ");
            optionBuilder.AddContent(7, project.Name);
            optionBuilder.CloseElement();
        }
    };

    /// <summary>
    /// Option values and captions are the enum's names; the optional empty option exists for the
    /// string-bound filters, where "" means no filter.
    /// </summary>
    private static RenderFragment EnumOptions<TEnum>(TEnum[] values, string? emptyLabel = null) where TEnum : struct, Enum => optionBuilder =>
    {
        if (emptyLabel is not null)
        {
            optionBuilder.OpenElement(0, "option");
            optionBuilder.AddAttribute(1, "value", string.Empty);
            optionBuilder.AddContent(2, emptyLabel);
            optionBuilder.CloseElement();
        }
        foreach (var value in values)
        {
            optionBuilder.OpenElement(3, "option");
            optionBuilder.AddAttribute(4, "value", value);
            optionBuilder.AddContent(5, value);
            optionBuilder.CloseElement();
        }
    };

    /// <summary>
    /// Lists revisions in the order ListRevisionHistoryAsync returned them, tagging the current
    /// one.
    /// </summary>
    private RenderFragment RevisionOptions() => optionBuilder =>
    {
        optionBuilder.OpenElement(0, "option");
        optionBuilder.AddAttribute(1, "value", string.Empty);
        optionBuilder.AddContent(2, "Current revision");
        optionBuilder.CloseElement();
        foreach (var revision in revisions)
        {
            optionBuilder.OpenElement(3, "option");
            optionBuilder.AddAttribute(4, "value", revision.Id);
            optionBuilder.AddContent(5, revision.Revision);
            optionBuilder.AddContent(6, " ");
            optionBuilder.AddContent(7, revision.IsCurrentRevision ? "(Current)" : "");
            optionBuilder.CloseElement();
        }
    };

    /// <summary>
    /// Runs once per component instance: it applies the query parameter, then performs the first
    /// load.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // The pattern fails for both null and values of 0 or below; for example, projectId=7 in
        // the query sets the filter and the new-document form to 7, while projectId=0 leaves both
        // at 0.
        if (ProjectId is > 0)
        {
            projectId = ProjectId.Value;
            form.ProjectId = ProjectId.Value;
        }

        await LoadAsync();
    }

    /// <summary>
    /// Reloads the project options and the filtered document list; when preserveMessages is true,
    /// the messages set by the calling handler survive the reload.
    /// </summary>
    private async Task LoadAsync(bool preserveMessages = false)
    {
        if (!preserveMessages)
        {
            errorMessage = null;
            successMessage = null;
        }
        // A fresh DbContext is created for each load and disposed by await using when the method
        // returns.
        await using var db = await DbFactory.CreateDbContextAsync();
        projects = await db.Projects.Where(project => !project.IsArchived).OrderBy(project => project.ProjectNumber).ToListAsync();
        // projectId values of 0 or below become null, so the project filter is left out; the other
        // text and date filters are passed through as they are.
        var filter = new ProjectDocumentFilter
        {
            ProjectId = projectId <= 0 ? null : projectId,
            SearchText = searchText,
            ResponsibleParty = responsibleFilter,
            Originator = originatorFilter,
            DueFrom = dueFrom,
            DueTo = dueTo,
            IncludeArchived = showArchived
        };
        // An empty string fails TryParse, so the property stays unset; a name chosen from
        // EnumOptions parses back to that member.
        if (Enum.TryParse<ProjectDocumentType>(typeFilter, out var parsedType)) filter.DocumentType = parsedType;
        if (Enum.TryParse<ProjectDocumentStatus>(statusFilter, out var parsedStatus)) filter.Status = parsedStatus;
        documents = (await DocumentService.ListAsync(filter)).ToList();
        // When the selected document is still listed, the selection is pointed at the freshly
        // loaded row so the workflow summary shows current values; otherwise the earlier row
        // object is kept.
        if (selectedDocument is not null && documents.Any(document => document.Id == selectedDocument.Id))
            selectedDocument = documents.First(document => document.Id == selectedDocument.Id);
    }

    /// <summary>
    /// Creates or updates from the form. On success it starts a fresh form and reloads with the
    /// success message kept; on failure it shows the exception message and leaves the form as
    /// typed.
    /// </summary>
    private async Task SaveAsync()
    {
        errorMessage = null;
        successMessage = null;
        try
        {
            if (isEditing)
            {
                await DocumentService.UpdateAsync(form);
                successMessage = "Project document updated.";
            }
            else
            {
                await DocumentService.CreateAsync(form);
                successMessage = "Project document created.";
            }
            // The project id is read before the form is replaced, because NewForm returns a
            // request with no project.
            var lastProjectId = form.ProjectId;
            form = NewForm();
            // A positive project filter wins, otherwise the saved document's project is kept: with
            // filter 0 and a save under project 5, the new form preselects 5; with filter 3, it
            // preselects 3.
            form.ProjectId = projectId > 0 ? projectId : lastProjectId;
            isEditing = false;
            // isEditing is reset before the reload, so the next render shows the create heading.
            await LoadAsync(true);
        }
        catch (Exception exception)
        {
            errorMessage = exception.Message;
        }
    }

    /// <summary>
    /// Loads the document through the service and copies its fields, including Id, into a new
    /// request; setting isEditing then sends the next submit to UpdateAsync.
    /// </summary>
    private async Task EditAsync(int id)
    {
        var document = await DocumentService.GetByIdAsync(id);
        // If the lookup finds nothing, the current form and edit mode stay as they were.
        if (document is null)
        {
            errorMessage = "Project document was not found.";
            return;
        }
        form = new ProjectDocumentRequest
        {
            Id = document.Id,
            ProjectId = document.ProjectId,
            DocumentNumber = document.DocumentNumber,
            Title = document.Title,
            DocumentType = document.DocumentType,
            Revision = document.Revision,
            Status = document.Status,
            Discipline = document.Discipline,
            Originator = document.Originator,
            ResponsibleParty = document.ResponsibleParty,
            DateReceived = document.DateReceived,
            DateIssued = document.DateIssued,
            DueDate = document.DueDate,
            ClosedDate = document.ClosedDate,
            Notes = document.Notes
        };
        isEditing = true;
        errorMessage = null;
        successMessage = null;
    }

    /// <summary>
    /// Archives through the service and reloads with the message kept; there is no try/catch here.
    /// </summary>
    private async Task ArchiveAsync(int id)
    {
        await DocumentService.ArchiveAsync(id);
        successMessage = "Project document archived.";
        // Archiving the selected document also drops the selection and its workflow lists, so the
        // workflow panels stop rendering.
        if (selectedDocument?.Id == id)
        {
            selectedDocument = null;
            revisions = new List<ProjectDocumentRevisionRow>();
            history = new List<ProjectDocumentReviewHistoryRow>();
        }
        await LoadAsync(true);
    }

    /// <summary>
    /// Finds the row in the loaded list first. If it is not there, it lists every document,
    /// archived ones included and with no other filter, and searches that; the workflow forms are
    /// then pre-filled and the workflow lists loaded.
    /// </summary>
    private async Task SelectDocumentAsync(int id)
    {
        selectedDocument = documents.FirstOrDefault(document => document.Id == id) ?? (await DocumentService.ListAsync(new ProjectDocumentFilter { IncludeArchived = true })).FirstOrDefault(document => document.Id == id);
        if (selectedDocument is null)
        {
            errorMessage = "Project document was not found.";
            return;
        }
        // New form instances replace the old ones, so input left over from a different document is
        // discarded.
        revisionForm = NewRevisionForm(selectedDocument);
        statusForm = NewStatusForm(selectedDocument);
        await LoadWorkflowAsync();
    }

    /// <summary>
    /// Adds a revision for the selected document; on success, RefreshSelectedDocumentAsync reloads
    /// the list, the selection, fresh forms and both history tables.
    /// </summary>
    private async Task CreateRevisionAsync()
    {
        if (selectedDocument is null)
            return;
        errorMessage = null;
        successMessage = null;
        try
        {
            // The ids come from the selection, not from the form, so the revision is always
            // recorded against the document whose workflow is open.
            revisionForm.ProjectDocumentId = selectedDocument.Id;
            revisionForm.ProjectId = selectedDocument.ProjectId;
            await DocumentService.CreateRevisionAsync(revisionForm);
            successMessage = "Document revision created.";
            await RefreshSelectedDocumentAsync();
        }
        catch (Exception exception)
        {
            errorMessage = exception.Message;
        }
    }

    /// <summary>
    /// Appends a status update for the selected document. It works like CreateRevisionAsync, with
    /// the revision chosen by the form's ProjectDocumentRevisionId.
    /// </summary>
    private async Task UpdateStatusAsync()
    {
        if (selectedDocument is null)
            return;
        errorMessage = null;
        successMessage = null;
        try
        {
            statusForm.ProjectDocumentId = selectedDocument.Id;
            statusForm.ProjectId = selectedDocument.ProjectId;
            await DocumentService.UpdateStatusAsync(statusForm);
            successMessage = "Document review status updated.";
            await RefreshSelectedDocumentAsync();
        }
        catch (Exception exception)
        {
            errorMessage = exception.Message;
        }
    }

    /// <summary>
    /// Makes the given revision current through the service, then refreshes the document row and
    /// workflow lists.
    /// </summary>
    private async Task MarkCurrentAsync(int revisionId)
    {
        if (selectedDocument is null)
            return;
        // Like the create and update handlers, a failure here is turned into errorMessage.
        try
        {
            await DocumentService.MarkRevisionCurrentAsync(selectedDocument.ProjectId, selectedDocument.Id, revisionId);
            successMessage = "Document revision marked current.";
            await RefreshSelectedDocumentAsync();
        }
        catch (Exception exception)
        {
            errorMessage = exception.Message;
        }
    }

    /// <summary>
    /// Reloads the document list with messages kept, then re-resolves the selection by id and
    /// rebuilds the workflow forms and lists.
    /// </summary>
    private async Task RefreshSelectedDocumentAsync()
    {
        if (selectedDocument is null)
            return;
        // The id is captured before LoadAsync runs, because LoadAsync may replace the
        // selectedDocument object.
        var selectedId = selectedDocument.Id;
        await LoadAsync(true);
        // If the document no longer matches the filters, for example after a status change under a
        // status filter, the selection becomes null. The revisions and history lists keep their
        // contents but are not rendered.
        selectedDocument = documents.FirstOrDefault(document => document.Id == selectedId);
        if (selectedDocument is not null)
        {
            revisionForm = NewRevisionForm(selectedDocument);
            statusForm = NewStatusForm(selectedDocument);
            await LoadWorkflowAsync();
        }
    }

    /// <summary>
    /// Loads revision history, then review history, one after the other, for the selected
    /// document's project and id; with no selection, both lists are emptied.
    /// </summary>
    private async Task LoadWorkflowAsync()
    {
        if (selectedDocument is null)
        {
            revisions = new List<ProjectDocumentRevisionRow>();
            history = new List<ProjectDocumentReviewHistoryRow>();
            return;
        }
        revisions = (await DocumentService.ListRevisionHistoryAsync(selectedDocument.ProjectId, selectedDocument.Id)).ToList();
        history = (await DocumentService.ListReviewHistoryAsync(selectedDocument.ProjectId, selectedDocument.Id)).ToList();
    }

    /// <summary>
    /// Leaves edit mode with a blank form set to the current project filter, which may be 0, and
    /// reloads with messages cleared.
    /// </summary>
    private async Task CancelEditAsync()
    {
        form = NewForm();
        form.ProjectId = projectId;
        isEditing = false;
        await LoadAsync();
    }

    /// <summary>
    /// Restores every filter to its default and reloads. The query-parameter property is nulled
    /// along with it, so the page's state no longer reflects the original projectId.
    /// </summary>
    private async Task ResetFiltersAsync()
    {
        projectId = 0;
        ProjectId = null;
        searchText = null;
        typeFilter = string.Empty;
        statusFilter = string.Empty;
        responsibleFilter = null;
        originatorFilter = null;
        dueFrom = null;
        dueTo = null;
        showArchived = false;
        await LoadAsync();
    }

    /// <summary>
    /// New documents default to General and Received so the enum selects always start on a valid value.
    /// </summary>
    private static ProjectDocumentRequest NewForm() => new() { DocumentType = ProjectDocumentType.General, Status = ProjectDocumentStatus.Received };
    /// <summary>
    /// Revision form defaults: status UnderReview, with the review due date and responsible party
    /// taken from the document. Called without a document, as in the field initializer, both ids
    /// are 0.
    /// </summary>
    private static ProjectDocumentRevisionRequest NewRevisionForm(ProjectDocumentRow? document = null) => new()
    {
        ProjectDocumentId = document?.Id ?? 0,
        ProjectId = document?.ProjectId ?? 0,
        Status = ProjectDocumentStatus.UnderReview,
        ReviewDueDate = document?.DueDate,
        ResponsibleParty = document?.ResponsibleParty
    };
    /// <summary>
    /// Status form defaults to the document's current status, and to Approved when no document is
    /// given, with the same due-date and responsible-party prefill as the revision form.
    /// </summary>
    private static ProjectDocumentStatusUpdateRequest NewStatusForm(ProjectDocumentRow? document = null) => new()
    {
        ProjectDocumentId = document?.Id ?? 0,
        ProjectId = document?.ProjectId ?? 0,
        Status = document?.Status ?? ProjectDocumentStatus.Approved,
        ReviewDueDate = document?.DueDate,
        ResponsibleParty = document?.ResponsibleParty
    };
    /// <summary>
    /// DateOnly.ToString() uses the current culture's short date format; a null date shows as
    /// "n/a".
    /// </summary>
    private static string DateText(DateOnly? date) => date?.ToString() ?? "n/a";

    /// <summary>
    /// Attribute subclass applied to this page, giving RenderModeAttribute the interactive server
    /// mode it reports through Mode.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
