/*
 * Builds the Schedule Builder page's render tree by hand with RenderTreeBuilder. The page has a
 * project, search and sort bar and status messages, then a workspace holding an optional
 * calculation preview, a tool rail, a Gantt toolbar, a worksheet table beside a Gantt pane, pop-up
 * menus and dialogs, a bottom relationship panel and an add-relationship flyout. BuildRenderTree
 * calls the private Build...Markup helpers in document order. The worksheet and Gantt helpers walk
 * the same VisibleOutlineRows in the same order, adding spacer rows where the table adds extra
 * rows. All markup reads fields and properties of the partial class and hands events to handler
 * methods, apart from small inline assignments such as sort direction, tab or dialog selection.
 * Each helper uses its own block of sequence numbers, so frames stay distinct when Blazor diffs
 * one render against the next.
 */
using System.Linq;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;

namespace FacadePM.Web.Components.Pages;

public partial class ScheduleBuilder
{
    /// <summary>
    /// Renders in a fixed order: page title, project bar, messages, then either an early empty
    /// state or the full workspace. The messages come before the project check, so a status or
    /// error still shows when no project is selected. Sequence numbers here and in the helpers form
    /// separate ranges: top bar 4–100, this method 101–121 plus a few later values, preview from
    /// 122, rail from 224, and so on up to the flyout at 1290–1388. New markup needs numbers that
    /// no other frame uses.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The title text is passed as a ChildContent render fragment because PageTitle receives
        // its content as a component parameter, not as child frames of the builder.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(2, "Schedule Builder")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        BuildProjectTopBarMarkup(builder);

        // Both messages can show at once; null, empty or whitespace-only text counts as no message
        // and renders nothing.
        if (!string.IsNullOrWhiteSpace(statusMessage))
        {
            builder.OpenElement(101, "p");
            builder.AddAttribute(102, "class", "success-message");
            builder.AddContent(103, statusMessage);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(104, "p");
            builder.AddAttribute(105, "class", "error-state");
            builder.AddContent(106, errorMessage);
            builder.CloseElement();
        }

        // A project id of zero or below means nothing is chosen. The project select's first option
        // has value 0, so picking it lands here, and the user sees only the top bar, any messages
        // and this hint.
        if (selectedProjectId <= 0)
        {
            builder.AddMarkupContent(107, "<p class=\"empty-state\">Select a project to open its schedule.</p>");
            return;
        }

