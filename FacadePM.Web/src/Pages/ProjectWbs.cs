/*
 * Edits one project's work breakdown structure in a hand-written Blazor render tree, next to a
 * month timeline built from activity dates. Choosing a project loads nodes through
 * ProjectWbsService and activities through a factory context. LoadTableRows then turns them into
 * WbsTableRow objects, and RecalculateTable derives levels, automatic codes, errors, roll-up
 * summaries and the timeline scale from that list. Moves, indents and outdents carry whole
 * contiguous subtrees, and each add, move, indent, outdent or unsaved removal then renumbers sort
 * orders and recalculates, so parents stay ahead of their descendants. Saving sends the live rows
 * as ProjectWbsTableRowRequest objects and reloads, while JS interop handles resize drags, scroll
 * sync, menu placement and stored layout.
 */
using System.Globalization;
using System.Linq.Expressions;
using FacadePM.Application.Activities;
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;

namespace FacadePM.Web.Components.Pages;

/// <summary>
/// Interactive server page that keeps the whole WBS as a flat, depth-first list of rows. Edits stay
/// in memory until Save all. Only removing a saved branch writes to the database immediately.
/// </summary>
[Route("/project-wbs")]
[RenderModeInteractiveServer]
public class ProjectWbs : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Script calls for layout preferences, resize drags, scroll sync, context-menu placement and
    /// the notes splitter all go through this runtime.
    /// </summary>
    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Used for short-lived contexts that read the project list and the project's activities,
    /// separate from the context behind WbsService.
    /// </summary>
    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    /// <summary>
    /// Node reads, the grid save and branch archiving go through this service instead of a factory
    /// context.
    /// </summary>
    [Inject]
    private ProjectWbsService WbsService { get; set; } = default!;

    /// <summary>
    /// Column widths in pixels. The keys must match WbsColumns. Lookups ignore case, so saved
    /// preferences with different casing still apply.
    /// </summary>
    private readonly Dictionary<string, int> columnWidths = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Code"] = 185,
        ["Name"] = 330,
        ["Activities"] = 92,
        ["Start"] = 112,
        ["Finish"] = 112,
        ["Duration"] = 132
    };

    /// <summary>
    /// The order of this list sets both the header cells and the grid-template tracks, so a row's
    /// cells must be emitted in the same order. Each Key is also the lookup key into columnWidths
    /// and the key sent to the column resize call.
    /// </summary>
    private static readonly IReadOnlyList<WbsColumnDefinition> WbsColumns =
    [
        new("Code", "WBS Code"),
        new("Name", "WBS Name"),
        new("Activities", "Total Activities"),
        new("Start", "Start"),
        new("Finish", "Finish"),
        new("Duration", "At Completion Duration")
    ];

    /// <summary>
    /// Created on the first render and passed to script so it can call the page's JSInvokable
    /// methods. The Begin...ResizeAsync handlers do nothing while it is still null. DisposeAsync
    /// releases it.
    /// </summary>
    private DotNetObjectReference<ProjectWbs>? dotNetReference;
    /// <summary>
    /// Filled once in OnInitializedAsync with non-archived projects only, so a project archived
    /// later stays in the list until the page is loaded again.
    /// </summary>
    private List<Project> projects = new();
    /// <summary>
    /// Snapshot from the last ListAsync call. It is read only through OrderedNodes while
    /// LoadTableRows builds the rows, and the editable state lives in rows.
    /// </summary>
    private List<ProjectWbsNode> wbsNodes = new();
    /// <summary>
    /// Non-archived activities of the selected project. RebuildSummaries matches them to rows by
    /// WbsNodeId, so only saved rows can ever own activities.
    /// </summary>
    private List<FacadeActivity> projectActivities = new();
    /// <summary>
    /// The working list that every command edits. Rows must stay in depth-first order with each
    /// subtree contiguous, because SubtreeRows, SubtreeEndIndex, RecalculateTable and
    /// RebuildSummaries all scan it in list order.
    /// </summary>
    private List<WbsTableRow> rows = new();
    /// <summary>
    /// Rows are keyed by Guid rather than database id, so unsaved rows (Id null) can be selected,
    /// collapsed and used as parents.
    /// </summary>
    private readonly HashSet<Guid> collapsedRowKeys = new();
    /// <summary>
    /// One entry per row key, rebuilt in full by RebuildSummaries. SummaryFor falls back to an
    /// empty summary for a key that is not present.
    /// </summary>
    private Dictionary<Guid, WbsSummary> summaries = new();
    /// <summary>
    /// Whole calendar months from timelineStart to timelineFinish, rebuilt by BuildTimelineScale
    /// after every summary rebuild.
    /// </summary>
    private List<TimelineMonth> timelineMonths = new();
    /// <summary>
    /// These four keys are resolved against rows each time they are used, so a key whose row was
    /// removed or replaced by a reload simply resolves to null.
    /// </summary>
    private Guid? selectedRowKey;
    private Guid? editingRowKey;
    /// <summary>
    /// Set by RequestRemoveSelected. While it points at an existing row, BuildWorkspace shows the
    /// confirmation bar, and selecting, editing or adding a row clears it.
    /// </summary>
    private Guid? pendingRemoveRowKey;
    private Guid? contextRowKey;
    /// <summary>
    /// Zero means no project is selected. The workspace is hidden and LoadWbsAsync empties every
    /// collection.
    /// </summary>
    private int selectedProjectId;
    private bool includeArchived;
    /// <summary>
    /// Stays false until the first-render interop has finished, so the refresh calls in
    /// OnAfterRenderAsync are not sent before the script side has been initialized.
    /// </summary>
    private bool jsInitialized;
    private bool contextMenuOpen;
    /// <summary>
    /// Viewport coordinates of the menu. They first hold the raw click point, then the position
    /// returned by positionContextMenu.
    /// </summary>
    private double contextMenuX;
    private double contextMenuY;
    /// <summary>
    /// Defaults used until saved preferences arrive. Every later value passes through the same
    /// Math.Clamp ranges used in SetLayoutDimensionFromJs.
    /// </summary>
    private int leftPaneWidth = 900;
    private int detailPanelHeight = 190;
    private int timelineMonthWidth = 94;
    /// <summary>
    /// First day of the first shown month. Every left offset on the timeline is measured in days
    /// from this date.
    /// </summary>
    private DateOnly timelineStart;
    /// <summary>
    /// Last day of the last shown month, so the canvas width counts both ends.
    /// </summary>
    private DateOnly timelineFinish;
    /// <summary>
    /// Error and status text are independent, so both can be shown at once. SaveTableAsync and
    /// ConfirmRemoveAsync clear both before they start.
    /// </summary>
    private string? errorMessage;
    private string? statusMessage;

    /// <summary>
    /// Null when selectedProjectId is 0 or does not match a loaded project. The project-dates strip
    /// and the timeline fallback both depend on it.
    /// </summary>
    private Project? SelectedProject => projects.FirstOrDefault(project => project.Id == selectedProjectId);

    /// <summary>
    /// Builds depth-first order from the roots. A node whose ParentId points at a node not in the
    /// list, for example an archived parent that was filtered out, is never reached and so is not
    /// shown.
    /// </summary>
    private IEnumerable<ProjectWbsNode> OrderedNodes => Flatten(wbsNodes.Where(node => node.ParentId is null).OrderBy(node => node.SortOrder).ThenBy(node => node.Code));

    /// <summary>
    /// A row is hidden when any ancestor is collapsed, not only its direct parent.
    /// </summary>
    private IEnumerable<WbsTableRow> VisibleRows => rows.Where(row => !HasCollapsedAncestor(row));

    /// <summary>
    /// Looked up by key on every access, so after a reload or removal the property turns null and
    /// the confirmation bar is not drawn.
    /// </summary>
    private WbsTableRow? PendingRemoveRow => pendingRemoveRowKey is null
        ? null
        : rows.FirstOrDefault(row => row.Key == pendingRemoveRowKey.Value);

    /// <summary>
    /// Null once its row is gone, which hides the context menu without resetting contextMenuOpen.
    /// </summary>
    private WbsTableRow? ContextRow => contextRowKey is null
        ? null
        : rows.FirstOrDefault(row => row.Key == contextRowKey.Value);

    private IReadOnlyList<TimelineMonth> TimelineMonths => timelineMonths;

    /// <summary>
    /// Groups months by calendar year in timeline order. A span from November to February gives two
    /// years: one running from 1 November to 31 December, and one from 1 January to the end of
    /// February.
    /// </summary>
    private IReadOnlyList<TimelineYear> TimelineYears => timelineMonths
        .GroupBy(month => month.Start.Year)
        .Select(group => new TimelineYear(group.Key, group.First().Start, group.Last().Finish))
        .ToList();

    /// <summary>
    /// 30.4375 is the mean month length in days over a four-year cycle (365.25 / 12). At the
    /// default 94 px per month, one day is about 3.09 px.
    /// </summary>
    private double TimelineDayWidth => timelineMonthWidth / 30.4375;

    /// <summary>
    /// Width covers every day from timelineStart to timelineFinish inclusive, with a floor of 520
    /// px. For example, three months of 92 days at 94 px per month gives ceil(92 × 3.088) = 285, so
    /// the width is 520.
    /// </summary>
    private int TimelineCanvasWidthPx => Math.Max(520, (int)Math.Ceiling((timelineFinish.DayNumber - timelineStart.DayNumber + 1) * TimelineDayWidth));

    /// <summary>
    /// Columns missing from columnWidths count as 100 px here and in the grid template, so the two
    /// always agree.
    /// </summary>
    private int LeftContentWidth => WbsColumns.Sum(column => columnWidths.GetValueOrDefault(column.Key, 100));

    /// <summary>
    /// One pixel track per column in WbsColumns order. With the default widths this yields
    /// "grid-template-columns:185px 330px 92px 112px 112px 132px;". The header and every row use
    /// the same string, so the cells line up.
    /// </summary>
    private string LeftGridTemplateStyle => "grid-template-columns:"
        + string.Join(" ", WbsColumns.Select(column => $"{columnWidths.GetValueOrDefault(column.Key, 100).ToString()}px"))
        + ";";

    /// <summary>
    /// Used as min-width on the left grid so it scrolls sideways instead of squeezing columns. With
    /// the default widths the value is 963 px.
    /// </summary>
    private string LeftContentStyle => $"min-width:{LeftContentWidth}px;";

    /// <summary>
    /// Width and min-width are both set, so the canvas keeps its computed width even inside a flex
    /// or grid parent.
    /// </summary>
    private string TimelineCanvasStyle => $"width:{TimelineCanvasWidthPx}px;min-width:{TimelineCanvasWidthPx}px;";

    /// <summary>
    /// Pane sizes are passed as CSS custom properties, so the stylesheet decides where they apply,
    /// and a drag only has to re-render this one style attribute.
    /// </summary>
    private string WorkspaceStyle => $"--fpm-wbs-left-pane-width:{leftPaneWidth}px;--fpm-wbs-detail-height:{detailPanelHeight}px;";

    /// <summary>
    /// Sequence numbers are fixed per call site, so Blazor's diff can match frames between renders.
    /// Each conditional block keeps its own numbers even when it is skipped.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the browser tab title through the PageTitle component, with its content passed as a
        // render fragment.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Project WBS")));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "id", "project-wbs-workspace");
        builder.AddAttribute(4, "class", "fpm-wbs-page");
        builder.AddMarkupContent(5, "<header class=\"fpm-wbs-page-header\"><div><h1>Project WBS</h1>\n<p>Build and maintain the project work breakdown structure in a compact professional tree and timeline.</p></div></header>");

        // Regions give each helper its own sequence-number space, so helpers can number from 0
        // without clashing with the caller.
        builder.OpenRegion(6);
        BuildProjectStrip(builder);
        builder.CloseRegion();

        // Shown above the workspace. LoadWbsAsync clears this message on every reload, but keeps
        // statusMessage.
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "fpm-wbs-message fpm-wbs-message-error");
            builder.AddContent(9, errorMessage);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(statusMessage))
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "fpm-wbs-message fpm-wbs-message-success");
            builder.AddContent(12, statusMessage);
            builder.CloseElement();
        }

        // With no project selected, only the project strip and the messages are drawn.
        if (selectedProjectId > 0)
        {
            builder.OpenRegion(13);
            BuildWorkspace(builder);
            builder.CloseRegion();
        }

        // The menu is drawn only while its row still exists. If a reload removes that row, the
        // menu disappears even though contextMenuOpen is still true.
        if (contextMenuOpen && ContextRow is { } contextRow)
        {
            builder.OpenRegion(14);
            BuildContextMenu(builder, contextRow);
            builder.CloseRegion();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Project picker, archived toggle and planned dates. Only the picker and the toggle trigger a
    /// reload.
    /// </summary>
    private void BuildProjectStrip(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "fpm-wbs-project-strip");
        builder.AddAttribute(2, "aria-label", "Project selection");

        builder.OpenElement(3, "label");
        builder.AddMarkupContent(4, "<span>Project</span>\n");
        builder.OpenElement(5, "select");
        // The value is set one way. ProjectChangedAsync parses the chosen option and writes
        // selectedProjectId itself.
        builder.AddAttribute(6, "value", selectedProjectId);
        builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ProjectChangedAsync));
        builder.OpenElement(8, "option");
        builder.AddAttribute(9, "value", "0");
        builder.AddContent(10, "Select project");
        builder.CloseElement();
        // Option values are project ids. The "0" option above maps to no selection.
        foreach (Project project in projects)
        {
            builder.OpenElement(11, "option");
            builder.AddAttribute(12, "value", project.Id);
            builder.AddContent(13, project.ProjectNumber);
            builder.AddContent(14, " - ");
            builder.AddContent(15, project.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "label");
        builder.AddAttribute(17, "class", "fpm-wbs-check");
        // ValueChanged reloads the WBS through IncludeArchivedChangedAsync, so switching the
        // toggle discards unsaved edits in the grid.
        builder.OpenComponent<InputCheckbox>(18);
        builder.AddComponentParameter(19, "Value", includeArchived);
        builder.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<bool>(this, IncludeArchivedChangedAsync));
        builder.AddComponentParameter(21, "ValueExpression", (Expression<Func<bool>>)(() => includeArchived));
        builder.CloseComponent();
        builder.AddMarkupContent(22, "\n<span>Show archived</span>");
        builder.CloseElement();

        if (SelectedProject is { } selectedProject)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "fpm-wbs-project-dates");
            builder.AddMarkupContent(25, "<span>Project dates</span>\n");
            builder.OpenElement(26, "strong");
            // Custom date formats use the current culture's month abbreviations, so the text
            // follows the server's culture setting.
            builder.AddContent(27, selectedProject.PlannedStartDate.ToString("dd-MMM-yyyy"));
            builder.AddContent(28, " – ");
            builder.AddContent(29, selectedProject.PlannedFinishDate.ToString("dd-MMM-yyyy"));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Holds the remove confirmation, the empty state or the split table and timeline with the
    /// detail panel, and the command rail.
    /// </summary>
    private void BuildWorkspace(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "fpm-wbs-workspace");
        builder.AddAttribute(2, "style", WorkspaceStyle);

        // The row is looked up again on each render. If the pending row was removed, the
        // confirmation bar disappears by itself.
        if (pendingRemoveRowKey is not null && PendingRemoveRow is { } pendingRow)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "fpm-wbs-remove-confirm");
            builder.AddAttribute(5, "role", "alert");
            builder.OpenElement(6, "div");
            builder.OpenElement(7, "strong");
            builder.AddContent(8, "Remove ");
            builder.AddContent(9, pendingRow.Code);
            builder.AddContent(10, " - ");
            builder.AddContent(11, pendingRow.Name);
            builder.AddContent(12, "?");
            builder.CloseElement();
            builder.AddMarkupContent(13, "\n<span>The complete branch will be archived. Activities remain in the project and become unassigned.</span>");
            builder.CloseElement();
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "type", "button");
            builder.AddAttribute(16, "class", "fpm-wbs-danger-button");
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmRemoveAsync));
            builder.AddContent(18, "Confirm remove");
            builder.CloseElement();
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "class", "secondary-button");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelRemove));
            builder.AddContent(23, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
        }

        // A project with no rows shows only this prompt. The table, timeline, detail panel and
        // command rail appear after the first row is added.
        if (rows.Count == 0)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "fpm-wbs-empty");
            builder.AddMarkupContent(26, "<strong>No WBS items are available for this project.</strong>\n<span>Add a root item to begin the hierarchy.</span>\n");
            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "type", "button");
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRootRow));
            builder.AddContent(30, "Add root WBS");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "fpm-wbs-workspace-layout");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "fpm-wbs-workspace-main");
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "fpm-wbs-split-layout");

            builder.OpenRegion(37);
            BuildTablePane(builder);
            builder.CloseRegion();

            // The splitter only starts the drag. The mousedown default is suppressed so the
            // browser does not also start a text selection.
            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "type", "button");
            builder.AddAttribute(40, "class", "fpm-wbs-vertical-splitter");
            builder.AddAttribute(41, "title", "Drag to resize the WBS table and timeline");
            builder.AddAttribute(42, "aria-label", "Resize WBS table and timeline");
            builder.AddAttribute(43, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, BeginVerticalResizeAsync));
            builder.AddEventPreventDefaultAttribute(44, "onmousedown", true);
            builder.CloseElement();

            builder.OpenRegion(45);
            BuildTimelinePane(builder);
            builder.CloseRegion();

            builder.CloseElement();

            // The same drag pattern for the detail panel height, reported as a client Y
            // coordinate.
            builder.OpenElement(46, "button");
            builder.AddAttribute(47, "type", "button");
            builder.AddAttribute(48, "class", "fpm-wbs-horizontal-splitter");
            builder.AddAttribute(49, "title", "Drag to resize the WBS details panel");
            builder.AddAttribute(50, "aria-label", "Resize WBS details panel");
            builder.AddAttribute(51, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, BeginHorizontalResizeAsync));
            builder.AddEventPreventDefaultAttribute(52, "onmousedown", true);
            builder.CloseElement();

            builder.OpenRegion(53);
            BuildDetailPanel(builder);
            builder.CloseRegion();

            builder.CloseElement();

            // The command rail sits outside the main column, so resizing the detail panel does not
            // change its height.
            builder.OpenRegion(54);
            BuildCommandRail(builder);
            builder.CloseRegion();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The header and the visible rows share LeftContentStyle, so the header scrolls with the rows
    /// and keeps the same minimum width.
    /// </summary>
    private void BuildTablePane(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", "project-wbs-table-pane");
        builder.AddAttribute(2, "class", "fpm-wbs-table-pane");
        builder.AddAttribute(3, "aria-label", "WBS table");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "fpm-wbs-left-grid");
        builder.AddAttribute(6, "style", LeftContentStyle);

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "fpm-wbs-left-header");
        builder.AddAttribute(9, "style", LeftGridTemplateStyle);
        // Sequence numbers repeat on each loop pass, which Blazor allows for repeated content.
        // Without keys, header cells are matched by position.
        foreach (WbsColumnDefinition column in WbsColumns)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "fpm-wbs-header-cell");
            builder.OpenElement(12, "span");
            builder.AddContent(13, column.Label);
            builder.CloseElement();
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "type", "button");
            builder.AddAttribute(16, "class", "fpm-wbs-header-resizer");
            builder.AddAttribute(17, "title", "Drag to resize " + column.Label);
            builder.AddAttribute(18, "aria-label", "Resize " + column.Label + " column");
            // The lambda captures the loop's column, which is a new variable on each pass, so each
            // resizer sends its own key.
            builder.AddAttribute(19, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, eventArgs => BeginColumnResizeAsync(eventArgs, column.Key)));
            builder.AddEventPreventDefaultAttribute(20, "onmousedown", true);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The table pane and the timeline pane both iterate VisibleRows in the same order, so left
        // rows and timeline rows line up one to one.
        foreach (WbsTableRow row in VisibleRows)
        {
            builder.OpenRegion(21);
            BuildTableRow(builder, row);
            builder.CloseRegion();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Emits one grid row whose cells follow WbsColumns order: code with indent and disclosure,
    /// name with badges, activity count, start, finish and duration.
    /// </summary>
    private void BuildTableRow(RenderTreeBuilder builder, WbsTableRow row)
    {
        WbsSummary summary = SummaryFor(row);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", LeftRowClass(row));
        builder.AddAttribute(2, "style", LeftGridTemplateStyle);
        // tabindex 0 lets the row take keyboard focus, so HandleRowKeyDown can receive keys
        // without an input inside the row.
        builder.AddAttribute(3, "tabindex", "0");
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectRow(row)));
        // Double-click goes through BeginEdit, so archived rows ignore it.
        builder.AddAttribute(5, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginEdit(row)));
        builder.AddAttribute(6, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, eventArgs => OpenContextMenuAsync(eventArgs, row)));
        builder.AddEventPreventDefaultAttribute(7, "oncontextmenu", true);
        builder.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, args => HandleRowKeyDown(args, row)));
        // The key is the row's Guid, so Blazor keeps each row's DOM element when rows are moved,
        // indented or inserted.
        builder.SetKey(row.Key);

        // The code cell alone is indented, through a CSS variable set from Level, so the other
        // columns stay aligned.
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "fpm-wbs-code-cell");
        builder.AddAttribute(11, "style", IndentStyle(row));
        // The disclosure button only appears when some row names this one as parent. Leaf rows get
        // a placeholder of the same width, so codes line up across levels.
        if (HasChildren(row))
        {
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "fpm-wbs-disclosure");
            builder.AddAttribute(15, "title", IsCollapsed(row) ? "Expand branch" : "Collapse branch");
            builder.AddAttribute(16, "aria-label", IsCollapsed(row) ? "Expand branch" : "Collapse branch");
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleCollapsed(row)));
            // stopPropagation stops the row's onclick from also firing, so toggling a branch does
            // not change the selection.
            builder.AddEventStopPropagationAttribute(18, "onclick", true);
            if (IsCollapsed(row))
            {
                builder.AddMarkupContent(19, "<svg viewBox=\"0 0 16 16\" aria-hidden=\"true\"><path d=\"M3 6l5 5 5-5\"></path></svg>");
            }
            else
            {
                builder.AddMarkupContent(20, "<svg viewBox=\"0 0 16 16\" aria-hidden=\"true\"><path d=\"M3 10l5-5 5 5\"></path></svg>");
            }
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(21, "<span class=\"fpm-wbs-disclosure-placeholder\"></span>");
        }

        builder.AddMarkupContent(22, "<span class=\"fpm-wbs-folder\" aria-hidden=\"true\"></span>");
        // Inputs replace the text only on the row being edited. Each keystroke writes back through
        // CodeChanged or NameChanged, and the value attribute is set one way.
        if (IsEditing(row))
        {
            builder.OpenElement(23, "input");
            builder.AddAttribute(24, "class", "fpm-wbs-inline-input fpm-wbs-code-input");
            builder.AddAttribute(25, "value", row.Code);
            builder.AddAttribute(26, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => CodeChanged(row, args)));
            // Clicks in the inline input must not reach the row handler, or the row would be
            // selected again while editing.
            builder.AddEventStopPropagationAttribute(27, "onclick", true);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "fpm-wbs-code-text");
            builder.AddAttribute(30, "title", row.Code);
            builder.AddContent(31, row.Code);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "fpm-wbs-name-cell");
        if (IsEditing(row))
        {
            builder.OpenElement(34, "input");
            builder.AddAttribute(35, "class", "fpm-wbs-inline-input");
            builder.AddAttribute(36, "value", row.Name);
            builder.AddAttribute(37, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => NameChanged(row, args)));
            builder.AddEventStopPropagationAttribute(38, "onclick", true);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(39, "span");
            // The description is shown only as a tooltip over the name.
            builder.AddAttribute(40, "title", row.Description);
            builder.AddContent(41, row.Name);
            builder.CloseElement();
        }

        if (row.IsArchived)
        {
            builder.AddMarkupContent(42, "<span class=\"fpm-wbs-archived-badge\">Archived</span>");
        }

        // The badge tooltip joins this row's errors with spaces, the same text the detail panel
        // shows.
        if (row.Errors.Count > 0)
        {
            builder.OpenElement(43, "span");
            builder.AddAttribute(44, "class", "fpm-wbs-error-badge");
            builder.AddAttribute(45, "title", RowErrorTitle(row));
            builder.AddContent(46, "!");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Activity count, dates and duration come from the rolled-up summary, so a branch shows
        // the totals of its whole subtree.
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "fpm-wbs-number-cell");
        builder.AddContent(49, summary.ActivityCount);
        builder.CloseElement();

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "fpm-wbs-date-cell");
        builder.AddContent(52, FormatDate(summary.Start));
        builder.CloseElement();

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "fpm-wbs-date-cell");
        builder.AddContent(55, FormatDate(summary.Finish));
        builder.CloseElement();

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "fpm-wbs-duration-cell");
        builder.AddContent(58, FormatDuration(summary));
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Draws the year and month header, the month grid lines and one row per visible table row, all
    /// placed with absolute pixel offsets from timelineStart.
    /// </summary>
    private void BuildTimelinePane(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", "project-wbs-timeline-pane");
        builder.AddAttribute(2, "class", "fpm-wbs-timeline-pane");
        builder.AddAttribute(3, "aria-label", "WBS timeline");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "fpm-wbs-timeline-canvas");
        builder.AddAttribute(6, "style", TimelineCanvasStyle);

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "fpm-wbs-timeline-header");
        // Year bands span their months, so a year cut off at the start or end of the range is
        // drawn narrower.
        foreach (TimelineYear year in TimelineYears)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "fpm-wbs-timeline-year");
            builder.AddAttribute(11, "style", TimelineYearStyle(year));
            builder.AddContent(12, year.Year);
            builder.CloseElement();
        }

        foreach (TimelineMonth month in TimelineMonths)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "fpm-wbs-timeline-month");
            builder.AddAttribute(15, "style", TimelineMonthStyle(month));
            builder.OpenElement(16, "span");
            // Month names use the current culture's abbreviations, and the two-digit year sits
            // underneath.
            builder.AddContent(17, month.Start.ToString("MMM"));
            builder.CloseElement();
            builder.OpenElement(18, "small");
            builder.AddContent(19, month.Start.ToString("yy"));
            builder.CloseElement();
            // Every month header carries a resizer, and all of them start the same timescale drag
            // with the current month width.
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "type", "button");
            builder.AddAttribute(22, "class", "fpm-wbs-timescale-resizer");
            builder.AddAttribute(23, "title", "Drag to resize the timescale");
            builder.AddAttribute(24, "aria-label", "Resize WBS timescale");
            builder.AddAttribute(25, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, BeginTimelineScaleResizeAsync));
            builder.AddEventPreventDefaultAttribute(26, "onmousedown", true);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // One line per month start, plus a closing marker at the end of the canvas.
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "fpm-wbs-timeline-grid-lines");
        builder.AddAttribute(29, "aria-hidden", "true");
        foreach (TimelineMonth month in TimelineMonths)
        {
            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "style", TimelineGridLineStyle(month));
            builder.CloseElement();
        }
        builder.AddMarkupContent(32, "<span class=\"fpm-wbs-timeline-grid-end\"></span>");
        builder.CloseElement();

        foreach (WbsTableRow row in VisibleRows)
        {
            builder.OpenRegion(33);
            BuildTimelineRow(builder, row);
            builder.CloseRegion();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Timeline rows are keyed with the same Guid as their table rows, so both panes keep matching
    /// elements when rows move.
    /// </summary>
    private void BuildTimelineRow(RenderTreeBuilder builder, WbsTableRow row)
    {
        WbsSummary summary = SummaryFor(row);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", TimelineRowClass(row));
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectRow(row)));
        builder.AddAttribute(3, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, eventArgs => OpenContextMenuAsync(eventArgs, row)));
        builder.AddEventPreventDefaultAttribute(4, "oncontextmenu", true);
        builder.SetKey(row.Key);
        // Only rows with both dates draw a bar. A branch gets dates from any descendant that has
        // activities.
        if (summary.Start is not null && summary.Finish is not null)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "fpm-wbs-summary-bar");
            builder.AddAttribute(7, "style", TimelineBarStyle(summary));
            builder.AddAttribute(8, "title", TimelineBarTitle(row, summary));
            builder.OpenElement(9, "span");
            builder.AddContent(10, summary.DurationDays);
            builder.AddContent(11, "d");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Shows the selected row's fields, its rolled-up summary, its errors and its notes panel. The
    /// inputs are disabled unless this row is the one being edited.
    /// </summary>
    private void BuildDetailPanel(RenderTreeBuilder builder)
    {
        WbsTableRow? selected = SelectedRow();
        if (selected is null)
        {
            builder.AddMarkupContent(0, "<div class=\"fpm-wbs-detail-panel fpm-wbs-detail-empty\">Select a WBS item to view its details and notes.</div>");
            return;
        }

        WbsSummary summary = SummaryFor(selected);
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "fpm-wbs-detail-panel workspace-notes-layout");
        // These data attributes are what facadePmWorkspaceNotes.initialize is pointed at after
        // each render. The storage key is passed to script unchanged.
        builder.AddAttribute(3, "data-workspace-notes-layout");
        builder.AddAttribute(4, "data-notes-storage-key", "facadepm.wbs.notes.width");

        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "class", "workspace-notes-primary");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "fpm-wbs-detail-header");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "fpm-wbs-detail-title");
        builder.OpenElement(11, "strong");
        builder.AddContent(12, selected.Code);
        builder.AddContent(13, " - ");
        builder.AddContent(14, selected.Name);
        builder.CloseElement();
        builder.OpenElement(15, "span");
        builder.AddContent(16, "Level ");
        // Level is zero-based, so a root shows as "Level 1".
        builder.AddContent(17, selected.Level + 1);
        builder.AddContent(18, " · ");
        builder.AddContent(19, RowStatus(selected));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "fpm-wbs-detail-actions");
        // The button switches between ending the edit and starting one for the selected row.
        if (IsEditing(selected))
        {
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "type", "button");
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EndEditing));
            builder.AddContent(25, "Done editing");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "type", "button");
            // Archived rows cannot be edited, and BeginEdit also ignores them, so they stay
            // read-only even when reached another way.
            builder.AddAttribute(28, "disabled", selected.IsArchived);
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BeginEditSelected));
            builder.AddContent(30, "Edit details");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "fpm-wbs-detail-body");

        builder.OpenElement(33, "label");
        builder.AddMarkupContent(34, "<span>WBS code</span>\n");
        builder.OpenElement(35, "input");
        builder.AddAttribute(36, "value", selected.Code);
        // Detail inputs write to the same row object as the inline inputs, so both views show the
        // same edits right away.
        builder.AddAttribute(37, "disabled", !IsEditing(selected));
        builder.AddAttribute(38, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => CodeChanged(selected, args)));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(39, "label");
        builder.AddAttribute(40, "class", "fpm-wbs-detail-name");
        builder.AddMarkupContent(41, "<span>WBS name</span>\n");
        builder.OpenElement(42, "input");
        builder.AddAttribute(43, "value", selected.Name);
        builder.AddAttribute(44, "disabled", !IsEditing(selected));
        builder.AddAttribute(45, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => NameChanged(selected, args)));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(46, "label");
        builder.AddAttribute(47, "class", "fpm-wbs-detail-small");
        builder.AddMarkupContent(48, "<span>Sort order</span>\n");
        builder.OpenElement(49, "input");
        builder.AddAttribute(50, "type", "number");
        // A typed sort order lasts only until the next add, move, indent, outdent or save, because
        // those renumber from list order.
        builder.AddAttribute(51, "value", selected.SortOrder);
        builder.AddAttribute(52, "disabled", !IsEditing(selected));
        builder.AddAttribute(53, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => SortChanged(selected, args)));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(54, "label");
        builder.AddAttribute(55, "class", "fpm-wbs-check fpm-wbs-detail-check");
        builder.OpenElement(56, "input");
        builder.AddAttribute(57, "type", "checkbox");
        // Unchecking lets RecalculateTable replace an unsaved row's code with the next automatic
        // number. Saved rows keep their code either way.
        builder.AddAttribute(58, "checked", selected.ManualCode);
        builder.AddAttribute(59, "disabled", !IsEditing(selected));
        builder.AddAttribute(60, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => ManualChanged(selected, args)));
        builder.CloseElement();
        builder.AddMarkupContent(61, "\n<span>Manual WBS code</span>");
        builder.CloseElement();

        builder.OpenElement(62, "label");
        builder.AddAttribute(63, "class", "fpm-wbs-detail-notes");
        builder.AddMarkupContent(64, "<span>Notes / description</span>\n");
        builder.OpenElement(65, "textarea");
        builder.AddAttribute(66, "value", selected.Description);
        builder.AddAttribute(67, "placeholder", "Add notes or a description for the selected WBS item");
        builder.AddAttribute(68, "disabled", !IsEditing(selected));
        builder.AddAttribute(69, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => DescriptionChanged(selected, args)));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "fpm-wbs-detail-summary");
        builder.AddAttribute(72, "aria-label", "Selected WBS summary");
        // Each item uses its own region, so AddSummaryItem can number from 0 four times over.
        AddSummaryItem(builder, 73, summary.ActivityCount.ToString(), " activities");
        AddSummaryItem(builder, 74, FormatDate(summary.Start), " start");
        AddSummaryItem(builder, 75, FormatDate(summary.Finish), " finish");
        AddSummaryItem(builder, 76, FormatDuration(summary), " duration");
        builder.CloseElement();

        if (selected.Errors.Count > 0)
        {
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "fpm-wbs-detail-errors");
            builder.AddContent(79, string.Join(" ", selected.Errors));
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(80, "<div class=\"workspace-notes-vertical-splitter\" data-workspace-notes-splitter role=\"separator\" aria-orientation=\"vertical\" title=\"Drag to resize WBS details and notes\"><span></span></div>");
        // Notes are scoped to a database id. An unsaved row has no id, so it shows a placeholder
        // instead.
        if (selected.Id is > 0)
        {
            // Only a saved row reaches this branch, and its database id becomes ScopeId under the
            // "wbs" scope.
            builder.OpenComponent<ScopedNotesPanel>(81);
            builder.AddComponentParameter(82, "Scope", "wbs");
            builder.AddComponentParameter(83, "ScopeId", selected.Id.Value);
            builder.AddComponentParameter(84, "Title", "WBS notes");
            builder.CloseComponent();
        }
        else
        {
            builder.AddMarkupContent(85, "<section class=\"scoped-notes-panel\"><p class=\"empty-state compact\">Save this WBS item before posting notes.</p></section>");
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The region lets each call reuse sequences 0 to 3 under the caller's single sequence number.
    /// </summary>
    private static void AddSummaryItem(RenderTreeBuilder builder, int sequence, string value, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.OpenElement(1, "strong");
        builder.AddContent(2, value);
        builder.CloseElement();
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void BuildCommandRail(RenderTreeBuilder builder)
    {
        // SelectedRow() does a linear search on each call. It is called several times per render
        // here.
        bool noEditableSelection = SelectedRow() is null || SelectedRow()!.IsArchived;
        // Branch commands need a selected row that has at least one child row.
        bool noBranchSelection = SelectedRow() is null || !HasChildren(SelectedRow()!);

        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "fpm-wbs-command-rail");
        builder.AddAttribute(2, "aria-label", "WBS commands");

        // Always enabled. A root row needs no selection.
        AddCommandButton(builder, 3, "Add root WBS", null, false, EventCallback.Factory.Create<MouseEventArgs>(this, AddRootRow),
            "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M4 7h6l2 2h8v10H4z\"></path><path d=\"M12 12v5M9.5 14.5h5\"></path></svg>");
        // Add child and add sibling share the same guard as edit and remove: a selected row that
        // is not archived.
        AddCommandButton(builder, 4, "Add child WBS", null, noEditableSelection, EventCallback.Factory.Create<MouseEventArgs>(this, AddChildRow),
            "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M5 5v6h6M11 11v6h5\"></path><path d=\"M16 14v6M13 17h6\"></path></svg>");
        AddCommandButton(builder, 5, "Add sibling WBS", null, noEditableSelection, EventCallback.Factory.Create<MouseEventArgs>(this, AddSiblingRow),
            "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M5 6h7M5 12h7M5 18h7\"></path><path d=\"M18 10v8M14 14h8\"></path></svg>");
        builder.AddMarkupContent(6, "<span class=\"fpm-wbs-command-separator\"></span>");
        AddCommandButton(builder, 7, "Edit selected WBS", null, noEditableSelection, EventCallback.Factory.Create<MouseEventArgs>(this, BeginEditSelected),
            "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M4 20h4l11-11-4-4L4 16z\"></path><path d=\"M13.5 6.5l4 4\"></path></svg>");
        AddCommandButton(builder, 8, "Remove selected WBS branch", "fpm-wbs-command-danger", noEditableSelection, EventCallback.Factory.Create<MouseEventArgs>(this, RequestRemoveSelected),
            "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M5 7h14M9 7V4h6v3M8 7l1 13h6l1-13\"></path><path d=\"M10 11v5M14 11v5\"></path></svg>");
        builder.AddMarkupContent(9, "<span class=\"fpm-wbs-command-separator\"></span>");
        // These guards run the same sibling checks as the handlers, so a disabled button matches a
        // handler that would do nothing.
        AddCommandButton(builder, 10, "Move selected branch up", null, !CanMoveSelected(-1), EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveSelected(-1)),
            "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M12 19V5M6 11l6-6 6 6\"></path></svg>");
        AddCommandButton(builder, 11, "Move selected branch down", null, !CanMoveSelected(1), EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveSelected(1)),
            "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M12 5v14M6 13l6 6 6-6\"></path></svg>");
        AddCommandButton(builder, 12, "Indent selected branch", null, !CanIndentSelected(), EventCallback.Factory.Create<MouseEventArgs>(this, IndentSelected),
            "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M4 6h12M4 12h8M4 18h12\"></path><path d=\"M15 9l4 3-4 3\"></path></svg>");
        AddCommandButton(builder, 13, "Outdent selected branch", null, !CanOutdentSelected(), EventCallback.Factory.Create<MouseEventArgs>(this, OutdentSelected),
            "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M8 6h12M12 12h8M8 18h12\"></path><path d=\"M9 9l-4 3 4 3\"></path></svg>");
        builder.AddMarkupContent(14, "<span class=\"fpm-wbs-command-separator\"></span>");
        // Expand and collapse for the selected branch are disabled on leaf rows, where neither
        // would change anything.
        AddCommandButton(builder, 15, "Expand selected branch", null, noBranchSelection, EventCallback.Factory.Create<MouseEventArgs>(this, ExpandSelectedBranch),
            "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M7 9l5 5 5-5\"></path><path d=\"M7 4l5 5 5-5\"></path></svg>");
        AddCommandButton(builder, 16, "Collapse selected branch", null, noBranchSelection, EventCallback.Factory.Create<MouseEventArgs>(this, CollapseSelectedBranch),
            "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M7 15l5-5 5 5\"></path><path d=\"M7 20l5-5 5 5\"></path></svg>");
        AddCommandButton(builder, 17, "Expand all branches", null, false, EventCallback.Factory.Create<MouseEventArgs>(this, ExpandAll),
            "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M5 7h14M5 12h14M5 17h14\"></path><path d=\"M9 4l3 3 3-3M9 14l3 3 3-3\"></path></svg>");
        AddCommandButton(builder, 18, "Collapse all branches", null, false, EventCallback.Factory.Create<MouseEventArgs>(this, CollapseAll),
            "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M5 7h14M5 12h14M5 17h14\"></path><path d=\"M9 10l3-3 3 3M9 20l3-3 3 3\"></path></svg>");
        builder.AddMarkupContent(19, "<span class=\"fpm-wbs-command-spacer\"></span>");
        // Save is always enabled. SaveTableAsync does its own validation and reports errors
        // through errorMessage.
        AddCommandButton(builder, 20, "Save all WBS changes", "fpm-wbs-command-save", false, EventCallback.Factory.Create<MouseEventArgs>(this, SaveTableAsync),
            "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M5 12l4 4L19 6\"></path></svg>");

        builder.CloseElement();
    }

    /// <summary>
    /// A null cssClass and a false disabled value both leave the attribute out of the rendered
    /// button.
    /// </summary>
    private static void AddCommandButton(RenderTreeBuilder builder, int sequence, string title, string? cssClass, bool disabled, EventCallback<MouseEventArgs> onClick, string icon)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", cssClass);
        builder.AddAttribute(3, "title", title);
        builder.AddAttribute(4, "aria-label", title);
        builder.AddAttribute(5, "disabled", disabled);
        builder.AddAttribute(6, "onclick", onClick);
        builder.AddMarkupContent(7, icon);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// OpenContextMenuAsync selects the clicked row first, so the move, indent and outdent guards
    /// below, which read the selected row, refer to the same row as contextRow.
    /// </summary>
    private void BuildContextMenu(RenderTreeBuilder builder, WbsTableRow contextRow)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", "project-wbs-context-menu");
        builder.AddAttribute(2, "class", "fpm-wbs-context-menu");
        // double.ToString() uses the current culture. In a culture whose decimal separator is a
        // comma, the left and top values would not be valid CSS.
        builder.AddAttribute(3, "style", "left:" + contextMenuX.ToString(CultureInfo.InvariantCulture) + "px;top:" + contextMenuY.ToString(CultureInfo.InvariantCulture) + "px;");
        // The menu is positioned by the coordinates above, first the raw click point and then the
        // adjusted one from script.
        builder.AddAttribute(4, "role", "menu");
        // Clicks inside the menu do not bubble to handlers on ancestor elements.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "fpm-wbs-context-title");
        builder.AddContent(8, contextRow.Code);
        builder.AddContent(9, " - ");
        builder.AddContent(10, contextRow.Name);
        builder.CloseElement();

        // Each handler closes the menu first and then runs the matching command on the selected
        // row.
        AddMenuItem(builder, 11, "Add root WBS", null, false, EventCallback.Factory.Create<MouseEventArgs>(this, ContextAddRoot));
        AddMenuItem(builder, 12, "Add child", null, contextRow.IsArchived, EventCallback.Factory.Create<MouseEventArgs>(this, ContextAddChild));
        AddMenuItem(builder, 13, "Add sibling", null, contextRow.IsArchived, EventCallback.Factory.Create<MouseEventArgs>(this, ContextAddSibling));
        builder.AddMarkupContent(14, "<span></span>");
        AddMenuItem(builder, 15, "Edit code, name and details", null, contextRow.IsArchived, EventCallback.Factory.Create<MouseEventArgs>(this, ContextEdit));
        AddMenuItem(builder, 16, "Remove branch…", "fpm-wbs-context-danger", contextRow.IsArchived, EventCallback.Factory.Create<MouseEventArgs>(this, ContextRemove));
        builder.AddMarkupContent(17, "<span></span>");
        AddMenuItem(builder, 18, "Move up", null, !CanMoveSelected(-1), EventCallback.Factory.Create<MouseEventArgs>(this, ContextMoveUp));
        AddMenuItem(builder, 19, "Move down", null, !CanMoveSelected(1), EventCallback.Factory.Create<MouseEventArgs>(this, ContextMoveDown));
        AddMenuItem(builder, 20, "Indent", null, !CanIndentSelected(), EventCallback.Factory.Create<MouseEventArgs>(this, ContextIndent));
        AddMenuItem(builder, 21, "Outdent", null, !CanOutdentSelected(), EventCallback.Factory.Create<MouseEventArgs>(this, ContextOutdent));
        builder.AddMarkupContent(22, "<span></span>");
        AddMenuItem(builder, 23, "Expand branch", null, !HasChildren(contextRow), EventCallback.Factory.Create<MouseEventArgs>(this, ContextExpandBranch));
        AddMenuItem(builder, 24, "Collapse branch", null, !HasChildren(contextRow), EventCallback.Factory.Create<MouseEventArgs>(this, ContextCollapseBranch));
        AddMenuItem(builder, 25, "Expand all", null, false, EventCallback.Factory.Create<MouseEventArgs>(this, ContextExpandAll));
        AddMenuItem(builder, 26, "Collapse all", null, false, EventCallback.Factory.Create<MouseEventArgs>(this, ContextCollapseAll));
        builder.AddMarkupContent(27, "<span></span>");
        AddMenuItem(builder, 28, "Save all", null, false, EventCallback.Factory.Create<MouseEventArgs>(this, ContextSaveAsync));

        builder.CloseElement();
    }

    /// <summary>
    /// Same region pattern as AddCommandButton, but the label is text and the role is menuitem.
    /// </summary>
    private static void AddMenuItem(RenderTreeBuilder builder, int sequence, string label, string? cssClass, bool disabled, EventCallback<MouseEventArgs> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "role", "menuitem");
        builder.AddAttribute(3, "class", cssClass);
        builder.AddAttribute(4, "disabled", disabled);
        builder.AddAttribute(5, "onclick", onClick);
        builder.AddContent(6, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// A short-lived context from the factory is used, because a Blazor Server circuit must not
    /// share one context across concurrent events.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await using FacadePmDbContext db = await DbFactory.CreateDbContextAsync();
        // The list is loaded once, untracked, and ordered by project number for the picker.
        projects = await db.Projects.AsNoTracking().Where(project => !project.IsArchived).OrderBy(project => project.ProjectNumber).ToListAsync();
    }

    /// <summary>
    /// On the first render, saved layout is loaded from JS before the page registers for callbacks.
    /// StateHasChanged then redraws with those widths.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The reference must exist before getLayoutPreferences and initialize run, because
        // initialize receives it and later drags pass it back.
        if (firstRender)
        {
            dotNetReference = DotNetObjectReference.Create(this);
            // A null result keeps the default sizes, since ApplyLayoutPreferences returns at once
            // on null.
            WbsLayoutPreferences? preferences = await JS.InvokeAsync<WbsLayoutPreferences?>("facadePmProjectWbs.getLayoutPreferences");
            ApplyLayoutPreferences(preferences);
            await JS.InvokeVoidAsync("facadePmProjectWbs.initialize", dotNetReference);
            jsInitialized = true;
            // Forces a second render with the loaded widths. That render reaches the jsInitialized
            // block below.
            StateHasChanged();
        }

        // Runs after every render, because new or moved rows need scroll sync and the notes
        // splitter rewired.
        if (jsInitialized)
        {
            // Runs after every render once initialized, including renders caused only by drag
            // updates.
            await JS.InvokeVoidAsync("facadePmProjectWbs.refreshScrollSync");
            await JS.InvokeVoidAsync("facadePmWorkspaceNotes.initialize", "[data-workspace-notes-layout]");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The circuit may already be gone when the component is disposed, so a disconnected JS
        // runtime is ignored.
        try { await JS.InvokeVoidAsync("facadePmProjectWbs.dispose"); } catch (JSDisconnectedException) { } catch (InvalidOperationException) { }
        // Released after the dispose call, so script no longer holds a live reference when the
        // .NET object goes away.
        dotNetReference?.Dispose();
    }

    /// <summary>
    /// Changing project resets selection, editing, pending removal, the context menu and collapse
    /// state before loading, so no key from the old project survives.
    /// </summary>
    private async Task ProjectChangedAsync(ChangeEventArgs args)
    {
        // Any value that does not parse becomes 0, which is the "Select project" option and hides
        // the workspace.
        selectedProjectId = int.TryParse(args.Value?.ToString(), out int value) ? value : 0;
        selectedRowKey = null;
        editingRowKey = null;
        pendingRemoveRowKey = null;
        contextMenuOpen = false;
        contextRowKey = null;
        collapsedRowKeys.Clear();
        await LoadWbsAsync();
    }

    private async Task IncludeArchivedChangedAsync(bool value)
    {
        includeArchived = value;
        await LoadWbsAsync();
    }

    /// <summary>
    /// Loads nodes through the service and activities through a separate factory context. Both are
    /// untracked snapshots of the database at load time.
    /// </summary>
    private async Task LoadWbsAsync()
    {
        // Only the error is cleared. A status set just before this call, such as after a save or
        // archive, stays visible after the reload.
        errorMessage = null;
        if (selectedProjectId <= 0)
        {
            wbsNodes = new();
            projectActivities = new();
            rows = new();
            summaries = new();
            return;
        }

        // Nodes follow the archived toggle, but activities always exclude archived ones, so
        // archived activities never count in the summaries.
        wbsNodes = (await WbsService.ListAsync(selectedProjectId, includeArchived)).ToList();
        await using FacadePmDbContext db = await DbFactory.CreateDbContextAsync();
        projectActivities = await db.FacadeActivities.AsNoTracking()
            .Where(activity => activity.ProjectId == selectedProjectId && !activity.IsArchived)
            .ToListAsync();
        // LoadTableRows replaces every row object, so any unsaved in-memory edits are dropped
        // here.
        LoadTableRows();
    }

    /// <summary>
    /// Rebuilds rows from wbsNodes in depth-first order, links each row to its parent by Guid, then
    /// recalculates and restores the selection by database id.
    /// </summary>
    private void LoadTableRows()
    {
        // The selected row's database id is read before the rows are rebuilt, because the new rows
        // get new Guid keys.
        int? previousSelectionId = SelectedRow()?.Id;
        // Maps node id to the row just built, so a child can find its parent's Guid in one lookup.
        Dictionary<int, WbsTableRow> byId = new();
        rows = new();
        foreach (ProjectWbsNode node in OrderedNodes)
        {
            // Saved codes are copied as they are. Because Id is set, RecalculateTable never
            // renumbers these rows and only uses their suffixes to advance the counters.
            WbsTableRow row = new()
            {
                Id = node.Id,
                ParentId = node.ParentId,
                Code = node.Code,
                ManualCode = node.ManualCode,
                Name = node.Name,
                Description = node.Description,
                SortOrder = node.SortOrder,
                IsArchived = node.IsArchived
            };
            // This works only because Flatten yields parents before their children.
            if (node.ParentId is int parentId && byId.TryGetValue(parentId, out WbsTableRow? parent))
            {
                row.ParentKey = parent.Key;
            }

            byId[node.Id] = row;
            rows.Add(row);
        }

        // Collapse state is keyed by Guids that no longer exist after a reload, so it is cleared.
        // Every reload therefore expands the whole tree.
        collapsedRowKeys.Clear();
        // Levels, errors, summaries and the timeline must exist before the first render of the new
        // rows.
        RecalculateTable();
        // Falls back to null when the previous row is gone, for example after it was archived and
        // archived rows are hidden.
        selectedRowKey = previousSelectionId is null
            ? rows.FirstOrDefault()?.Key
            : rows.FirstOrDefault(row => row.Id == previousSelectionId)?.Key;
        // Editing, pending removal and the context menu refer to row keys that no longer exist, so
        // they are reset.
        editingRowKey = null;
        pendingRemoveRowKey = null;
        contextMenuOpen = false;
        contextRowKey = null;
    }

    /// <summary>
    /// Appending at the end of the list keeps depth-first order, because a new root follows the
    /// last root's whole subtree. RecalculateTable then gives it the next root number.
    /// </summary>
    private void AddRootRow()
    {
        WbsTableRow row = NewRow(null);
        rows.Add(row);
        NormalizeSortOrders();
        SelectAndEdit(row);
        RecalculateTable();
    }

    /// <summary>
    /// With nothing selected this falls back to adding a root, although the command buttons are
    /// disabled in that case.
    /// </summary>
    private void AddChildRow()
    {
        WbsTableRow? selected = SelectedRow();
        if (selected is null)
        {
            AddRootRow();
            return;
        }

        if (selected.IsArchived)
        {
            errorMessage = "Archived WBS items cannot receive new children.";
            return;
        }

        // The new child takes the selected row's Guid as parent, so this works for unsaved parents
        // that have no database id yet.
        WbsTableRow child = NewRow(selected.Key);
        // The child goes after the selected row's last descendant, so the list stays in
        // depth-first order.
        rows.Insert(SubtreeEndIndex(selected), child);
        // The parent is expanded so the new child, which is also selected for editing, is visible.
        collapsedRowKeys.Remove(selected.Key);
        // Renumbering makes the new child the last of the selected row's children.
        NormalizeSortOrders();
        SelectAndEdit(child);
        RecalculateTable();
    }

    /// <summary>
    /// The sibling is inserted right after the selected row's subtree with the same parent key, so
    /// it lands next to the selected row rather than at the end of the parent's children. A sibling
    /// of a root is another root.
    /// </summary>
    private void AddSiblingRow()
    {
        WbsTableRow? selected = SelectedRow();
        if (selected is null)
        {
            AddRootRow();
            return;
        }

        if (selected.IsArchived)
        {
            errorMessage = "Archived WBS items cannot be used as an insertion point.";
            return;
        }

        WbsTableRow sibling = NewRow(selected.ParentKey);
        rows.Insert(SubtreeEndIndex(selected), sibling);
        NormalizeSortOrders();
        SelectAndEdit(sibling);
        RecalculateTable();
    }

    /// <summary>
    /// New rows have no Id and an empty code. RecalculateTable gives them an automatic code because
    /// ManualCode is false. The placeholder name keeps them from failing the name check at once.
    /// </summary>
    private WbsTableRow NewRow(Guid? parentKey)
    {
        return new WbsTableRow
        {
            ParentKey = parentKey,
            SortOrder = NextSortForParent(parentKey),
            ManualCode = false,
            Name = "New WBS item"
        };
    }

    /// <summary>
    /// Unlike BeginEdit, this does not check IsArchived. Its only callers pass rows they have just
    /// created.
    /// </summary>
    private void SelectAndEdit(WbsTableRow row)
    {
        selectedRowKey = row.Key;
        editingRowKey = row.Key;
        pendingRemoveRowKey = null;
    }

    private void BeginEditSelected()
    {
        WbsTableRow? selected = SelectedRow();
        if (selected is not null)
        {
            BeginEdit(selected);
        }
    }

    /// <summary>
    /// Entering edit mode also selects the row and cancels any pending removal, so the confirmation
    /// bar never stays up during an edit.
    /// </summary>
    private void BeginEdit(WbsTableRow row)
    {
        if (row.IsArchived)
        {
            return;
        }

        selectedRowKey = row.Key;
        editingRowKey = row.Key;
        pendingRemoveRowKey = null;
    }

    /// <summary>
    /// Edits are already on the row object, so ending the edit only hides the inputs and saves
    /// nothing.
    /// </summary>
    private void EndEditing()
    {
        editingRowKey = null;
    }

    /// <summary>
    /// Only sets the pending key. Nothing is removed until ConfirmRemoveAsync runs.
    /// </summary>
    private void RequestRemoveSelected()
    {
        WbsTableRow? selected = SelectedRow();
        if (selected is not null && !selected.IsArchived)
        {
            pendingRemoveRowKey = selected.Key;
        }
    }

    private void CancelRemove()
    {
        pendingRemoveRowKey = null;
    }

    /// <summary>
    /// Saved branches are archived in the database and the table is reloaded. Unsaved branches are
    /// only removed from memory. Other unsaved edits are lost in the reload.
    /// </summary>
    private async Task ConfirmRemoveAsync()
    {
        // A null pending row means the key went stale, for example after a reload, so there is
        // nothing to confirm.
        WbsTableRow? row = PendingRemoveRow;
        if (row is null)
        {
            return;
        }

        errorMessage = null;
        statusMessage = null;
        try
        {
            // The branch is captured before any change, because SubtreeRows is lazy and depends on
            // the current order of rows.
            List<WbsTableRow> branch = SubtreeRows(row).ToList();
            // The service refuses when programme lines are linked to the branch, and its exception
            // message ends up in errorMessage below. Only InvalidOperationException is caught
            // here, so any other failure propagates out of the handler.
            if (row.Id is int existingId)
            {
                int removedCount = await WbsService.ArchiveSubtreeAsync(existingId);
                statusMessage = $"Removed {removedCount} WBS item{(removedCount == 1 ? string.Empty : "s")}. Activities were retained and moved to Unassigned.";
                await LoadWbsAsync();
            }
            else
            {
                // WbsTableRow does not override equality, so Contains matches the exact row
                // objects captured in branch.
                rows.RemoveAll(candidate => branch.Contains(candidate));
                // The selection moves to the first remaining row, or to none if the list is now
                // empty.
                selectedRowKey = rows.FirstOrDefault()?.Key;
                editingRowKey = null;
                pendingRemoveRowKey = null;
                NormalizeSortOrders();
                RecalculateTable();
                statusMessage = "Unsaved WBS branch removed.";
            }
        }
        catch (InvalidOperationException exception)
        {
            errorMessage = exception.Message;
        }
    }

    /// <summary>
    /// Movement is among siblings only. direction is -1 for up and +1 for down.
    /// </summary>
    private bool CanMoveSelected(int direction)
    {
        // Siblings are collected in list order, which is also display order. Up needs a sibling
        // before the row and down needs one after it. For example, the first of three siblings can
        // move down but not up.
        WbsTableRow? selected = SelectedRow();
        if (selected is null || selected.IsArchived)
        {
            return false;
        }

        List<WbsTableRow> siblings = rows.Where(row => row.ParentKey == selected.ParentKey).ToList();
        int index = siblings.IndexOf(selected);
        return direction < 0 ? index > 0 : index >= 0 && index < siblings.Count - 1;
    }

    /// <summary>
    /// Swaps the selected subtree with the adjacent sibling's subtree. For example, with A (child
    /// a1) and then B, moving B up removes B, then inserts it at A's index, giving B, A, a1.
    /// </summary>
    private void MoveSelected(int direction)
    {
        WbsTableRow? selected = SelectedRow();
        if (selected is null || !CanMoveSelected(direction))
        {
            return;
        }

        List<WbsTableRow> siblings = rows.Where(row => row.ParentKey == selected.ParentKey).ToList();
        int index = siblings.IndexOf(selected);
        // other is read before the subtree is extracted. Its position is then computed on the list
        // that no longer contains the subtree.
        WbsTableRow other = siblings[index + direction];
        // Removing the subtree first means the insert index below is computed on the list without
        // it.
        List<WbsTableRow> subtree = ExtractSubtree(selected);
        if (direction < 0)
        {
            // Inserting at the other sibling's index places the moved subtree right before it.
            int insertIndex = rows.IndexOf(other);
            rows.InsertRange(insertIndex, subtree);
        }
        else
        {
            // Moving down inserts past the other sibling's last descendant, so the moved subtree
            // follows that whole branch.
            rows.InsertRange(SubtreeEndIndex(other), subtree);
        }

        NormalizeSortOrders();
        RecalculateTable();
    }

    /// <summary>
    /// Indenting makes the row a child of its previous sibling, so the first sibling cannot be
    /// indented.
    /// </summary>
    private bool CanIndentSelected()
    {
        // Same sibling scan as CanMoveSelected. Only position among siblings matters, not how many
        // children the row has.
        WbsTableRow? selected = SelectedRow();
        if (selected is null || selected.IsArchived)
        {
            return false;
        }

        List<WbsTableRow> siblings = rows.Where(row => row.ParentKey == selected.ParentKey).ToList();
        return siblings.IndexOf(selected) > 0;
    }

    /// <summary>
    /// The selected subtree becomes the last child of its previous sibling. For example, siblings A
    /// and B become A with child B, and B's own children move with it one level deeper.
    /// </summary>
    private void IndentSelected()
    {
        WbsTableRow? selected = SelectedRow();
        if (selected is null || !CanIndentSelected())
        {
            return;
        }

        List<WbsTableRow> siblings = rows.Where(row => row.ParentKey == selected.ParentKey).ToList();
        WbsTableRow newParent = siblings[siblings.IndexOf(selected) - 1];
        List<WbsTableRow> subtree = ExtractSubtree(selected);
        // ParentKey changes before insertion so SubtreeEndIndex(newParent) counts the old
        // siblings' descendants correctly, then the subtree is placed as the last child.
        selected.ParentKey = newParent.Key;
        // newParent is expanded so the indented branch stays visible.
        rows.InsertRange(SubtreeEndIndex(newParent), subtree);
        collapsedRowKeys.Remove(newParent.Key);
        NormalizeSortOrders();
        RecalculateTable();
    }

    private bool CanOutdentSelected()
    {
        // A root has no parent, so it cannot be outdented.
        return SelectedRow() is { IsArchived: false } selected && selected.ParentKey is not null;
    }

    /// <summary>
    /// The selected subtree moves up one level and is placed after the old parent's whole subtree.
    /// For example, P with children X and Y becomes P, Y, X when X is outdented, with X now a
    /// sibling of P.
    /// </summary>
    private void OutdentSelected()
    {
        WbsTableRow? selected = SelectedRow();
        if (selected?.ParentKey is not Guid parentKey)
        {
            return;
        }

        WbsTableRow? parent = rows.FirstOrDefault(row => row.Key == parentKey);
        if (parent is null)
        {
            return;
        }

        List<WbsTableRow> subtree = ExtractSubtree(selected);
        selected.ParentKey = parent.ParentKey;
        // The outdented subtree goes right after the old parent's remaining subtree, so it becomes
        // that parent's next sibling.
        rows.InsertRange(SubtreeEndIndex(parent), subtree);
        // Renumbering puts the outdented row right after its old parent among the new siblings.
        NormalizeSortOrders();
        RecalculateTable();
    }

    /// <summary>
    /// Returns the subtree in its original order, so inserting it elsewhere keeps the branch's
    /// internal structure.
    /// </summary>
    private List<WbsTableRow> ExtractSubtree(WbsTableRow root)
    {
        List<WbsTableRow> subtree = SubtreeRows(root).ToList();
        rows.RemoveAll(subtree.Contains);
        return subtree;
    }

    /// <summary>
    /// Depends on rows being in depth-first order. The subtree is the contiguous run of descendants
    /// after the root. Yields nothing when root is not in the list.
    /// </summary>
    private IEnumerable<WbsTableRow> SubtreeRows(WbsTableRow root)
    {
        // Uses reference identity through IndexOf, so a row copy with the same key would not be
        // found.
        int start = rows.IndexOf(root);
        if (start < 0)
        {
            yield break;
        }

        yield return root;
        for (int index = start + 1; index < rows.Count; index++)
        {
            if (!IsDescendantOf(rows[index], root))
            {
                yield break;
            }

            yield return rows[index];
        }
    }

    /// <summary>
    /// Returns the index just past root's last descendant. It returns 0 when root is missing,
    /// because IndexOf gives -1 and the loop does not run.
    /// </summary>
    private int SubtreeEndIndex(WbsTableRow root)
    {
        // For example, in R, c1, c2, S with c1 and c2 under R, this returns 3, the index of S,
        // which is where a new last child of R is inserted.
        int index = rows.IndexOf(root) + 1;
        while (index > 0 && index < rows.Count && IsDescendantOf(rows[index], root))
        {
            index++;
        }

        return Math.Max(index, 0);
    }

    /// <summary>
    /// Renumbers siblings 10, 20, 30, ... in list order, so the list order is what gets persisted.
    /// The key is the parent Guid in "N" format, or "root" for top-level rows.
    /// </summary>
    private void NormalizeSortOrders()
    {
        // Counters are per parent and restart at 10. For example, two roots and three children of
        // the first root get 10 and 20, and 10, 20 and 30.
        Dictionary<string, int> counters = new(StringComparer.Ordinal);
        foreach (WbsTableRow row in rows)
        {
            string parentScope = row.ParentKey?.ToString("N") ?? "root";
            int next = counters.GetValueOrDefault(parentScope) + 10;
            row.SortOrder = next;
            counters[parentScope] = next;
        }
    }

    /// <summary>
    /// HashSet.Add returns false when the key is already there, which is the case where the row has
    /// to be expanded instead.
    /// </summary>
    private void ToggleCollapsed(WbsTableRow row)
    {
        if (!collapsedRowKeys.Add(row.Key))
        {
            collapsedRowKeys.Remove(row.Key);
        }
    }

    private bool IsCollapsed(WbsTableRow row) => collapsedRowKeys.Contains(row.Key);

    /// <summary>
    /// Every call scans all rows. Rendering calls this for each row, so cost grows with the square
    /// of the row count.
    /// </summary>
    private bool HasChildren(WbsTableRow row) => rows.Any(candidate => candidate.ParentKey == row.Key);

    /// <summary>
    /// Walks up through parent keys until it finds a collapsed ancestor or reaches a root. A parent
    /// key with no matching row ends the walk.
    /// </summary>
    private bool HasCollapsedAncestor(WbsTableRow row)
    {
        WbsTableRow? current = row;
        HashSet<Guid> visited = new();
        while (current?.ParentKey is Guid parentKey && visited.Add(current.Key))
        {
            if (collapsedRowKeys.Contains(parentKey))
            {
                return true;
            }

            // visited stops the walk at a parent cycle, which can exist temporarily before
            // ValidateRows reports it.
            current = rows.FirstOrDefault(candidate => candidate.Key == parentKey);
        }

        return false;
    }

    /// <summary>
    /// Clearing the set reveals every row, because visibility depends only on this set.
    /// </summary>
    private void ExpandAll()
    {
        collapsedRowKeys.Clear();
    }

    /// <summary>
    /// Only rows with children are added, so after this only the roots stay visible.
    /// </summary>
    private void CollapseAll()
    {
        collapsedRowKeys.Clear();
        foreach (WbsTableRow row in rows.Where(HasChildren))
        {
            collapsedRowKeys.Add(row.Key);
        }
    }

    /// <summary>
    /// Clears the collapse state of every row in the branch, but a collapsed ancestor above the
    /// selection still hides it.
    /// </summary>
    private void ExpandSelectedBranch()
    {
        WbsTableRow? selected = SelectedRow();
        if (selected is null)
        {
            return;
        }

        foreach (WbsTableRow row in SubtreeRows(selected))
        {
            collapsedRowKeys.Remove(row.Key);
        }
    }

    /// <summary>
    /// Only the selected row is collapsed. Its descendants keep their own state for when it is
    /// expanded again.
    /// </summary>
    private void CollapseSelectedBranch()
    {
        WbsTableRow? selected = SelectedRow();
        if (selected is not null && HasChildren(selected))
        {
            collapsedRowKeys.Add(selected.Key);
        }
    }

    /// <summary>
    /// Normalizing runs first, so the saved SortOrder matches on-screen order and any typed sort
    /// values are overwritten.
    /// </summary>
    private async Task SaveTableAsync()
    {
        // Both messages are cleared so that only the result of this save is shown.
        errorMessage = null;
        statusMessage = null;
        NormalizeSortOrders();
        RecalculateTable();
        // Rows with errors keep their red styling and badges, so the message only points the user
        // back to them.
        if (rows.Any(row => row.Errors.Count > 0))
        {
            errorMessage = "Fix the highlighted WBS items before saving.";
            return;
        }

        try
        {
            // ParentRowIndex indexes the live rows, the same list the requests are built from.
            var liveRows = rows.Where(row => !row.IsArchived).ToList();
            // ParentId is the parent row's database id, or null when the parent is unsaved. In
            // that case ParentRowIndex points at the parent in liveRows. For example, a new parent
            // at live index 2 with a new child sends the child with ParentId null and
            // ParentRowIndex 2, which the service resolves through the navigation.
            var requests = liveRows.Select((row, index) => new ProjectWbsTableRowRequest
            {
                Id = row.Id ?? 0,
                ProjectId = selectedProjectId,
                ParentId = row.ParentKey is not null
                    ? rows.FirstOrDefault(candidate => candidate.Key == row.ParentKey)?.Id
                    : null,
                ParentRowIndex = row.ParentKey is not null && rows.FirstOrDefault(candidate => candidate.Key == row.ParentKey) is { Id: null } parentRow
                    ? liveRows.IndexOf(parentRow)
                    : null,
                Code = row.Code,
                UseManualCode = row.ManualCode,
                Name = row.Name,
                Description = row.Description,
                SortOrder = row.SortOrder
            }).ToList();

            // Automatic codes are sent exactly as shown. Once saved, these rows have an Id and
            // keep those codes from then on.
            await WbsService.SaveTableAsync(requests);
            statusMessage = "WBS hierarchy saved.";
            // The reload gives new rows their ids. If the selected row was unsaved it had no id,
            // so LoadTableRows selects the first row instead.
            await LoadWbsAsync();
        }
        catch (InvalidOperationException exception)
        {
            // Only InvalidOperationException is shown as a message. Other exceptions leave the
            // handler.
            errorMessage = exception.Message;
        }
    }

    /// <summary>
    /// Recomputes levels, auto-codes, errors, summaries and the timeline, in that order, because
    /// each step depends on the one before it.
    /// </summary>
    private void RecalculateTable()
    {
        // Levels are computed first for every row. GetLevel gets a new set on each call, so a
        // cycle cut short for one row does not affect the next.
        foreach (WbsTableRow row in rows)
        {
            row.Errors.Clear();
            row.Level = GetLevel(row, []);
        }

        // Per-parent counters hold the highest two-digit suffix seen so far among earlier siblings
        // in list order. Auto codes therefore depend on position, and the parent's code is always
        // final before its children are reached.
        Dictionary<Guid, int> counters = new();
        int rootCounter = 0;
        foreach (WbsTableRow row in rows)
        {
            WbsTableRow? parent = row.ParentKey is null
                ? null
                : rows.FirstOrDefault(candidate => candidate.Key == row.ParentKey.Value);
            string parentPrefix = parent is null ? string.Empty : parent.Code + ".";
            int? existingSequence = ExtractSequence(row.Code, parentPrefix);

            // Saved and manual codes are kept. They only move the counter forward, so
            // auto-numbered siblings after them continue from the highest two-digit suffix.
            if (row.Id is not null || row.ManualCode)
            {
                // A saved or manual code whose suffix is not exactly two digits after the parent
                // prefix does not move the counter.
                if (existingSequence is int sequence)
                {
                    if (row.ParentKey is Guid actualParentKey)
                    {
                        counters[actualParentKey] = Math.Max(counters.GetValueOrDefault(actualParentKey), sequence);
                    }
                    else
                    {
                        rootCounter = Math.Max(rootCounter, sequence);
                    }
                }

                continue;
            }

            // An unsaved automatic row is renumbered on every recalculation, so moving it changes
            // its code. For example, a new row placed before a saved "03.01" also gets "03.01",
            // and ValidateRows then flags the later one as a duplicate.
            int nextSequence = row.ParentKey is Guid parentKey
                ? counters.GetValueOrDefault(parentKey) + 1
                : rootCounter + 1;
            // The auto code is the parent's code plus a two-digit sequence. Under parent "03" with
            // "03.01" and "03.04" already present, the next code is "03.05". A root after "02"
            // becomes "03".
            row.Code = $"{parentPrefix}{nextSequence:00}";
            // The counter is set to the number just used, so the next automatic sibling continues
            // from it.
            if (row.ParentKey is Guid nextParentKey)
            {
                counters[nextParentKey] = nextSequence;
            }
            else
            {
                rootCounter = nextSequence;
            }
        }

        // Validation runs after codes are final, because duplicate checks compare the generated
        // codes. Summaries only need the row keys and ids.
        ValidateRows();
        RebuildSummaries();
    }

    /// <summary>
    /// Codes are compared after trimming and without regard to case, so "1.01 " and "1.01" count as
    /// duplicates. The first row with a code owns it, and later rows are flagged.
    /// </summary>
    private void ValidateRows()
    {
        // Archived rows are checked too, so a live row cannot reuse an archived row's code while
        // both are shown.
        Dictionary<string, WbsTableRow> seenCodes = new(StringComparer.OrdinalIgnoreCase);
        foreach (WbsTableRow row in rows)
        {
            row.Errors.Clear();
            if (string.IsNullOrWhiteSpace(row.Name))
            {
                row.Errors.Add("Name is required.");
            }

            if (string.IsNullOrWhiteSpace(row.Code))
            {
                row.Errors.Add("Code is required.");
            }
            else if (seenCodes.TryGetValue(row.Code.Trim(), out WbsTableRow? duplicate) && duplicate.Key != row.Key)
            {
                // Only the later row is flagged, and its code is not recorded, so a third copy is
                // also compared against the first owner.
                row.Errors.Add("Duplicate code in this WBS.");
            }
            else
            {
                seenCodes[row.Code.Trim()] = row;
            }

            // A cycle exists when the parent is itself a descendant of this row.
            if (row.ParentKey is Guid parentKey && rows.FirstOrDefault(candidate => candidate.Key == parentKey) is { } parent && IsDescendantOf(parent, row))
            {
                // IsDescendantOf follows parent keys from the parent upward, so finding this row
                // there means following parents would lead back to it.
                row.Errors.Add("Parent relationship is circular.");
            }
        }
    }

    /// <summary>
    /// Activities are counted only on their own node. Parents then take in each child's totals.
    /// </summary>
    private void RebuildSummaries()
    {
        // Every row starts with an empty summary, so rows without activities still have an entry.
        summaries = rows.ToDictionary(row => row.Key, _ => new WbsSummary());
        // Activities whose WbsNodeId names a node that is not in rows, for example an archived
        // node that is hidden, are not counted anywhere.
        Dictionary<int, WbsTableRow> byId = rows.Where(row => row.Id is not null).ToDictionary(row => row.Id!.Value);
        foreach (FacadeActivity activity in projectActivities)
        {
            if (activity.WbsNodeId is int wbsId && byId.TryGetValue(wbsId, out WbsTableRow? row))
            {
                summaries[row.Key].Add(activity);
            }
        }

        // Going backwards through a depth-first list handles every child before its parent, so one
        // pass is enough to roll totals up to the roots.
        for (int index = rows.Count - 1; index >= 0; index--)
        {
            // A row whose parent key has no summary is a root, or a row whose parent is missing,
            // and it contributes to no one.
            WbsTableRow row = rows[index];
            if (row.ParentKey is Guid parentKey && summaries.TryGetValue(parentKey, out WbsSummary? parentSummary))
            {
                parentSummary.Merge(summaries[row.Key]);
            }
        }

        // The scale depends on the rolled-up dates, so it is rebuilt after every summary rebuild.
        BuildTimelineScale();
    }

    /// <summary>
    /// Sets timelineStart, timelineFinish and timelineMonths from the earliest start and latest
    /// finish among all row summaries.
    /// </summary>
    private void BuildTimelineScale()
    {
        List<WbsSummary> summariesWithDates = summaries.Values.Where(summary => summary.Start is not null && summary.Finish is not null).ToList();
        Project? project = SelectedProject;
        // Without activity dates, the project's planned dates are used, and failing that, today
        // plus three months.
        DateOnly start = summariesWithDates.Count > 0 ? summariesWithDates.Min(summary => summary.Start!.Value) : project?.PlannedStartDate ?? DateOnly.FromDateTime(DateTime.Today);
        // When there are no dated summaries and no project, the finish falls back to three months
        // after the chosen start.
        DateOnly finish = summariesWithDates.Count > 0 ? summariesWithDates.Max(summary => summary.Finish!.Value) : project?.PlannedFinishDate ?? start.AddMonths(3);
        // The timeline is widened to whole months, from the first of the start month to the last
        // day of the finish month. For example, 17 Mar to 2 May gives 1 Mar to 31 May.
        timelineStart = new DateOnly(start.Year, start.Month, 1);
        // Adding a month to the first of the finish month and stepping back one day gives that
        // month's last day in any month length.
        timelineFinish = new DateOnly(finish.Year, finish.Month, 1).AddMonths(1).AddDays(-1);
        // This is only true when the finish month comes before the start month, for example if
        // planned dates are reversed. The timeline then shows just the start month.
        if (timelineFinish <= timelineStart)
        {
            timelineFinish = timelineStart.AddMonths(1).AddDays(-1);
        }

        timelineMonths = [];
        // Each step moves from the first of one month to the first of the next, so every
        // TimelineMonth starts on day 1.
        for (DateOnly month = timelineStart; month <= timelineFinish; month = month.AddMonths(1))
        {
            DateOnly monthFinish = month.AddMonths(1).AddDays(-1);
            // The last month is clipped to timelineFinish, so its width never goes past the
            // canvas.
            timelineMonths.Add(new TimelineMonth(month, monthFinish > timelineFinish ? timelineFinish : monthFinish));
        }
    }

    /// <summary>
    /// Rows added since the last rebuild, or stale keys, get a new empty summary instead of
    /// throwing.
    /// </summary>
    private WbsSummary SummaryFor(WbsTableRow row) => summaries.GetValueOrDefault(row.Key, new WbsSummary());

    private string TimelineBarStyle(WbsSummary summary)
    {
        if (summary.Start is null || summary.Finish is null)
        {
            return "display:none";
        }

        // The bar starts at 0 or later and is at least 3 px wide, so a one-day branch is still
        // visible.
        double left = Math.Max(0, (summary.Start.Value.DayNumber - timelineStart.DayNumber) * TimelineDayWidth);
        // Bars use invariant formatting with at most two decimals. At 94 px per month, a start 10
        // days into the timeline gives left 30.88, and five days inclusive give width 15.44.
        double width = Math.Max(3, (summary.Finish.Value.DayNumber - summary.Start.Value.DayNumber + 1) * TimelineDayWidth);
        return string.Create(CultureInfo.InvariantCulture, $"left:{left:0.##}px;width:{width:0.##}px;");
    }

    /// <summary>
    /// Month blocks use the same day scale as bars, so bars line up with month edges. A 31-day
    /// month at 94 px is 95.74 px wide.
    /// </summary>
    private string TimelineMonthStyle(TimelineMonth month)
    {
        double left = (month.Start.DayNumber - timelineStart.DayNumber) * TimelineDayWidth;
        double width = (month.Finish.DayNumber - month.Start.DayNumber + 1) * TimelineDayWidth;
        return string.Create(CultureInfo.InvariantCulture, $"left:{left:0.##}px;width:{width:0.##}px;");
    }

    /// <summary>
    /// Year bands use inclusive day counts, the same way month blocks do.
    /// </summary>
    private string TimelineYearStyle(TimelineYear year)
    {
        double left = (year.Start.DayNumber - timelineStart.DayNumber) * TimelineDayWidth;
        double width = (year.Finish.DayNumber - year.Start.DayNumber + 1) * TimelineDayWidth;
        return string.Create(CultureInfo.InvariantCulture, $"left:{left:0.##}px;width:{width:0.##}px;");
    }

    /// <summary>
    /// Only a left offset is emitted, and the line's look comes from the stylesheet.
    /// </summary>
    private string TimelineGridLineStyle(TimelineMonth month)
    {
        double left = (month.Start.DayNumber - timelineStart.DayNumber) * TimelineDayWidth;
        return string.Create(CultureInfo.InvariantCulture, $"left:{left:0.##}px;");
    }

    /// <summary>
    /// Tooltip text for a bar, using the same date format as the table cells.
    /// </summary>
    private static string TimelineBarTitle(WbsTableRow row, WbsSummary summary)
    {
        return $"{row.Code} - {row.Name}: {FormatDate(summary.Start)} to {FormatDate(summary.Finish)} ({summary.ActivityCount} activities)";
    }

    /// <summary>
    /// Depth counted from a root, which is level 0. seen cuts the count short on a cycle, so the
    /// recursion cannot go on forever.
    /// </summary>
    private int GetLevel(WbsTableRow row, HashSet<Guid> seen)
    {
        // A root is level 0 and each step to an existing parent adds one. A row whose parent key
        // matches no row also counts as level 0.
        if (row.ParentKey is null || !seen.Add(row.Key))
        {
            return 0;
        }

        WbsTableRow? parent = rows.FirstOrDefault(candidate => candidate.Key == row.ParentKey.Value);
        return parent is null ? 0 : GetLevel(parent, seen) + 1;
    }

    /// <summary>
    /// Only an exact prefix followed by exactly two digits counts. With prefix "03.", "03.07" gives
    /// 7, while "03.7" and "03.107" give null.
    /// </summary>
    private static int? ExtractSequence(string code, string prefix)
    {
        // The prefix match ignores case. A root passes an empty prefix, so any two-digit code such
        // as "07" counts as sequence 7.
        if (!code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string suffix = code[prefix.Length..];
        return suffix.Length == 2 && int.TryParse(suffix, out int sequence) ? sequence : null;
    }

    /// <summary>
    /// New rows are numbered 10 above the highest sibling. NormalizeSortOrders renumbers them right
    /// after.
    /// </summary>
    private int NextSortForParent(Guid? parentKey)
    {
        // Matches on parent key, so new rows in the same branch and roots are compared only with
        // their own siblings.
        List<WbsTableRow> siblings = rows.Where(row => row.ParentKey == parentKey).ToList();
        return siblings.Count == 0 ? 10 : siblings.Max(row => row.SortOrder) + 10;
    }

    /// <summary>
    /// Walks up from candidate's parent. The candidate itself is never compared, so a row is not
    /// its own descendant. visited stops the walk on a cycle.
    /// </summary>
    private bool IsDescendantOf(WbsTableRow? candidate, WbsTableRow ancestor)
    {
        HashSet<Guid> visited = new();
        while (candidate?.ParentKey is Guid parentKey && visited.Add(candidate.Key))
        {
            if (parentKey == ancestor.Key)
            {
                return true;
            }

            candidate = rows.FirstOrDefault(row => row.Key == parentKey);
        }

        return false;
    }

    /// <summary>
    /// Selecting another row does not end editing, so the edited row keeps its inline inputs until
    /// EndEditing or a reload.
    /// </summary>
    private void SelectRow(WbsTableRow row)
    {
        selectedRowKey = row.Key;
        pendingRemoveRowKey = null;
        contextMenuOpen = false;
    }

    /// <summary>
    /// Linear search by key on every call, returning null when nothing is selected or the key is
    /// stale.
    /// </summary>
    private WbsTableRow? SelectedRow()
    {
        return selectedRowKey is null ? null : rows.FirstOrDefault(row => row.Key == selectedRowKey.Value);
    }

    /// <summary>
    /// Passes the pointer's start X and the column's current width. A key missing from columnWidths
    /// starts no drag.
    /// </summary>
    private async Task BeginColumnResizeAsync(MouseEventArgs args, string key)
    {
        if (dotNetReference is not null && columnWidths.TryGetValue(key, out int width))
        {
            await JS.InvokeVoidAsync("facadePmProjectWbs.startColumnResize", dotNetReference, key, args.ClientX, width);
        }
    }

    /// <summary>
    /// The pane drag only needs the start X. The width arrives later through
    /// SetLayoutDimensionFromJs with target "LeftPane".
    /// </summary>
    private async Task BeginVerticalResizeAsync(MouseEventArgs args)
    {
        if (dotNetReference is not null)
        {
            await JS.InvokeVoidAsync("facadePmProjectWbs.startVerticalResize", dotNetReference, args.ClientX);
        }
    }

    private async Task BeginHorizontalResizeAsync(MouseEventArgs args)
    {
        if (dotNetReference is not null)
        {
            await JS.InvokeVoidAsync("facadePmProjectWbs.startHorizontalResize", dotNetReference, args.ClientY);
        }
    }

    /// <summary>
    /// The current month width is sent as the starting value, and later values arrive with target
    /// "TimelineMonth".
    /// </summary>
    private async Task BeginTimelineScaleResizeAsync(MouseEventArgs args)
    {
        if (dotNetReference is not null)
        {
            await JS.InvokeVoidAsync("facadePmProjectWbs.startTimelineScaleResize", dotNetReference, args.ClientX, timelineMonthWidth);
        }
    }

    /// <summary>
    /// Called from JS while a resize drag is in progress. Unknown keys are ignored, and widths are
    /// clamped to 54–620 px.
    /// </summary>
    [JSInvokable]
    public async Task SetColumnWidthFromJs(string key, int width)
    {
        // Called from script outside Blazor's event pipeline, so the re-render is routed through
        // InvokeAsync. Every accepted value is also written back to stored preferences.
        if (!columnWidths.ContainsKey(key))
        {
            return;
        }

        columnWidths[key] = Math.Clamp(width, 54, 620);
        await InvokeAsync(StateHasChanged);
        await PersistLayoutAsync();
    }

    [JSInvokable]
    public async Task SetLayoutDimensionFromJs(string target, int value)
    {
        // Target names must match these strings exactly, and any other target returns without
        // rendering or persisting.
        switch (target)
        {
            case "LeftPane":
                leftPaneWidth = Math.Clamp(value, 420, 1800);
                break;
            case "DetailHeight":
                detailPanelHeight = Math.Clamp(value, 118, 420);
                break;
            case "TimelineMonth":
                timelineMonthWidth = Math.Clamp(value, 56, 180);
                break;
            default:
                return;
        }

        await InvokeAsync(StateHasChanged);
        await PersistLayoutAsync();
    }

    [JSInvokable]
    public Task CloseContextMenuFromJs()
    {
        // Skips the re-render when the menu is already closed. Unlike CloseContextMenu,
        // contextRowKey is left set here.
        if (!contextMenuOpen)
        {
            return Task.CompletedTask;
        }

        contextMenuOpen = false;
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Right-clicking a row selects it and cancels a pending removal, so the menu's commands act on
    /// that row.
    /// </summary>
    private async Task OpenContextMenuAsync(MouseEventArgs args, WbsTableRow row)
    {
        selectedRowKey = row.Key;
        pendingRemoveRowKey = null;
        contextRowKey = row.Key;
        contextMenuX = args.ClientX;
        contextMenuY = args.ClientY;
        contextMenuOpen = true;
        await InvokeAsync(StateHasChanged);
        // Yields so the menu is rendered at the raw click position first. JS can then measure it
        // and return a position that keeps it inside the viewport.
        await Task.Yield();
        // The position is requested at the raw click coordinates and replaces the stored
        // coordinates for the next render.
        ContextMenuPosition position = await JS.InvokeAsync<ContextMenuPosition>("facadePmProjectWbs.positionContextMenu", args.ClientX, args.ClientY);
        contextMenuX = position.X;
        contextMenuY = position.Y;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Clearing contextRowKey as well makes ContextRow null, so the menu cannot reappear on a later
    /// render.
    /// </summary>
    private void CloseContextMenu()
    {
        contextMenuOpen = false;
        contextRowKey = null;
    }

    /// <summary>
    /// Each Context handler closes the menu first, so the render after the command has no open
    /// menu.
    /// </summary>
    private void ContextAddRoot()
    {
        CloseContextMenu();
        AddRootRow();
    }

    private void ContextAddChild()
    {
        CloseContextMenu();
        AddChildRow();
    }

    private void ContextAddSibling()
    {
        CloseContextMenu();
        AddSiblingRow();
    }

    private void ContextEdit()
    {
        CloseContextMenu();
        BeginEditSelected();
    }

    private void ContextRemove()
    {
        CloseContextMenu();
        RequestRemoveSelected();
    }

    private void ContextMoveUp()
    {
        CloseContextMenu();
        MoveSelected(-1);
    }

    private void ContextMoveDown()
    {
        CloseContextMenu();
        MoveSelected(1);
    }

    private void ContextIndent()
    {
        CloseContextMenu();
        IndentSelected();
    }

    private void ContextOutdent()
    {
        CloseContextMenu();
        OutdentSelected();
    }

    private void ContextExpandBranch()
    {
        CloseContextMenu();
        ExpandSelectedBranch();
    }

    private void ContextCollapseBranch()
    {
        CloseContextMenu();
        CollapseSelectedBranch();
    }

    private void ContextExpandAll()
    {
        CloseContextMenu();
        ExpandAll();
    }

    private void ContextCollapseAll()
    {
        CloseContextMenu();
        CollapseAll();
    }

    /// <summary>
    /// Saving from the menu goes through the same page save, including normalizing sort orders and
    /// validating rows.
    /// </summary>
    private async Task ContextSaveAsync()
    {
        CloseContextMenu();
        await SaveTableAsync();
    }

    /// <summary>
    /// The page's editable view of a node. Key is the identity used for parent links and UI state,
    /// and Id is null until the row has been saved.
    /// </summary>
    private sealed class WbsTableRow
    {
        /// <summary>
        /// A new Guid is made for every instance, so rows rebuilt from the same node after a reload
        /// get different keys.
        /// </summary>
        public Guid Key { get; } = Guid.NewGuid();
        public int? Id { get; set; }
        public int? ParentId { get; set; }
        public Guid? ParentKey { get; set; }
        public string Code { get; set; } = string.Empty;
        public bool ManualCode { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public int SortOrder { get; set; }
        public bool IsArchived { get; set; }
        public int Level { get; set; }
        public List<string> Errors { get; } = new();
    }

    /// <summary>
    /// Totals for one row. DurationDays counts both ends, so a start and finish on the same day
    /// give 1.
    /// </summary>
    private sealed class WbsSummary
    {
        /// <summary>
        /// Counts and date range stay at zero and null until Add or Merge is called.
        /// </summary>
        public int ActivityCount { get; private set; }
        public DateOnly? Start { get; private set; }
        public DateOnly? Finish { get; private set; }
        public int DurationDays => Start is null || Finish is null ? 0 : Finish.Value.DayNumber - Start.Value.DayNumber + 1;
        /// <summary>
        /// Widens the range to the activity's dates. For example, an activity from day 5 to 9 added
        /// to a summary from day 7 to 12 gives a range from day 5 to 12, and the count goes up by
        /// one.
        /// </summary>
        public void Add(FacadeActivity activity)
        {
            ActivityCount++;
            Start = Start is null || activity.PlannedStartDate < Start ? activity.PlannedStartDate : Start;
            Finish = Finish is null || activity.PlannedFinishDate > Finish ? activity.PlannedFinishDate : Finish;
        }

        /// <summary>
        /// Null child dates are skipped, so a child without activities does not clear the parent's
        /// range.
        /// </summary>
        public void Merge(WbsSummary child)
        {
            ActivityCount += child.ActivityCount;
            if (child.Start is not null)
            {
                Start = Start is null || child.Start < Start ? child.Start : Start;
            }

            if (child.Finish is not null)
            {
                Finish = Finish is null || child.Finish > Finish ? child.Finish : Finish;
            }
        }
    }

    private sealed record WbsColumnDefinition(string Key, string Label);

    private sealed record TimelineMonth(DateOnly Start, DateOnly Finish);

    private sealed record TimelineYear(int Year, DateOnly Start, DateOnly Finish);

    /// <summary>
    /// Holds the coordinates returned by positionContextMenu.
    /// </summary>
    private sealed record ContextMenuPosition(double X, double Y);

    /// <summary>
    /// The same shape is read from and written to script. Nullable members let a partial stored
    /// object leave the missing sizes at their current values.
    /// </summary>
    private sealed class WbsLayoutPreferences
    {
        public int? LeftPaneWidth { get; set; }
        public int? DetailPanelHeight { get; set; }
        public int? TimelineMonthWidth { get; set; }
        public Dictionary<string, int>? ColumnWidths { get; set; }
    }

    /// <summary>
    /// Saved values go through the same clamps as live drags, so stored preferences cannot push the
    /// layout outside its limits.
    /// </summary>
    private void ApplyLayoutPreferences(WbsLayoutPreferences? preferences)
    {
        // Null means nothing was stored, and the defaults stay in place.
        if (preferences is null)
        {
            return;
        }

        // A missing value falls back to the current field, which then passes through the clamp
        // unchanged.
        leftPaneWidth = Math.Clamp(preferences.LeftPaneWidth ?? leftPaneWidth, 420, 1800);
        detailPanelHeight = Math.Clamp(preferences.DetailPanelHeight ?? detailPanelHeight, 118, 420);
        timelineMonthWidth = Math.Clamp(preferences.TimelineMonthWidth ?? timelineMonthWidth, 56, 180);
        if (preferences.ColumnWidths is not null)
        {
            foreach (var saved in preferences.ColumnWidths)
            {
                if (columnWidths.ContainsKey(saved.Key))
                {
                    columnWidths[saved.Key] = Math.Clamp(saved.Value, 54, 620);
                }
            }
        }
    }

    /// <summary>
    /// Sends every size at once, with a copy of columnWidths that keeps the case-insensitive
    /// comparer. Each drag update triggers one write.
    /// </summary>
    private async Task PersistLayoutAsync()
    {
        await JS.InvokeVoidAsync("facadePmProjectWbs.saveLayoutPreferences", new WbsLayoutPreferences
        {
            LeftPaneWidth = leftPaneWidth,
            DetailPanelHeight = detailPanelHeight,
            TimelineMonthWidth = timelineMonthWidth,
            ColumnWidths = new Dictionary<string, int>(columnWidths, StringComparer.OrdinalIgnoreCase)
        });
    }

    /// <summary>
    /// Enter edits the focused row, while Delete and the Ctrl shortcuts act on the selected row,
    /// which may not be the row that has focus.
    /// </summary>
    private void HandleRowKeyDown(KeyboardEventArgs args, WbsTableRow row)
    {
        if (args.Key == "Enter")
        {
            BeginEdit(row);
        }
        else if (args.Key == "Delete")
        {
            RequestRemoveSelected();
        }
        else if (args.CtrlKey && args.Key == "ArrowUp")
        {
            MoveSelected(-1);
        }
        else if (args.CtrlKey && args.Key == "ArrowDown")
        {
            MoveSelected(1);
        }
        else if (args.CtrlKey && args.Key == "[")
        {
            OutdentSelected();
        }
        else if (args.CtrlKey && args.Key == "]")
        {
            IndentSelected();
        }
    }

    /// <summary>
    /// Typing a code makes it manual, so auto-numbering stops overwriting it.
    /// </summary>
    private void CodeChanged(WbsTableRow row, ChangeEventArgs args)
    {
        // Codes are stored untrimmed. ValidateRows trims only to compare codes, and the service
        // trims when saving.
        row.Code = args.Value?.ToString() ?? string.Empty;
        row.ManualCode = true;
        RecalculateTable();
    }

    private void ManualChanged(WbsTableRow row, ChangeEventArgs args)
    {
        // Blazor reports a checkbox onchange as a boxed bool. Any other value counts as unchecked.
        row.ManualCode = args.Value is true;
        RecalculateTable();
    }

    private void NameChanged(WbsTableRow row, ChangeEventArgs args)
    {
        // Names do not affect codes, levels or summaries, so only validation runs again.
        row.Name = args.Value?.ToString() ?? string.Empty;
        ValidateRows();
    }

    /// <summary>
    /// The description is not validated. An empty value is stored here and turned into null only by
    /// the service.
    /// </summary>
    private void DescriptionChanged(WbsTableRow row, ChangeEventArgs args) => row.Description = args.Value?.ToString();

    private void SortChanged(WbsTableRow row, ChangeEventArgs args)
    {
        // Text that is not a number becomes 0. Either way, the value is replaced the next time
        // sort orders are normalized.
        row.SortOrder = int.TryParse(args.Value?.ToString(), out int parsed) ? parsed : 0;
    }

    /// <summary>
    /// Only one row can be edited at a time, because editing is tracked by a single key.
    /// </summary>
    private bool IsEditing(WbsTableRow row) => editingRowKey == row.Key;

    /// <summary>
    /// Combines the base class with selected, invalid and archived modifiers, in that order.
    /// </summary>
    private string LeftRowClass(WbsTableRow row)
    {
        List<string> classes = ["fpm-wbs-left-row"];
        if (row.Key == selectedRowKey)
        {
            classes.Add("fpm-wbs-row-selected");
        }

        if (row.Errors.Count > 0)
        {
            classes.Add("fpm-wbs-row-invalid");
        }

        if (row.IsArchived)
        {
            classes.Add("fpm-wbs-row-archived");
        }

        return string.Join(" ", classes);
    }

    /// <summary>
    /// Timeline rows only show selection. Errors and archived state appear in the table pane.
    /// </summary>
    private string TimelineRowClass(WbsTableRow row) => row.Key == selectedRowKey ? "fpm-wbs-timeline-row fpm-wbs-row-selected" : "fpm-wbs-timeline-row";

    /// <summary>
    /// Twenty pixels per level, so a row at level 2 is indented 40 px.
    /// </summary>
    private static string IndentStyle(WbsTableRow row) => $"--wbs-indent:{row.Level * 20}px;";

    /// <summary>
    /// Archived takes precedence, so an archived row always shows "Archived" even though it has an
    /// id.
    /// </summary>
    private static string RowStatus(WbsTableRow row) => row.IsArchived ? "Archived" : row.Id is null ? "Unsaved" : "Saved";

    private static string RowErrorTitle(WbsTableRow row) => string.Join(" ", row.Errors);

    /// <summary>
    /// A missing date shows an em dash, the same placeholder FormatDuration uses.
    /// </summary>
    private static string FormatDate(DateOnly? value) => value?.ToString("dd-MMM-yyyy") ?? "—";

    /// <summary>
    /// A row with no activities shows a dash instead of "0d". Otherwise it shows DurationDays with
    /// a "d" suffix.
    /// </summary>
    private static string FormatDuration(WbsSummary summary) => summary.ActivityCount == 0 ? "—" : $"{summary.DurationDays:0}d";

    /// <summary>
    /// The full node list is scanned for each node's children, so cost grows with the square of the
    /// node count.
    /// </summary>
    private IEnumerable<ProjectWbsNode> Flatten(IEnumerable<ProjectWbsNode> roots)
    {
        // Recursion visits each node's children right after the node, sorted by SortOrder and then
        // Code, so the yield order is depth-first with parents before their children.
        foreach (ProjectWbsNode node in roots)
        {
            yield return node;
            foreach (ProjectWbsNode child in Flatten(wbsNodes.Where(child => child.ParentId == node.Id).OrderBy(child => child.SortOrder).ThenBy(child => child.Code)))
            {
                yield return child;
            }
        }
    }
}
