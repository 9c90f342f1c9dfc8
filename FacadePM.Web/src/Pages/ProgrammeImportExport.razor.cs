/*
 * Renders the page for moving programme schedules in and out of the application: uploading a CSV
 * or XER file, previewing it, importing it, and exporting a schedule or template as CSV. The
 * render methods build the page from component fields, and the event handlers change those fields.
 * An import runs in order: load a file, pick a mode (and a target project in existing-project
 * mode), request a preview from ProgrammeDataExchangeService, tick the confirmation box, then
 * apply. Changing the file, mode or project clears the preview and the confirmation, so applying
 * always acts on a fresh preview of the current inputs.
 */
using FacadePM.Application.DataExchange;
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

/// <summary>
/// Only users in the Administrator or ProjectManager role reach this page. The nested render-mode
/// attribute makes it interactive on the server, so every handler below runs server-side and
/// changes the field state kept for that connection.
/// </summary>
[Authorize(Roles = "Administrator,ProjectManager")]
[Route("/programme-import-export")]
[ProgrammeImportExport.ServerRenderModeAttribute]
public class ProgrammeImportExport : ComponentBase
{
    /// <summary>
    /// The L suffixes keep the multiplication in long arithmetic, matching the long parameter of
    /// OpenReadStream.
    /// </summary>
    private const long MaxImportFileBytes = 50L * 1024L * 1024L;

    /// <summary>
    /// Used only after a successful apply, to leave the page for the schedule builder.
    /// </summary>
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ProgrammeDataExchangeService DataExchangeService { get; set; } = default!;
    /// <summary>
    /// A factory rather than a single injected context, so each load opens and disposes its own
    /// short-lived context instead of holding one for the lifetime of the interactive page.
    /// </summary>
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    /// <summary>
    /// Loaded once in OnInitializedAsync and never refreshed, so a project created by a new-project
    /// import does not appear here until the page is loaded again.
    /// </summary>
    private List<Project> projects = [];
    /// <summary>
    /// Zero means no project is chosen and matches the "Select project" option's value. The
    /// existing-project preview, apply and schedule export all need it to be positive.
    /// </summary>
    private int selectedProjectId;
    /// <summary>
    /// Starts as the enum default, CreateNewProject, which is the first member, so the page opens
    /// in create-new-project mode.
    /// </summary>
    private ProgrammeImportMode importMode;
    private string? selectedFileName;
    /// <summary>
    /// The whole uploaded file held as text. It is passed unchanged to both the preview and the
    /// apply calls, and is set back to null when reading fails so the preview button turns off.
    /// </summary>
    private string? selectedFileContent;
    private ProgrammeImportPreview? importPreview;
    private ProgrammeImportApplyResult? importResult;
    private string exportFileName = "facadepm-import-template.csv";
    private bool updateExistingActivities;
    /// <summary>
    /// Bound to the confirmation checkbox. It is also passed to the service's apply methods, and
    /// every change of file, mode, project or preview resets it to false.
    /// </summary>
    private bool confirmImport;
    /// <summary>
    /// CSV text prepared by either export button. The download link and copy box are rendered only
    /// while it is not blank.
    /// </summary>
    private string? exportText;
    private string? statusMessage;
    private string? errorMessage;

    private bool IsCreateNewProjectMode => importMode == ProgrammeImportMode.CreateNewProject;

    /// <summary>
    /// True only when a file was read and, in existing-project mode, a real project is chosen. It
    /// drives the Preview button's disabled state.
    /// </summary>
    private bool CanPreviewImport =>
        !string.IsNullOrWhiteSpace(selectedFileContent)
        && !string.IsNullOrWhiteSpace(selectedFileName)
        && (IsCreateNewProjectMode || selectedProjectId > 0);

    /// <summary>
    /// Applying needs a preview with no errors, a ticked confirmation, and inputs that still allow
    /// previewing. Warnings alone do not block the import.
    /// </summary>
    private bool CanApplyImport =>
        importPreview is not null
        && importPreview.ErrorCount == 0
        && confirmImport
        && CanPreviewImport;

    private string ImportModeLabel => IsCreateNewProjectMode
        ? "Create new project"
        : "Import into existing project";

