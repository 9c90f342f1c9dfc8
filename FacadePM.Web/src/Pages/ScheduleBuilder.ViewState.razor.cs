/*
 * Computed view state for the schedule builder page, recalculated on every read from the
 * component's fields: projects, activities, selections, edit models, sort settings, cut buffer and
 * relationship summaries. VisibleOutlineRows picks outline rows by search or expansion state.
 * Unless WBS order is chosen, it then re-sorts each unbroken run of same-level activity rows and
 * leaves summary rows where they are. The relationship getters build candidate predecessor and
 * successor lists, and those lists drive the flyout rows. No getter caches anything, so each read
 * in markup re-runs its queries.
 */
using FacadePM.Application.Activities;
using FacadePM.Application.Scheduling;
using FacadePM.Application.Scheduling.Engine;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using Microsoft.AspNetCore.Components.Web;
using ProjectStatus = FacadePM.Domain.Enums.ProjectStatus;
using Microsoft.AspNetCore.Components;
using System.Collections;

namespace FacadePM.Web.Components.Pages;

public partial class ScheduleBuilder : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Whitespace-only search text counts as no search.
    /// </summary>
    private bool HasSearch => !string.IsNullOrWhiteSpace(activitySearch);

    private Project? SelectedProject =>
        projects.FirstOrDefault(project => project.Id == selectedProjectId);

    private string SelectedProjectMenuLabel =>
        SelectedProject is null
            ? "Select project"
            : $"{SelectedProject.ProjectNumber} - {SelectedProject.Name}";

    /// <summary>
    /// True for either a multi-select entry or a single selected activity that still exists in the
    /// activity list.
    /// </summary>
    private bool HasActivitySelection => selectedActivityIds.Count > 0 || SelectedActivity is not null;
    /// <summary>
    /// An unsaved new-activity draft counts as dirty on its own, but DirtyEditCount below counts
    /// only edit models, not the draft.
    /// </summary>
    private bool HasDirtyEdits => activityEditModels.Values.Any(model => model.IsDirty) || newActivityDraft is not null;
    private bool SelectedActivityIsEditing => selectedActivityId is not null && activityEditModels.ContainsKey(selectedActivityId.Value);
    private bool SelectedActivityHasDirtyEdit => selectedActivityId is not null && IsActivityDirty(selectedActivityId.Value);
    private int DirtyEditCount => activityEditModels.Values.Count(model => model.IsDirty);
    private int WorksheetColumnSpan => VisibleColumns.Count;

    private string contextMenuXpx => $"{contextMenuX}px";
    private string contextMenuYpx => $"{contextMenuY}px";
    private string ContextMenuClass => contextMenuFlyoutLeft
        ? "schedule-context-menu schedule-context-menu-flyout-left"
        : "schedule-context-menu";

    /// <summary>
    /// With no stored width the style is empty, so no custom property is set and the stylesheet's
    /// own value applies; the same holds for the two split styles below.
    /// </summary>
    private string TopSplitStyle =>
        ganttTablePaneWidthPx.HasValue
            ? $"--schedule-top-left-pane-width: {ganttTablePaneWidthPx.Value}px;"
            : string.Empty;

    private string BottomSplitStyle =>
        relationshipMainPaneWidthPx.HasValue
            ? $"--schedule-bottom-left-pane-width: {relationshipMainPaneWidthPx.Value}px;"
            : string.Empty;

    private string WorkspaceSplitStyle =>
        relationshipBottomPaneHeightPx.HasValue
            ? $"--schedule-bottom-panel-height: {relationshipBottomPaneHeightPx.Value}px;"
            : string.Empty;

    private FacadeActivity? SelectedActivity =>
        selectedActivityId is null
            ? null
            : activities.FirstOrDefault(activity => activity.Id == selectedActivityId.Value);

    /// <summary>
    /// The selected row only has to exist in outlineRows, not in the visible rows, for paste to be
    /// offered.
    /// </summary>
    private bool CanPasteToSelection =>
        pendingCutActivityIds.Any()
        && outlineRows.FirstOrDefault(row => row.Key == selectedRowKey) is not null;

    /// <summary>
    /// Column order follows columnOrder. Keys with no matching definition are dropped, as are
    /// columns that are hidden, utility columns or not allowed by CanUseEmbeddedColumn.
    /// </summary>
    private IReadOnlyList<ScheduleBuilderColumnDefinition> VisibleColumns =>
        columnOrder
            .Select(key => scheduleColumns.FirstOrDefault(column => string.Equals(column.Key, key, StringComparison.OrdinalIgnoreCase)))
            .Where(column => column is not null
                && visibleColumnKeys.Contains(column.Key)
                && !IsUtilityColumn(column)
                && CanUseEmbeddedColumn(column.Key))
            .Select(column => column!)
            .ToList();

    /// <summary>
    /// An actions column is recognised by its key or by its "Actions" label, so a renamed key with
    /// that label is still excluded.
    /// </summary>
    private static bool IsUtilityColumn(ScheduleBuilderColumnDefinition column) =>
        string.Equals(column.Key, SelectionColumnKey, StringComparison.OrdinalIgnoreCase)
        || string.Equals(column.Key, "__actions", StringComparison.OrdinalIgnoreCase)
        || string.Equals(column.Label, "Actions", StringComparison.OrdinalIgnoreCase);

    private IReadOnlyList<ScheduleOutlineRow> VisibleOutlineRows
    {
        get
        {
            // While a search is active, expansion state is ignored and every outline row is kept.
            var rows = HasSearch
                ? outlineRows.ToList()
                : outlineRows.Where(IsVisibleByExpansion).ToList();

            return activitySortField == ScheduleActivitySortField.WbsOrder
                ? rows
                : SortActivityRunsWithinWbs(rows);
        }
    }

    /// <summary>
    /// Only consecutive activity rows at the same level are sorted together, so WBS and group rows
    /// keep their positions. For example, [WBS A, act3, act1, WBS B, act2] sorted by name becomes
    /// [WBS A, act1, act3, WBS B, act2].
    /// </summary>
    private IReadOnlyList<ScheduleOutlineRow> SortActivityRunsWithinWbs(IReadOnlyList<ScheduleOutlineRow> rows)
    {
        var sortedRows = new List<ScheduleOutlineRow>(rows.Count);
        var index = 0;

        while (index < rows.Count)
        {
            if (rows[index].Activity is null)
            {
                sortedRows.Add(rows[index]);
                index++;
                continue;
            }

            var level = rows[index].Level;
            var activityRun = new List<ScheduleOutlineRow>();
            // The first row always matches here because it was just checked to be an activity, so
            // each outer pass consumes at least one row. A row at another level ends the run.
            while (index < rows.Count
                   && rows[index].Activity is not null
                   && rows[index].Level == level)
            {
                activityRun.Add(rows[index]);
                index++;
            }

            sortedRows.AddRange(SortActivityRun(activityRun));
        }

        return sortedRows;
    }

    private IEnumerable<ScheduleOutlineRow> SortActivityRun(IEnumerable<ScheduleOutlineRow> rows)
    {
        // Unknown sort fields fall back to activity code. The Activity! dereferences rely on
        // callers passing only activity rows.
        Func<ScheduleOutlineRow, object?> selector = activitySortField switch
        {
            ScheduleActivitySortField.ActivityId => row => row.Activity!.ActivityCode,
            ScheduleActivitySortField.ActivityName => row => row.Activity!.Name,
            ScheduleActivitySortField.PlannedStart => row => row.Activity!.PlannedStartDate,
            ScheduleActivitySortField.PlannedFinish => row => row.Activity!.PlannedFinishDate,
            ScheduleActivitySortField.Status => row => row.Activity!.Status,
            ScheduleActivitySortField.Progress => row => row.Activity!.PercentComplete,
            ScheduleActivitySortField.ResponsibleParty => row => row.Activity!.ResponsibleParty,
            _ => row => row.Activity!.ActivityCode
        };

        // Nulls sort before values in ascending order. Strings compare case-insensitively. Other
        // values use IComparable, and values that cannot be compared count as equal. Boxed values
        // are never reference-equal, so they reach CompareTo.
        var comparer = Comparer<object?>.Create((left, right) =>
        {
            if (left == right)
            {
                return 0;
            }

            if (left is null)
            {
                return -1;
            }

            if (right is null)
            {
                return 1;
            }

            if (left is string leftText && right is string rightText)
            {
                return StringComparer.OrdinalIgnoreCase.Compare(leftText, rightText);
            }

            return left is IComparable comparable ? comparable.CompareTo(right) : 0;
        });
        var sorted = activitySortDirection == ScheduleActivitySortDirection.Ascending
            ? rows.OrderBy(selector, comparer)
            : rows.OrderByDescending(selector, comparer);

        // Ties are broken by activity code in ascending order even when the main sort is
        // descending.
        return sorted.ThenBy(row => row.Activity!.ActivityCode, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Direction is reset as well, so a later sort starts from ascending.
    /// </summary>
    private void RestoreWbsOrder()
    {
        activitySortField = ScheduleActivitySortField.WbsOrder;
        activitySortDirection = ScheduleActivitySortDirection.Ascending;
    }

    /// <summary>
    /// Falls back to the generic heading when the selected row key no longer matches any outline
    /// row.
    /// </summary>
    private string SelectedSummaryName =>
        outlineRows.FirstOrDefault(row => row.Key == selectedRowKey) is { } selectedRow
            ? SummaryName(selectedRow)
            : "Schedule relationships";

    /// <summary>
    /// An empty visible set yields false, so a view with no activities is never reported as fully
    /// selected.
    /// </summary>
    private bool AllVisibleActivitiesSelected =>
        VisibleOutlineRows
            .Where(row => row.Activity is not null)
            .Select(row => row.Activity!.Id)
            .ToList() is { Count: > 0 } visibleActivityIds
        && visibleActivityIds.All(selectedActivityIds.Contains);

    /// <summary>
    /// The count comes from the cut set, but the code list shows only cut activities still present
    /// in activities. For example, five cut ids give "5 activities (A1, A2, A3, ...)".
    /// </summary>
    private string CutBufferLabel =>
        $"{pendingCutActivityIds.Count} activit{(pendingCutActivityIds.Count == 1 ? "y" : "ies")} ({string.Join(", ", activities.Where(activity => pendingCutActivityIds.Contains(activity.Id)).OrderBy(activity => activity.ActivityCode).Take(3).Select(activity => activity.ActivityCode))}{(pendingCutActivityIds.Count > 3 ? ", ..." : string.Empty)})";

    private string ContextSummaryAddLabel =>
        contextRow?.RowType == ScheduleOutlineRowType.UnassignedGroup
            ? "Add unassigned activity"
            : "Add activity under this WBS";

    /// <summary>
    /// Right-clicking one activity inside a multi-selection acts on the whole selection. Otherwise
    /// only the clicked activity is affected, even if others are selected.
    /// </summary>
    private IReadOnlyList<int> ContextActivityIds =>
        contextActivity is null
            ? new List<int>()
            : selectedActivityIds.Contains(contextActivity.Id) && selectedActivityIds.Count > 1
                ? selectedActivityIds.ToList()
                : [contextActivity.Id];

    /// <summary>
    /// Excludes the selected activity itself, archived activities and existing predecessors, then
    /// applies the predecessor search text.
    /// </summary>
    private IReadOnlyList<FacadeActivity> AvailablePredecessors =>
        FilterActivities(
            activities.Where(activity =>
                activity.Id != selectedActivityId
                && !activity.IsArchived
                && !predecessors.Any(relationship => relationship.PredecessorActivityId == activity.Id)),
            predecessorSearch);

    private IReadOnlyList<FacadeActivity> AvailableSuccessors =>
        FilterActivities(
            activities.Where(activity =>
                activity.Id != selectedActivityId
                && !activity.IsArchived
                && !successors.Any(relationship => relationship.SuccessorActivityId == activity.Id)),
            successorSearch);

    private HashSet<int> AvailablePredecessorActivityIds =>
        AvailablePredecessors.Select(activity => activity.Id).ToHashSet();

    private HashSet<int> AvailableSuccessorActivityIds =>
        AvailableSuccessors.Select(activity => activity.Id).ToHashSet();

    /// <summary>
    /// Summary rows are always kept so the WBS tree stays around the candidates, even when a branch
    /// has no candidates.
    /// </summary>
    private IReadOnlyList<ScheduleOutlineRow> RelationshipFlyoutRows
    {
        get
        {
            var availableIds = activeRelationshipTab == RelationshipTab.Predecessors
                ? AvailablePredecessorActivityIds
                : AvailableSuccessorActivityIds;

            return outlineRows
                .Where(row => row.IsSummary || row.Activity is not null && availableIds.Contains(row.Activity.Id))
                .ToList();
        }
    }

    /// <summary>
    /// Null when nothing is selected or the selected activity has no summary entry. Dependent
    /// getters treat that as no links.
    /// </summary>
    private ActivityRelationshipVisualSummary? SelectedRelationshipSummary =>
        selectedActivityId is not null && relationshipVisualSummaries.TryGetValue(selectedActivityId.Value, out var summary)
            ? summary
            : null;

    private SchedulingActivityResult? SelectedPreviewRow =>
        selectedActivityId is not null && calculationPreviewRows.TryGetValue(selectedActivityId.Value, out var preview)
            ? preview
            : null;

    private IReadOnlyList<SchedulingDiagnostic> SelectedPreviewDiagnostics =>
        SelectedPreviewRow?.Diagnostics ?? [];

    private HashSet<int> SelectedPredecessorIds =>
        SelectedRelationshipSummary?.Predecessors.Select(link => link.ActivityId).ToHashSet() ?? [];

    private HashSet<int> SelectedSuccessorIds =>
        SelectedRelationshipSummary?.Successors.Select(link => link.ActivityId).ToHashSet() ?? [];

    /// <summary>
    /// Plural suffixes are added for every count except exactly one, so zero reads as "0
    /// predecessors".
    /// </summary>
    private string SelectedRelationshipSummaryText =>
        SelectedRelationshipSummary is { } summary
            ? $"{summary.PredecessorCount} predecessor{(summary.PredecessorCount == 1 ? string.Empty : "s")} and {summary.SuccessorCount} successor{(summary.SuccessorCount == 1 ? string.Empty : "s")}; {summary.DateWarningCount} date warning{(summary.DateWarningCount == 1 ? string.Empty : "s")}; not calculated CPM."
            : "No direct predecessor or successor links; not calculated CPM.";

    /// <summary>
    /// Links with no date check, or with a severity other than warning or error, are left out.
    /// </summary>
    private IReadOnlyList<ActivityRelationshipVisualLink> SelectedDateCheckIssues =>
        SelectedRelationshipSummary is null
            ? []
            : SelectedRelationshipSummary.Predecessors
                .Concat(SelectedRelationshipSummary.Successors)
                .Where(link => link.DateCheck?.Severity is ActivityRelationshipDateCheckSeverity.Warning or ActivityRelationshipDateCheckSeverity.Error)
                .ToList();

    /// <summary>
    /// True when a linked activity is not among the visible rows, for example when it sits inside a
    /// collapsed WBS or is absent from the outline.
    /// </summary>
    private bool SomeSelectedRelatedRowsHidden
    {
        get
        {
            var relatedIds = SelectedPredecessorIds.Concat(SelectedSuccessorIds).ToHashSet();
            if (relatedIds.Count == 0)
            {
                return false;
            }

            var visibleIds = VisibleOutlineRows
                .Where(row => row.Activity is not null)
                .Select(row => row.Activity!.Id)
                .ToHashSet();

            return relatedIds.Any(id => !visibleIds.Contains(id));
        }
    }
}