        // With a project but no outline rows, a short empty state replaces the whole workspace, so
        // no table, Gantt, rail, preview or bottom panel is rendered and none of their handlers
        // can fire.
        if (outlineRows.Count == 0)
        {
            builder.OpenElement(108, "section");
            builder.AddAttribute(109, "class", "empty-state schedule-empty-entry");
            builder.AddMarkupContent(110, "<span>No saved activities or WBS nodes match the current project and search.</span>");
            // The add-first-activity button is hidden while a search is active, because then the
            // empty list can come from the search filter rather than from a project that has no
            // activities.
            if (!HasSearch)
            {
                builder.OpenElement(111, "button");
                builder.AddAttribute(112, "type", "button");
                builder.AddAttribute(113, "class", "resource-assign-button");
                builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddFirstActivityAsync));
                builder.AddContent(115, "+ Add first activity");
                builder.CloseElement();
            }

            builder.CloseElement();
            return;
        }

        // The workspace's onclick runs CloseContextMenu for any click that bubbles up to it. The
        // preview card, Gantt toolbar, context menu, Cols rail button, table cells, summary
        // toggles and column dialog body stop propagation, so clicks there leave the menu state
        // alone, while clicks on most rail buttons and on empty workspace areas close it.
        builder.OpenElement(116, "section");
        builder.AddAttribute(117, "class", "summary-panel schedule-builder-workspace");
        builder.AddAttribute(118, "style", WorkspaceSplitStyle);
        builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseContextMenu));

        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "schedule-builder-top-region");
        // The preview card sits at the top of the region only while showCalculationPreview is
        // true; the CP rail button calls ToggleCalculationPreviewAsync to change that flag.
        if (showCalculationPreview)
        {
            BuildCalculationPreviewMarkup(builder);
        }

        BuildActionRailMarkup(builder);
        builder.AddMarkupContent(384, "\n\n        ");
        BuildGanttToolbarMarkup(builder);

        // The table and Gantt pane share this container. tabindex 0 lets it take keyboard focus,
        // so HandleWorksheetKeyDown receives keydown events raised anywhere inside it, including
        // from the table and the Gantt bars; TopSplitStyle gives it its inline style.
        builder.OpenElement(457, "div");
        builder.AddAttribute(458, "id", "schedule-builder-gantt-layout");
        builder.AddAttribute(459, "class", "schedule-builder-gantt-layout");
        builder.AddAttribute(460, "style", TopSplitStyle);
        builder.AddAttribute(461, "tabindex", "0");
        builder.AddAttribute(462, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleWorksheetKeyDown));
        BuildWorksheetTableMarkup(builder);
        builder.AddMarkupContent(722, "\n            ");
        // The splitter between table and Gantt starts a resize on pointer down with the Top
        // target; the drag itself is handled from StartPaneResizeAsync, so the splitter has no
        // click handler of its own.
        builder.OpenElement(723, "div");
        builder.AddAttribute(724, "class", "schedule-vertical-splitter schedule-top-splitter");
        builder.AddAttribute(725, "role", "separator");
        builder.AddAttribute(726, "aria-orientation", "vertical");
        builder.AddAttribute(727, "aria-label", "Resize activity table and Gantt panels");
        builder.AddAttribute(728, "title", "Drag to resize activity table and Gantt panels");
        builder.AddAttribute(729, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, args => StartPaneResizeAsync(SchedulePaneResizeTarget.Top, args)));
        builder.AddMarkupContent(730, "<span></span>");
        builder.CloseElement();
        builder.AddMarkupContent(731, "\n            ");
        BuildGanttPaneMarkup(builder);
        builder.CloseElement();

        // The context menu and column dialog are rendered inside the top region, after the Gantt
        // layout, and only while their flags are set; hiding one is just clearing its flag and
        // re-rendering.
        if (contextMenuVisible)
        {
            BuildContextMenuMarkup(builder);
        }

        if (columnDialogVisible)
        {
            BuildColumnDialogMarkup(builder);
        }

        builder.CloseElement();

        // The bottom panel needs a single SelectedActivity. It sits inside the workspace section
        // but after the top region closes, so its splitters and tabs are below the table and
        // Gantt.
        if (SelectedActivity is not null)
        {
            BuildBottomPanelMarkup(builder, SelectedActivity);
        }

        builder.CloseElement();

        // The flyout is added after the workspace section closes, so it is not a descendant of it
        // and its clicks never reach CloseContextMenu. It also needs SelectedActivity, so setting
        // relationshipFlyoutVisible with nothing selected shows nothing.
        if (SelectedActivity is not null && relationshipFlyoutVisible)
        {
            BuildRelationshipFlyoutMarkup(builder, SelectedActivity);
        }
    }

    /// <summary>
    /// Renders the bar that is always present, using sequences 4–100: project select, search box,
    /// sort field select, Asc and Desc buttons and Restore WBS order. BuildRenderTree calls it
    /// before the project and row checks, so it is the one control set available on the empty
    /// states.
    /// </summary>
    private void BuildProjectTopBarMarkup(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "section");
        builder.AddAttribute(5, "id", "schedule-project-selector");
        builder.AddAttribute(6, "class", "schedule-project-menu schedule-project-menu-topbar");
        builder.AddAttribute(7, "aria-label", "Schedule Builder project selector");

        builder.OpenElement(8, "label");
        builder.AddAttribute(9, "class", "schedule-topbar-project-field schedule-topbar-project-field-main");
        builder.AddAttribute(10, "title", "Schedule Builder project");
        builder.AddMarkupContent(11, "<span>Project</span>\n        ");
        builder.OpenElement(12, "select");
        // The select shows selectedProjectId and changes only through ProjectChangedAsync, which
        // receives the raw ChangeEventArgs. This is a one-way value plus handler, not a binder, so
        // the handler is what turns the posted text into a project id.
        builder.AddAttribute(13, "value", selectedProjectId);
        builder.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ProjectChangedAsync));
        builder.AddAttribute(15, "aria-label", "Schedule Builder project");
        builder.OpenElement(16, "option");
        builder.AddAttribute(17, "value", "0");
        builder.AddContent(18, "Select project");
        builder.CloseElement();
        // Each loop iteration reuses sequences 19–23, which is how Blazor expects repeated content
        // to be numbered. Each option's value is the project Id and its text is number, ' - ',
        // name; a project numbered P-100 and named Tower reads 'P-100 - Tower'.
        foreach (var project in projects)
        {
            builder.OpenElement(19, "option");
            builder.AddAttribute(20, "value", project.Id);
            builder.AddContent(21, project.ProjectNumber);
            builder.AddContent(22, " - ");
            builder.AddContent(23, project.Name);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n    ");

        builder.OpenElement(25, "label");
        builder.AddAttribute(26, "class", "schedule-topbar-project-field schedule-topbar-search-field");
        builder.AddAttribute(27, "title", "Search schedule outline");
        builder.AddMarkupContent(28, "<span>Search</span>\n        ");
        // InputText gets a hand-written Value, ValueChanged and ValueExpression, the three
        // parameters @bind-Value would produce. The ValueChanged callback stores the new text
        // first and then awaits SearchChangedAsync, so that method sees the updated
        // activitySearch.
        builder.OpenComponent<InputText>(29);
        builder.AddComponentParameter(30, "aria-label", "Search schedule outline");
        builder.AddComponentParameter(31, "Value", activitySearch);
        builder.AddComponentParameter(32, "ValueChanged", EventCallback.Factory.Create<string>(this, async value =>
        {
            activitySearch = value;
            await SearchChangedAsync();
        }));
        // InputBase-derived components require ValueExpression to identify the bound field; it
        // points at activitySearch itself, the same field used for Value.
        builder.AddComponentParameter(33, "ValueExpression", (Expression<Func<string>>)(() => activitySearch));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n    ");

        builder.OpenElement(35, "label");
        builder.AddAttribute(36, "class", "schedule-topbar-project-field schedule-topbar-sort-field");
        builder.AddAttribute(37, "title", "Sort activities within each WBS group");
        builder.AddMarkupContent(38, "<span>Sort</span>\n        ");
        builder.OpenElement(39, "select");
        builder.AddAttribute(40, "aria-label", "Sort activities by");
        // The sort select follows the @bind pattern. FormatValue turns the current enum into text,
        // CreateBinder parses the posted text back into a ScheduleActivitySortField and assigns
        // it, and SetUpdatesAttributeName tells the renderer that the change event updates the
        // value attribute.
        builder.AddAttribute(41, "value", BindConverter.FormatValue(activitySortField));
        builder.AddAttribute(42, "onchange", EventCallback.Factory.CreateBinder<ScheduleActivitySortField>(this, value => { activitySortField = value; }, activitySortField));
        builder.SetUpdatesAttributeName("value");
        // Each option's value is a ScheduleActivitySortField member, so whatever the browser posts
        // is text the binder can parse back. Adding a sort field means adding an option here with
        // the next free sequences.
        builder.OpenElement(43, "option");
        builder.AddAttribute(44, "value", ScheduleActivitySortField.WbsOrder);
        builder.AddContent(45, "WBS order");
        builder.CloseElement();
        builder.AddMarkupContent(46, "\n            ");
        builder.OpenElement(47, "option");
        builder.AddAttribute(48, "value", ScheduleActivitySortField.ActivityId);
        builder.AddContent(49, "Activity ID");
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n            ");
        builder.OpenElement(51, "option");
        builder.AddAttribute(52, "value", ScheduleActivitySortField.ActivityName);
        builder.AddContent(53, "Activity name");
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n            ");
        builder.OpenElement(55, "option");
        builder.AddAttribute(56, "value", ScheduleActivitySortField.PlannedStart);
        builder.AddContent(57, "Planned start");
        builder.CloseElement();
        builder.AddMarkupContent(58, "\n            ");
        builder.OpenElement(59, "option");
        builder.AddAttribute(60, "value", ScheduleActivitySortField.PlannedFinish);
        builder.AddContent(61, "Planned finish");
        builder.CloseElement();
        builder.AddMarkupContent(62, "\n            ");
        builder.OpenElement(63, "option");
        builder.AddAttribute(64, "value", ScheduleActivitySortField.Status);
        builder.AddContent(65, "Status");
        builder.CloseElement();
        builder.AddMarkupContent(66, "\n            ");
        builder.OpenElement(67, "option");
        builder.AddAttribute(68, "value", ScheduleActivitySortField.Progress);
        builder.AddContent(69, "Progress");
        builder.CloseElement();
        builder.AddMarkupContent(70, "\n            ");
        builder.OpenElement(71, "option");
        builder.AddAttribute(72, "value", ScheduleActivitySortField.ResponsibleParty);
        builder.AddContent(73, "Responsible party");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(74, "\n    ");

        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "schedule-topbar-direction-group");
        builder.AddAttribute(77, "role", "group");
        builder.AddAttribute(78, "aria-label", "Activity sort direction");
        builder.OpenElement(79, "button");
        builder.AddAttribute(80, "type", "button");
        // String plus null yields just the left side, so the active button's class is
        // 'schedule-sort-direction-button is-active' and the other ends in a trailing space, which
        // the browser ignores.
        builder.AddAttribute(81, "class", "schedule-sort-direction-button " + (activitySortDirection == ScheduleActivitySortDirection.Ascending ? "is-active" : null));
        // The Asc, Desc and Restore WBS order buttons are all disabled while the sort field is
        // WbsOrder; choosing any other field enables all three on the next render.
        builder.AddAttribute(82, "disabled", activitySortField == ScheduleActivitySortField.WbsOrder);
        builder.AddAttribute(83, "aria-pressed", activitySortDirection == ScheduleActivitySortDirection.Ascending);
        // The click lambda only sets the field; EventCallback re-renders this component
        // afterwards, so the active class and aria-pressed update together without further code.
        builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { activitySortDirection = ScheduleActivitySortDirection.Ascending; }));
        builder.AddContent(85, "Asc");
        builder.CloseElement();
        builder.AddMarkupContent(86, "\n        ");
        builder.OpenElement(87, "button");
        builder.AddAttribute(88, "type", "button");
        builder.AddAttribute(89, "class", "schedule-sort-direction-button " + (activitySortDirection == ScheduleActivitySortDirection.Descending ? "is-active" : null));
        builder.AddAttribute(90, "disabled", activitySortField == ScheduleActivitySortField.WbsOrder);
        builder.AddAttribute(91, "aria-pressed", activitySortDirection == ScheduleActivitySortDirection.Descending);
        builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { activitySortDirection = ScheduleActivitySortDirection.Descending; }));
        builder.AddContent(93, "Desc");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(94, "\n    ");

        builder.OpenElement(95, "button");
        builder.AddAttribute(96, "type", "button");
        builder.AddAttribute(97, "class", "secondary-button compact-row-button schedule-sort-reset");
        builder.AddAttribute(98, "disabled", activitySortField == ScheduleActivitySortField.WbsOrder);
        // RestoreWbsOrder performs the reset; its button shares the WbsOrder disable rule with the
        // direction buttons above.
        builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RestoreWbsOrder));
        builder.AddContent(100, "Restore WBS order");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the read-only scheduling preview card from calculationPreview and its Calculation,
    /// using sequences 122–223. Clicks inside the card stop propagating, so Refresh and other
    /// clicks here don't reach the workspace's CloseContextMenu. When calculationPreview is null,
    /// only the header, the fixed notes, the dirty-edit warning and any status message show.
    /// </summary>
    private void BuildCalculationPreviewMarkup(RenderTreeBuilder builder)
    {
        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "schedule-preview-card");
        builder.AddEventStopPropagationAttribute(124, "onclick", true);
        builder.OpenElement(125, "div");
        builder.AddAttribute(126, "class", "schedule-preview-header");
        builder.AddMarkupContent(127, "<div><strong>Scheduling engine preview</strong>\n                        <span>Read-only - saved planned dates have not been changed.</span></div>\n                    ");
        builder.OpenElement(128, "button");
        builder.AddAttribute(129, "type", "button");
        builder.AddAttribute(130, "class", "secondary-button compact-row-button");
        builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshCalculationPreviewAsync));
        builder.AddContent(132, "Refresh");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(133, "\n                ");
        builder.AddMarkupContent(134, "<p>Calculated from saved active activities, explicit durations, canonical relationships, constraints, lag bases, and the selected project calendar.</p>");
        // The warning appears whenever HasDirtyEdits is true, because the preview is computed from
        // saved data and unsaved inline edits are not part of it.
        if (HasDirtyEdits)
        {
            builder.AddMarkupContent(135, "<p class=\"schedule-row-warning\">Preview is based on saved data only. Save or cancel inline edits before refreshing.</p>");
        }

        // previewStatusMessage is shown before the metrics, so a message can appear with or
        // without a preview result below it.
        if (!string.IsNullOrWhiteSpace(previewStatusMessage))
        {
            builder.OpenElement(136, "p");
            builder.AddAttribute(137, "class", "schedule-row-warning");
            builder.AddContent(138, previewStatusMessage);
            builder.CloseElement();
        }

        if (calculationPreview is not null)
        {
            // calculation holds the engine result. ActiveActivityCount, RelationshipCount,
            // SourceNote, CalendarName and ProjectStartDate come from the wrapper; the calculated
            // counts, float, dates and diagnostics come from calculation.
            var calculation = calculationPreview.Calculation;
            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "class", "schedule-preview-metrics");
            builder.OpenElement(141, "span");
            builder.AddContent(142, "Activities ");
            builder.OpenElement(143, "strong");
            builder.AddContent(144, calculationPreview.ActiveActivityCount);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(145, "\n                        ");
            builder.OpenElement(146, "span");
            builder.AddContent(147, "Relationships ");
            builder.OpenElement(148, "strong");
            builder.AddContent(149, calculationPreview.RelationshipCount);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(150, "\n                        ");
            builder.OpenElement(151, "span");
            builder.AddContent(152, "Calculated ");
            builder.OpenElement(153, "strong");
            builder.AddContent(154, calculation.CalculatedActivityCount);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(155, "\n                        ");
            builder.OpenElement(156, "span");
            builder.AddContent(157, "Excluded ");
            builder.OpenElement(158, "strong");
            builder.AddContent(159, calculation.ExcludedActivityCount);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(160, "\n                        ");
            builder.OpenElement(161, "span");
            builder.AddContent(162, "Critical ");
            builder.OpenElement(163, "strong");
            // Critical and near-critical counts are computed on every render by scanning
            // calculation.Activities with LINQ Count, so a preview with 500 rows makes two passes
            // over 500 items each time the page re-renders.
            builder.AddContent(164, calculation.Activities.Count(row => row.IsCritical));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(165, "\n                        ");
            builder.OpenElement(166, "span");
            builder.AddContent(167, "Near critical ");
            builder.OpenElement(168, "strong");
            builder.AddContent(169, calculation.Activities.Count(row => row.IsNearCritical));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(170, "\n                        ");
            builder.OpenElement(171, "span");
            builder.AddContent(172, "Project float ");
            builder.OpenElement(173, "strong");
            // FormatProjectFloat and FormatDate produce the display text; how a missing float or
            // date reads is decided by those helpers, not here.
            builder.AddContent(174, FormatProjectFloat(calculation.ProjectTotalFloatDays));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(175, "\n                        ");
            builder.OpenElement(176, "span");
            builder.AddContent(177, "Diagnostics ");
            builder.OpenElement(178, "strong");
            builder.AddContent(179, calculation.Diagnostics.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(180, "\n                    ");
            builder.OpenElement(181, "p");
            builder.AddContent(182, calculationPreview.SourceNote);
            builder.CloseElement();
            builder.AddMarkupContent(183, "\n                    ");
            builder.OpenElement(184, "p");
            builder.AddMarkupContent(185, "\n                        Calendar: ");
            builder.OpenElement(186, "strong");
            builder.AddContent(187, calculationPreview.CalendarName);
            builder.CloseElement();
            builder.AddMarkupContent(188, ".\n                        Project start: ");
            builder.OpenElement(189, "strong");
            builder.AddContent(190, FormatDate(calculationPreview.ProjectStartDate));
            builder.CloseElement();
            builder.AddMarkupContent(191, ".\n                        Calculated finish: ");
            builder.OpenElement(192, "strong");
            builder.AddContent(193, FormatDate(calculation.ProjectEarlyFinish));
            builder.CloseElement();
            builder.AddMarkupContent(194, ".\n                        Must finish: ");
            builder.OpenElement(195, "strong");
            builder.AddContent(196, FormatDate(calculation.MustFinishDate));
            builder.CloseElement();
            builder.AddMarkupContent(197, ".\n                    ");
            builder.CloseElement();

            // The diagnostics block shows only when there is at least one diagnostic. The summary
            // counts all of them but the list stops at 12: with 20 diagnostics the summary reads
            // 'Diagnostics (20)' and 12 list items follow, each code in bold, then ' - ', then the
            // message.
            if (calculation.Diagnostics.Count > 0)
            {
                builder.OpenElement(198, "details");
                builder.AddAttribute(199, "class", "schedule-preview-assumptions");
                builder.OpenElement(200, "summary");
                builder.AddContent(201, "Diagnostics (");
                builder.AddContent(202, calculation.Diagnostics.Count);
                builder.AddContent(203, ")");
                builder.CloseElement();
                builder.AddMarkupContent(204, "\n                            ");
                builder.OpenElement(205, "ul");
                foreach (var diagnostic in calculation.Diagnostics.Take(12))
                {
                    builder.OpenElement(206, "li");
                    builder.OpenElement(207, "strong");
                    builder.AddContent(208, diagnostic.Code);
                    builder.CloseElement();
                    builder.AddContent(209, " - ");
                    builder.AddContent(210, diagnostic.Message);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            // Details for SelectedPreviewRow follow. Its diagnostics are joined with single spaces
            // as 'code: message', and driving relationship ids are joined with ', ', so ids 7 and
            // 9 read 'Driving relationships: 7, 9'. Each extra span is skipped when its list is
            // empty.
            if (SelectedPreviewRow is not null)
            {
                builder.OpenElement(211, "div");
                builder.AddAttribute(212, "class", "schedule-preview-selected");
                builder.OpenElement(213, "strong");
                builder.AddContent(214, SelectedPreviewRow.ActivityCode);
                builder.AddContent(215, " calculated preview");
                builder.CloseElement();
                builder.AddMarkupContent(216, "\n                            ");
                builder.OpenElement(217, "span");
                builder.AddContent(218, PreviewRowSummary(SelectedPreviewRow));
                builder.CloseElement();
                if (SelectedPreviewDiagnostics.Count > 0)
                {
                    builder.OpenElement(219, "span");
                    builder.AddContent(220, string.Join(" ", SelectedPreviewDiagnostics.Select(diagnostic => diagnostic.Code + ": " + diagnostic.Message)));
                    builder.CloseElement();
                }

                if (SelectedPreviewRow.DrivingRelationshipIds.Count > 0)
                {
                    builder.OpenElement(221, "span");
                    builder.AddContent(222, "Driving relationships: ");
                    builder.AddContent(223, string.Join(", ", SelectedPreviewRow.DrivingRelationshipIds));
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the tool rail, using sequences 224–383. Buttons that act on one activity test
    /// SelectedActivity, buttons that act on a set test HasActivitySelection or
    /// CanPasteToSelection, and edit buttons test the selected row's edit state. Gantt toggles show
    /// their on state through a class and aria-pressed. Clicks here bubble to the workspace and
    /// close any open context menu, except on the Cols button.
    /// </summary>
    private void BuildActionRailMarkup(RenderTreeBuilder builder)
    {
        builder.OpenElement(224, "div");
        builder.AddAttribute(225, "class", "schedule-action-rail");
        builder.AddAttribute(226, "aria-label", "Selected row tools");

        builder.OpenElement(227, "button");
        builder.AddAttribute(228, "type", "button");
        builder.AddAttribute(229, "class", "schedule-rail-button");
        builder.AddAttribute(230, "title", "Add activity");
        builder.AddAttribute(231, "aria-label", "Add activity");
        builder.AddAttribute(232, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddActivityForSelection));
        builder.AddContent(233, "+");
        builder.CloseElement();
        builder.AddMarkupContent(234, "\n            ");

        builder.OpenElement(235, "button");
        builder.AddAttribute(236, "type", "button");
        builder.AddAttribute(237, "class", "schedule-rail-button");
        builder.AddAttribute(238, "title", "Edit selected activity");
        builder.AddAttribute(239, "aria-label", "Edit selected activity");
        // Edit needs a single SelectedActivity, unlike Archive and Cut below, which need only
        // HasActivitySelection, so a multi-selection without a focused activity can be archived or
        // cut but not edited.
        builder.AddAttribute(240, "disabled", SelectedActivity is null);
        builder.AddAttribute(241, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EditSelectedActivity));
        builder.AddMarkupContent(242, "✎");
        builder.CloseElement();

        // An anchor has no disabled attribute, so without a selected activity a span with the same
        // class, title and label plus a disabled class takes its place. With one, the link is
        // relative, activities/{Id}/edit, e.g. activities/42/edit, resolved against the page's
        // base address.
        if (SelectedActivity is not null)
        {
            builder.OpenElement(243, "a");
            builder.AddAttribute(244, "class", "schedule-rail-button");
            builder.AddAttribute(245, "title", "Open selected activity");
            builder.AddAttribute(246, "aria-label", "Open selected activity");
            builder.AddAttribute(247, "href", $"activities/{SelectedActivity.Id}/edit");
            builder.AddMarkupContent(248, "↗");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(249, "<span class=\"schedule-rail-button schedule-rail-button-disabled\" title=\"Open selected activity\" aria-label=\"Open selected activity\">↗</span>");
        }

        builder.OpenElement(250, "button");
        builder.AddAttribute(251, "type", "button");
        builder.AddAttribute(252, "class", "schedule-rail-button");
        builder.AddAttribute(253, "title", "Archive selected activity");
        builder.AddAttribute(254, "aria-label", "Archive selected activity");
        builder.AddAttribute(255, "disabled", !HasActivitySelection);
        builder.AddAttribute(256, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ArchiveSelectedActivitiesAsync));
        builder.AddMarkupContent(257, "⌫");
        builder.CloseElement();
        builder.AddMarkupContent(258, "\n            ");

        builder.OpenElement(259, "button");
        builder.AddAttribute(260, "type", "button");
        builder.AddAttribute(261, "class", "schedule-rail-button");
        builder.AddAttribute(262, "title", "Cut selected activities");
        builder.AddAttribute(263, "aria-label", "Cut selected activities");
        builder.AddAttribute(264, "disabled", !HasActivitySelection);
        builder.AddAttribute(265, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CutSelectedActivities));
        builder.AddMarkupContent(266, "✂");
        builder.CloseElement();
        builder.AddMarkupContent(267, "\n            ");

        builder.OpenElement(268, "button");
        builder.AddAttribute(269, "type", "button");
        builder.AddAttribute(270, "class", "schedule-rail-button");
        builder.AddAttribute(271, "title", "Paste cut activities");
        builder.AddAttribute(272, "aria-label", "Paste cut activities");
        // Paste uses CanPasteToSelection, a separate test from the plain selection test used by
        // Archive and Cut.
        builder.AddAttribute(273, "disabled", !CanPasteToSelection);
        builder.AddAttribute(274, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PasteCutActivitiesToSelectionAsync));
        builder.AddMarkupContent(275, "⎘");
        builder.CloseElement();
        builder.AddMarkupContent(276, "\n            ");

        builder.OpenElement(277, "button");
        builder.AddAttribute(278, "type", "button");
        builder.AddAttribute(279, "class", "schedule-rail-button");
        builder.AddAttribute(280, "title", "Save selected row edit");
        builder.AddAttribute(281, "aria-label", "Save selected row edit");
        // Save needs a dirty edit on the selected row, while Cancel needs only that the row is in
        // edit mode, so a row opened for editing but left unchanged can be cancelled but not
        // saved.
        builder.AddAttribute(282, "disabled", !SelectedActivityHasDirtyEdit);
        builder.AddAttribute(283, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSelectedActivityEditAsync));
        builder.AddMarkupContent(284, "✓");
        builder.CloseElement();
        builder.AddMarkupContent(285, "\n            ");

        builder.OpenElement(286, "button");
        builder.AddAttribute(287, "type", "button");
        builder.AddAttribute(288, "class", "schedule-rail-button");
        builder.AddAttribute(289, "title", "Cancel selected row edit");
        builder.AddAttribute(290, "aria-label", "Cancel selected row edit");
        builder.AddAttribute(291, "disabled", !SelectedActivityIsEditing);
        builder.AddAttribute(292, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelSelectedActivityEdit));
        builder.AddMarkupContent(293, "×");
        builder.CloseElement();
        builder.AddMarkupContent(294, "\n            ");

        builder.OpenElement(295, "button");
        builder.AddAttribute(296, "type", "button");
        builder.AddAttribute(297, "class", "schedule-rail-button");
        builder.AddAttribute(298, "title", "Columns");
        builder.AddAttribute(299, "aria-label", "Columns");
        builder.AddAttribute(300, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowColumnContextMenuFromRailAsync));
        // Stopping propagation keeps the workspace's CloseContextMenu from running on the same
        // click that ShowColumnContextMenuFromRailAsync uses to open the column menu. Its sequence
        // 1389 lies outside the rail's block and is used by no other frame.
        builder.AddEventStopPropagationAttribute(1389, "onclick", true);
        builder.AddContent(301, "Cols");
        builder.CloseElement();
        builder.AddMarkupContent(302, "\n            ");

        builder.OpenElement(303, "button");
        builder.AddAttribute(304, "type", "button");
        builder.AddAttribute(305, "class", "schedule-rail-button schedule-rail-preview");
        builder.AddAttribute(306, "title", "CP - show calculation preview and assumptions");
        builder.AddAttribute(307, "aria-label", "Show calculation preview and assumptions");
        builder.AddAttribute(308, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCalculationPreviewAsync));
        builder.AddContent(309, "CP");
        builder.CloseElement();
        builder.AddMarkupContent(310, "\n            ");

        builder.OpenElement(311, "button");
        builder.AddAttribute(312, "type", "button");
        builder.AddAttribute(313, "class", "schedule-rail-button");
        builder.AddAttribute(314, "title", "Refresh calculation preview");
        builder.AddAttribute(315, "aria-label", "Refresh calculation preview");
        // Refresh is enabled only while the preview card is open; the card's own Refresh button
        // calls the same RefreshCalculationPreviewAsync.
        builder.AddAttribute(316, "disabled", !showCalculationPreview);
        builder.AddAttribute(317, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshCalculationPreviewAsync));
        builder.AddMarkupContent(318, "↻");
        builder.CloseElement();
        builder.AddMarkupContent(319, "\n            ");

        builder.OpenElement(320, "button");
        builder.AddAttribute(321, "type", "button");
        builder.AddAttribute(322, "class", "schedule-rail-button");
        builder.AddAttribute(323, "title", "Show predecessor panel");
        builder.AddAttribute(324, "aria-label", "Show predecessor panel");
        builder.AddAttribute(325, "disabled", SelectedActivity is null);
        // P and S open the relationship flyout on the matching tab. They need SelectedActivity
        // because BuildRenderTree renders the flyout only when an activity is selected.
        builder.AddAttribute(326, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowRelationshipFlyout(RelationshipTab.Predecessors); }));
        builder.AddContent(327, "P");
        builder.CloseElement();
        builder.AddMarkupContent(328, "\n            ");

        builder.OpenElement(329, "button");
        builder.AddAttribute(330, "type", "button");
        builder.AddAttribute(331, "class", "schedule-rail-button");
        builder.AddAttribute(332, "title", "Show successor panel");
        builder.AddAttribute(333, "aria-label", "Show successor panel");
        builder.AddAttribute(334, "disabled", SelectedActivity is null);
        builder.AddAttribute(335, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowRelationshipFlyout(RelationshipTab.Successors); }));
        builder.AddContent(336, "S");
        builder.CloseElement();
        builder.AddMarkupContent(337, "\n            <span class=\"schedule-rail-divider schedule-rail-gantt-divider\" aria-hidden=\"true\"></span>\n            ");

        // Each Gantt toggle appends 'schedule-rail-gantt-toggle-active' when on, and its title and
        // aria-label switch between Show and Hide wording, so the label names what the next click
        // will do.
        builder.OpenElement(338, "button");
        builder.AddAttribute(339, "type", "button");
        builder.AddAttribute(340, "class", "schedule-rail-button schedule-rail-gantt-toggle schedule-rail-gantt-link " + (showGanttRelationshipLines ? "schedule-rail-gantt-toggle-active" : null));
        builder.AddAttribute(341, "title", showGanttRelationshipLines ? "Hide Gantt relationship connector lines" : "Show Gantt relationship connector lines");
        builder.AddAttribute(342, "aria-label", showGanttRelationshipLines ? "Hide Gantt relationship connector lines" : "Show Gantt relationship connector lines");
        builder.AddAttribute(343, "aria-pressed", showGanttRelationshipLines);
        builder.AddAttribute(344, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleGanttRelationshipLinesAsync));
        builder.AddMarkupContent(345, "\n                Links\n            ");
        builder.CloseElement();

        // The Baseline toggle exists only with canUseChangeGovernance. Its active class and
        // aria-pressed need both showGanttBaselineBars and HasGanttBaseline, while its title
        // follows showGanttBaselineBars alone, so with the flag on and no baseline loaded it reads
        // 'Hide' yet looks inactive, and the Gantt toolbar shows GanttBaselineMessage.
        if (canUseChangeGovernance)
        {
            builder.OpenElement(346, "button");
            builder.AddAttribute(347, "type", "button");
            builder.AddAttribute(348, "class", "schedule-rail-button schedule-rail-gantt-toggle schedule-rail-gantt-baseline " + (showGanttBaselineBars && HasGanttBaseline ? "schedule-rail-gantt-toggle-active" : null));
            builder.AddAttribute(349, "title", showGanttBaselineBars ? "Hide selected comparison baseline bars" : "Show selected comparison baseline bars");
            builder.AddAttribute(350, "aria-label", showGanttBaselineBars ? "Hide selected comparison baseline bars" : "Show selected comparison baseline bars");
            builder.AddAttribute(351, "aria-pressed", showGanttBaselineBars && HasGanttBaseline);
            builder.AddAttribute(352, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleGanttBaselineBarsAsync));
            builder.AddMarkupContent(353, "\n                    Baseline\n                ");
            builder.CloseElement();
        }

        builder.OpenElement(354, "button");
        builder.AddAttribute(355, "type", "button");
        builder.AddAttribute(356, "class", "schedule-rail-button schedule-rail-gantt-toggle schedule-rail-gantt-data-date " + (showGanttDataDate ? "schedule-rail-gantt-toggle-active" : null));
        builder.AddAttribute(357, "title", showGanttDataDate ? "Hide Gantt data-date marker" : "Show Gantt data-date marker");
        builder.AddAttribute(358, "aria-label", showGanttDataDate ? "Hide Gantt data-date marker" : "Show Gantt data-date marker");
        builder.AddAttribute(359, "aria-pressed", showGanttDataDate);
        builder.AddAttribute(360, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleGanttDataDateAsync));
        builder.AddMarkupContent(361, "\n                Data date\n            ");
        builder.CloseElement();
        builder.AddMarkupContent(362, "\n            ");

        builder.OpenElement(363, "button");
        builder.AddAttribute(364, "type", "button");
        builder.AddAttribute(365, "class", "schedule-rail-button schedule-rail-gantt-toggle schedule-rail-gantt-progress " + (showGanttProgressLine ? "schedule-rail-gantt-toggle-active" : null));
        builder.AddAttribute(366, "title", showGanttProgressLine ? "Hide progress-line overlay" : "Show progress-line overlay");
        builder.AddAttribute(367, "aria-label", showGanttProgressLine ? "Hide progress-line overlay" : "Show progress-line overlay");
        builder.AddAttribute(368, "aria-pressed", showGanttProgressLine);
        builder.AddAttribute(369, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleGanttProgressLineAsync));
        builder.AddMarkupContent(370, "\n                Progress line\n            ");
        builder.CloseElement();
        builder.AddMarkupContent(371, "\n            ");

        // Reset calls ResetGanttLayoutAsync; it has no on state, so it carries no active class or
        // aria-pressed.
        builder.OpenElement(372, "button");
        builder.AddAttribute(373, "type", "button");
        builder.AddAttribute(374, "class", "schedule-rail-button schedule-rail-gantt-toggle schedule-rail-gantt-reset");
        builder.AddAttribute(375, "title", "Reset saved Gantt layout, splitters, zoom, and visual toggles");
        builder.AddAttribute(376, "aria-label", "Reset saved Gantt layout");
        builder.AddAttribute(377, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetGanttLayoutAsync));
        builder.AddMarkupContent(378, "\n                Reset\n            ");
        builder.CloseElement();
        builder.AddMarkupContent(379, "\n            ");

        // The status count is selectedActivityIds.Count, the size of the multi-selection, so it
        // can read 3 while SelectedActivity refers to only one of them.
        builder.OpenElement(380, "span");
        builder.AddAttribute(381, "class", "schedule-rail-status");
        builder.AddAttribute(382, "title", "Selected activities");
        builder.AddContent(383, selectedActivityIds.Count);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the toolbar above the table and Gantt, using sequences 385–456: heading with
    /// GanttDateRangeLabel, a static legend, the status date input, an optional baseline comparison
    /// select, Run Schedule, zoom presets, the stretch handle and the grid toggle. Clicks inside
    /// stop propagating, so using the toolbar leaves an open context menu open. A hint paragraph
    /// follows when baseline bars are requested but none is loaded.
    /// </summary>
    private void BuildGanttToolbarMarkup(RenderTreeBuilder builder)
    {
        builder.OpenElement(385, "div");
        builder.AddAttribute(386, "class", "schedule-gantt-toolbar");
        builder.AddEventStopPropagationAttribute(387, "onclick", true);
        builder.OpenElement(388, "div");
        builder.AddMarkupContent(389, "<strong>FacadePM Schedule Gantt</strong>\n                ");
        builder.OpenElement(390, "span");
        builder.AddContent(391, GanttDateRangeLabel);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(392, "\n            ");
        builder.AddMarkupContent(393, "<div class=\"schedule-gantt-legend\" aria-label=\"Gantt bar legend\"><span><i class=\"schedule-gantt-legend-swatch schedule-gantt-legend-planned\"></i>Planned</span>\n                <span><i class=\"schedule-gantt-legend-swatch schedule-gantt-legend-progress\"></i>In progress</span>\n                <span><i class=\"schedule-gantt-legend-swatch schedule-gantt-legend-complete\"></i>Complete</span>\n                <span><i class=\"schedule-gantt-legend-swatch schedule-gantt-legend-delayed\"></i>Delayed</span>\n                <span><i class=\"schedule-gantt-legend-fill\"></i>Progress fill</span>\n                <span><i class=\"schedule-gantt-legend-baseline\"></i>Baseline</span>\n                <span><i class=\"schedule-gantt-legend-data-date\"></i>Data date</span>\n                <span><i class=\"schedule-gantt-legend-progress-line\"></i>Progress line</span></div>\n            ");

        builder.OpenElement(394, "label");
        builder.AddAttribute(395, "class", "schedule-gantt-data-date-field");
        builder.AddAttribute(396, "title", "Project schedule status date");
        builder.AddMarkupContent(397, "<span>Status date</span>\n                ");
        builder.OpenElement(398, "input");
        builder.AddAttribute(399, "type", "date");
        // A date input accepts only yyyy-MM-dd text, a four-digit year, two-digit month and
        // two-digit day, so the data date is formatted that way; a null GanttDataDate() leaves the
        // field empty. Changes go to GanttDataDateChangedAsync as raw ChangeEventArgs.
        builder.AddAttribute(400, "value", GanttDataDate()?.ToString("yyyy-MM-dd") ?? string.Empty);
        builder.AddAttribute(401, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, GanttDataDateChangedAsync));
        builder.AddAttribute(402, "aria-label", "Project schedule status date");
        builder.CloseElement();
        builder.CloseElement();

        if (canUseChangeGovernance)
        {
            builder.OpenElement(403, "label");
            builder.AddAttribute(404, "class", "schedule-gantt-data-date-field schedule-gantt-baseline-field");
            builder.AddAttribute(405, "title", "Baseline comparison slot");
            builder.AddMarkupContent(406, "<span>Compare</span>\n                    ");
            builder.OpenElement(407, "select");
            // The select shows selectedBaselineComparisonSlot. The first option has a bare value
            // attribute and stands for no baseline display; each assignment option's value is its
            // AssignmentType name, which BaselineComparisonSlotChangedAsync receives as text.
            builder.AddAttribute(408, "value", selectedBaselineComparisonSlot);
            builder.AddAttribute(409, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, BaselineComparisonSlotChangedAsync));
            builder.AddAttribute(410, "aria-label", "Baseline comparison slot");
            builder.OpenElement(411, "option");
            builder.AddAttribute(412, "value");
            builder.AddContent(413, "No baseline display");
            builder.CloseElement();
            foreach (var assignment in ganttBaselineAssignments)
            {
                builder.OpenElement(414, "option");
                builder.AddAttribute(415, "value", assignment.AssignmentType.ToString());
                builder.AddContent(416, BaselineAssignmentOptionLabel(assignment));
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(417, "div");
        builder.AddAttribute(418, "class", "schedule-gantt-primary-actions");
        builder.AddAttribute(419, "aria-label", "Schedule actions");
        builder.OpenElement(420, "button");
        builder.AddAttribute(421, "type", "button");
        builder.AddAttribute(422, "class", "schedule-gantt-run-button");
        builder.AddAttribute(423, "title", "Run Schedule - Recalculate schedule (F9)");
        builder.AddAttribute(424, "aria-label", "Run Schedule");
        // Run Schedule wraps RunScheduleAsync in a lambda so it can pass null as the argument.
        builder.AddAttribute(425, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunScheduleAsync(null)));
        builder.AddMarkupContent(426, "<svg viewBox=\"0 0 16 16\" aria-hidden=\"true\"><path d=\"M4 2.7v10.6L13 8 4 2.7Z\"></path></svg>\n                    ");
        builder.AddMarkupContent(427, "<span>Run Schedule</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(428, "\n            ");

        builder.OpenElement(429, "div");
        builder.AddAttribute(430, "class", "schedule-gantt-zoom-buttons");
        builder.AddAttribute(431, "aria-label", "Gantt zoom");
        // One button per ScheduleGanttZoom value except Custom, in enum declaration order. Each
        // iteration's zoom is a fresh variable in C#, so every button's lambda calls
        // SetGanttZoomAsync with its own value rather than the last one in the loop.
        foreach (var zoom in Enum.GetValues<ScheduleGanttZoom>().Where(option => option != ScheduleGanttZoom.Custom))
        {
            builder.OpenElement(432, "button");
            builder.AddAttribute(433, "type", "button");
            builder.AddAttribute(434, "class", GanttZoomButtonClass(zoom));
            builder.AddAttribute(435, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetGanttZoomAsync(zoom)));
            builder.AddContent(436, GanttZoomLabel(zoom));
            builder.CloseElement();
        }

        builder.OpenElement(437, "button");
        builder.AddAttribute(438, "type", "button");
        builder.AddAttribute(439, "class", "schedule-gantt-scale-stretch");
        builder.AddAttribute(440, "title", "Drag to stretch timescale");
        builder.AddAttribute(441, "aria-label", "Drag to stretch timescale");
        // The stretch handle acts on pointer down through StartGanttTimescaleStretchAsync, not on
        // click, so it follows the pointer drag rather than a single press.
        builder.AddAttribute(442, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, StartGanttTimescaleStretchAsync));
        builder.AddMarkupContent(443, "<span aria-hidden=\"true\">↔</span>\n                    ");
        builder.AddMarkupContent(444, "<span class=\"schedule-gantt-scale-stretch-label\">Adjust</span>");
        builder.CloseElement();
        builder.AddMarkupContent(445, "\n                ");
        builder.OpenElement(446, "button");
        builder.AddAttribute(447, "type", "button");
        builder.AddAttribute(448, "class", GanttGridButtonClass);
        builder.AddAttribute(449, "title", showGanttTimeGrid ? "Hide Gantt time grid" : "Show Gantt time grid");
        builder.AddAttribute(450, "aria-label", showGanttTimeGrid ? "Hide Gantt time grid" : "Show Gantt time grid");
        builder.AddAttribute(451, "aria-pressed", showGanttTimeGrid);
        builder.AddAttribute(452, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleGanttTimeGridAsync));
        builder.AddMarkupContent(453, "\n                    Grid\n                ");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The hint needs all four conditions: governance enabled, baseline bars requested, no
        // baseline loaded and a project chosen. Turning baseline bars off or loading a baseline
        // removes it.
        if (canUseChangeGovernance && showGanttBaselineBars && !HasGanttBaseline && selectedProjectId > 0)
        {
            builder.OpenElement(454, "p");
            builder.AddAttribute(455, "class", "empty-state compact schedule-baseline-selection-message");
            builder.AddContent(456, GanttBaselineMessage);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Renders the worksheet table, using sequences 463–486: a colgroup and header built from
    /// VisibleColumns, then one body row per VisibleOutlineRows entry, activity or summary, with
    /// the new-activity draft row placed right after its anchor row. The header, colgroup and every
    /// row iterate the same VisibleColumns, so cells stay under their headings.
    /// </summary>
    private void BuildWorksheetTableMarkup(RenderTreeBuilder builder)
    {
        builder.OpenElement(463, "div");
        builder.AddAttribute(464, "class", "schedule-builder-table-wrap schedule-builder-table-pane");
        builder.OpenElement(465, "table");
        builder.AddAttribute(466, "id", "schedule-builder-table-grid");
        builder.AddAttribute(467, "class", "data-table schedule-builder-table");

        builder.OpenElement(468, "colgroup");
        foreach (var column in VisibleColumns)
        {
            builder.OpenElement(469, "col");
            builder.AddAttribute(470, "data-column-key", column.Key);
            builder.AddAttribute(471, "style", ColumnWidthStyle(column.Key));
            // SetKey by column key lets the diff move an existing col, th or td when columns are
            // reordered instead of rewriting each in place. Keys must be unique among siblings, so
            // every visible column needs a distinct Key.
            builder.SetKey(column.Key);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(472, "\n                ");

        builder.OpenElement(473, "thead");
        builder.OpenElement(474, "tr");
        foreach (var column in VisibleColumns)
        {
            builder.OpenElement(475, "th");
            builder.AddAttribute(476, "data-column-key", column.Key);
            builder.AddAttribute(477, "title", "Right-click to configure columns; drag the right edge to resize");
            // Preventing the default suppresses the browser's own context menu so
            // ShowColumnContextMenuAsync can show the column menu for this column key at the
            // pointer position.
            builder.AddEventPreventDefaultAttribute(478, "oncontextmenu", true);
            builder.AddAttribute(479, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, args => ShowColumnContextMenuAsync(column.Key, args)));
            builder.SetKey(column.Key);
            builder.OpenElement(480, "span");
            builder.AddAttribute(481, "class", "schedule-column-header-label");
            builder.AddContent(482, column.Label);
            builder.CloseElement();
            builder.AddMarkupContent(483, "\n                                ");
            // ResizeHandle supplies the drag edge for this column as renderable content after the
            // label.
            builder.AddContent(484, ResizeHandle(column.Key));
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(485, "\n                ");

        builder.OpenElement(486, "tbody");
        foreach (var row in VisibleOutlineRows)
        {
            if (row.RowType == ScheduleOutlineRowType.Activity && row.Activity is not null)
            {
                BuildWorksheetActivityRowMarkup(builder, row, row.Activity);
            }
            else
            {
                BuildWorksheetSummaryRowMarkup(builder, row);
            }

            // The draft row goes after the row whose Key equals newActivityAnchorRowKey by ordinal
            // comparison. If no visible row matches, for example because the anchor is collapsed
            // or filtered out, no draft row is rendered at all.
            if (newActivityDraft is not null && string.Equals(newActivityAnchorRowKey, row.Key, StringComparison.Ordinal))
            {
                BuildNewActivityDraftRowMarkup(builder, row, newActivityDraft);
            }
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one activity's table row and, when it has an error, a feedback row beneath it. The
    /// row's class stacks state flags, drag and click events go to selection and drag handlers, and
    /// each cell shows either an inline editor or display text depending on IsEditingCell.
    /// </summary>
    private void BuildWorksheetActivityRowMarkup(RenderTreeBuilder builder, ScheduleOutlineRow row, FacadeActivity activity)
    {
        // isEditing says whether an edit model exists for the activity; editModel feeds the inline
        // editors and is only usable when the lookup succeeds.
        var isEditing = TryGetActivityEdit(activity.Id, out var editModel);
        builder.OpenElement(487, "tr");
        // Each flag adds a class or an empty string, joined by spaces. A selected, dirty row that
        // is not cut or dragged gets 'schedule-activity-row', 'schedule-row-selected' and
        // 'schedule-row-dirty' among runs of spaces, plus whatever RelationshipRowClass and
        // PreviewRowClass return. The drop-target class goes on every row while draggedActivityIds
        // is non-empty.
        builder.AddAttribute(488, "class", "schedule-activity-row "
            + (row.Key == selectedRowKey ? "wbs-row-selected" : null) + " "
            + (selectedActivityIds.Contains(activity.Id) ? "schedule-row-selected" : null) + " "
            + RelationshipRowClass(activity.Id) + " "
            + PreviewRowClass(activity.Id) + " "
            + (pendingCutActivityIds.Contains(activity.Id) ? "schedule-row-cut" : null) + " "
            + (draggedActivityIds.Any() ? "schedule-drop-target" : null) + " "
            + (isEditing ? "schedule-row-editing" : null) + " "
            + (IsActivityDirty(activity.Id) ? "schedule-row-dirty" : null) + " "
            + (HasRowError(activity.Id) ? "schedule-row-invalid" : null));
        builder.AddAttribute(489, "style", RowColorStyle(row));
        // Rows in edit mode are not draggable, so a drag cannot start from a row whose cells hold
        // inline editors.
        builder.AddAttribute(490, "draggable", !isEditing);
        builder.AddAttribute(491, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => { StartDragging(activity.Id); }));
        builder.AddAttribute(492, "ondragend", EventCallback.Factory.Create<DragEventArgs>(this, ClearDragState));
        // HTML drag and drop fires drop only on targets that cancel dragover, so preventing its
        // default is what lets this row receive DropActivitiesOnActivityAsync.
        builder.AddEventPreventDefaultAttribute(493, "ondragover", true);
        builder.AddAttribute(494, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => DropActivitiesOnActivityAsync(activity)));
        builder.AddEventPreventDefaultAttribute(495, "oncontextmenu", true);
        builder.AddAttribute(496, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, args => ShowActivityContextMenuAsync(row, args)));
        // The row's click passes MouseEventArgs to SelectActivityAsync. Because every cell stops
        // click propagation, this handler runs only for clicks that land on the row outside its
        // cells.
        builder.AddAttribute(497, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, args => SelectActivityAsync(row, args)));

        foreach (var column in VisibleColumns)
        {
            builder.OpenElement(498, "td");
            builder.AddAttribute(499, "class", ScheduleCellClass(activity, column.Key, isEditing));
            // Only the activity-id cell gets IndentStyle(row); for the others the style value is
            // null, and Blazor omits an attribute whose value is null.
            builder.AddAttribute(500, "style", column.Key == "activity-id" ? IndentStyle(row) : null);
            // A cell click stops here and calls SelectActivityLocalAsync without the mouse args,
            // so it reaches neither the row's SelectActivityAsync nor the workspace's
            // CloseContextMenu. Double-click likewise stops and calls BeginCellEdit for this
            // column.
            builder.AddEventStopPropagationAttribute(501, "onclick", true);
            builder.AddAttribute(502, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectActivityLocalAsync(row)));
            builder.AddEventStopPropagationAttribute(503, "ondblclick", true);
            builder.AddAttribute(504, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { BeginCellEdit(activity, column.Key); }));
            builder.SetKey(column.Key);
            // The editor appears only in the cell IsEditingCell names and only when an edit model
            // was found; the other cells of an editing row keep display text.
            if (IsEditingCell(activity.Id, column.Key) && editModel is not null)
            {
                BuildInlineEditorCellMarkup(builder, activity, column.Key, editModel);
            }
            else
            {
                builder.AddContent(571, ActivityDisplayCell(activity, column.Key));
            }

            builder.CloseElement();
        }

        builder.CloseElement();

        // The feedback row spans WorksheetColumnSpan. If HasRowError is true but editErrors has no
        // entry for the id, the row still renders, with an empty cell.
        if (HasRowError(activity.Id))
        {
            builder.OpenElement(572, "tr");
            builder.AddAttribute(573, "class", "schedule-edit-feedback-row");
            builder.OpenElement(574, "td");
            builder.AddAttribute(575, "colspan", WorksheetColumnSpan);
            if (editErrors.TryGetValue(activity.Id, out var error))
            {
                builder.OpenElement(576, "span");
                builder.AddAttribute(577, "class", "schedule-row-error");
                builder.AddContent(578, error);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Chooses the editor for one column of an activity in edit mode. Columns it treats as
    /// read-only still render ActivityDisplayCell; free-text fields use raw inputs that report each
    /// keystroke through UpdateActivityText; typed fields use a select binder or an InputDate or
    /// InputNumber component that writes the edit model and then calls MarkActivityDirty. Unknown
    /// keys fall back to ActivityCell.
    /// </summary>
    private void BuildInlineEditorCellMarkup(RenderTreeBuilder builder, FacadeActivity activity, string columnKey, ActivityInlineEditModel editModel)
    {
        switch (columnKey)
        {
            // The ID column has no editor and shows its display value even in edit mode; planned
            // start and finish below behave the same way.
            case "activity-id":
                builder.AddContent(505, ActivityDisplayCell(activity, columnKey));
                break;
            // Text inputs set value once per render and send every input event to
            // UpdateActivityText with the field key, so the edit model follows each keystroke; a
            // null posted value is passed through as null.
            case "name":
                builder.OpenElement(506, "input");
                builder.AddAttribute(507, "class", "schedule-inline-input schedule-inline-input-wide");
                builder.AddAttribute(508, "value", editModel.Name);
                builder.AddAttribute(509, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => { UpdateActivityText(activity.Id, "name", args.Value?.ToString()); }));
                builder.CloseElement();
                break;
            // Enum selects use the @bind pattern with an extra step: the binder parses the posted
            // text into ActivityType, stores it on editModel and marks the row dirty. Options come
            // from activityTypes, so the offered types are exactly what that field holds.
            case "type":
                builder.OpenElement(510, "select");
                builder.AddAttribute(511, "class", "schedule-inline-input");
                builder.AddAttribute(512, "value", BindConverter.FormatValue(editModel.ActivityType));
                builder.AddAttribute(513, "onchange", EventCallback.Factory.CreateBinder<ActivityType>(this, value =>
                {
                    editModel.ActivityType = value;
                    MarkActivityDirty(activity.Id);
                }, editModel.ActivityType));
                builder.SetUpdatesAttributeName("value");
                foreach (var type in activityTypes)
                {
                    builder.OpenElement(514, "option");
                    builder.AddAttribute(515, "value", type);
                    builder.AddContent(516, type);
                    builder.CloseElement();
                }

                builder.CloseElement();
                break;
            // Status works like the type select, with values parsed into ActivityStatus and
            // options taken from statuses.
            case "status":
                builder.OpenElement(517, "select");
                builder.AddAttribute(518, "class", "schedule-inline-input");
                builder.AddAttribute(519, "value", BindConverter.FormatValue(editModel.Status));
                builder.AddAttribute(520, "onchange", EventCallback.Factory.CreateBinder<ActivityStatus>(this, value =>
                {
                    editModel.Status = value;
                    MarkActivityDirty(activity.Id);
                }, editModel.Status));
                builder.SetUpdatesAttributeName("value");
                foreach (var status in statuses)
                {
                    builder.OpenElement(521, "option");
                    builder.AddAttribute(522, "value", status);
                    builder.AddContent(523, status);
                    builder.CloseElement();
                }

                builder.CloseElement();
                break;
            case "planned-start":
                builder.AddContent(524, ActivityDisplayCell(activity, columnKey));
                break;
            case "planned-finish":
                builder.AddContent(525, ActivityDisplayCell(activity, columnKey));
                break;
            // InputDate with a nullable DateOnly lets the user clear the date; the callback stores
            // the new value, null included, and marks the row dirty. ValueExpression points at the
            // model property, as InputBase requires.
            case "actual-start":
                builder.OpenComponent<InputDate<DateOnly?>>(526);
                builder.AddComponentParameter(527, "class", "schedule-inline-input");
                builder.AddComponentParameter(528, "Value", editModel.ActualStartDate);
                builder.AddComponentParameter(529, "ValueChanged", EventCallback.Factory.Create<DateOnly?>(this, value =>
                {
                    editModel.ActualStartDate = value;
                    MarkActivityDirty(activity.Id);
                }));
                builder.AddComponentParameter(530, "ValueExpression", (Expression<Func<DateOnly?>>)(() => editModel.ActualStartDate));
                builder.CloseComponent();
                break;
            case "actual-finish":
                builder.OpenComponent<InputDate<DateOnly?>>(531);
                builder.AddComponentParameter(532, "class", "schedule-inline-input");
                builder.AddComponentParameter(533, "Value", editModel.ActualFinishDate);
                builder.AddComponentParameter(534, "ValueChanged", EventCallback.Factory.Create<DateOnly?>(this, value =>
                {
                    editModel.ActualFinishDate = value;
                    MarkActivityDirty(activity.Id);
                }));
                builder.AddComponentParameter(535, "ValueExpression", (Expression<Func<DateOnly?>>)(() => editModel.ActualFinishDate));
                builder.CloseComponent();
                break;
            // Planned duration is a nullable int, so an emptied box can store null rather than
            // zero; the callback marks the row dirty in the same way as the date editors.
            case "planned-duration":
                builder.OpenComponent<InputNumber<int?>>(536);
                builder.AddComponentParameter(537, "class", "schedule-inline-input");
                builder.AddComponentParameter(538, "Value", editModel.PlannedDurationDays);
                builder.AddComponentParameter(539, "ValueChanged", EventCallback.Factory.Create<int?>(this, value =>
                {
                    editModel.PlannedDurationDays = value;
                    MarkActivityDirty(activity.Id);
                }));
                builder.AddComponentParameter(540, "ValueExpression", (Expression<Func<int?>>)(() => editModel.PlannedDurationDays));
                builder.CloseComponent();
                break;
            // Duration basis and the actual, remaining and at-completion durations have no editor
            // and show their display value.
            case "duration-basis":
            case "actual-duration":
            case "remaining-duration":
            case "at-completion-duration":
                builder.AddContent(541, ActivityDisplayCell(activity, columnKey));
                break;
            // Planned quantity, actual quantity and percent use non-nullable decimal, so unlike
            // planned duration they cannot be set to null through these editors.
            case "planned-quantity":
                builder.OpenComponent<InputNumber<decimal>>(542);
                builder.AddComponentParameter(543, "class", "schedule-inline-input");
                builder.AddComponentParameter(544, "Value", editModel.PlannedQuantity);
                builder.AddComponentParameter(545, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value =>
                {
                    editModel.PlannedQuantity = value;
                    MarkActivityDirty(activity.Id);
                }));
                builder.AddComponentParameter(546, "ValueExpression", (Expression<Func<decimal>>)(() => editModel.PlannedQuantity));
                builder.CloseComponent();
                break;
            case "actual-quantity":
                builder.OpenComponent<InputNumber<decimal>>(547);
                builder.AddComponentParameter(548, "class", "schedule-inline-input");
                builder.AddComponentParameter(549, "Value", editModel.ActualQuantity);
                builder.AddComponentParameter(550, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value =>
                {
                    editModel.ActualQuantity = value;
                    MarkActivityDirty(activity.Id);
                }));
                builder.AddComponentParameter(551, "ValueExpression", (Expression<Func<decimal>>)(() => editModel.ActualQuantity));
                builder.CloseComponent();
                break;
            // Unit of measure, responsible party and notes are plain text inputs like name, each
            // sending its own field key to UpdateActivityText.
            case "unit-of-measure":
                builder.OpenElement(552, "input");
                builder.AddAttribute(553, "class", "schedule-inline-input");
                builder.AddAttribute(554, "value", editModel.UnitOfMeasure);
                builder.AddAttribute(555, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => { UpdateActivityText(activity.Id, "unit-of-measure", args.Value?.ToString()); }));
                builder.CloseElement();
                break;
            case "percent":
                builder.OpenComponent<InputNumber<decimal>>(556);
                builder.AddComponentParameter(557, "class", "schedule-inline-input");
                builder.AddComponentParameter(558, "Value", editModel.PercentComplete);
                builder.AddComponentParameter(559, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value =>
                {
                    editModel.PercentComplete = value;
                    MarkActivityDirty(activity.Id);
                }));
                builder.AddComponentParameter(560, "ValueExpression", (Expression<Func<decimal>>)(() => editModel.PercentComplete));
                builder.CloseComponent();
                break;
            case "responsible-party":
                builder.OpenElement(561, "input");
                builder.AddAttribute(562, "class", "schedule-inline-input schedule-inline-input-wide");
                builder.AddAttribute(563, "value", editModel.ResponsibleParty);
                builder.AddAttribute(564, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => { UpdateActivityText(activity.Id, "responsible-party", args.Value?.ToString()); }));
                builder.CloseElement();
                break;
            // Baseline, variance and resource columns are display-only while editing.
            case "baseline-start":
            case "baseline-finish":
            case "start-variance":
            case "finish-variance":
            case "required-resources":
            case "assigned-resources":
            case "unfilled-demand":
            case "resource-warning-count":
                builder.AddContent(565, ActivityDisplayCell(activity, columnKey));
                break;
            case "notes":
                builder.OpenElement(566, "input");
                builder.AddAttribute(567, "class", "schedule-inline-input schedule-inline-input-wide");
                builder.AddAttribute(568, "value", editModel.Notes);
                builder.AddAttribute(569, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => { UpdateActivityText(activity.Id, "notes", args.Value?.ToString()); }));
                builder.CloseElement();
                break;
            // Any other column key renders ActivityCell rather than ActivityDisplayCell.
            default:
                builder.AddContent(570, ActivityCell(activity, columnKey));
                break;
        }
    }

    /// <summary>
    /// Renders a WBS summary row as one band cell spanning WorksheetColumnSpan, with an expand
    /// toggle, an optional code, the name and an activity count. The row accepts drops through
    /// DropActivitiesOnSummaryAsync, opens the summary context menu on right-click and selects the
    /// summary on click.
    /// </summary>
    private void BuildWorksheetSummaryRowMarkup(RenderTreeBuilder builder, ScheduleOutlineRow row)
    {
        builder.OpenElement(579, "tr");
        builder.AddAttribute(580, "class", "schedule-summary-row "
            + (row.Key == selectedRowKey ? "schedule-summary-selected" : null) + " "
            + (draggedActivityIds.Any() ? "schedule-drop-target" : null));
        builder.AddAttribute(581, "style", RowColorStyle(row));
        builder.AddEventPreventDefaultAttribute(582, "ondragover", true);
        builder.AddAttribute(583, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => DropActivitiesOnSummaryAsync(row)));
        builder.AddEventPreventDefaultAttribute(584, "oncontextmenu", true);
        builder.AddAttribute(585, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, args => ShowSummaryContextMenuAsync(row, args)));
        builder.AddAttribute(586, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SelectSummary(row); }));

        builder.OpenElement(587, "td");
        builder.AddAttribute(588, "class", "schedule-summary-band-cell");
        builder.AddAttribute(589, "colspan", WorksheetColumnSpan);
        builder.AddAttribute(590, "style", SummaryBandStyle(row));
        builder.OpenElement(591, "div");
        builder.AddAttribute(592, "class", "schedule-summary-content");
        builder.AddAttribute(593, "style", SummaryContentStyle(row));
        builder.OpenElement(594, "button");
        builder.AddAttribute(595, "type", "button");
        builder.AddAttribute(596, "class", "schedule-expander schedule-summary-toggle");
        builder.AddAttribute(597, "title", IsExpanded(row) ? "Collapse" : "Expand");
        builder.AddAttribute(598, "aria-label", IsExpanded(row) ? "Collapse row" : "Expand row");
        // The toggle stops propagation so expanding or collapsing does not also run the row's
        // SelectSummary or the workspace's CloseContextMenu.
        builder.AddEventStopPropagationAttribute(599, "onclick", true);
        builder.AddAttribute(600, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ToggleRow(row); }));
        // IsExpanded is read three times for title, label and sign; an expanded row shows '-', a
        // collapsed one '+'.
        builder.AddContent(601, IsExpanded(row) ? "-" : "+");
        builder.CloseElement();
        builder.AddMarkupContent(602, "\n                                        ");
        builder.OpenElement(603, "span");
        builder.AddAttribute(604, "class", "schedule-summary-label");
        // SummaryCode is evaluated twice; the code element is skipped when it is empty or
        // whitespace, leaving only the name.
        if (!string.IsNullOrWhiteSpace(SummaryCode(row)))
        {
            builder.OpenElement(605, "strong");
            builder.AddAttribute(606, "class", "schedule-summary-code");
            builder.AddContent(607, SummaryCode(row));
            builder.CloseElement();
        }

        builder.OpenElement(608, "strong");
        builder.AddAttribute(609, "class", "schedule-summary-title");
        builder.AddContent(610, SummaryName(row));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(611, "\n                                        ");
        builder.OpenElement(612, "span");
        builder.AddAttribute(613, "class", "schedule-count");
        // The count text is built in three parts: 1 gives '1 activity', while 0 and 3 give '0
        // activities' and '3 activities'.
        builder.AddContent(614, row.ActivityCount);
        builder.AddContent(615, " activit");
        builder.AddContent(616, row.ActivityCount == 1 ? "y" : "ies");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the inline new-activity row from a NewActivityInlineModel, one cell per visible
    /// column, plus an error row when newActivityError is set. None of its inputs or selects has a
    /// Blazor event handler; each carries a data-draft-field name, and the row repeats the draft's
    /// values as data- attributes, so these values are written to the DOM on each render but never
    /// come back through Blazor events here.
    /// </summary>
    private void BuildNewActivityDraftRowMarkup(RenderTreeBuilder builder, ScheduleOutlineRow row, NewActivityInlineModel draft)
    {
        builder.OpenElement(617, "tr");
        builder.AddAttribute(618, "class", "schedule-activity-row schedule-new-activity-row");
        builder.AddAttribute(619, "data-activity-code", draft.ActivityCode);
        builder.AddAttribute(620, "data-name", draft.Name);
        builder.AddAttribute(621, "data-activity-type", draft.ActivityType);
        builder.AddAttribute(622, "data-status", draft.Status);
        // Dates pass through DateInputValue and the quantity through InvariantNumber before
        // becoming attribute text, while the quantity input's own value below uses
        // draft.PlannedQuantity directly.
        builder.AddAttribute(623, "data-planned-start", DateInputValue(draft.PlannedStartDate));
        builder.AddAttribute(624, "data-planned-finish", DateInputValue(draft.PlannedFinishDate));
        builder.AddAttribute(625, "data-planned-duration", draft.PlannedDurationDays);
        builder.AddAttribute(626, "data-planned-quantity", InvariantNumber(draft.PlannedQuantity));
        builder.AddAttribute(627, "data-unit-of-measure", draft.UnitOfMeasure);
        builder.AddAttribute(628, "data-responsible-party", draft.ResponsibleParty);
        builder.AddAttribute(629, "data-notes", draft.Notes);

        foreach (var column in VisibleColumns)
        {
            builder.OpenElement(630, "td");
            builder.AddAttribute(631, "class", NewActivityCellClass(column.Key));
            builder.AddAttribute(632, "style", column.Key == "activity-id" ? IndentStyle(row) : null);
            builder.SetKey(column.Key);
            switch (column.Key)
            {
                // Fixed ids make the code and name inputs addressable by id. maxlength caps code
                // at 50, name at 200, unit at 50, responsible party at 150 and notes at 2000
                // characters in the browser.
                case "activity-id":
                    builder.OpenElement(633, "input");
                    builder.AddAttribute(634, "id", "schedule-new-activity-code");
                    builder.AddAttribute(635, "data-draft-field", "activityCode");
                    builder.AddAttribute(636, "class", "schedule-inline-input");
                    builder.AddAttribute(637, "maxlength", "50");
                    builder.AddAttribute(638, "value", draft.ActivityCode);
                    builder.AddAttribute(639, "aria-label", "New activity ID");
                    builder.CloseElement();
                    break;
                case "name":
                    builder.OpenElement(640, "input");
                    builder.AddAttribute(641, "id", "schedule-new-activity-name");
                    builder.AddAttribute(642, "data-draft-field", "name");
                    builder.AddAttribute(643, "class", "schedule-inline-input schedule-inline-input-wide");
                    builder.AddAttribute(644, "maxlength", "200");
                    builder.AddAttribute(645, "value", draft.Name);
                    builder.AddAttribute(646, "aria-label", "New activity name");
                    builder.CloseElement();
                    break;
                case "type":
                    builder.OpenElement(647, "select");
                    builder.AddAttribute(648, "data-draft-field", "activityType");
                    builder.AddAttribute(649, "class", "schedule-inline-input");
                    builder.AddAttribute(650, "value", draft.ActivityType);
                    builder.AddAttribute(651, "aria-label", "New activity type");
                    foreach (var type in activityTypes)
                    {
                        builder.OpenElement(652, "option");
                        builder.AddAttribute(653, "value", type);
                        // Each option is also marked selected when it equals the draft value, so
                        // the draft's type is chosen both through the select's value and through
                        // the matching option.
                        builder.AddAttribute(654, "selected", type == draft.ActivityType);
                        builder.AddContent(655, type);
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                    break;
                case "status":
                    builder.OpenElement(656, "select");
                    builder.AddAttribute(657, "data-draft-field", "status");
                    builder.AddAttribute(658, "class", "schedule-inline-input");
                    builder.AddAttribute(659, "value", draft.Status);
                    builder.AddAttribute(660, "aria-label", "New activity status");
                    foreach (var status in statuses)
                    {
                        builder.OpenElement(661, "option");
                        builder.AddAttribute(662, "value", status);
                        builder.AddAttribute(663, "selected", status == draft.Status);
                        builder.AddContent(664, status);
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                    break;
                case "planned-start":
                    builder.OpenElement(665, "input");
                    builder.AddAttribute(666, "data-draft-field", "plannedStart");
                    builder.AddAttribute(667, "class", "schedule-inline-input");
                    builder.AddAttribute(668, "type", "date");
                    builder.AddAttribute(669, "value", DateInputValue(draft.PlannedStartDate));
                    builder.AddAttribute(670, "aria-label", "New activity planned start");
                    builder.CloseElement();
                    break;
                case "planned-finish":
                    builder.OpenElement(671, "input");
                    builder.AddAttribute(672, "data-draft-field", "plannedFinish");
                    builder.AddAttribute(673, "class", "schedule-inline-input");
                    builder.AddAttribute(674, "type", "date");
                    builder.AddAttribute(675, "value", DateInputValue(draft.PlannedFinishDate));
                    builder.AddAttribute(676, "aria-label", "New activity planned finish");
                    builder.CloseElement();
                    break;
                // The browser limits duration to 0 through 36500 and quantity to 0 or more with
                // any step; these are input hints, and nothing in this method checks them.
                case "planned-duration":
                    builder.OpenElement(677, "input");
                    builder.AddAttribute(678, "data-draft-field", "plannedDuration");
                    builder.AddAttribute(679, "class", "schedule-inline-input");
                    builder.AddAttribute(680, "type", "number");
                    builder.AddAttribute(681, "min", "0");
                    builder.AddAttribute(682, "max", "36500");
                    builder.AddAttribute(683, "value", draft.PlannedDurationDays);
                    builder.AddAttribute(684, "aria-label", "New activity planned duration");
                    builder.CloseElement();
                    break;
                case "planned-quantity":
                    builder.OpenElement(685, "input");
                    builder.AddAttribute(686, "data-draft-field", "plannedQuantity");
                    builder.AddAttribute(687, "class", "schedule-inline-input");
                    builder.AddAttribute(688, "type", "number");
                    builder.AddAttribute(689, "min", "0");
                    builder.AddAttribute(690, "step", "any");
                    builder.AddAttribute(691, "value", draft.PlannedQuantity);
                    builder.AddAttribute(692, "aria-label", "New activity planned quantity");
                    builder.CloseElement();
                    break;
                case "unit-of-measure":
                    builder.OpenElement(693, "input");
                    builder.AddAttribute(694, "data-draft-field", "unitOfMeasure");
                    builder.AddAttribute(695, "class", "schedule-inline-input");
                    builder.AddAttribute(696, "maxlength", "50");
                    builder.AddAttribute(697, "value", draft.UnitOfMeasure);
                    builder.AddAttribute(698, "aria-label", "New activity unit of measure");
                    builder.CloseElement();
                    break;
                // A new activity always shows a fixed 0% here; there is no percent input on the
                // draft row.
                case "percent":
                    builder.AddMarkupContent(699, "<span>0%</span>");
                    break;
                case "responsible-party":
                    builder.OpenElement(700, "input");
                    builder.AddAttribute(701, "data-draft-field", "responsibleParty");
                    builder.AddAttribute(702, "class", "schedule-inline-input schedule-inline-input-wide");
                    builder.AddAttribute(703, "maxlength", "150");
                    builder.AddAttribute(704, "value", draft.ResponsibleParty);
                    builder.AddAttribute(705, "aria-label", "New activity responsible party");
                    builder.CloseElement();
                    break;
                case "notes":
                    builder.OpenElement(706, "input");
                    builder.AddAttribute(707, "data-draft-field", "notes");
                    builder.AddAttribute(708, "class", "schedule-inline-input schedule-inline-input-wide");
                    builder.AddAttribute(709, "maxlength", "2000");
                    builder.AddAttribute(710, "value", draft.Notes);
                    builder.AddAttribute(711, "aria-label", "New activity notes");
                    builder.CloseElement();
                    break;
                // Columns with no draft input show NewActivityDisplayValue for the key inside a
                // default-styled span.
                default:
                    builder.OpenElement(712, "span");
                    builder.AddAttribute(713, "class", "schedule-new-activity-default");
                    builder.AddContent(714, NewActivityDisplayValue(column.Key));
                    builder.CloseElement();
                    break;
            }

            builder.CloseElement();
        }

        builder.CloseElement();

        // The error row follows the draft row; BuildGanttPaneMarkup adds a matching empty row in
        // the Gantt body under the same condition.
        if (!string.IsNullOrWhiteSpace(newActivityError))
        {
            builder.OpenElement(715, "tr");
            builder.AddAttribute(716, "class", "schedule-edit-feedback-row schedule-new-activity-error-row");
            builder.OpenElement(717, "td");
            builder.AddAttribute(718, "colspan", WorksheetColumnSpan);
            builder.OpenElement(719, "span");
            builder.AddAttribute(720, "class", "schedule-row-error");
            builder.AddContent(721, newActivityError);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Renders the Gantt pane, using sequences 732–823: a scroll area holding a canvas of width
    /// GanttTimelineWidthPx. Its header has grid lines, month and tick rows and today and data-date
    /// labels; its body has the grid overlay, today and data-date lines, the progress-line and
    /// connector SVG layers, and one Gantt row per VisibleOutlineRows entry in table order.
    /// </summary>
    private void BuildGanttPaneMarkup(RenderTreeBuilder builder)
    {
        builder.OpenElement(732, "div");
        builder.AddAttribute(733, "class", "schedule-gantt-pane");
        builder.AddAttribute(734, "aria-label", "Gantt chart timeline");
        builder.OpenElement(735, "div");
        builder.AddAttribute(736, "class", "schedule-gantt-scroll");
        builder.OpenElement(737, "div");
        // The grid-enabled class is added only while showGanttTimeGrid is true; otherwise string
        // plus null leaves 'schedule-gantt-canvas ' with a trailing space.
        builder.AddAttribute(738, "class", "schedule-gantt-canvas " + (showGanttTimeGrid ? "schedule-gantt-time-grid-enabled" : null));
        builder.AddAttribute(739, "style", "width: " + GanttTimelineWidthPx + ";");

        builder.OpenElement(740, "div");
        builder.AddAttribute(741, "class", "schedule-gantt-header");
        // Grid lines are drawn twice, once in the header and once in the body overlay, from two
        // calls to GanttTimeGridLines, each line placed by its LeftPx.
        if (showGanttTimeGrid)
        {
            foreach (var line in GanttTimeGridLines())
            {
                builder.OpenElement(742, "div");
                builder.AddAttribute(743, "class", line.ClassName + " schedule-gantt-grid-line-header");
                builder.AddAttribute(744, "style", "left: " + line.LeftPx + ";");
                builder.CloseElement();
            }
        }

        builder.OpenElement(745, "div");
        builder.AddAttribute(746, "class", "schedule-gantt-month-row");
        // Month segments and ticks share GanttScaleSegmentClass, told apart by its second argument
        // (true for the month row), and use the same style and title helpers.
        foreach (var segment in GanttMonthSegments())
        {
            builder.OpenElement(747, "div");
            builder.AddAttribute(748, "class", GanttScaleSegmentClass(segment, true));
            builder.AddAttribute(749, "style", GanttScaleSegmentStyle(segment));
            builder.AddAttribute(750, "title", GanttScaleSegmentTitle(segment));
            builder.AddContent(751, segment.Label);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(752, "\n                            ");
        builder.OpenElement(753, "div");
        builder.AddAttribute(754, "class", "schedule-gantt-tick-row");
        foreach (var tick in GanttTicks())
        {
            builder.OpenElement(755, "div");
            builder.AddAttribute(756, "class", GanttScaleSegmentClass(tick, false));
            builder.AddAttribute(757, "style", GanttScaleSegmentStyle(tick));
            builder.AddAttribute(758, "title", GanttScaleSegmentTitle(tick));
            builder.AddContent(759, tick.Label);
            builder.CloseElement();
        }

        builder.CloseElement();

        // A null style from GanttTodayLineStyle means no today marker; the body calls it again for
        // the line, and the data-date label and line follow the same pattern with
        // GanttDataDateLineStyle.
        var todayLabelStyle = GanttTodayLineStyle();
        if (todayLabelStyle is not null)
        {
            builder.OpenElement(760, "div");
            builder.AddAttribute(761, "class", GanttHeaderDateLabelClass(true));
            builder.AddAttribute(762, "style", todayLabelStyle);
            builder.AddAttribute(763, "title", "Today");
            builder.AddContent(764, "Today");
            builder.CloseElement();
        }

        var dataDateLabelStyle = GanttDataDateLineStyle();
        if (dataDateLabelStyle is not null)
        {
            builder.OpenElement(765, "div");
            builder.AddAttribute(766, "class", GanttHeaderDateLabelClass(false));
            builder.AddAttribute(767, "style", dataDateLabelStyle);
            builder.AddAttribute(768, "title", GanttDataDateTitle);
            builder.AddContent(769, "Data");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(770, "\n                        ");

        builder.OpenElement(771, "div");
        builder.AddAttribute(772, "class", "schedule-gantt-body");
        if (showGanttTimeGrid)
        {
            builder.OpenElement(773, "div");
            builder.AddAttribute(774, "class", "schedule-gantt-time-grid-overlay");
            builder.AddAttribute(775, "aria-hidden", "true");
            foreach (var line in GanttTimeGridLines())
            {
                builder.OpenElement(776, "div");
                builder.AddAttribute(777, "class", line.ClassName + " schedule-gantt-grid-line-body");
                builder.AddAttribute(778, "style", "left: " + line.LeftPx + ";");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        var todayLineStyle = GanttTodayLineStyle();
        if (todayLineStyle is not null)
        {
            builder.OpenElement(779, "div");
            builder.AddAttribute(780, "class", "schedule-gantt-today-line");
            builder.AddAttribute(781, "style", todayLineStyle);
            builder.AddAttribute(782, "title", "Today");
            builder.CloseElement();
        }

        var dataDateLineStyle = GanttDataDateLineStyle();
        if (dataDateLineStyle is not null)
        {
            builder.OpenElement(783, "div");
            builder.AddAttribute(784, "class", "schedule-gantt-data-date-line");
            builder.AddAttribute(785, "style", dataDateLineStyle);
            builder.AddAttribute(786, "title", GanttDataDateTitle);
            builder.CloseElement();
        }

        // A null result from GanttProgressLinePoints skips the progress overlay; otherwise the
        // text becomes the points of a single polyline with GanttProgressLineTitle as its tooltip.
        var progressPoints = GanttProgressLinePoints();
        if (progressPoints is not null)
        {
            // Width, height and viewBox use the same numbers, so one SVG unit equals one pixel and
            // the point and path coordinates map directly onto the canvas; width 1200 and height
            // 600 give viewBox '0 0 1200 600'.
            var progressHeight = GanttConnectorCanvasHeight();
            builder.OpenElement(787, "svg");
            builder.AddAttribute(788, "class", "schedule-gantt-progress-line-overlay");
            builder.AddAttribute(789, "width", GanttTimelineWidth);
            builder.AddAttribute(790, "height", progressHeight);
            builder.AddAttribute(791, "viewBox", $"0 0 {GanttTimelineWidth} {progressHeight}");
            builder.AddAttribute(792, "aria-hidden", "true");
            builder.AddAttribute(793, "focusable", "false");
            builder.OpenElement(794, "polyline");
            builder.AddAttribute(795, "class", "schedule-gantt-progress-line-path");
            builder.AddAttribute(796, "points", progressPoints);
            builder.OpenElement(797, "title");
            builder.AddContent(798, GanttProgressLineTitle);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Connector height is computed even when no connectors exist; the SVG layer is emitted
        // only when at least one connector does.
        var connectors = GanttRelationshipConnectors();
        var connectorHeight = GanttConnectorCanvasHeight();
        if (connectors.Count > 0)
        {
            builder.OpenElement(799, "svg");
            builder.AddAttribute(800, "class", "schedule-gantt-relationships");
            builder.AddAttribute(801, "width", GanttTimelineWidth);
            builder.AddAttribute(802, "height", connectorHeight);
            builder.AddAttribute(803, "viewBox", $"0 0 {GanttTimelineWidth} {connectorHeight}");
            builder.AddAttribute(804, "aria-hidden", "true");
            builder.AddAttribute(805, "focusable", "false");
            // Two arrowhead markers are defined, a normal one and a critical one, and each
            // connector's MarkerEnd selects one by id; markerUnits strokeWidth scales the 4 by 4
            // head with the path's stroke.
            builder.AddMarkupContent(806, "<defs><marker id=\"schedule-gantt-relationship-arrow\" markerWidth=\"4\" markerHeight=\"4\" refX=\"3.6\" refY=\"2\" orient=\"auto\" markerUnits=\"strokeWidth\"><path d=\"M 0 0 L 4 2 L 0 4 z\" class=\"schedule-gantt-relationship-arrow-head\"></path></marker>\n                                        <marker id=\"schedule-gantt-relationship-arrow-critical\" markerWidth=\"4\" markerHeight=\"4\" refX=\"3.6\" refY=\"2\" orient=\"auto\" markerUnits=\"strokeWidth\"><path d=\"M 0 0 L 4 2 L 0 4 z\" class=\"schedule-gantt-relationship-arrow-head schedule-gantt-relationship-arrow-critical\"></path></marker></defs>");
            foreach (var connector in connectors)
            {
                builder.OpenElement(807, "path");
                builder.AddAttribute(808, "class", connector.ClassName);
                builder.AddAttribute(809, "d", connector.Path);
                builder.AddAttribute(810, "marker-end", connector.MarkerEnd);
                // Source and target y values are written as data attributes on each path, next to
                // the drawn path data.
                builder.AddAttribute(811, "data-source-y", connector.SourceY);
                builder.AddAttribute(812, "data-target-y", connector.TargetY);
                builder.OpenElement(813, "title");
                builder.AddContent(814, connector.Title);
                builder.CloseElement();
                builder.CloseElement();
                // Labels are 72 by 18 boxes placed with x at LabelX minus 36 and y at LabelY minus
                // 10, so a label point of (300, 40) gives a box covering x 264 to 336 and y 30 to
                // 48, centred horizontally on the point.
                if (connector.ShowLabel)
                {
                    builder.OpenElement(815, "foreignObject");
                    builder.AddAttribute(816, "class", connector.LabelClassName);
                    builder.AddAttribute(817, "x", connector.LabelX - 36);
                    builder.AddAttribute(818, "y", connector.LabelY - 10);
                    builder.AddAttribute(819, "width", "72");
                    builder.AddAttribute(820, "height", "18");
                    builder.OpenElement(821, "div");
                    builder.AddAttribute(822, "class", "schedule-gantt-link-label-text");
                    builder.AddContent(823, connector.Label);
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        // The row loop mirrors BuildWorksheetTableMarkup: the same VisibleOutlineRows, the same
        // activity-or-summary test and the same draft anchor test.
        foreach (var row in VisibleOutlineRows)
        {
            if (row.RowType == ScheduleOutlineRowType.Activity && row.Activity is not null)
            {
                BuildGanttActivityRowMarkup(builder, row, row.Activity);
            }
            else
            {
                BuildGanttSummaryRowMarkup(builder, row);
            }

            // Filler rows match the inline draft row and its error row in the table.
            if (newActivityDraft is not null && string.Equals(newActivityAnchorRowKey, row.Key, StringComparison.Ordinal))
            {
                builder.AddMarkupContent(1391, "<div class=\"schedule-gantt-row schedule-gantt-activity-row\"></div>");
                if (!string.IsNullOrWhiteSpace(newActivityError))
                {
                    builder.AddMarkupContent(1392, "<div class=\"schedule-gantt-row schedule-gantt-feedback-row\"></div>");
                }
            }
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one activity's Gantt row: an optional baseline bar, an optional actual span, then
    /// either a milestone marker or a bar made of progress and remaining segments with a label. It
    /// shares drop, context-menu and click handlers with the table row, so either pane reaches the
    /// same methods; it has no dragstart, so drags start from the table.
    /// </summary>
    private void BuildGanttActivityRowMarkup(RenderTreeBuilder builder, ScheduleOutlineRow row, FacadeActivity activity)
    {
        builder.OpenElement(824, "div");
        // The class flags follow the table row's selection, relationship, preview and cut flags,
        // under Gantt-specific class names.
        builder.AddAttribute(825, "class", "schedule-gantt-row schedule-gantt-activity-row "
            + (selectedActivityIds.Contains(activity.Id) ? "schedule-gantt-row-selected" : null) + " "
            + RelationshipRowClass(activity.Id) + " "
            + PreviewRowClass(activity.Id) + " "
            + (pendingCutActivityIds.Contains(activity.Id) ? "schedule-gantt-row-cut" : null));
        builder.AddAttribute(826, "style", RowColorStyle(row));
        builder.AddEventPreventDefaultAttribute(827, "ondragover", true);
        builder.AddAttribute(828, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => DropActivitiesOnActivityAsync(activity)));
        builder.AddEventPreventDefaultAttribute(829, "oncontextmenu", true);
        builder.AddAttribute(830, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, args => ShowActivityContextMenuAsync(row, args)));
        builder.AddAttribute(831, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, args => SelectActivityAsync(row, args)));

        // Baseline and actual overlays come before the bar in document order; a null style from
        // either helper skips that overlay.
        var baselineStyle = GanttBaselineBarStyle(activity);
        if (baselineStyle is not null)
        {
            builder.OpenElement(832, "div");
            builder.AddAttribute(833, "class", GanttBaselineBarClass(activity));
            builder.AddAttribute(834, "style", baselineStyle);
            builder.AddAttribute(835, "title", GanttBaselineTitle(activity));
            builder.CloseElement();
        }

        var actualSpanStyle = GanttActualSpanStyle(activity);
        if (actualSpanStyle is not null)
        {
            builder.OpenElement(836, "div");
            builder.AddAttribute(837, "class", "schedule-gantt-actual-span");
            builder.AddAttribute(838, "style", actualSpanStyle);
            builder.AddAttribute(839, "title", GanttActualTitle(activity));
            builder.CloseElement();
        }

        // Milestones show the activity code inside a marker placed by GanttMilestoneStyle; all
        // other activities get the segmented bar.
        if (IsGanttMilestone(activity))
        {
            builder.OpenElement(840, "div");
            builder.AddAttribute(841, "class", GanttActivityBarClass(activity) + " schedule-gantt-milestone");
            builder.AddAttribute(842, "style", GanttMilestoneStyle(activity));
            builder.AddAttribute(843, "title", GanttActivityTitle(activity));
            builder.OpenElement(844, "span");
            builder.AddContent(845, activity.ActivityCode);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // visual is computed once and reused for the critical flag, the delayed test and the
            // remaining colour, so the three data attributes agree with one another.
            var visual = GanttActivityVisual(activity);
            builder.OpenElement(846, "div");
            builder.AddAttribute(847, "class", GanttActivityBarClass(activity));
            builder.AddAttribute(848, "style", GanttActivityBarStyle(activity));
            builder.AddAttribute(849, "title", GanttActivityTitle(activity));
            builder.AddAttribute(850, "data-activity-id", activity.ActivityCode);
            builder.AddAttribute(851, "data-is-critical", visual.IsCritical);
            builder.AddAttribute(852, "data-is-delayed", IsDelayedForGantt(activity, visual));
            builder.AddAttribute(853, "data-progress-width", GanttProgressSegmentWidth(activity));
            builder.AddAttribute(854, "data-remaining-width", GanttRemainingSegmentWidth(activity));
            builder.AddAttribute(855, "data-remaining-colour", GanttRemainingColor(activity, visual));
            builder.OpenElement(856, "span");
            builder.AddAttribute(857, "class", "schedule-gantt-progress-segment");
            builder.AddAttribute(858, "style", GanttProgressSegmentStyle(activity));
            builder.AddAttribute(859, "aria-hidden", "true");
            builder.CloseElement();
            builder.AddMarkupContent(860, "\n                                                ");
            builder.OpenElement(861, "span");
            builder.AddAttribute(862, "class", "schedule-gantt-remaining-segment");
            builder.AddAttribute(863, "style", GanttRemainingSegmentStyle(activity));
            builder.AddAttribute(864, "aria-hidden", "true");
            builder.CloseElement();
            builder.AddMarkupContent(865, "\n                                                ");
            builder.OpenElement(866, "span");
            builder.AddAttribute(867, "class", "schedule-gantt-bar-label");
            builder.AddContent(868, GanttActivityLabel(activity));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        // An empty feedback-height row is added when HasRowFeedback is true, holding the place of
        // a feedback row under the activity in the table.
        if (HasRowFeedback(activity.Id))
        {
            builder.AddMarkupContent(869, "<div class=\"schedule-gantt-row schedule-gantt-feedback-row\"></div>");
        }
    }

    /// <summary>
    /// Renders a WBS summary's Gantt row. The bar appears only when GanttSummaryRange returns a
    /// start and finish; otherwise the row is empty but still takes drops, right-clicks and clicks
    /// like the summary row in the table.
    /// </summary>
    private void BuildGanttSummaryRowMarkup(RenderTreeBuilder builder, ScheduleOutlineRow row)
    {
        var summaryRange = GanttSummaryRange(row);
        builder.OpenElement(870, "div");
        builder.AddAttribute(871, "class", "schedule-gantt-row schedule-gantt-summary-row " + (row.Key == selectedRowKey ? "schedule-gantt-summary-selected" : null));
        builder.AddAttribute(872, "style", RowColorStyle(row));
        builder.AddEventPreventDefaultAttribute(873, "ondragover", true);
        builder.AddAttribute(874, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => DropActivitiesOnSummaryAsync(row)));
        builder.AddEventPreventDefaultAttribute(875, "oncontextmenu", true);
        builder.AddAttribute(876, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, args => ShowSummaryContextMenuAsync(row, args)));
        builder.AddAttribute(877, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SelectSummary(row); }));
        if (summaryRange.HasValue)
        {
            var (rangeStart, rangeFinish) = summaryRange.Value;
            builder.OpenElement(878, "div");
            builder.AddAttribute(879, "class", GanttSummaryBarClass(row));
            // The range's start and finish feed GanttBarStyle for position and GanttSummaryTitle
            // for the tooltip; the fill span shows progress through GanttSummaryProgressFillStyle,
            // and the label shows SummaryCode.
            builder.AddAttribute(880, "style", GanttBarStyle(rangeStart, rangeFinish));
            builder.AddAttribute(881, "title", GanttSummaryTitle(row, rangeStart, rangeFinish));
            builder.OpenElement(882, "span");
            builder.AddAttribute(883, "class", "schedule-gantt-summary-progress-fill");
            builder.AddAttribute(884, "style", GanttSummaryProgressFillStyle(row));
            builder.AddAttribute(885, "aria-hidden", "true");
            builder.CloseElement();
            builder.AddMarkupContent(886, "\n                                                ");
            builder.OpenElement(887, "span");
            builder.AddAttribute(888, "class", "schedule-gantt-summary-label");
            builder.AddContent(889, SummaryCode(row));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the floating context menu in one of three modes, tested in order: column menu when
    /// contextMenuIsColumnMenu, activity menu when contextActivity is set, summary menu when
    /// contextRow is set. If none holds, an empty menu box is rendered. Clicks inside stop
    /// propagating, so they don't reach CloseContextMenu; any closing after an item must come from
    /// that item's handler.
    /// </summary>
    private void BuildContextMenuMarkup(RenderTreeBuilder builder)
    {
        builder.OpenElement(890, "div");
        builder.AddAttribute(891, "class", ContextMenuClass);
        // The position strings are concatenated as given and nothing adds units, so contextMenuXpx
        // must already carry them; '120px' gives 'left: 120px;'.
        builder.AddAttribute(892, "style", "left: " + contextMenuXpx + "; top: " + contextMenuYpx + ";");
        builder.AddEventStopPropagationAttribute(893, "onclick", true);
        if (contextMenuIsColumnMenu)
        {
            builder.OpenElement(894, "div");
            builder.AddAttribute(895, "class", "schedule-column-context-menu");
            builder.OpenElement(896, "button");
            builder.AddAttribute(897, "type", "button");
            builder.AddAttribute(898, "class", "schedule-context-menu-item");
            builder.AddAttribute(899, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenColumnDialog));
            builder.AddContent(900, "Columns...");
            builder.CloseElement();
            builder.AddMarkupContent(901, "\n                        ");
            builder.OpenElement(902, "button");
            builder.AddAttribute(903, "type", "button");
            builder.AddAttribute(904, "class", "schedule-context-menu-item");
            builder.AddAttribute(905, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetColumnWidthsAndCloseAsync));
            builder.AddContent(906, "Reset Column Widths");
            builder.CloseElement();
            builder.AddMarkupContent(907, "\n                        ");
            builder.OpenElement(908, "button");
            builder.AddAttribute(909, "type", "button");
            builder.AddAttribute(910, "class", "schedule-context-menu-item");
            builder.AddAttribute(911, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RestoreDefaultLayoutAndCloseAsync));
            builder.AddContent(912, "Restore Default Layout");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (contextActivity is not null)
        {
            builder.OpenElement(913, "button");
            builder.AddAttribute(914, "type", "button");
            builder.AddAttribute(915, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EditContextActivity));
            builder.AddContent(916, "Edit");
            builder.CloseElement();
            builder.AddMarkupContent(917, "\n                    ");
            builder.OpenElement(918, "button");
            builder.AddAttribute(919, "type", "button");
            builder.AddAttribute(920, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddActivityBelowContext));
            builder.AddContent(921, "Add activity below");
            builder.CloseElement();
            builder.AddMarkupContent(922, "\n                    ");
            builder.OpenElement(923, "button");
            builder.AddAttribute(924, "type", "button");
            builder.AddAttribute(925, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddMultipleActivitiesBelowContext));
            builder.AddContent(926, "Add multiple activities");
            builder.CloseElement();
            builder.AddMarkupContent(927, "\n                    ");
            builder.OpenElement(928, "button");
            builder.AddAttribute(929, "type", "button");
            // Cut calls the same CutSelectedActivities as the rail's Cut button, while Archive
            // passes ContextActivityIds to ArchiveActivitiesAsync.
            builder.AddAttribute(930, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CutSelectedActivities));
            builder.AddContent(931, "Cut");
            builder.CloseElement();
            builder.AddMarkupContent(932, "\n                    ");
            builder.OpenElement(933, "button");
            builder.AddAttribute(934, "type", "button");
            // Paste is disabled until pendingCutActivityIds holds at least one id; the summary
            // menu applies the same rule.
            builder.AddAttribute(935, "disabled", !pendingCutActivityIds.Any());
            builder.AddAttribute(936, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PasteCutActivitiesToContextAsync));
            builder.AddContent(937, "Paste here");
            builder.CloseElement();
            builder.AddMarkupContent(938, "\n                    ");
            builder.OpenElement(939, "button");
            builder.AddAttribute(940, "type", "button");
            builder.AddAttribute(941, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ArchiveActivitiesAsync(ContextActivityIds)));
            builder.AddContent(942, "Archive");
            builder.CloseElement();
            builder.AddMarkupContent(943, "\n                    ");
            builder.OpenElement(944, "button");
            builder.AddAttribute(945, "type", "button");
            builder.AddAttribute(946, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ManageContextRelationshipsAsync));
            builder.AddContent(947, "Manage relationships");
            builder.CloseElement();
        }
        else if (contextRow is not null)
        {
            builder.OpenElement(948, "button");
            builder.AddAttribute(949, "type", "button");
            builder.AddAttribute(950, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddActivityToContextSummary));
            // The first summary item's text comes from ContextSummaryAddLabel, so its wording
            // depends on the summary that was right-clicked.
            builder.AddContent(951, ContextSummaryAddLabel);
            builder.CloseElement();
            builder.AddMarkupContent(952, "\n                    ");
            builder.OpenElement(953, "button");
            builder.AddAttribute(954, "type", "button");
            builder.AddAttribute(955, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddMultipleActivitiesToContextSummary));
            builder.AddContent(956, "Add multiple activities here");
            builder.CloseElement();
            builder.AddMarkupContent(957, "\n                    ");
            builder.OpenElement(958, "button");
            builder.AddAttribute(959, "type", "button");
            builder.AddAttribute(960, "disabled", !pendingCutActivityIds.Any());
            builder.AddAttribute(961, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PasteCutActivitiesToContextAsync));
            builder.AddContent(962, "Paste activities here");
            builder.CloseElement();
            builder.AddMarkupContent(963, "\n                    ");
            builder.OpenElement(964, "button");
            builder.AddAttribute(965, "type", "button");
            builder.AddAttribute(966, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExpandContextRow));
            builder.AddContent(967, "Expand");
            builder.CloseElement();
            builder.AddMarkupContent(968, "\n                    ");
            builder.OpenElement(969, "button");
            builder.AddAttribute(970, "type", "button");
            builder.AddAttribute(971, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CollapseContextRow));
            builder.AddContent(972, "Collapse");
            builder.CloseElement();
            builder.AddMarkupContent(973, "\n                    ");
            builder.OpenElement(974, "button");
            builder.AddAttribute(975, "type", "button");
            builder.AddAttribute(976, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExpandContextChildren));
            builder.AddContent(977, "Expand children");
            builder.CloseElement();
            builder.AddMarkupContent(978, "\n                    ");
            builder.OpenElement(979, "button");
            builder.AddAttribute(980, "type", "button");
            builder.AddAttribute(981, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CollapseContextChildren));
            builder.AddContent(982, "Collapse children");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the modal column chooser: an available list and a selected list in display order,
    /// transfer buttons, move up and down buttons, and Defaults, Cancel and Apply. Single clicks
    /// only set selectedAvailableColumnKey or selectedDisplayedColumnKey; double clicks move a
    /// column at once; ApplyColumnDialogAsync commits. Clicking the backdrop cancels, while clicks
    /// inside the dialog stop at its section.
    /// </summary>
    private void BuildColumnDialogMarkup(RenderTreeBuilder builder)
    {
        builder.OpenElement(983, "div");
        builder.AddAttribute(984, "class", "schedule-column-dialog-backdrop");
        builder.AddAttribute(985, "role", "presentation");
        builder.AddAttribute(986, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelColumnDialog));
        builder.OpenElement(987, "section");
        builder.AddAttribute(988, "class", "schedule-column-dialog");
        builder.AddAttribute(989, "role", "dialog");
        builder.AddAttribute(990, "aria-modal", "true");
        builder.AddAttribute(991, "aria-labelledby", "schedule-column-dialog-title");
        builder.AddEventStopPropagationAttribute(992, "onclick", true);

        builder.OpenElement(993, "header");
        builder.AddAttribute(994, "class", "schedule-column-dialog-header");
        builder.AddMarkupContent(995, "<div><h2 id=\"schedule-column-dialog-title\">Columns</h2>\n                            <p>Choose the columns to display and arrange their left-to-right order.</p></div>\n                        ");
        builder.OpenElement(996, "button");
        builder.AddAttribute(997, "type", "button");
        builder.AddAttribute(998, "class", "schedule-column-dialog-close");
        builder.AddAttribute(999, "title", "Cancel");
        builder.AddAttribute(1000, "aria-label", "Cancel column changes");
        builder.AddAttribute(1001, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelColumnDialog));
        builder.AddContent(1002, "✕");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1003, "\n\n                    ");

        builder.OpenElement(1004, "div");
        builder.AddAttribute(1005, "class", "schedule-column-dialog-body");
        builder.OpenElement(1006, "div");
        builder.AddAttribute(1007, "class", "schedule-column-picker-pane");
        builder.AddMarkupContent(1008, "<label>Available columns</label>\n                            ");
        builder.OpenElement(1009, "div");
        builder.AddAttribute(1010, "class", "schedule-column-picker-list");
        builder.AddAttribute(1011, "role", "listbox");
        builder.AddAttribute(1012, "aria-label", "Available columns");
        foreach (var column in AvailableDialogColumns)
        {
            builder.OpenElement(1013, "button");
            builder.AddAttribute(1014, "type", "button");
            builder.AddAttribute(1015, "class", ColumnDialogRowClass(column.Key, selectedAvailableColumnKey));
            builder.AddAttribute(1016, "role", "option");
            builder.AddAttribute(1017, "aria-selected", ColumnDialogIsSelected(column.Key, selectedAvailableColumnKey));
            builder.AddAttribute(1018, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { AddDialogColumn(column.Key); }));
            builder.AddAttribute(1019, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { selectedAvailableColumnKey = column.Key; }));
            builder.AddContent(1020, column.Label);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1021, "\n\n                        ");

        builder.OpenElement(1022, "div");
        builder.AddAttribute(1023, "class", "schedule-column-transfer-buttons");
        builder.AddAttribute(1024, "aria-label", "Add or remove columns");
        builder.OpenElement(1025, "button");
        builder.AddAttribute(1026, "type", "button");
        builder.AddAttribute(1027, "class", "schedule-column-icon-button");
        builder.AddAttribute(1028, "title", "Add selected column");
        builder.AddAttribute(1029, "aria-label", "Add selected column");
        // Add needs an available column to be chosen; Remove is enabled by
        // CanRemoveSelectedDialogColumn.
        builder.AddAttribute(1030, "disabled", selectedAvailableColumnKey is null);
        builder.AddAttribute(1031, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSelectedDialogColumn));
        builder.AddMarkupContent(1032, "<span class=\"schedule-column-chevron-right\" aria-hidden=\"true\"></span>");
        builder.CloseElement();
        builder.AddMarkupContent(1033, "\n                            ");
        builder.OpenElement(1034, "button");
        builder.AddAttribute(1035, "type", "button");
        builder.AddAttribute(1036, "class", "schedule-column-icon-button");
        builder.AddAttribute(1037, "title", "Remove selected column");
        builder.AddAttribute(1038, "aria-label", "Remove selected column");
        builder.AddAttribute(1039, "disabled", !CanRemoveSelectedDialogColumn);
        builder.AddAttribute(1040, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveSelectedDialogColumn));
        builder.AddMarkupContent(1041, "<span class=\"schedule-column-chevron-left\" aria-hidden=\"true\"></span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1042, "\n\n                        ");

        builder.OpenElement(1043, "div");
        builder.AddAttribute(1044, "class", "schedule-column-picker-pane");
        builder.AddMarkupContent(1045, "<label>Selected columns (display order)</label>\n                            ");
        builder.OpenElement(1046, "div");
        builder.AddAttribute(1047, "class", "schedule-column-picker-list");
        builder.AddAttribute(1048, "role", "listbox");
        builder.AddAttribute(1049, "aria-label", "Selected columns in display order");
        foreach (var column in SelectedDialogColumns)
        {
            builder.OpenElement(1050, "button");
            builder.AddAttribute(1051, "type", "button");
            builder.AddAttribute(1052, "class", ColumnDialogRowClass(column.Key, selectedDisplayedColumnKey));
            builder.AddAttribute(1053, "role", "option");
            builder.AddAttribute(1054, "aria-selected", ColumnDialogIsSelected(column.Key, selectedDisplayedColumnKey));
            builder.AddAttribute(1055, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { RemoveDialogColumn(column.Key); }));
            builder.AddAttribute(1056, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { selectedDisplayedColumnKey = column.Key; }));
            builder.OpenElement(1057, "span");
            builder.AddContent(1058, column.Label);
            builder.CloseElement();
            // Columns that cannot be hidden carry a Required tag in the selected list.
            if (!column.CanHide)
            {
                builder.AddMarkupContent(1059, "<small>Required</small>");
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1060, "\n\n                        ");

        builder.OpenElement(1061, "div");
        builder.AddAttribute(1062, "class", "schedule-column-order-buttons");
        builder.AddAttribute(1063, "aria-label", "Change selected column order");
        builder.OpenElement(1064, "button");
        builder.AddAttribute(1065, "type", "button");
        builder.AddAttribute(1066, "class", "schedule-column-icon-button");
        builder.AddAttribute(1067, "title", "Move selected column up");
        builder.AddAttribute(1068, "aria-label", "Move selected column up");
        // Up and Down pass -1 and +1 both to the enable test and to the move, so the check and the
        // action always agree on direction.
        builder.AddAttribute(1069, "disabled", !CanMoveSelectedDialogColumn(-1));
        builder.AddAttribute(1070, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { MoveSelectedDialogColumn(-1); }));
        builder.AddMarkupContent(1071, "<span class=\"schedule-column-chevron-up\" aria-hidden=\"true\"></span>");
        builder.CloseElement();
        builder.AddMarkupContent(1072, "\n                            ");
        builder.OpenElement(1073, "button");
        builder.AddAttribute(1074, "type", "button");
        builder.AddAttribute(1075, "class", "schedule-column-icon-button");
        builder.AddAttribute(1076, "title", "Move selected column down");
        builder.AddAttribute(1077, "aria-label", "Move selected column down");
        builder.AddAttribute(1078, "disabled", !CanMoveSelectedDialogColumn(1));
        builder.AddAttribute(1079, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { MoveSelectedDialogColumn(1); }));
        builder.AddMarkupContent(1080, "<span class=\"schedule-column-chevron-down\" aria-hidden=\"true\"></span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1081, "\n\n                    ");

        builder.OpenElement(1082, "footer");
        builder.AddAttribute(1083, "class", "schedule-column-dialog-footer");
        builder.OpenElement(1084, "button");
        builder.AddAttribute(1085, "type", "button");
        builder.AddAttribute(1086, "class", "secondary-button");
        builder.AddAttribute(1087, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetColumnDialogToDefaults));
        builder.AddContent(1088, "Defaults");
        builder.CloseElement();
        builder.AddMarkupContent(1089, "\n                        <span></span>\n                        ");
        builder.OpenElement(1090, "button");
        builder.AddAttribute(1091, "type", "button");
        builder.AddAttribute(1092, "class", "secondary-button");
        builder.AddAttribute(1093, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelColumnDialog));
        builder.AddContent(1094, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(1095, "\n                        ");
        builder.OpenElement(1096, "button");
        builder.AddAttribute(1097, "type", "button");
        builder.AddAttribute(1098, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyColumnDialogAsync));
        builder.AddContent(1099, "Apply");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the bottom area for the selected activity: a horizontal splitter, then a section
    /// whose left side holds tabs for predecessors, successors and optionally resources, and whose
    /// right side holds the activity log, with a vertical splitter between. activeRelationshipTab
    /// decides which content shows and is the same field the flyout's tab buttons set.
    /// </summary>
    private void BuildBottomPanelMarkup(RenderTreeBuilder builder, FacadeActivity selectedActivity)
    {
        builder.OpenElement(1100, "div");
        builder.AddAttribute(1101, "class", "schedule-horizontal-splitter schedule-bottom-horizontal-splitter");
        builder.AddAttribute(1102, "role", "separator");
        builder.AddAttribute(1103, "aria-orientation", "horizontal");
        builder.AddAttribute(1104, "aria-label", "Resize worksheet and relationship panels");
        builder.AddAttribute(1105, "title", "Drag to resize worksheet and bottom relationship panel");
        // The horizontal splitter above the panel uses the BottomHeight target; the vertical one
        // further down uses Bottom.
        builder.AddAttribute(1106, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, args => StartPaneResizeAsync(SchedulePaneResizeTarget.BottomHeight, args)));
        builder.AddMarkupContent(1107, "<span></span>");
        builder.CloseElement();

        builder.OpenElement(1108, "section");
        builder.AddAttribute(1109, "class", "schedule-relationship-bottom-panel schedule-relationship-bottom-compact");
        builder.AddAttribute(1110, "aria-label", "Selected activity relationships and details");
        builder.OpenElement(1111, "div");
        builder.AddAttribute(1112, "class", "relationship-bottom-shell schedule-resizable-bottom-shell");
        builder.AddAttribute(1113, "style", BottomSplitStyle);
        builder.OpenElement(1114, "div");
        builder.AddAttribute(1115, "class", "relationship-bottom-main");

        builder.OpenElement(1116, "div");
        builder.AddAttribute(1117, "class", "relationship-bottom-header schedule-detail-tab-header");
        builder.OpenElement(1118, "div");
        builder.AddAttribute(1119, "class", "schedule-selected-activity-label");
        builder.OpenElement(1120, "h2");
        builder.AddContent(1121, selectedActivity.ActivityCode);
        builder.AddContent(1122, " - ");
        builder.AddContent(1123, selectedActivity.Name);
        builder.CloseElement();
        builder.AddMarkupContent(1124, "\n                            ");
        builder.OpenElement(1125, "p");
        builder.AddContent(1126, WbsLabel(selectedActivity));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1127, "\n                        ");

        builder.OpenElement(1128, "div");
        builder.AddAttribute(1129, "class", "relationship-tabs relationship-bottom-tabs");
        builder.OpenElement(1130, "button");
        builder.AddAttribute(1131, "type", "button");
        builder.AddAttribute(1132, "class", activeRelationshipTab == RelationshipTab.Predecessors ? "schedule-detail-tab is-active" : "schedule-detail-tab");
        builder.AddAttribute(1133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { activeRelationshipTab = RelationshipTab.Predecessors; }));
        builder.AddContent(1134, "Predecessors");
        builder.CloseElement();
        builder.AddMarkupContent(1135, "\n                            ");
        builder.OpenElement(1136, "button");
        builder.AddAttribute(1137, "type", "button");
        builder.AddAttribute(1138, "class", activeRelationshipTab == RelationshipTab.Successors ? "schedule-detail-tab is-active" : "schedule-detail-tab");
        builder.AddAttribute(1139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { activeRelationshipTab = RelationshipTab.Successors; }));
        builder.AddContent(1140, "Successors");
        builder.CloseElement();
        // The Resources tab appears only with canUseResourcesBasic and opens through
        // ShowResourcesTabAsync rather than a plain assignment like the other two tabs.
        if (canUseResourcesBasic)
        {
            builder.OpenElement(1141, "button");
            builder.AddAttribute(1142, "type", "button");
            builder.AddAttribute(1143, "class", activeRelationshipTab == RelationshipTab.Resources ? "schedule-detail-tab is-active" : "schedule-detail-tab");
            builder.AddAttribute(1144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowResourcesTabAsync));
            builder.AddContent(1145, "Resources");
            builder.CloseElement();
        }

        builder.CloseElement();

        // The column picker is a details element shown only on the two relationship tabs; each
        // checkbox sends its column key and the change args to ToggleRelationshipColumnAsync.
        if (activeRelationshipTab is RelationshipTab.Predecessors or RelationshipTab.Successors)
        {
            builder.OpenElement(1146, "details");
            builder.AddAttribute(1147, "class", "relationship-column-picker");
            builder.AddMarkupContent(1148, "<summary>Columns</summary>\n                                ");
            builder.OpenElement(1149, "div");
            foreach (var column in RelationshipOptionalColumns)
            {
                builder.OpenElement(1150, "label");
                builder.OpenElement(1151, "input");
                builder.AddAttribute(1152, "type", "checkbox");
                builder.AddAttribute(1153, "checked", RelationshipColumnVisible(column.Key));
                builder.AddAttribute(1154, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => ToggleRelationshipColumnAsync(column.Key, args)));
                builder.CloseElement();
                builder.AddContent(1155, " ");
                builder.AddContent(1156, column.Label);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        // The hidden-related warning appears above the list whenever SomeSelectedRelatedRowsHidden
        // is true.
        if (SomeSelectedRelatedRowsHidden)
        {
            builder.AddMarkupContent(1157, "<p class=\"schedule-row-warning schedule-hidden-related-warning\">\n                            Some directly related activities are hidden by the current search or collapsed WBS rows. Clear the search or expand the related WBS rows to restore them.\n                        </p>");
        }

        // The two relationship lists use base sequences 1158 and 1212. Each call spans base to
        // base plus 53, so 1158–1211 and 1212–1265 overlap neither each other nor the resource
        // panel at 1266.
        if (activeRelationshipTab == RelationshipTab.Predecessors)
        {
            BuildRelationshipListMarkup(
                builder,
                1158,
                predecessors,
                "<p class=\"empty-state\">No predecessor relationships.</p>",
                showPredecessor: true,
                "Predecessor relationship notes");
        }
        else if (activeRelationshipTab == RelationshipTab.Successors)
        {
            BuildRelationshipListMarkup(
                builder,
                1212,
                successors,
                "<p class=\"empty-state\">No successor relationships.</p>",
                showPredecessor: false,
                "Successor relationship notes");
        }
        else
        {
            // Any tab other than the two relationship tabs renders ScheduleResourcePanel with the
            // project id, the selected activity's id and planned dates, the loaded panel data and
            // permission flags; RefreshRequested calls back into LoadSelectedResourcePanelAsync.
            builder.OpenComponent<ScheduleResourcePanel>(1266);
            builder.AddComponentParameter(1267, "ProjectId", selectedProjectId);
            builder.AddComponentParameter(1268, "ActivityId", selectedActivity.Id);
            builder.AddComponentParameter(1269, "PlannedStart", selectedActivity.PlannedStartDate);
            builder.AddComponentParameter(1270, "PlannedFinish", selectedActivity.PlannedFinishDate);
            builder.AddComponentParameter(1271, "Panel", selectedResourcePanel);
            builder.AddComponentParameter(1272, "Planning", selectedActivityPlanningPanel);
            builder.AddComponentParameter(1273, "Operations", selectedOperationsPanel);
            builder.AddComponentParameter(1274, "Levelling", selectedLevellingPanel);
            builder.AddComponentParameter(1275, "CanManageResources", canUseResourcesBasic);
            builder.AddComponentParameter(1276, "CanViewLevelling", canUseResourceAwarePlanning);
            builder.AddComponentParameter(1277, "RefreshRequested", EventCallback.Factory.Create(this, LoadSelectedResourcePanelAsync));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.AddMarkupContent(1278, "\n\n                ");

        builder.OpenElement(1279, "div");
        builder.AddAttribute(1280, "class", "schedule-vertical-splitter schedule-bottom-splitter");
        builder.AddAttribute(1281, "role", "separator");
        builder.AddAttribute(1282, "aria-orientation", "vertical");
        builder.AddAttribute(1283, "aria-label", "Resize relationship and detail panels");
        builder.AddAttribute(1284, "title", "Drag to resize relationship and detail panels");
        builder.AddAttribute(1285, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, args => StartPaneResizeAsync(SchedulePaneResizeTarget.Bottom, args)));
        builder.AddMarkupContent(1286, "<span></span>");
        builder.CloseElement();
        builder.AddMarkupContent(1287, "\n                ");

        builder.OpenComponent<ActivityLogPanel>(1288);
        builder.AddComponentParameter(1289, "ActivityId", selectedActivity.Id);
        // Keying the log panel by activity id makes a change of selection replace the component
        // instance, rather than handing the old instance a new ActivityId.
        builder.SetKey(selectedActivity.Id);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders a predecessor or successor table from one relationship list; the bottom panel calls
    /// it twice with different base sequences. showPredecessor chooses which end of each
    /// relationship is shown. Every frame's sequence is the base plus a fixed offset up to 53, so
    /// each caller must leave 54 numbers free.
    /// </summary>
    private void BuildRelationshipListMarkup(
        RenderTreeBuilder builder,
        int sequence,
        List<FacadeActivityRelationship> relationships,
        string emptyMarkup,
        bool showPredecessor,
        string notesLabel)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "relationship-bottom-content");
        // An empty list renders only emptyMarkup; the table, header included, is skipped.
        if (relationships.Count == 0)
        {
            builder.AddMarkupContent(sequence + 2, emptyMarkup);
        }
        else
        {
            builder.OpenElement(sequence + 3, "table");
            builder.AddAttribute(sequence + 4, "class", "data-table relationship-list-table relationship-bottom-table");
            builder.OpenElement(sequence + 5, "thead");
            builder.OpenElement(sequence + 6, "tr");
            builder.AddMarkupContent(sequence + 7, "<th>Activity ID</th>");
            builder.AddMarkupContent(sequence + 8, "<th>Activity Name</th>");
            builder.AddMarkupContent(sequence + 9, "<th>Type</th>");
            builder.AddMarkupContent(sequence + 10, "<th>Lag</th>");
            builder.AddMarkupContent(sequence + 11, "<th>Lag basis</th>");
            builder.AddMarkupContent(sequence + 12, "<th>Notes</th>");
            // Optional columns add one header per VisibleRelationshipOptionalColumns entry here,
            // and their cells come from RelationshipOptionalCells, so both must follow the same
            // column list for cells to sit under their headers.
            foreach (var column in VisibleRelationshipOptionalColumns)
            {
                builder.OpenElement(sequence + 13, "th");
                builder.AddContent(sequence + 14, column.Label);
                builder.CloseElement();
            }

            builder.AddMarkupContent(sequence + 15, "<th aria-label=\"Actions\"></th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(sequence + 16, "\n                                    ");

            builder.OpenElement(sequence + 17, "tbody");
            foreach (var relationship in relationships)
            {
                // relatedActivity is the other end of the link; when it is null the code and name
                // cells render empty.
                var relatedActivity = showPredecessor ? relationship.PredecessorActivity : relationship.SuccessorActivity;
                builder.OpenElement(sequence + 18, "tr");
                builder.OpenElement(sequence + 19, "td");
                builder.AddContent(sequence + 20, relatedActivity?.ActivityCode);
                builder.CloseElement();
                builder.AddMarkupContent(sequence + 21, "\n                                                ");
                builder.OpenElement(sequence + 22, "td");
                builder.AddContent(sequence + 23, relatedActivity?.Name);
                builder.CloseElement();
                builder.AddMarkupContent(sequence + 24, "\n                                                ");
                builder.OpenElement(sequence + 25, "td");
                // The type and lag basis cells render controls returned by RelationshipTypeSelect
                // and RelationshipLagBasisSelect.
                builder.AddContent(sequence + 26, RelationshipTypeSelect(relationship));
                builder.CloseElement();
                builder.AddMarkupContent(sequence + 27, "\n                                                ");
                builder.OpenElement(sequence + 28, "td");
                builder.OpenElement(sequence + 29, "input");
                builder.AddAttribute(sequence + 30, "type", "number");
                builder.AddAttribute(sequence + 31, "value", relationship.LagDays);
                builder.AddAttribute(sequence + 32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => UpdateLagAsync(relationship, args)));
                // The lag input is keyed by relationship id and relationshipInputVersion. Blazor
                // leaves a field's text alone when the value attribute hasn't changed, so if the
                // user's text differs from an unchanged LagDays the field keeps showing it;
                // changing the version gives every lag input a new key, rebuilding it with
                // LagDays.
                builder.SetKey((relationship.Id, relationshipInputVersion));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(sequence + 33, "\n                                                ");
                builder.OpenElement(sequence + 34, "td");
                builder.AddContent(sequence + 35, RelationshipLagBasisSelect(relationship));
                builder.CloseElement();
                builder.AddMarkupContent(sequence + 36, "\n                                                ");
                builder.OpenElement(sequence + 37, "td");
                builder.OpenElement(sequence + 38, "input");
                builder.AddAttribute(sequence + 39, "type", "text");
                builder.AddAttribute(sequence + 40, "maxlength", "2000");
                builder.AddAttribute(sequence + 41, "value", relationship.Notes);
                builder.AddAttribute(sequence + 42, "aria-label", notesLabel);
                // Lag and notes fire on change, when the field loses focus or Enter is pressed,
                // not on each keystroke, and the handlers receive the relationship with the raw
                // args.
                builder.AddAttribute(sequence + 43, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => UpdateNotesAsync(relationship, args)));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(sequence + 44, "\n                                                ");
                builder.AddContent(sequence + 45, RelationshipOptionalCells(relatedActivity));
                builder.AddMarkupContent(sequence + 46, "\n                                                ");
                builder.OpenElement(sequence + 47, "td");
                builder.AddAttribute(sequence + 48, "class", "row-actions");
                builder.OpenElement(sequence + 49, "button");
                builder.AddAttribute(sequence + 50, "type", "button");
                builder.AddAttribute(sequence + 51, "class", "secondary-button compact-row-button");
                // Remove passes only the relationship id to RemoveRelationshipAsync.
                builder.AddAttribute(sequence + 52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveRelationshipAsync(relationship.Id)));
                builder.AddContent(sequence + 53, "Remove");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the add-relationship flyout for the selected activity: a backdrop that closes it, a
    /// dialog panel with tabs and a close button, a search box for the active direction, and WBS
    /// and activity candidates from RelationshipFlyoutRows. Existing links are not listed here;
    /// double-clicking an activity candidate calls AddRelationshipFromFlyoutAsync with its id.
    /// </summary>
    private void BuildRelationshipFlyoutMarkup(RenderTreeBuilder builder, FacadeActivity selectedActivity)
    {
        // The backdrop is a sibling of the panel, not its parent, so a click on the panel never
        // reaches CloseRelationshipFlyout through the backdrop; the panel also stops propagation
        // to its ancestors.
        builder.OpenElement(1290, "div");
        builder.AddAttribute(1291, "class", "schedule-overlay-backdrop relationship-overlay-backdrop");
        builder.AddAttribute(1292, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseRelationshipFlyout));
        builder.CloseElement();
        builder.AddMarkupContent(1293, "\n        ");

        builder.OpenElement(1294, "section");
        builder.AddAttribute(1295, "class", "relationship-flyout-panel relationship-add-flyout schedule-overlay-panel");
        builder.AddAttribute(1296, "role", "dialog");
        builder.AddAttribute(1297, "aria-modal", "true");
        builder.AddAttribute(1298, "aria-label", "Add predecessor or successor relationship");
        builder.AddEventStopPropagationAttribute(1299, "onclick", true);

        builder.OpenElement(1300, "div");
        builder.AddAttribute(1301, "class", "relationship-builder-header");
        builder.OpenElement(1302, "div");
        builder.OpenElement(1303, "h2");
        builder.AddContent(1304, "Add ");
        // The heading reads 'predecessor' only on the Predecessors tab; any other value of
        // activeRelationshipTab reads as 'successor'.
        builder.AddContent(1305, activeRelationshipTab == RelationshipTab.Predecessors ? "predecessor" : "successor");
        builder.CloseElement();
        builder.AddMarkupContent(1306, "\n                    ");
        builder.OpenElement(1307, "p");
        builder.AddContent(1308, "Double-click an activity below to link it to ");
        builder.AddContent(1309, selectedActivity.ActivityCode);
        builder.AddContent(1310, " - ");
        builder.AddContent(1311, selectedActivity.Name);
        builder.AddContent(1312, ".");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1313, "\n                ");
        builder.OpenElement(1314, "div");
        builder.AddAttribute(1315, "class", "relationship-tabs");
        // These tab buttons set the same activeRelationshipTab as the bottom panel's tabs, so
        // switching here also switches the bottom list.
        builder.OpenElement(1316, "button");
        builder.AddAttribute(1317, "type", "button");
        builder.AddAttribute(1318, "class", activeRelationshipTab == RelationshipTab.Predecessors ? null : "secondary-button");
        builder.AddAttribute(1319, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { activeRelationshipTab = RelationshipTab.Predecessors; }));
        builder.AddContent(1320, "Predecessors");
        builder.CloseElement();
        builder.AddMarkupContent(1321, "\n                    ");
        builder.OpenElement(1322, "button");
        builder.AddAttribute(1323, "type", "button");
        builder.AddAttribute(1324, "class", activeRelationshipTab == RelationshipTab.Successors ? null : "secondary-button");
        builder.AddAttribute(1325, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { activeRelationshipTab = RelationshipTab.Successors; }));
        builder.AddContent(1326, "Successors");
        builder.CloseElement();
        builder.AddMarkupContent(1327, "\n                    ");
        builder.OpenElement(1328, "button");
        builder.AddAttribute(1329, "type", "button");
        builder.AddAttribute(1330, "class", "secondary-button compact-row-button");
        builder.AddAttribute(1331, "title", "Close relationship flyout");
        builder.AddAttribute(1332, "aria-label", "Close relationship flyout");
        builder.AddAttribute(1333, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseRelationshipFlyout));
        builder.AddContent(1334, "X");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1335, "\n\n            ");

        builder.OpenElement(1336, "div");
        builder.AddAttribute(1337, "class", "relationship-flyout-toolbar");
        // Each direction has its own search field, predecessorSearch or successorSearch, so
        // switching tabs keeps each text; the callbacks only store the value and start no load.
        if (activeRelationshipTab == RelationshipTab.Predecessors)
        {
            builder.OpenElement(1338, "label");
            builder.AddAttribute(1339, "class", "relationship-search");
            builder.AddContent(1340, "Search ");
            builder.OpenComponent<InputText>(1341);
            builder.AddComponentParameter(1342, "Value", predecessorSearch);
            builder.AddComponentParameter(1343, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { predecessorSearch = value; }));
            builder.AddComponentParameter(1344, "ValueExpression", (Expression<Func<string>>)(() => predecessorSearch));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(1345, "label");
            builder.AddAttribute(1346, "class", "relationship-search");
            builder.AddContent(1347, "Search ");
            builder.OpenComponent<InputText>(1348);
            builder.AddComponentParameter(1349, "Value", successorSearch);
            builder.AddComponentParameter(1350, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { successorSearch = value; }));
            builder.AddComponentParameter(1351, "ValueExpression", (Expression<Func<string>>)(() => successorSearch));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.AddMarkupContent(1352, "<span>Existing relationships are shown in the bottom panel. This flyout is for adding links only.</span>");
        builder.CloseElement();
        builder.AddMarkupContent(1353, "\n\n            ");

        builder.OpenElement(1354, "div");
        builder.AddAttribute(1355, "id", "relationship-flyout-outline");
        builder.AddAttribute(1356, "class", "relationship-outline-list");
        builder.AddAttribute(1357, "role", "list");
        builder.AddAttribute(1358, "aria-label", "Project WBS and activity candidates");
        foreach (var row in RelationshipFlyoutRows)
        {
            // Summary rows are headers with code, name and count and take no clicks; only activity
            // rows react to double-click.
            if (row.IsSummary)
            {
                builder.OpenElement(1359, "div");
                builder.AddAttribute(1360, "class", "relationship-outline-row relationship-outline-wbs");
                builder.AddAttribute(1361, "style", RelationshipFlyoutRowStyle(row));
                builder.AddAttribute(1362, "role", "listitem");
                builder.OpenElement(1363, "strong");
                builder.AddContent(1364, SummaryCode(row));
                builder.AddContent(1365, " ");
                builder.AddContent(1366, SummaryName(row));
                builder.CloseElement();
                builder.AddMarkupContent(1367, "\n                            ");
                builder.OpenElement(1368, "span");
                builder.AddContent(1369, row.ActivityCount);
                builder.AddContent(1370, " activit");
                builder.AddContent(1371, row.ActivityCount == 1 ? "y" : "ies");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (row.Activity is not null)
            {
                // candidate is a per-iteration local, so each double-click lambda adds the
                // activity of its own row.
                var candidate = row.Activity;
                builder.OpenElement(1372, "div");
                builder.AddAttribute(1373, "class", "relationship-outline-row relationship-outline-activity");
                builder.AddAttribute(1374, "style", RelationshipFlyoutRowStyle(row));
                builder.AddAttribute(1375, "role", "listitem");
                builder.AddAttribute(1376, "title", "Double-click to add this activity");
                builder.AddAttribute(1377, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddRelationshipFromFlyoutAsync(candidate.Id)));
                builder.OpenElement(1378, "div");
                builder.AddAttribute(1379, "class", "relationship-outline-activity-main");
                builder.OpenElement(1380, "strong");
                builder.AddContent(1381, candidate.ActivityCode);
                builder.CloseElement();
                builder.AddMarkupContent(1382, "\n                                ");
                builder.OpenElement(1383, "span");
                builder.AddContent(1384, candidate.Name);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(1385, "\n                            ");
                builder.OpenElement(1386, "span");
                builder.AddAttribute(1387, "class", "relationship-outline-wbs-label");
                builder.AddContent(1388, WbsLabel(candidate));
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
