/*
 * Holds the ScheduleBuilder page's injected services and the state fields its other partial parts
 * share, along with helpers that turn outline rows into labels and inline CSS. Row text comes from
 * the WBS node: WbsDisplayName strips a repeated code prefix from the node name, and the label
 * helpers build on it. The style helpers ask ScheduleBuilderWbsColorPalette for depth, rail offset
 * and colours based on the row level, then emit CSS custom properties. DisposeAsync tears down the
 * browser-side handlers first and then releases the .NET object reference.
 */
using System.Text.Json;
using FacadePM.Application.Admin;
using FacadePM.Application.Activities;
using FacadePM.Application.Resources;
using FacadePM.Application.Scheduling;
using FacadePM.Application.Scheduling.Engine;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using FacadePM.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;

namespace FacadePM.Web.Components.Pages;

public partial class ScheduleBuilder : IAsyncDisposable
{
    /// <summary>
    /// Every property is nullable, so a setting that was never stored stays null instead of reading
    /// as false or zero.
    /// </summary>
    private sealed class ScheduleBuilderGanttLayoutPreferences
    {
        public int? TopPaneWidth { get; set; }
        public int? BottomMainPaneWidth { get; set; }
        public int? BottomPaneHeight { get; set; }
        public string? Zoom { get; set; }
        public int? CustomPixelsPerDay { get; set; }
        public bool? ShowLinks { get; set; }
        public bool? ShowBaseline { get; set; }
        public bool? ShowDataDate { get; set; }
        public bool? ShowProgress { get; set; }
        public bool? ShowTimeGrid { get; set; }
        public bool? ShowEditConfirmations { get; set; }
        public string? BaselineComparisonSlot { get; set; }
    }

    /// <summary>
    /// Null lists or a null dictionary mean the setting is absent, which is different from an empty
    /// collection.
    /// </summary>
    private sealed class ScheduleBuilderColumnLayoutPreferences
    {
        public List<string>? VisibleColumns { get; set; }
        public List<string>? ColumnOrder { get; set; }
        public Dictionary<string, int>? ColumnWidths { get; set; }
    }

