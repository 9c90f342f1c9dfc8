/*
 * Holds the constants and per-instance state of a Blazor schedule-building component. The state
 * covers the selected project, activity and row; search, sort and filter inputs; menu, flyout and
 * dialog visibility; inline cell editing and new-activity entry; Gantt layout settings; resource
 * panel models; and feature-access flags. Every field is private and mutable, so its value lasts
 * only as long as the component instance. The class implements IAsyncDisposable and keeps a .NET
 * object reference for JavaScript interop.
 */
using System.Text.Json;
using FacadePM.Application.Resources;
using FacadePM.Application.Scheduling;
using FacadePM.Application.Scheduling.Engine;
using FacadePM.Domain.Entities;
using FacadePM.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;

namespace FacadePM.Web.Components.Pages;

public partial class ScheduleBuilder : ComponentBase, IAsyncDisposable
{
    private const string SelectionColumnKey = "__selection";
    /// <summary>
    /// The default width of 132 lies inside the 44 to 520 range given by MinColumnWidth and
    /// MaxColumnWidth.
    /// </summary>
    private const int DefaultColumnWidth = 132;
    /// <summary>
    /// The three Gantt row heights differ, so stacked rows do not share one height; for example,
    /// two activity rows and one summary row total 31 + 31 + 30 = 92.
    /// </summary>
    private const int GanttActivityRowHeight = 31;
    private const int GanttSummaryRowHeight = 30;
    private const int GanttFeedbackRowHeight = 24;
    private const int MinColumnWidth = 44;
    private const int MaxColumnWidth = 520;
    private const int ExecutionMeterDivisions = 10;

    private ActivityResourcePanelModel selectedResourcePanel;
    private ActivityResourcePlanningPanelModel selectedActivityPlanningPanel;
    private ActivityResourceOperationsPanelModel selectedOperationsPanel;
    private ActivityResourceLevellingPanelModel selectedLevellingPanel;
    /// <summary>
    /// Two separate reports let a preview calculation and the Gantt chart hold different results at
    /// the same time.
    /// </summary>
    private ProjectScheduleCalculationReport calculationPreview;
    private ProjectScheduleCalculationReport ganttCalculationReport;
    private ScheduleBaseline ganttBaseline;
    private bool ganttBaselineUsesProjectCalendar;
    private int selectedProjectId;
    private int? selectedActivityId;
    /// <summary>
    /// Both IDs are nullable, so either can hold no activity independently of the other.
    /// </summary>
    private int? lastSelectedActivityId;
    private string selectedRowKey;
    private string activitySearch;
    private string loadedActivitySearch;
    private ScheduleActivitySortField activitySortField;
    private ScheduleActivitySortDirection activitySortDirection;
    private string predecessorSearch;
    private string successorSearch;
    private string resourcePickerSearch;
    private int relationshipInputVersion;
    private string resourceTypeFilter;
    private string resourceKindFilter;
    private string errorMessage;
    private string statusMessage;
    private bool showGanttBaselineBars;
    private bool showGanttTimeGrid;
    private bool showEditConfirmations;
    private bool showCalculationPreview;
    private bool relationshipFlyoutVisible;
    private int? customGanttPixelsPerDay;
    private bool hasLoadedGanttLayoutPreferences;
    private int? ganttTablePaneWidthPx;
    private int? relationshipMainPaneWidthPx;
    private int? relationshipBottomPaneHeightPx;
    private int selectedRequirementForAssignmentId;
    private string previewStatusMessage;
    private bool contextMenuVisible;
    private bool contextMenuIsColumnMenu;
    private bool columnFlyoutVisible;
    private bool columnDialogVisible;
    private string selectedAvailableColumnKey;
    private string selectedDisplayedColumnKey;
    private bool contextMenuFlyoutLeft;
    private bool contextMenuNeedsMeasurement;
    private string contextColumnKey;
    /// <summary>
    /// The anchor and the placed coordinates are stored separately, so the menu's drawn position
    /// can differ from the point where it was opened.
    /// </summary>
    private double contextMenuAnchorX;
    private double contextMenuAnchorY;
    private double contextMenuX;
    private double contextMenuY;
    private ScheduleOutlineRow contextRow;
    private FacadeActivity contextActivity;
    private RelationshipTab activeRelationshipTab;
    private ScheduleBuilderEditingCell editingCell;
    private bool editingCellNeedsFocus;
    private NewActivityInlineModel newActivityDraft;
    private string newActivityAnchorRowKey;
    private string newActivityError;
    private bool continueInlineActivityEntry;
    private bool newActivityNeedsFocus;
    private int selectionVersion;
    private bool canUseResourcesBasic;
    private bool canUseResourceAwarePlanning;
    private bool canUseChangeGovernance;
    /// <summary>
    /// A DotNetObjectReference keeps this component reachable from JavaScript calls until the
    /// reference is disposed.
    /// </summary>
    private DotNetObjectReference<ScheduleBuilder> dotNetRef;
}
