/*
 * Manages the schedule grid's column layout: which columns are visible, their order and their
 * widths, through a column context menu, a picker dialog and a quick-toggle flyout. The dialog
 * edits only draftDisplayedColumnKeys, and ApplyColumnDialogAsync is what copies that draft into
 * visibleColumnKeys and columnOrder. Flyout toggles and context-menu moves change the live state
 * directly. Most live changes then reload resource and baseline data when needed, persist the
 * layout preferences and set worksheetSyncRefreshPending. The file also handles relationship-link
 * toggling, the relationship panel's optional columns and their per-activity cells, and the
 * pointer-driven column resize handles.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Entities;

namespace FacadePM.Web.Components.Pages;

public partial class ScheduleBuilder
{
    /// <summary>
    /// Opens the column menu with no target column, so contextColumnKey stays null and
    /// CanMoveContextColumn returns false for both directions; the menu is placed at the fixed
    /// client point (64, 120).
    /// </summary>
    private async Task ShowColumnContextMenuFromRailAsync()
    {
        this.contextMenuVisible = true;
        this.contextMenuIsColumnMenu = true;
        this.contextRow = null;
        this.contextActivity = null;
        this.contextColumnKey = null;
        this.contextMenuNeedsMeasurement = true;
        await this.SetContextMenuPositionAsync(64d, 120d, false);
    }

    /// <summary>
    /// Same menu state as the rail version, but it records the clicked header's key so the move
    /// commands can act on it, and it anchors the menu at the mouse position.
    /// </summary>
    private async Task ShowColumnContextMenuAsync(string key, MouseEventArgs args)
    {
        this.contextMenuVisible = true;
        this.contextMenuIsColumnMenu = true;
        this.contextRow = null;
        this.contextActivity = null;
        this.contextColumnKey = key;
        this.contextMenuNeedsMeasurement = true;
        await this.SetContextMenuPositionAsync(args.ClientX, args.ClientY, false);
    }

    private bool IsColumnVisible(string key) => this.visibleColumnKeys.Contains(key);

    /// <summary>
    /// Left-hand list of the dialog, in DefaultColumnOrder order. It contains every default key not
    /// already in the draft (compared case-insensitively) that resolves to a definition in
    /// scheduleColumns, is not a utility column and passes CanUseEmbeddedColumn.
    /// </summary>
    private IReadOnlyList<FacadePM.Application.Scheduling.ScheduleBuilderColumnDefinition> AvailableDialogColumns => DefaultColumnOrder()
        .Where(key => !this.draftDisplayedColumnKeys.Contains(
            key,
            StringComparer.OrdinalIgnoreCase))
        .Select(key => this.scheduleColumns.FirstOrDefault(column =>
            string.Equals(
                column.Key,
                key,
                StringComparison.OrdinalIgnoreCase)))
        .Where(column => column is not null
            && !IsUtilityColumn(column)
            && this.CanUseEmbeddedColumn(column.Key))
        .Select(column => column!)
        .ToList();

    /// <summary>
    /// Right-hand list, in draft order and with the same filters. A draft key without a matching
    /// definition stays in the draft but is not shown here.
    /// </summary>
    private IReadOnlyList<FacadePM.Application.Scheduling.ScheduleBuilderColumnDefinition> SelectedDialogColumns => this.draftDisplayedColumnKeys
        .Select(key => this.scheduleColumns.FirstOrDefault(column =>
            string.Equals(
                column.Key,
                key,
                StringComparison.OrdinalIgnoreCase)))
        .Where(column => column is not null
            && !IsUtilityColumn(column)
            && this.CanUseEmbeddedColumn(column.Key))
        .Select(column => column!)
        .ToList();

    /// <summary>
    /// The remove button is enabled only when the selected key resolves to a definition with
    /// CanHide set; a null selection or an unknown key gives false.
    /// </summary>
    private bool CanRemoveSelectedDialogColumn
    {
        get
        {
            var column = this.scheduleColumns.FirstOrDefault(item =>
                string.Equals(
                    item.Key,
                    this.selectedDisplayedColumnKey,
                    StringComparison.OrdinalIgnoreCase));
            return column?.CanHide == true;
        }
    }

    /// <summary>
    /// Seeds the draft from the live columnOrder, so the dialog starts in grid order with only
    /// visible, usable keys. Required non-utility columns missing from it are inserted at index 0
    /// one by one, so two missing required columns A then B end up as [B, A, ...].
    /// </summary>
    private void OpenColumnDialog()
    {
        this.draftDisplayedColumnKeys = [.. this.columnOrder
            .Where(key =>
                this.visibleColumnKeys.Contains(key) &&
                this.CanUseEmbeddedColumn(key))];
        foreach (var requiredColumn in this.scheduleColumns.Where(column => !column.CanHide && !IsUtilityColumn(column)))
        {
            if (!this.draftDisplayedColumnKeys.Contains(
                requiredColumn.Key,
                StringComparer.OrdinalIgnoreCase))
            {
                this.draftDisplayedColumnKeys.Insert(
                    0,
                    requiredColumn.Key);
            }
        }

        // The initial selections fall on the first entry of each list, or null when that list is
        // empty.
        this.selectedDisplayedColumnKey = this.draftDisplayedColumnKeys.FirstOrDefault();
        this.selectedAvailableColumnKey = this.AvailableDialogColumns.FirstOrDefault()?.Key;
        this.CloseContextMenu();
        this.columnDialogVisible = true;
    }

    /// <summary>
    /// Discards the draft without touching the live layout; ApplyColumnDialogAsync also calls this
    /// to clear the draft after applying.
    /// </summary>
    private void CancelColumnDialog()
    {
        this.columnDialogVisible = false;
        this.draftDisplayedColumnKeys = [];
        this.selectedAvailableColumnKey = null;
        this.selectedDisplayedColumnKey = null;
    }

    /// <summary>
    /// A null selectedKey never matches, because key is a real column key.
    /// </summary>
    private static bool ColumnDialogIsSelected(
        string key,
        string selectedKey) =>
        string.Equals(key, selectedKey, StringComparison.OrdinalIgnoreCase);

    private static string ColumnDialogRowClass(
        string key,
        string selectedKey) => ColumnDialogIsSelected(key, selectedKey)
            ? "schedule-column-picker-row schedule-column-picker-row-selected"
            : "schedule-column-picker-row";

    private void AddSelectedDialogColumn()
    {
        if (this.selectedAvailableColumnKey is null)
        {
            return;
        }

        this.AddDialogColumn(this.selectedAvailableColumnKey);
    }

    /// <summary>
    /// Appends to the end of the draft and ignores duplicates regardless of case. Available
    /// selection is recomputed after the add, so it moves to the first column still on the left
    /// list.
    /// </summary>
    private void AddDialogColumn(string key)
    {
        if (this.draftDisplayedColumnKeys.Contains(
            key,
            StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        this.draftDisplayedColumnKeys.Add(key);
        this.selectedDisplayedColumnKey = key;
        this.selectedAvailableColumnKey = this.AvailableDialogColumns
            .FirstOrDefault()?.Key;
    }

    private void RemoveSelectedDialogColumn()
    {
        if (this.selectedDisplayedColumnKey is null)
        {
            return;
        }

        this.RemoveDialogColumn(this.selectedDisplayedColumnKey);
    }

    /// <summary>
    /// Required columns and unknown keys are refused. After removal the selection stays at the same
    /// index, or falls back to the new last item: with [a, b, c], removing c (index 2) gives Min(2,
    /// 1) = 1, so b is selected. Emptying the list gives index -1, which ElementAtOrDefault turns
    /// into null.
    /// </summary>
    private void RemoveDialogColumn(string key)
    {
        var column = this.scheduleColumns.FirstOrDefault(item =>
            string.Equals(
                item.Key,
                key,
                StringComparison.OrdinalIgnoreCase));
        if (column?.CanHide != true)
        {
            return;
        }

        var index = this.draftDisplayedColumnKeys.FindIndex(item =>
            string.Equals(
                item,
                key,
                StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return;
        }

        this.draftDisplayedColumnKeys.RemoveAt(index);
        this.selectedDisplayedColumnKey = this.draftDisplayedColumnKeys
            .ElementAtOrDefault(
                Math.Min(
                    index,
                    this.draftDisplayedColumnKeys.Count - 1));
        // The removed key becomes the available selection because it now appears in the left list
        // again.
        this.selectedAvailableColumnKey = key;
    }

    /// <summary>
    /// direction is -1 for up and +1 for down; a null or missing selection makes FindIndex return
    /// -1, which fails the check.
    /// </summary>
    private bool CanMoveSelectedDialogColumn(int direction)
    {
        var index = this.draftDisplayedColumnKeys.FindIndex(key =>
            string.Equals(
                key,
                this.selectedDisplayedColumnKey,
                StringComparison.OrdinalIgnoreCase));
        return index >= 0
            && index + direction >= 0
            && index + direction < this.draftDisplayedColumnKeys.Count;
    }

    private void MoveSelectedDialogColumn(int direction)
    {
        if (!this.CanMoveSelectedDialogColumn(direction))
        {
            return;
        }

        var index = this.draftDisplayedColumnKeys.FindIndex(key =>
            string.Equals(
                key,
                this.selectedDisplayedColumnKey,
                StringComparison.OrdinalIgnoreCase));
        (
            this.draftDisplayedColumnKeys[index + direction],
            this.draftDisplayedColumnKeys[index]) =
            (
                this.draftDisplayedColumnKeys[index],
                this.draftDisplayedColumnKeys[index + direction]);
    }

    /// <summary>
    /// Changes only the draft to the default visible keys in default order; nothing takes effect
    /// until Apply.
    /// </summary>
    private void ResetColumnDialogToDefaults()
    {
        var defaults = FacadePM.Application.Scheduling.ScheduleBuilderColumnDefinition
            .DefaultVisibleKeys();
        this.draftDisplayedColumnKeys = [.. DefaultColumnOrder()
            .Where(key => defaults.Contains(key) && CanUseEmbeddedColumn(key))];
        this.selectedDisplayedColumnKey = this.draftDisplayedColumnKeys
            .FirstOrDefault();
        this.selectedAvailableColumnKey = this.AvailableDialogColumns
            .FirstOrDefault()?.Key;
    }

    /// <summary>
    /// The new order is the draft order followed by every hidden default key, deduplicated
    /// case-insensitively. For example, draft [name, activity-id] with defaults [activity-id, name,
    /// planned-start] gives [name, activity-id, planned-start]. Both data loads run unconditionally
    /// because the dialog may have added resource or baseline columns.
    /// </summary>
    private async Task ApplyColumnDialogAsync()
    {
        this.visibleColumnKeys = FacadePM.Application.Scheduling
            .ScheduleBuilderColumnDefinition.NormalizeVisibleKeys(
                this.draftDisplayedColumnKeys);
        var hiddenColumns = DefaultColumnOrder()
            .Where(key => !this.visibleColumnKeys.Contains(key));
        this.columnOrder = this.draftDisplayedColumnKeys
            .Concat(hiddenColumns)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        await this.LoadProjectResourceColumnRowsAsync();
        await this.LoadGanttBaselineAsync();
        await this.PersistColumnLayoutPreferencesAsync();
        this.worksheetSyncRefreshPending = true;
        this.CancelColumnDialog();
    }

    /// <summary>
    /// The flyout lists the priority keys first in their fixed order, skipping any that have no
    /// definition or are unusable. Every other usable non-utility column follows in scheduleColumns
    /// order. The iterator is lazy and re-evaluates on each enumeration.
    /// </summary>
    private IEnumerable<ScheduleBuilderColumnDefinition> ColumnFlyoutColumns()
    {
        string[] priorityKeys =
        [
            "activity-id",
            "name",
            "planned-start",
            "planned-finish",
            "baseline-start",
            "baseline-finish",
            "start-variance",
            "finish-variance"
        ];
        var priority = priorityKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var key in priorityKeys)
        {
            var column = this.scheduleColumns.FirstOrDefault(item =>
                string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
            if (column is not null && !IsUtilityColumn(column) && this.CanUseEmbeddedColumn(column.Key))
            {
                yield return column;
            }
        }

        foreach (var column in this.scheduleColumns.Where(column =>
            !IsUtilityColumn(column) &&
            !priority.Contains(column.Key) &&
            this.CanUseEmbeddedColumn(column.Key)))
        {
            yield return column;
        }
    }

    private static string ColumnFlyoutRowClass(ScheduleBuilderColumnDefinition column, bool isVisible)
    {
        // A visible required column yields "schedule-column-flyout-row
        // schedule-column-flyout-row-selected schedule-column-flyout-row-required".
        var classes = new List<string> { "schedule-column-flyout-row" };
        if (isVisible)
        {
            classes.Add("schedule-column-flyout-row-selected");
        }

        if (!column.CanHide)
        {
            classes.Add("schedule-column-flyout-row-required");
        }

        return string.Join(" ", classes);
    }

    private static string ColumnFlyoutTitle(ScheduleBuilderColumnDefinition column)
        => column.CanHide ? $"Toggle {column.Label}" : $"{column.Label} is required.";

    private void ShowColumnsFlyout() => this.columnFlyoutVisible = true;

    private void ToggleColumnsFlyout() => this.columnFlyoutVisible = !this.columnFlyoutVisible;

    private void HideColumnsFlyout() => this.columnFlyoutVisible = false;

    private async Task ToggleColumnVisibilityAsync(ScheduleBuilderColumnDefinition column)
    {
        if (!this.CanUseEmbeddedColumn(column.Key))
        {
            return;
        }

        // A required column can only be made visible. This path returns early, without
        // normalizing, persisting or flagging a refresh.
        if (!column.CanHide)
        {
            this.visibleColumnKeys.Add(column.Key);
            return;
        }

        if (this.visibleColumnKeys.Contains(column.Key))
        {
            this.visibleColumnKeys.Remove(column.Key);
        }
        else
        {
            this.visibleColumnKeys.Add(column.Key);
        }

        // Only toggles of resource or baseline-comparison columns trigger the matching data
        // reload.
        this.visibleColumnKeys = ScheduleBuilderColumnDefinition.NormalizeVisibleKeys(this.visibleColumnKeys);
        if (IsResourceColumn(column.Key))
        {
            await this.LoadProjectResourceColumnRowsAsync();
        }

        if (IsBaselineComparisonColumn(column.Key))
        {
            await this.LoadGanttBaselineAsync();
        }

        await this.PersistColumnLayoutPreferencesAsync();
        this.worksheetSyncRefreshPending = true;
    }

    /// <summary>
    /// New widths are pushed to the page script first so the DOM updates at once; they are then
    /// persisted and a re-render is requested.
    /// </summary>
    private async Task ResetColumnWidthsAsync()
    {
        this.columnWidths = DefaultColumnWidths();
        await this.Js.InvokeAsync<object>(
            "facadePmScheduleBuilder.applyColumnWidths",
            this.columnWidths);
        await this.PersistColumnLayoutPreferencesAsync();
        this.worksheetSyncRefreshPending = true;
        this.StateHasChanged();
    }

    private async Task ResetColumnWidthsAndCloseAsync()
    {
        await this.ResetColumnWidthsAsync();
        this.CloseContextMenu();
    }

    /// <summary>
    /// Resets visibility only; column order and widths are kept. Both data sets are reloaded, since
    /// defaults may include resource or baseline columns.
    /// </summary>
    private async Task ResetVisibleColumnsAsync()
    {
        this.visibleColumnKeys = ScheduleBuilderColumnDefinition.DefaultVisibleKeys();
        await this.LoadProjectResourceColumnRowsAsync();
        await this.LoadGanttBaselineAsync();
        await this.PersistColumnLayoutPreferencesAsync();
        this.worksheetSyncRefreshPending = true;
        this.StateHasChanged();
    }

    private async Task ResetVisibleColumnsAndCloseAsync()
    {
        await this.ResetVisibleColumnsAsync();
        this.CloseContextMenu();
    }

    /// <summary>
    /// Default order is the order of ScheduleBuilderColumnDefinition.All without utility columns.
    /// Each call builds a new list, so callers can mutate it.
    /// </summary>
    private static List<string> DefaultColumnOrder() =>
        [.. ScheduleBuilderColumnDefinition.All
            .Where(column => !IsUtilityColumn(column))
            .Select(column => column.Key)];

    /// <summary>
    /// Keeps the requested order, drops unknown keys and case-insensitive duplicates, then appends
    /// missing defaults in default order. Requested [name, x, NAME] with defaults [activity-id,
    /// name] gives [name, activity-id]. A null input yields the full default order.
    /// </summary>
    private List<string> NormalizeColumnOrder(IEnumerable<string> requested)
    {
        var defaults = DefaultColumnOrder();
        var known = defaults.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var normalized = (requested ?? [])
            .Where(known.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        normalized.AddRange(defaults.Where(key => !normalized.Contains(key, StringComparer.OrdinalIgnoreCase)));
        return normalized;
    }

    /// <summary>
    /// Bounds are counted among visible columns only, so hidden columns never use up a step.
    /// </summary>
    private bool CanMoveContextColumn(int direction)
    {
        if (this.contextColumnKey is null)
        {
            return false;
        }

        var visibleKeys = this.VisibleColumns.Select(column => column.Key).ToList();
        var position = visibleKeys.FindIndex(key => string.Equals(key, this.contextColumnKey, StringComparison.OrdinalIgnoreCase));
        return position >= 0 && position + direction >= 0 && position + direction < visibleKeys.Count;
    }

    /// <summary>
    /// Finds the visible neighbour, then swaps the two keys' slots in the full columnOrder, leaving
    /// hidden columns in place. For example, with [a, h, b] and h hidden, moving b left swaps slots
    /// 2 and 0 to give [b, h, a].
    /// </summary>
    private async Task MoveContextColumnAndCloseAsync(int direction)
    {
        if (!this.CanMoveContextColumn(direction) || this.contextColumnKey is null)
        {
            return;
        }

        var visibleKeys = this.VisibleColumns.Select(column => column.Key).ToList();
        var visiblePosition = visibleKeys.FindIndex(key => string.Equals(key, this.contextColumnKey, StringComparison.OrdinalIgnoreCase));
        var adjacentKey = visibleKeys[visiblePosition + direction];
        var movingAbsoluteIndex = this.columnOrder.FindIndex(key => string.Equals(key, this.contextColumnKey, StringComparison.OrdinalIgnoreCase));
        var adjacentAbsoluteIndex = this.columnOrder.FindIndex(key => string.Equals(key, adjacentKey, StringComparison.OrdinalIgnoreCase));
        (this.columnOrder[movingAbsoluteIndex], this.columnOrder[adjacentAbsoluteIndex]) =
            (this.columnOrder[adjacentAbsoluteIndex], this.columnOrder[movingAbsoluteIndex]);
        await this.PersistColumnLayoutPreferencesAsync();
        this.worksheetSyncRefreshPending = true;
        this.CloseContextMenu();
    }

    /// <summary>
    /// Resets order only; visibility and widths are kept.
    /// </summary>
    private async Task ResetColumnOrderAsync()
    {
        this.columnOrder = DefaultColumnOrder();
        await this.PersistColumnLayoutPreferencesAsync();
        this.worksheetSyncRefreshPending = true;
        this.StateHasChanged();
    }

    private async Task ResetColumnOrderAndCloseAsync()
    {
        await this.ResetColumnOrderAsync();
        this.CloseContextMenu();
    }

    /// <summary>
    /// Resets visibility, order and widths in memory. Stored preferences are cleared through the
    /// page script instead of being persisted. Widths are applied, the Gantt layout is reset and
    /// both data sets are reloaded.
    /// </summary>
    private async Task RestoreDefaultLayoutAsync()
    {
        this.visibleColumnKeys = ScheduleBuilderColumnDefinition.DefaultVisibleKeys();
        this.columnOrder = DefaultColumnOrder();
        this.columnWidths = DefaultColumnWidths();
        await this.Js.InvokeAsync<object>("facadePmScheduleBuilder.clearColumnLayoutPreferences");
        await this.Js.InvokeAsync<object>("facadePmScheduleBuilder.applyColumnWidths", this.columnWidths);
        await this.ResetGanttLayoutAsync();
        await this.LoadProjectResourceColumnRowsAsync();
        await this.LoadGanttBaselineAsync();
    }

    private async Task RestoreDefaultLayoutAndCloseAsync()
    {
        await this.RestoreDefaultLayoutAsync();
        this.CloseContextMenu();
    }

    private void ToggleRelationshipLinks() => this.showRelationshipLinks = !this.showRelationshipLinks;

    /// <summary>
    /// The relationship flyout opens only while an activity is selected; otherwise the call does
    /// nothing.
    /// </summary>
    private void ShowRelationshipFlyout(RelationshipTab tab)
    {
        if (this.SelectedActivity is null)
        {
            return;
        }

        this.activeRelationshipTab = tab;
        this.relationshipFlyoutVisible = true;
    }

    private void CloseRelationshipFlyout() => this.relationshipFlyoutVisible = false;

    /// <summary>
    /// The span carries data-column-key so the page script can identify the column. On pointerdown
    /// it starts the resize while stopping propagation and the browser default, so the press does
    /// not also trigger the header's own handlers.
    /// </summary>
    private RenderFragment ResizeHandle(string key) => builder =>
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "column-resize-handle");
        builder.AddAttribute(2, "data-column-key", key);
        builder.AddAttribute(3, "title", "Drag to resize column");
        builder.AddAttribute(4, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, args => this.StartColumnResizeAsync(key, args)));
        builder.AddEventStopPropagationAttribute(5, "onpointerdown", true);
        builder.AddEventPreventDefaultAttribute(6, "onpointerdown", true);
        builder.CloseElement();
    };

    /// <summary>
    /// Output follows the order of the static RelationshipOptionalColumns list, not the order in
    /// which keys were added to the set.
    /// </summary>
    private IEnumerable<RelationshipOptionalColumn> VisibleRelationshipOptionalColumns => RelationshipOptionalColumns.Where(column =>
        this.visibleRelationshipColumns.Contains(column.Key));

    private bool RelationshipColumnVisible(string key) => this.visibleRelationshipColumns.Contains(key);

    /// <summary>
    /// Unknown keys are ignored; the check uses ordinal, case-sensitive equality, unlike the grid
    /// column keys. Only a checkbox value of true adds the key, and any other value removes it. The
    /// whole set is then saved through the page script.
    /// </summary>
    private async Task ToggleRelationshipColumnAsync(string key, ChangeEventArgs args)
    {
        if (!RelationshipOptionalColumns.Any(column => column.Key == key))
        {
            return;
        }

        if (args.Value is true)
        {
            this.visibleRelationshipColumns.Add(key);
        }
        else
        {
            this.visibleRelationshipColumns.Remove(key);
        }

        await this.Js.InvokeAsync<object>(
            "facadePmScheduleBottomPanel.saveRelationshipColumns",
            this.visibleRelationshipColumns.ToArray());
    }

    /// <summary>
    /// Emits one cell per visible optional column even for a null activity, using empty text, so
    /// rows keep the header's column count. Unknown keys also render empty. Percent uses "0.##", so
    /// 42.5 becomes "42.5%" and 40 becomes "40%".
    /// </summary>
    private RenderFragment RelationshipOptionalCells(FacadeActivity? activity) => builder =>
    {
        var sequence = 0;
        foreach (var column in this.VisibleRelationshipOptionalColumns)
        {
            var value = activity is null
                ? string.Empty
                : column.Key switch
                {
                    "plannedStart" => FormatScheduleDate(this.ActivityDisplay(activity).CurrentStart),
                    "plannedFinish" => FormatScheduleDate(this.ActivityDisplay(activity).CurrentFinish),
                    "actualStart" => FormatScheduleDate(activity.ActualStartDate),
                    "actualFinish" => FormatScheduleDate(activity.ActualFinishDate),
                    "status" => this.ExecutionStatusLabel(activity),
                    "percent" => $"{activity.PercentComplete:0.##}%",
                    _ => string.Empty
                };
            builder.OpenElement(sequence++, "td");
            builder.AddContent(sequence++, value);
            builder.CloseElement();
        }
    };
}