    [Inject] private IJSRuntime Js { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private CommercialFeatureGate FeatureGate { get; set; } = null!;
    [Inject] private ProjectScheduleStatusDateService ProjectScheduleStatusDateService { get; set; } = null!;
    [Inject] private ProjectScheduleCalculationService CalculationPreviewService { get; set; } = null!;
    [Inject] private ProjectCalendarService ProjectCalendarService { get; set; } = null!;
    [Inject] private WorkingDayService WorkingDayService { get; set; } = null!;
    [Inject] private ScheduleBaselineAssignmentService BaselineAssignmentService { get; set; } = null!;
    [Inject] private ResourceLevellingService ResourceLevellingService { get; set; } = null!;
    [Inject] private ResourceOperationsService ResourceOperationsService { get; set; } = null!;
    [Inject] private ResourcePlanningService ResourcePlanningService { get; set; } = null!;
    [Inject] private ActivityResourceAssignmentService ResourceAssignmentService { get; set; } = null!;
    [Inject] private FacadeActivityRelationshipService RelationshipService { get; set; } = null!;
    [Inject] private FacadeActivityService ActivityService { get; set; } = null!;
    [Inject] private ScheduleOutlineService OutlineService { get; set; } = null!;
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = null!;
    /// <summary>Other pages link here with ?projectId=; it wins over the project stored in the browser.</summary>
    [SupplyParameterFromQuery(Name = "projectId")] public int? ProjectIdFromQuery { get; set; }
    /// <summary>
    /// Enum value arrays are built once per component instance at field initialisation.
    /// </summary>
    private readonly FacadePM.Domain.Enums.ActivityRelationshipType[] relationshipTypes = Enum.GetValues<FacadePM.Domain.Enums.ActivityRelationshipType>();
    private readonly FacadePM.Domain.Enums.ScheduleLagBasis[] relationshipLagBases = Enum.GetValues<FacadePM.Domain.Enums.ScheduleLagBasis>();
    private readonly ResourceType[] resourceTypes = Enum.GetValues<ResourceType>();
    private readonly ResourceKind[] resourceKinds = Enum.GetValues<ResourceKind>();
    private readonly ResourceAssignmentStatus[] assignmentStatuses = Enum.GetValues<ResourceAssignmentStatus>();
    /// <summary>
    /// Row keys are compared ordinally, so they are case-sensitive and culture-independent.
    /// </summary>
    private readonly HashSet<string> expandedRows = new(StringComparer.Ordinal);
    private readonly HashSet<int> selectedActivityIds = [];
    private readonly HashSet<int> pendingCutActivityIds = [];
    private readonly List<int> draggedActivityIds = [];
    /// <summary>
    /// Inline edit state and edit error messages are both keyed by activity id.
    /// </summary>
    private readonly Dictionary<int, ActivityInlineEditModel> activityEditModels = [];
    private readonly Dictionary<int, string> editErrors = [];
    private readonly IReadOnlyList<ScheduleBuilderColumnDefinition> scheduleColumns = ScheduleBuilderColumnDefinition.All;
    private readonly ActivityType[] activityTypes = Enum.GetValues<ActivityType>();
    private readonly ActivityStatus[] statuses = Enum.GetValues<ActivityStatus>();
    /// <summary>
    /// Planned start and finish are shown from the start; the keys match those in
    /// RelationshipOptionalColumns.
    /// </summary>
    private readonly HashSet<string> visibleRelationshipColumns = new(StringComparer.Ordinal) { "plannedStart", "plannedFinish" };
    private HashSet<string> visibleColumnKeys = ScheduleBuilderColumnDefinition.DefaultVisibleKeys();
    /// <summary>
    /// The default order covers every defined column except utility columns.
    /// </summary>
    private List<string> columnOrder = ScheduleBuilderColumnDefinition.All.Where(column => !IsUtilityColumn(column)).Select(column => column.Key).ToList();
    private Dictionary<string, int> columnWidths = DefaultColumnWidths();
    private List<Project> projects = [];
    private List<ScheduleOutlineRow> outlineRows = [];
    private List<FacadeActivity> activities = [];
    private List<FacadeActivityRelationship> predecessors = [];
    private List<FacadeActivityRelationship> successors = [];
    private IReadOnlyDictionary<int, ResourcePlanningActivityRow> resourceColumnRows = new Dictionary<int, ResourcePlanningActivityRow>();
    private List<ResourcePickerRow> resourcePickerRows = [];
    private ActivityResourceRequirement newRequirement = NewRequirement();
    private ResourceAllocation newAssignment = NewAssignment();
    private List<string> resourcePanelErrors = [];
    private IReadOnlyDictionary<int, ActivityRelationshipVisualSummary> relationshipVisualSummaries = new Dictionary<int, ActivityRelationshipVisualSummary>();
    private IReadOnlyDictionary<int, IReadOnlyList<FacadeActivityRelationship>> predecessorRelationshipsByActivity = new Dictionary<int, IReadOnlyList<FacadeActivityRelationship>>();
    private IReadOnlyDictionary<int, IReadOnlyList<FacadeActivityRelationship>> successorRelationshipsByActivity = new Dictionary<int, IReadOnlyList<FacadeActivityRelationship>>();
    private IReadOnlyDictionary<int, SchedulingActivityResult> calculationPreviewRows = new Dictionary<int, SchedulingActivityResult>();
    private IReadOnlyDictionary<int, ScheduleBuilderGanttActivityVisual> ganttActivityVisuals = new Dictionary<int, ScheduleBuilderGanttActivityVisual>();
    private IReadOnlyDictionary<int, ScheduleBaselineActivitySnapshot> ganttBaselineSnapshots = new Dictionary<int, ScheduleBaselineActivitySnapshot>();
    private IReadOnlyList<ScheduleBaselineAssignmentRow> ganttBaselineAssignments = [];
    /// <summary>
    /// Holds the enum name as a string, starting at the Project slot; the default message below
    /// describes that slot as unassigned.
    /// </summary>
    private string selectedBaselineComparisonSlot = ScheduleBaselineAssignmentType.Project.ToString();
    private string ganttBaselineMessage = "Project Baseline is unassigned. No baseline bars are shown.";
    private WorkingDayOptions ganttBaselineWorkingDayOptions = new();
    private bool showRelationshipLinks = true;
    private bool showGanttRelationshipLines = true;
    private bool showGanttDataDate = true;
    private bool showGanttProgressLine = true;
    private ScheduleGanttZoom ganttZoom = ScheduleGanttZoom.Week;
    private List<string> draftDisplayedColumnKeys = [];
    private bool worksheetSyncRefreshPending = true;
    /// <summary>
    /// Key and display label pairs for the optional relationship columns, in display order.
    /// </summary>
    private static readonly IReadOnlyList<RelationshipOptionalColumn> RelationshipOptionalColumns =
    [
        new("plannedStart", "Planned Start"),
        new("plannedFinish", "Planned Finish"),
        new("actualStart", "Actual Start"),
        new("actualFinish", "Actual Finish"),
        new("status", "Status"),
        new("percent", "% Complete")
    ];


    /// <summary>
    /// Returns the node name without its leading code. For example, code "1.2" and name "1.2 -
    /// Facade" give "Facade". Null, blank or missing parts fall back to the trimmed name or an
    /// empty string.
    /// </summary>
    private static string WbsDisplayName(ProjectWbsNode? node)
    {
        if (node is null)
        {
            return string.Empty;
        }

        var name = node.Name?.Trim() ?? string.Empty;
        var code = node.Code?.Trim() ?? string.Empty;
        // Without both a code and a name there is nothing to strip, so the name is returned as is,
        // which may be empty.
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        // The order matters. "1.2 - " must be tested before "1.2 ", or "1.2 - Facade" would become
        // "- Facade". Matching ignores case.
        foreach (var separator in new[] { code + " - ", code + "-", code + " ", code + ":" })
        {
            if (name.StartsWith(separator, StringComparison.OrdinalIgnoreCase))
            {
                var stripped = name[separator.Length..].Trim();
                // If the name is only the code plus a separator, such as "1.2:", stripping leaves
                // nothing, so the full name is kept.
                return string.IsNullOrWhiteSpace(stripped) ? name : stripped;
            }
        }

        return name;
    }

    /// <summary>
    /// For code "1.2" and name "1.2 - Facade", this gives "1.2 - Facade" with the prefix rebuilt
    /// from the code. Activities with no WBS node share one fixed label.
    /// </summary>
    private static string WbsLabel(FacadeActivity activity) => activity.WbsNode is not null
        ? activity.WbsNode.Code + " - " + WbsDisplayName(activity.WbsNode)
        : "Unassigned activities";

    /// <summary>
    /// Activity rows are labelled by their WBS node, and summary rows by their own name.
    /// </summary>
    private static string TargetLabel(ScheduleOutlineRow row) => row.Activity is not null ? WbsLabel(row.Activity) : SummaryName(row);
    /// <summary>
    /// The unassigned group has no code even if a node happens to be attached.
    /// </summary>
    private static string SummaryCode(ScheduleOutlineRow row) => row.RowType == ScheduleOutlineRowType.UnassignedGroup ? string.Empty : row.WbsNode?.Code ?? string.Empty;
    private static string SummaryName(ScheduleOutlineRow row) => row.RowType == ScheduleOutlineRowType.UnassignedGroup ? "Unassigned activities" : WbsDisplayName(row.WbsNode);

    /// <summary>
    /// The left padding is the rail end plus 6px for summary rows or 8px for activity rows. The
    /// depth and rail end are also exposed as CSS variables.
    /// </summary>
    private static string IndentStyle(ScheduleOutlineRow row)
    {
        var visualDepth = ScheduleBuilderWbsColorPalette.ClampVisualDepth(row.Level);
        var railEnd = ScheduleBuilderWbsColorPalette.RailOffsetPixels(row.Level);
        var contentOffset = row.IsSummary ? 6 : 8;
        return $"padding-left: {railEnd + contentOffset}px; --wbs-depth: {visualDepth}; --wbs-rail-end: {railEnd}px;";
    }

    /// <summary>
    /// Emits only the depth and rail variables, with no padding, for the band behind a summary row.
    /// </summary>
    private static string SummaryBandStyle(ScheduleOutlineRow row)
    {
        var visualDepth = ScheduleBuilderWbsColorPalette.ClampVisualDepth(row.Level);
        var railEnd = ScheduleBuilderWbsColorPalette.RailOffsetPixels(row.Level);

        return $"--wbs-depth: {visualDepth}; --wbs-rail-end: {railEnd}px;";
    }

    /// <summary>
    /// The clamped visual depth is written directly as a pixel count for the depth indent. The base
    /// inset is fixed at 8px, and the content offset comes from the palette.
    /// </summary>
    private static string SummaryContentStyle(ScheduleOutlineRow row)
    {
        var visualDepth = ScheduleBuilderWbsColorPalette.ClampVisualDepth(row.Level);
        var railEnd = ScheduleBuilderWbsColorPalette.RailOffsetPixels(row.Level);
        var offset = ScheduleBuilderWbsColorPalette.SummaryContentOffsetPixels(row.Level);

        return string.Join(
            ' ',
            $"--wbs-summary-rail-gutter: {railEnd}px;",
            $"--wbs-summary-base-inset: {8}px;",
            $"--wbs-summary-depth-indent: {visualDepth}px;",
            $"--wbs-summary-content-offset: {offset}px;");
    }

    /// <summary>
    /// Relationship flyout rows reuse the same colouring as the worksheet rows.
    /// </summary>
    private string RelationshipFlyoutRowStyle(ScheduleOutlineRow row) => RowColorStyle(row);

    /// <summary>
    /// Builds the row's CSS variables for strip, tint, band, text and background colours.
    /// </summary>
    private string RowColorStyle(ScheduleOutlineRow row)
    {
        var visualDepth = ScheduleBuilderWbsColorPalette.ClampVisualDepth(row.Level);
        var railEnd = ScheduleBuilderWbsColorPalette.RailOffsetPixels(row.Level);
        // Summaries are coloured by their own level, while activities use one level less, floored
        // at 0. An activity at level 3 therefore gets the level-2 colour, matching its summary
        // row.
        var colorHierarchyDepth = row.IsSummary ? row.Level : Math.Max(0, row.Level - 1);
        // The unassigned colour applies both to the unassigned group and to any activity row with
        // no WbsNodeId.
        var isUnassigned = row.RowType == ScheduleOutlineRowType.UnassignedGroup || (row.RowType == ScheduleOutlineRowType.Activity && row.Activity?.WbsNodeId is null);
        var color = isUnassigned ? ScheduleBuilderWbsColorPalette.Unassigned : ScheduleBuilderWbsColorPalette.ForLevel(colorHierarchyDepth);
        // Summary rows get a summary background, and activity rows get a rail background; both
        // depend on level and the unassigned flag.
        var background = row.IsSummary
            ? ScheduleBuilderWbsColorPalette.SummaryBackground(row.Level, isUnassigned)
            : ScheduleBuilderWbsColorPalette.ActivityRailBackground(
                row.Level,
                isUnassigned);

        return $"--wbs-depth: {visualDepth}; --wbs-rail-end: {railEnd}px; --wbs-strip: {color.Strip}; --wbs-tint: {color.Tint}; --wbs-band: {color.Band}; --wbs-text: {color.Text}; --wbs-row-background: {background};";
    }

    /// <summary>
    /// Called when the component is removed. It cancels any timescale stretch and disposes the
    /// context-menu, new-activity-draft and Gantt worksheet sync handlers, in that order.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // If one call throws, the calls after it in the block are skipped.
        try
        {
            await Js.InvokeAsync<object>("facadePmScheduleBuilder.cancelTimescaleStretch");
            await Js.InvokeAsync<object>("facadePmScheduleBuilder.disposeContextMenuDismissal");
            await Js.InvokeAsync<object>("facadePmScheduleBuilder.disposeNewActivityDraft");
            await Js.InvokeAsync<object>("facadePmScheduleBuilder.disposeGanttWorksheetSync");
        }
        catch (JSDisconnectedException)
        {
        }
        catch (InvalidOperationException)
        {
        }

        // Runs whether or not the JS cleanup succeeded. The null check covers a reference that was
        // never created.
        dotNetRef?.Dispose();
    }

    private sealed partial record ScheduleBuilderActivityDisplay(
        DateOnly CurrentStart,
        DateOnly CurrentFinish,
        int? PlannedDurationDays,
        int? ActualDurationDays,
        int? RemainingDurationDays,
        int? AtCompletionDurationDays,
        ScheduleDurationBasis DurationBasis,
        bool IsCritical,
        bool IsInProgress,
        bool HasWarning,
        string DateTooltip);

}