    /// <summary>
    /// In existing-project mode the label is looked up in the loaded list, and falls back to a
    /// generic text when the selected id is not in that list.
    /// </summary>
    private string PreviewProjectLabel => importPreview is null
        ? string.Empty
        : IsCreateNewProjectMode
            ? $"{importPreview.SuggestedProjectNumber} - {importPreview.SuggestedProjectName}"
            : projects.FirstOrDefault(project => project.Id == selectedProjectId) is { } project
                ? $"{project.ProjectNumber} - {project.Name}"
                : "Selected existing project";

    private string ConfirmationText => IsCreateNewProjectMode
        ? "I have reviewed the preview and want to create a new project from this file."
        : "I have reviewed the preview and want to save these rows into the selected existing project.";

    /// <summary>
    /// Sequence numbers are fixed literals that mark a position in the source. The diff uses them
    /// to match old and new render output, so each call site must keep its own unique, unchanging
    /// number. The helpers use consecutive ranges (6–38, 40–66, 67–134, 135–172, 173–193, 194–220,
    /// 221–237, 239–270, 271–276), with 39 and 238 used here between sections. New calls must not
    /// reuse any of these numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The page title is passed as ChildContent through a lambda RenderFragment, which writes
        // its text at the fragment's own sequence 2.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Programme Import / Export")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<h1>Programme Import / Export</h1>\n\n");
        builder.AddMarkupContent(5, "<p class=\"data-exchange-notice\">Preview import before saving. Import changes are only applied after explicit confirmation. Use create-new-project mode for XER files unless you deliberately want to merge into an existing project.</p>\n\n");

        BuildImportModeSection(builder);
        builder.AddMarkupContent(39, "\n\n");
        BuildImportSection(builder);
        builder.AddMarkupContent(238, "\n\n");
        BuildExportSection(builder);
        BuildMessages(builder);
    }

    /// <summary>
    /// Renders the mode dropdown, and then either an explanation of create-new-project mode or the
    /// target-project picker, depending on the current mode.
    /// </summary>
    private void BuildImportModeSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(6, "section");
        builder.AddAttribute(7, "class", "summary-panel data-exchange-panel");
        builder.AddMarkupContent(8, "<h2>Import mode</h2>\n    ");

        builder.OpenElement(9, "label");
        builder.AddAttribute(10, "class", "form-field");
        builder.AddMarkupContent(11, "<span>Mode</span>\n        ");
        builder.OpenElement(12, "select");
        builder.AddAttribute(13, "value", BindConverter.FormatValue(importMode));
        // The binder converts the selected option's string back into the enum before the lambda
        // runs. The lambda then stores it and clears state that depended on the old mode.
        builder.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder<ProgrammeImportMode>(this, async value =>
        {
            importMode = value;
            await ImportModeChangedAsync();
        }, importMode));
        // Marks the onchange binding as updating "value", so the renderer's record of the select
        // matches what the browser already shows after the user changes it.
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(15, "option");
        builder.AddAttribute(16, "value", ProgrammeImportMode.CreateNewProject);
        builder.AddContent(17, "Create new project from file");
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n            ");
        builder.OpenElement(19, "option");
        builder.AddAttribute(20, "value", ProgrammeImportMode.ImportIntoExistingProject);
        builder.AddContent(21, "Import into existing project");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (IsCreateNewProjectMode)
        {
            builder.AddMarkupContent(22, "<p class=\"empty-state\">The importer will create a separate project from the file metadata, then import the WBS, activities, and relationships into that new project. Existing projects will not be mixed with the imported programme.</p>");
        }
        else
        {
            builder.OpenElement(23, "label");
            builder.AddAttribute(24, "class", "form-field");
            builder.AddMarkupContent(25, "<span>Target project</span>\n            ");
            builder.OpenElement(26, "select");
            builder.AddAttribute(27, "value", selectedProjectId);
            // Uses a plain ChangeEventArgs handler instead of a binder, so ProjectChangedAsync can
            // parse the id itself and clear related state.
            builder.AddAttribute(28, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ProjectChangedAsync));
            builder.OpenElement(29, "option");
            builder.AddAttribute(30, "value", "0");
            builder.AddContent(31, "Select project");
            builder.CloseElement();
            // Each project option reuses sequences 32–36. Repeating a sequence inside a loop is
            // fine because every iteration comes from the same source position.
            foreach (var project in projects)
            {
                builder.OpenElement(32, "option");
                builder.AddAttribute(33, "value", project.Id);
                builder.AddContent(34, project.ProjectNumber);
                builder.AddContent(35, " - ");
                builder.AddContent(36, project.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(37, "\n        ");
            builder.AddMarkupContent(38, "<p class=\"empty-state\">Use this mode only when the file is deliberately intended to update or extend the selected existing project.</p>");
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the file picker, the selected file name, the Preview button, the update-existing
    /// checkbox in existing-project mode, and, once a preview exists, its full display.
    /// </summary>
    private void BuildImportSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(40, "section");
        builder.AddAttribute(41, "id", "import");
        builder.AddAttribute(42, "class", "summary-panel data-exchange-panel");
        builder.AddMarkupContent(43, "<h2>Import programme</h2>\n    ");
        builder.AddMarkupContent(44, "<p>Supported now: CSV template and XER schedule files. Excel, MS Project XML, and richer mapping rules remain future milestones.</p>\n    ");

        builder.OpenComponent<InputFile>(45);
        builder.AddComponentParameter(46, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, FileSelectedAsync));
        // The accept filter only narrows the browser's file dialog. It does not enforce the file
        // type.
        builder.AddComponentParameter(47, "accept", ".csv,.xer");
        builder.CloseComponent();

        if (!string.IsNullOrWhiteSpace(selectedFileName))
        {
            builder.OpenElement(48, "p");
            builder.AddContent(49, "Selected file: ");
            builder.OpenElement(50, "strong");
            builder.AddContent(51, selectedFileName);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "button-row");
        builder.OpenElement(54, "button");
        builder.AddAttribute(55, "type", "button");
        builder.AddAttribute(56, "class", "primary-button");
        // The button stays disabled until CanPreviewImport holds. PreviewImportAsync relies on
        // that for its non-null file arguments.
        builder.AddAttribute(57, "disabled", !CanPreviewImport);
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviewImportAsync));
        builder.AddContent(59, "Preview import");
        builder.CloseElement();
        // The update-existing option only makes sense in existing-project mode. When the mode
        // switches to create-new-project, ImportModeChangedAsync resets it.
        if (importMode == ProgrammeImportMode.ImportIntoExistingProject)
        {
            builder.OpenElement(60, "label");
            builder.AddAttribute(61, "class", "inline-checkbox");
            builder.OpenElement(62, "input");
            builder.AddAttribute(63, "type", "checkbox");
            builder.AddAttribute(64, "checked", BindConverter.FormatValue(updateExistingActivities));
            builder.AddAttribute(65, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => { updateExistingActivities = value; }, updateExistingActivities));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(66, "\n                Update existing activities with matching Activity ID\n            ");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (importPreview is not null)
        {
            BuildImportPreview(builder, importPreview);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the summary counts, the proposed new project in create-new-project mode, file-level
    /// messages, the three row tables, and the confirmation row with the apply button.
    /// </summary>
    private void BuildImportPreview(RenderTreeBuilder builder, ProgrammeImportPreview preview)
    {
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "data-exchange-summary-grid");
        builder.OpenElement(69, "span");
        builder.AddContent(70, "Format ");
        builder.OpenElement(71, "strong");
        builder.AddContent(72, preview.Format);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(73, "\n            ");
        builder.OpenElement(74, "span");
        builder.AddContent(75, "Mode ");
        builder.OpenElement(76, "strong");
        builder.AddContent(77, ImportModeLabel);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(78, "\n            ");
        builder.OpenElement(79, "span");
        builder.AddContent(80, "Project ");
        builder.OpenElement(81, "strong");
        builder.AddContent(82, PreviewProjectLabel);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(83, "\n            ");
        builder.OpenElement(84, "span");
        builder.AddContent(85, "WBS rows ");
        builder.OpenElement(86, "strong");
        // Each count is shown as valid rows out of total rows. For example, 45 valid of 48
        // activity rows reads "45 / 48".
        builder.AddContent(87, preview.ValidWbsCount);
        builder.AddContent(88, " / ");
        builder.AddContent(89, preview.WbsRows.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(90, "\n            ");
        builder.OpenElement(91, "span");
        builder.AddContent(92, "Activities ");
        builder.OpenElement(93, "strong");
        builder.AddContent(94, preview.ValidActivityCount);
        builder.AddContent(95, " / ");
        builder.AddContent(96, preview.ActivityRows.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(97, "\n            ");
        builder.OpenElement(98, "span");
        builder.AddContent(99, "Relationships ");
        builder.OpenElement(100, "strong");
        builder.AddContent(101, preview.ValidRelationshipCount);
        builder.AddContent(102, " / ");
        builder.AddContent(103, preview.RelationshipRows.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(104, "\n            ");
        builder.OpenElement(105, "span");
        builder.AddContent(106, "Warnings ");
        builder.OpenElement(107, "strong");
        builder.AddContent(108, preview.WarningCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(109, "\n            ");
        builder.OpenElement(110, "span");
        builder.AddContent(111, "Errors ");
        builder.OpenElement(112, "strong");
        builder.AddContent(113, preview.ErrorCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (IsCreateNewProjectMode)
        {
            builder.OpenElement(114, "div");
            builder.AddAttribute(115, "class", "data-exchange-project-card");
            builder.AddMarkupContent(116, "<strong>New project preview</strong>\n                ");
            builder.OpenElement(117, "span");
            builder.AddContent(118, preview.SuggestedProjectNumber);
            builder.AddContent(119, " - ");
            builder.AddContent(120, preview.SuggestedProjectName);
            builder.CloseElement();
            builder.AddMarkupContent(121, "\n                ");
            builder.OpenElement(122, "span");
            builder.AddContent(123, "Planned dates: ");
            builder.AddContent(124, FormatDate(preview.SuggestedPlannedStartDate));
            builder.AddContent(125, " to ");
            builder.AddContent(126, FormatDate(preview.SuggestedPlannedFinishDate));
            builder.CloseElement();
            builder.CloseElement();
        }

        // The list is rendered only when at least one file-level warning or error exists. Warnings
        // are listed before errors.
        if (preview.GeneralWarnings.Count > 0 || preview.GeneralErrors.Count > 0)
        {
            builder.OpenElement(127, "ul");
            builder.AddAttribute(128, "class", "data-exchange-message-list");
            foreach (var warning in preview.GeneralWarnings)
            {
                builder.OpenElement(129, "li");
                builder.AddAttribute(130, "class", "schedule-row-warning");
                builder.AddContent(131, warning);
                builder.CloseElement();
            }
            foreach (var error in preview.GeneralErrors)
            {
                builder.OpenElement(132, "li");
                builder.AddAttribute(133, "class", "error-state");
                builder.AddContent(134, error);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        BuildActivityPreview(builder, preview);
        BuildWbsPreview(builder, preview);
        BuildRelationshipPreview(builder, preview);

        // The confirmation controls appear only while a preview exists, so confirmImport can only
        // be ticked after a preview has been produced.
        builder.OpenElement(221, "div");
        builder.AddAttribute(222, "class", "data-exchange-confirm-row");
        builder.OpenElement(223, "label");
        builder.AddAttribute(224, "class", "inline-checkbox");
        builder.OpenElement(225, "input");
        builder.AddAttribute(226, "type", "checkbox");
        builder.AddAttribute(227, "checked", BindConverter.FormatValue(confirmImport));
        builder.AddAttribute(228, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => { confirmImport = value; }, confirmImport));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(229, "\n                ");
        builder.AddContent(230, ConfirmationText);
        builder.CloseElement();
        builder.AddMarkupContent(231, "\n            ");
        builder.OpenElement(232, "button");
        builder.AddAttribute(233, "type", "button");
        builder.AddAttribute(234, "class", "primary-button");
        // Disabled unless CanApplyImport holds, which requires a preview with zero errors and a
        // ticked confirmation.
        builder.AddAttribute(235, "disabled", !CanApplyImport);
        builder.AddAttribute(236, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyImportAsync));
        builder.AddContent(237, "Import validated rows");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The details element is opened by default through a valueless "open" attribute, unlike the
    /// WBS and relationship sections, which start collapsed.
    /// </summary>
    private static void BuildActivityPreview(RenderTreeBuilder builder, ProgrammeImportPreview preview)
    {
        builder.OpenElement(135, "details");
        builder.AddAttribute(136, "open");
        builder.AddMarkupContent(137, "<summary>Activity preview</summary>\n            ");
        builder.OpenElement(138, "div");
        builder.AddAttribute(139, "class", "table-scroll data-exchange-table-scroll");
        builder.OpenElement(140, "table");
        builder.AddAttribute(141, "class", "compact-table");
        builder.AddMarkupContent(142, "<thead><tr><th>Row</th>\n                            <th>Action</th>\n                            <th>Activity ID</th>\n                            <th>Name</th>\n                            <th>Planned Start</th>\n                            <th>Planned Finish</th>\n                            <th>Status</th>\n                            <th>%</th>\n                            <th>Messages</th></tr></thead>\n                    ");
        builder.OpenElement(143, "tbody");
        // At most 80 rows are rendered to keep the page small. The counts in the summary grid
        // still come from the full collections.
        foreach (var row in preview.ActivityRows.Take(80))
        {
            builder.OpenElement(144, "tr");
            // A null attribute value is left out of the output, so valid rows get no class and
            // invalid rows get the error class.
            builder.AddAttribute(145, "class", row.IsValid ? null : "validation-error-row");
            builder.OpenElement(146, "td");
            builder.AddContent(147, row.RowNumber);
            builder.CloseElement();
            builder.AddMarkupContent(148, "\n                                ");
            builder.OpenElement(149, "td");
            builder.AddContent(150, row.ImportAction);
            builder.CloseElement();
            builder.AddMarkupContent(151, "\n                                ");
            builder.OpenElement(152, "td");
            builder.AddContent(153, row.ActivityCode);
            builder.CloseElement();
            builder.AddMarkupContent(154, "\n                                ");
            builder.OpenElement(155, "td");
            builder.AddContent(156, row.ActivityName);
            builder.CloseElement();
            builder.AddMarkupContent(157, "\n                                ");
            builder.OpenElement(158, "td");
            builder.AddContent(159, FormatDate(row.PlannedStartDate));
            builder.CloseElement();
            builder.AddMarkupContent(160, "\n                                ");
            builder.OpenElement(161, "td");
            builder.AddContent(162, FormatDate(row.PlannedFinishDate));
            builder.CloseElement();
            builder.AddMarkupContent(163, "\n                                ");
            builder.OpenElement(164, "td");
            builder.AddContent(165, row.Status);
            builder.CloseElement();
            builder.AddMarkupContent(166, "\n                                ");
            builder.OpenElement(167, "td");
            // The "0.##" format drops trailing zeros and keeps up to two decimals in the current
            // culture. For example, 40 shows as "40", 12.5 as "12.5", and 33.333 as "33.33".
            builder.AddContent(168, row.ProgressPercent.ToString("0.##"));
            builder.CloseElement();
            builder.AddMarkupContent(169, "\n                                ");
            builder.OpenElement(170, "td");
            builder.AddContent(171, FormatMessages(row.Errors, row.Warnings));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // Only the activity table prints a note when rows are cut off. The WBS and relationship
        // tables truncate without one.
        if (preview.ActivityRows.Count > 80)
        {
            builder.AddMarkupContent(172, "<p class=\"empty-state\">Showing first 80 activity rows only. The full preview summary still counts all rows.</p>");
        }
        builder.CloseElement();
    }

    private static void BuildWbsPreview(RenderTreeBuilder builder, ProgrammeImportPreview preview)
    {
        builder.OpenElement(173, "details");
        builder.AddMarkupContent(174, "<summary>WBS preview</summary>\n            ");
        builder.OpenElement(175, "div");
        builder.AddAttribute(176, "class", "table-scroll data-exchange-table-scroll");
        builder.OpenElement(177, "table");
        builder.AddAttribute(178, "class", "compact-table");
        builder.AddMarkupContent(179, "<thead><tr><th>Row</th>\n                            <th>Code</th>\n                            <th>Name</th>\n                            <th>Messages</th></tr></thead>\n                    ");
        builder.OpenElement(180, "tbody");
        // Shows the first 80 WBS rows, with the same cap as the activity table.
        foreach (var row in preview.WbsRows.Take(80))
        {
            builder.OpenElement(181, "tr");
            builder.AddAttribute(182, "class", row.IsValid ? null : "validation-error-row");
            builder.OpenElement(183, "td");
            builder.AddContent(184, row.RowNumber);
            builder.CloseElement();
            builder.AddMarkupContent(185, "\n                                ");
            builder.OpenElement(186, "td");
            builder.AddContent(187, row.Code);
            builder.CloseElement();
            builder.AddMarkupContent(188, "\n                                ");
            builder.OpenElement(189, "td");
            builder.AddContent(190, row.Name);
            builder.CloseElement();
            builder.AddMarkupContent(191, "\n                                ");
            builder.OpenElement(192, "td");
            builder.AddContent(193, FormatMessages(row.Errors, row.Warnings));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private static void BuildRelationshipPreview(RenderTreeBuilder builder, ProgrammeImportPreview preview)
    {
        builder.OpenElement(194, "details");
        builder.AddMarkupContent(195, "<summary>Relationship preview</summary>\n            ");
        builder.OpenElement(196, "div");
        builder.AddAttribute(197, "class", "table-scroll data-exchange-table-scroll");
        builder.OpenElement(198, "table");
        builder.AddAttribute(199, "class", "compact-table");
        builder.AddMarkupContent(200, "<thead><tr><th>Row</th>\n                            <th>Predecessor</th>\n                            <th>Successor</th>\n                            <th>Type</th>\n                            <th>Lag days</th>\n                            <th>Messages</th></tr></thead>\n                    ");
        builder.OpenElement(201, "tbody");
        // The relationship table allows up to 120 rows, more than the other two tables.
        foreach (var row in preview.RelationshipRows.Take(120))
        {
            builder.OpenElement(202, "tr");
            builder.AddAttribute(203, "class", row.IsValid ? null : "validation-error-row");
            builder.OpenElement(204, "td");
            builder.AddContent(205, row.RowNumber);
            builder.CloseElement();
            builder.AddMarkupContent(206, "\n                                ");
            builder.OpenElement(207, "td");
            builder.AddContent(208, row.PredecessorActivityCode);
            builder.CloseElement();
            builder.AddMarkupContent(209, "\n                                ");
            builder.OpenElement(210, "td");
            builder.AddContent(211, row.SuccessorActivityCode);
            builder.CloseElement();
            builder.AddMarkupContent(212, "\n                                ");
            builder.OpenElement(213, "td");
            builder.AddContent(214, row.RelationshipType);
            builder.CloseElement();
            builder.AddMarkupContent(215, "\n                                ");
            builder.OpenElement(216, "td");
            builder.AddContent(217, row.LagDays);
            builder.CloseElement();
            builder.AddMarkupContent(218, "\n                                ");
            builder.OpenElement(219, "td");
            builder.AddContent(220, FormatMessages(row.Errors, row.Warnings));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders both export buttons and, once text is prepared, a download link and a read-only copy
    /// box for it.
    /// </summary>
    private void BuildExportSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(239, "section");
        builder.AddAttribute(240, "id", "export");
        builder.AddAttribute(241, "class", "summary-panel data-exchange-panel");
        builder.AddMarkupContent(242, "<h2>Export</h2>\n    ");
        builder.OpenElement(243, "div");
        builder.AddAttribute(244, "class", "button-row");
        builder.OpenElement(245, "button");
        builder.AddAttribute(246, "type", "button");
        builder.AddAttribute(247, "class", "secondary-button");
        // Depends only on selectedProjectId. The id is not cleared when the mode switches to
        // create-new-project, so a project chosen earlier still enables the schedule export while
        // the picker is hidden.
        builder.AddAttribute(248, "disabled", selectedProjectId <= 0);
        builder.AddAttribute(249, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BuildScheduleExportAsync));
        builder.AddContent(250, "Prepare current schedule CSV");
        builder.CloseElement();
        builder.AddMarkupContent(251, "\n        ");
        builder.OpenElement(252, "button");
        builder.AddAttribute(253, "id", "template");
        builder.AddAttribute(254, "type", "button");
        builder.AddAttribute(255, "class", "secondary-button");
        builder.AddAttribute(256, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BuildTemplateExport));
        builder.AddContent(257, "Prepare import template CSV");
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(exportText))
        {
            builder.OpenElement(258, "p");
            builder.OpenElement(259, "a");
            builder.AddAttribute(260, "class", "primary-button");
            builder.AddAttribute(261, "download", exportFileName);
            // The whole CSV is embedded in the link as a data URI, so the download needs no server
            // endpoint. The download attribute supplies the saved file name.
            builder.AddAttribute(262, "href", BuildDownloadUrl(exportText));
            builder.AddContent(263, "Download ");
            builder.AddContent(264, exportFileName);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(265, "\n        ");
            builder.OpenElement(266, "textarea");
            builder.AddAttribute(267, "class", "copyable-output");
            builder.AddAttribute(268, "rows", "10");
            builder.AddAttribute(269, "readonly");
            builder.AddContent(270, exportText);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The success and error paragraphs are each rendered only when their text is not blank.
    /// Handlers clear both before each action, so normally only the latest outcome is shown.
    /// </summary>
    private void BuildMessages(RenderTreeBuilder builder)
    {
        if (!string.IsNullOrWhiteSpace(statusMessage))
        {
            builder.OpenElement(271, "p");
            builder.AddAttribute(272, "class", "success-message");
            builder.AddContent(273, statusMessage);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(274, "p");
            builder.AddAttribute(275, "class", "error-state");
            builder.AddContent(276, errorMessage);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Loads the project picker's options: non-archived projects ordered by number and then name.
    /// The list is read without change tracking because nothing in it is saved from this page.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        projects = await db.Projects
            .AsNoTracking()
            .Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ThenBy(project => project.Name)
            .ToListAsync();
    }

    /// <summary>
    /// Clears the preview, result, confirmation and messages because a preview belongs to one mode.
    /// The loaded file and selected project are kept, so the user can preview again straight away.
    /// </summary>
    private async Task ImportModeChangedAsync()
    {
        importPreview = null;
        importResult = null;
        confirmImport = false;
        statusMessage = null;
        errorMessage = null;

        if (IsCreateNewProjectMode)
        {
            updateExistingActivities = false;
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Option values arrive as strings. Anything that does not parse, including the placeholder's
    /// "0", leaves selectedProjectId at 0. The previous export text is cleared too, because it may
    /// belong to the old project.
    /// </summary>
    private async Task ProjectChangedAsync(ChangeEventArgs args)
    {
        selectedProjectId = int.TryParse(args.Value?.ToString(), out var projectId) ? projectId : 0;
        importPreview = null;
        importResult = null;
        confirmImport = false;
        exportText = null;
        statusMessage = null;
        errorMessage = null;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Resets all import state for the new file. The file name is stored before reading so it is
    /// shown even if reading then fails.
    /// </summary>
    private async Task FileSelectedAsync(InputFileChangeEventArgs args)
    {
        statusMessage = null;
        errorMessage = null;
        importPreview = null;
        importResult = null;
        confirmImport = false;
        var file = args.File;
        selectedFileName = file.Name;
        // OpenReadStream throws once the upload passes MaxImportFileBytes, which is 50 MiB
        // (52,428,800 bytes). That exception is caught below and reported through errorMessage.
        try
        {
            await using var stream = file.OpenReadStream(MaxImportFileBytes);
            // StreamReader with no encoding argument detects a byte-order mark and otherwise reads
            // the content as UTF-8.
            using var reader = new StreamReader(stream);
            selectedFileContent = await reader.ReadToEndAsync();
            statusMessage = $"Loaded {selectedFileName}. Choose the import mode, then click Preview import before saving.";
        }
        catch (Exception ex)
        {
            selectedFileContent = null;
            errorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Chooses the service call by mode. Only the existing-project call gets the project id, so the
    /// service can compare rows against that project.
    /// </summary>
    private async Task PreviewImportAsync()
    {
        try
        {
            statusMessage = null;
            errorMessage = null;
            importResult = null;
            confirmImport = false;

            // The preview is assigned only after the service returns. If the call throws, any
            // earlier preview stays on screen while confirmImport has already been reset to false.
            importPreview = IsCreateNewProjectMode
                ? await DataExchangeService.PreviewNewProjectImportAsync(selectedFileName!, selectedFileContent!)
                : await DataExchangeService.PreviewImportAsync(selectedProjectId, selectedFileName!, selectedFileContent!);
            statusMessage = IsCreateNewProjectMode
                ? $"Preview ready: new project '{importPreview.SuggestedProjectNumber} - {importPreview.SuggestedProjectName}' with {importPreview.ValidActivityCount} valid activities and {importPreview.ValidRelationshipCount} valid relationships."
                : $"Preview ready: {importPreview.ValidActivityCount} valid activities, {importPreview.ValidRelationshipCount} valid relationships, {importPreview.ErrorCount} errors.";
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Sends the same file text that was previewed, together with the confirmation flag, to the
    /// service, which performs the save. Success leads straight to navigation away from the page.
    /// </summary>
    private async Task ApplyImportAsync()
    {
        try
        {
            statusMessage = null;
            errorMessage = null;
            importResult = IsCreateNewProjectMode
                ? await DataExchangeService.ApplyImportToNewProjectAsync(selectedFileName!, selectedFileContent!, confirmImport)
                : await DataExchangeService.ApplyImportAsync(selectedProjectId, selectedFileName!, selectedFileContent!, updateExistingActivities, confirmImport);
            // The message is chosen by the result's CreatedProject flag rather than by the page
            // mode. Only the existing-project message reports reused WBS and updated or skipped
            // activities.
            statusMessage = importResult.CreatedProject
                ? $"Import saved into new project {importResult.ProjectNumber} - {importResult.ProjectName}. WBS created {importResult.CreatedWbsCount}; activities created {importResult.CreatedActivityCount}; relationships created {importResult.CreatedRelationshipCount}, skipped {importResult.SkippedRelationshipCount}."
                : $"Import saved. WBS created {importResult.CreatedWbsCount}, reused {importResult.ReusedWbsCount}; activities created {importResult.CreatedActivityCount}, updated {importResult.UpdatedActivityCount}, skipped {importResult.SkippedActivityCount}; relationships created {importResult.CreatedRelationshipCount}, skipped {importResult.SkippedRelationshipCount}.";
            // Unticks the confirmation after a successful save, so a second apply needs a fresh
            // confirmation. On an exception it stays ticked.
            confirmImport = false;
            // Moves to the schedule builder as an in-app navigation without a full page load,
            // adding a history entry rather than replacing the current one.
            Navigation.NavigateTo("schedule-builder", false, false);
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Exports the selected project's schedule. The file name includes the id, so for project 7 it
    /// becomes "facadepm-project-7-schedule.csv".
    /// </summary>
    private async Task BuildScheduleExportAsync()
    {
        try
        {
            statusMessage = null;
            errorMessage = null;
            exportText = await DataExchangeService.ExportScheduleCsvAsync(selectedProjectId);
            exportFileName = $"facadepm-project-{selectedProjectId}-schedule.csv";
            statusMessage = "Schedule CSV prepared.";
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
        }
    }

    /// <summary>
    /// The template is built synchronously and needs no project, so this button is always enabled
    /// and has no try/catch.
    /// </summary>
    private void BuildTemplateExport()
    {
        statusMessage = null;
        errorMessage = null;
        exportText = DataExchangeService.BuildImportTemplateCsv();
        exportFileName = "facadepm-programme-import-template.csv";
        statusMessage = "Import template CSV prepared.";
    }

    /// <summary>
    /// Uri.EscapeDataString percent-encodes the characters that are not allowed in a URI. For
    /// example, "a,b" followed by a newline becomes "data:text/csv;charset=utf-8,a%2Cb%0A", which
    /// keeps commas and line breaks intact in the link.
    /// </summary>
    private static string BuildDownloadUrl(string text)
        => "data:text/csv;charset=utf-8," + Uri.EscapeDataString(text);

    /// <summary>
    /// A null date renders as an empty cell. Otherwise the "yyyy-MM-dd" pattern gives a four-digit
    /// year and two-digit month and day.
    /// </summary>
    private static string FormatDate(DateOnly? value) => value?.ToString("yyyy-MM-dd") ?? string.Empty;

    /// <summary>
    /// Errors come before warnings in one cell. For example, errors ["A"] and warnings ["B", "C"]
    /// give "A | B | C", and no messages gives an empty string.
    /// </summary>
    private static string FormatMessages(IReadOnlyCollection<string> errors, IReadOnlyCollection<string> warnings)
    {
        var messages = errors.Concat(warnings).ToArray();
        return messages.Length == 0 ? string.Empty : string.Join(" | ", messages);
    }

    /// <summary>
    /// The order of the members matters: CreateNewProject is first, so it is value 0 and the
    /// default mode of a new page.
    /// </summary>
    private enum ProgrammeImportMode
    {
        CreateNewProject,
        ImportIntoExistingProject
    }

    /// <summary>
    /// The built-in RenderModeAttribute is abstract, so this nested subclass supplies its Mode.
    /// Returning InteractiveServer makes the page's events run over the server connection.
    /// </summary>
    private sealed class ServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
