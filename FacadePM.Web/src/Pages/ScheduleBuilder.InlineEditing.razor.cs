/*
 * Drives inline editing, cut-and-paste, drag-and-drop and archiving on the schedule builder's
 * activity rows, and places its context menu. Row edits are held in activityEditModels and
 * editErrors, both keyed by activity id, with editingCell marking the one open cell. Saves go
 * through ActivityService.UpdateAsync, and the outline, relationships and calculation preview are
 * reloaded afterwards. Drag buffers and the cut buffer both feed MoveActivitiesAsync, which
 * reassigns the WBS node and reselects the moved rows. While newActivityDraft is set, row and cell
 * editing are refused and worksheet keys are ignored, so the draft must be committed or cancelled
 * from script first.
 */
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace FacadePM.Web.Components.Pages;

public partial class ScheduleBuilder
{
    /// <summary>
    /// Called from script with raw text for every field of the draft. Code, name, unit, responsible
    /// party and notes are copied first, so they survive a failed parse. The typed fields are
    /// parsed all-or-nothing: dates must match "yyyy-MM-dd" exactly, and quantity is read with the
    /// invariant culture, so "12.5" parses regardless of the browser's locale.
    /// </summary>
    [JSInvokable]
    public async Task CommitNewActivityDraftFromJsAsync(
        string activityCode,
        string name,
        string activityType,
        string status,
        string plannedStart,
        string plannedFinish,
        string plannedDuration,
        string plannedQuantity,
        string? unitOfMeasure,
        string? responsibleParty,
        string? notes)
    {
        // There is no draft to commit once the draft has been cancelled or cleared, so the call
        // does nothing.
        if (newActivityDraft is null)
        {
            return;
        }

        newActivityDraft.ActivityCode = activityCode;
        newActivityDraft.Name = name;
        // The null-forgiving operators convert nothing, so a null sent from script is stored as
        // null in these two properties.
        newActivityDraft.UnitOfMeasure = unitOfMeasure!;
        newActivityDraft.ResponsibleParty = responsibleParty!;
        // Blank or whitespace-only notes are stored as null rather than as an empty string.
        newActivityDraft.Notes = string.IsNullOrWhiteSpace(notes) ? null : notes;

        // Parsing stops at the first value that fails. None of the typed draft fields change
        // unless every value parses.
        if (!Enum.TryParse<ActivityType>(activityType, ignoreCase: true, out var parsedType) ||
            !Enum.TryParse<ActivityStatus>(status, ignoreCase: true, out var parsedStatus) ||
            !DateOnly.TryParseExact(plannedStart, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedStart) ||
            !DateOnly.TryParseExact(plannedFinish, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedFinish) ||
            !int.TryParse(plannedDuration, out var parsedDuration) ||
            !decimal.TryParse(plannedQuantity, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var parsedQuantity))
        {
            newActivityError = "Enter valid activity type, status, dates, duration and quantity values.";
            newActivityNeedsFocus = true;
            // Script calls arrive outside the component's render context, so the re-render is
            // marshalled through InvokeAsync.
            await InvokeAsync(StateHasChanged);
            return;
        }

        // Reached only when all six values parsed, so the draft never holds a mix of old and new
        // typed values.
        newActivityDraft.ActivityType = parsedType;
        newActivityDraft.Status = parsedStatus;
        newActivityDraft.PlannedStartDate = parsedStart;
        newActivityDraft.PlannedFinishDate = parsedFinish;
        newActivityDraft.PlannedDurationDays = parsedDuration;
        newActivityDraft.PlannedQuantity = parsedQuantity;

        await SaveNewActivityAsync();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Script entry point for cancelling the draft. It clears all draft state and re-renders for
    /// the same reason as the commit path.
    /// </summary>
    [JSInvokable]
    public async Task CancelNewActivityDraftFromJsAsync()
    {
        CancelNewActivityDraft();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Returns the message for the first rule that fails, checked in this order, or null when the
    /// draft is valid. A duration of exactly 0 or 36500 passes. A null duration matches neither
    /// bound of the pattern, so it also passes.
    /// </summary>
    private static string? ValidateNewActivityDraft(NewActivityInlineModel draft)
    {
        if (string.IsNullOrWhiteSpace(draft.ActivityCode))
        {
            return "Activity ID is required.";
        }

        if (string.IsNullOrWhiteSpace(draft.Name))
        {
            return "Enter an activity name.";
        }

        if (draft.PlannedFinishDate < draft.PlannedStartDate)
        {
            return "Planned finish must be on or after planned start.";
        }

        if (draft.PlannedDurationDays is < 0 or > 36500)
        {
            return "Planned duration must be between 0 and 36500 days.";
        }

        return null;
    }

    /// <summary>
    /// Resets every piece of draft state, including the anchor row, the continue-entry flag and the
    /// focus request, so no leftover flag affects the next draft.
    /// </summary>
    private void CancelNewActivityDraft()
    {
        newActivityDraft = null;
        newActivityAnchorRowKey = null;
        newActivityError = null;
        continueInlineActivityEntry = false;
        newActivityNeedsFocus = false;
    }

    private void EditSelectedActivity()
    {
        if (SelectedActivity is not null)
        {
            BeginActivityEdit(SelectedActivity);
        }
    }

    private void EditContextActivity()
    {
        if (contextActivity is not null)
        {
            BeginActivityEdit(contextActivity);
        }

        CloseContextMenu();
    }

    /// <summary>
    /// Opens a whole-row edit starting at the "name" cell. Clearing both dictionaries first keeps
    /// one row in edit at a time, so any other row's unsaved edits are discarded without saving.
    /// Unlike BeginCellEdit, this leaves the current selection unchanged.
    /// </summary>
    private void BeginActivityEdit(FacadeActivity activity)
    {
        if (newActivityDraft is not null)
        {
            newActivityError = "Press Enter to create the new activity, or Esc to cancel it, before editing another row.";
            return;
        }

        activityEditModels.Clear();
        editErrors.Clear();
        activityEditModels[activity.Id] = ActivityInlineEditModel.From(activity);
        editingCell = new ScheduleBuilderEditingCell(activity.Id, "name");
        editingCellNeedsFocus = true;
        statusMessage = null;
        errorMessage = null;
        CloseContextMenu();
    }

    /// <summary>
    /// Opens a single cell and makes its row the only selection. A click on a read-only column
    /// closes the open cell but keeps existing edit models. An editable column replaces all edit
    /// models, as in BeginActivityEdit.
    /// </summary>
    private void BeginCellEdit(FacadeActivity activity, string columnKey)
    {
        if (newActivityDraft is not null)
        {
            newActivityError = "Press Enter to create the new activity, or Esc to cancel it, before editing another row.";
            return;
        }

        if (!IsEditableCell(columnKey))
        {
            editingCell = null;
            editingCellNeedsFocus = false;
            return;
        }

        activityEditModels.Clear();
        editErrors.Clear();
        activityEditModels[activity.Id] = ActivityInlineEditModel.From(activity);
        editingCell = new ScheduleBuilderEditingCell(activity.Id, columnKey);
        editingCellNeedsFocus = true;
        selectedActivityId = activity.Id;
        // Uses the same "activity:{id}" row key form as MoveActivitiesAsync, so paste-to-selection
        // can find this row in outlineRows.
        selectedRowKey = $"activity:{activity.Id}";
        selectedActivityIds.Clear();
        selectedActivityIds.Add(activity.Id);
        ApplyCachedRelationships(activity.Id);
        statusMessage = null;
        errorMessage = null;
        CloseContextMenu();
    }

    /// <summary>
    /// Whitelist of editable column keys. Any other key, such as "activity-id", renders read-only
    /// and is refused by BeginCellEdit and by Tab navigation.
    /// </summary>
    private static bool IsEditableCell(string columnKey)
        => columnKey is "name"
            or "type"
            or "status"
            or "actual-start"
            or "actual-finish"
            or "planned-duration"
            or "planned-quantity"
            or "actual-quantity"
            or "unit-of-measure"
            or "percent"
            or "responsible-party"
            or "notes";

    /// <summary>
    /// Builds the CSS class list for a cell. For example, the "activity-id" column yields
    /// "schedule-strip-cell schedule-cell-readonly". The name cell of the row being edited yields
    /// "schedule-cell-editable schedule-cell-editing".
    /// </summary>
    private string ScheduleCellClass(FacadeActivity activity, string columnKey, bool isEditing)
    {
        var classes = new List<string>();
        if (columnKey == "activity-id")
        {
            classes.Add("schedule-strip-cell");
        }
        if (IsEditableCell(columnKey))
        {
            classes.Add("schedule-cell-editable");
        }
        else
        {
            classes.Add("schedule-cell-readonly");
        }
        // The editing class needs the caller's isEditing flag and an editingCell match on both row
        // and column, with the column key compared case-insensitively.
        if (isEditing && editingCell is not null &&
            editingCell.ActivityId == activity.Id &&
            string.Equals(editingCell.ColumnKey, columnKey, StringComparison.OrdinalIgnoreCase))
        {
            classes.Add("schedule-cell-editing");
        }

        return string.Join(" ", classes);
    }

    private static string NewActivityCellClass(string columnKey)
        => columnKey switch
        {
            "activity-id" => "schedule-strip-cell schedule-new-activity-cell",
            _ => "schedule-new-activity-cell"
        };

    /// <summary>
    /// Placeholder text for the draft row's computed columns. Remaining and at-completion durations
    /// echo the planned duration, with null shown as 0, so a planned 5 shows "5 d". Unlisted
    /// columns show an en dash.
    /// </summary>
    private string NewActivityDisplayValue(string columnKey)
    {
        if (newActivityDraft is null)
        {
            return string.Empty;
        }

        return columnKey switch
        {
            "actual-duration" => "0 d",
            "remaining-duration" => $"{newActivityDraft.PlannedDurationDays ?? 0} d",
            "at-completion-duration" => $"{newActivityDraft.PlannedDurationDays ?? 0} d",
            "duration-basis" => "Working days",
            "actual-quantity" => "0",
            "required-resources" => "0",
            "assigned-resources" => "0",
            "unfilled-demand" => "0",
            "resource-warning-count" => "0",
            _ => "–"
        };
    }

    /// <summary>
    /// When no model exists, the out value is the default, so callers must check the return value
    /// first.
    /// </summary>
    private bool TryGetActivityEdit(int activityId, out ActivityInlineEditModel model)
        => activityEditModels.TryGetValue(activityId, out model!);

    private bool IsEditingCell(int activityId, string columnKey)
        => editingCell?.ActivityId == activityId &&
           string.Equals(editingCell.ColumnKey, columnKey, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A row counts as dirty only if it has an edit model whose IsDirty flag is set. Opening an
    /// edit alone does not make it dirty.
    /// </summary>
    private bool IsActivityDirty(int activityId)
        => activityEditModels.TryGetValue(activityId, out var model) && model.IsDirty;

    private bool HasRowError(int activityId)
        => editErrors.ContainsKey(activityId);

    /// <summary>
    /// Row feedback is currently the same as having a save error recorded for the row.
    /// </summary>
    private bool HasRowFeedback(int activityId)
        => HasRowError(activityId);

    /// <summary>
    /// Any change clears the row's previous save error, so a stale message does not sit beside new
    /// input. With the preview open, the preview notice warns that the preview ignores unsaved
    /// values.
    /// </summary>
    private void MarkActivityDirty(int activityId)
    {
        if (activityEditModels.TryGetValue(activityId, out var model))
        {
            model.IsDirty = true;
            editErrors.Remove(activityId);
            statusMessage = null;
            if (showCalculationPreview)
            {
                previewStatusMessage = "Manual inline edits must be saved before preview refresh. Current preview is based on saved data only.";
            }
        }
    }

    /// <summary>
    /// Handles only the four free-text columns. Other keys return without marking the row dirty.
    /// Null input becomes an empty string except for notes, which keep null.
    /// </summary>
    private void UpdateActivityText(int activityId, string columnKey, string? value)
    {
        if (!activityEditModels.TryGetValue(activityId, out var model))
        {
            return;
        }

        switch (columnKey)
        {
            case "name":
                model.Name = value ?? string.Empty;
                break;
            case "unit-of-measure":
                model.UnitOfMeasure = value ?? string.Empty;
                break;
            case "responsible-party":
                model.ResponsibleParty = value ?? string.Empty;
                break;
            case "notes":
                model.Notes = value;
                break;
            default:
                return;
        }

        MarkActivityDirty(activityId);
    }

    /// <summary>
    /// The dirty ids are copied into a list because SaveActivityEditAsync removes entries from
    /// activityEditModels, and removing entries while enumerating the dictionary itself would
    /// throw. Each row saves without reloading, and the outline and relationships are reloaded once
    /// at the end.
    /// </summary>
    private async Task SaveAllEditedRowsAsync()
    {
        foreach (var activityId in activityEditModels.Where(pair => pair.Value.IsDirty).Select(pair => pair.Key).ToList())
        {
            await SaveActivityEditAsync(activityId, reloadAfterSave: false);
        }

        await LoadOutlineAsync();
        await LoadRelationshipsAsync();
        // Rows whose save failed stay dirty. In that case the preview is not refreshed, so it does
        // not mix saved and unsaved state.
        if (showCalculationPreview && !HasDirtyEdits)
        {
            await LoadCalculationPreviewAsync(reportErrors: false);
        }

        // The summary message appears only when every row saved. Otherwise the per-row errors are
        // what the user sees.
        if (!editErrors.Any())
        {
            statusMessage = "All edited rows saved.";
        }
    }

    /// <summary>
    /// An unchanged row is closed quietly without calling the service. For a dirty row, an
    /// InvalidOperationException from the service records its message in editErrors and keeps the
    /// edit model, so the row stays open for correction. Other exception types are not caught here.
    /// </summary>
    private async Task SaveActivityEditAsync(int activityId, bool reloadAfterSave = true)
    {
        if (!activityEditModels.TryGetValue(activityId, out var model))
        {
            return;
        }

        if (!model.IsDirty)
        {
            activityEditModels.Remove(activityId);
            editErrors.Remove(activityId);
            if (editingCell?.ActivityId == activityId)
            {
                editingCell = null;
                editingCellNeedsFocus = false;
            }
            return;
        }

        try
        {
            // Captured before editingCell is cleared below. Single-cell saves clear the status
            // line, while whole-row saves get a routine confirmation.
            var wasSingleCellEdit = editingCell?.ActivityId == activityId;
            errorMessage = null;
            // The previous error is dropped before retrying, so a successful save leaves no error
            // behind.
            editErrors.Remove(activityId);
            await ActivityService.UpdateAsync(model.ToRequest());
            activityEditModels.Remove(activityId);
            if (editingCell?.ActivityId == activityId)
            {
                editingCell = null;
                editingCellNeedsFocus = false;
            }

            if (wasSingleCellEdit)
            {
                statusMessage = null;
            }
            else
            {
                SetRoutineSaveConfirmation($"Saved {model.ActivityCode}.");
            }
            if (reloadAfterSave)
            {
                await LoadOutlineAsync();
                // Relationships are reloaded only when the saved row is the selected one, because
                // only that row's relationships are shown.
                if (selectedActivityId == activityId)
                {
                    await LoadRelationshipsAsync();
                }

                if (showCalculationPreview)
                {
                    await LoadCalculationPreviewAsync(reportErrors: false);
                }
            }
        }
        catch (InvalidOperationException ex)
        {
            editErrors[activityId] = ex.Message;
            statusMessage = null;
        }
    }

    /// <summary>
    /// Routine confirmations appear only when showEditConfirmations is on. Otherwise the status
    /// line is cleared.
    /// </summary>
    private void SetRoutineSaveConfirmation(string message)
    {
        statusMessage = showEditConfirmations ? message : null;
    }

    /// <summary>
    /// Discards the row's edit model and error without saving. The cell closes only if it belongs
    /// to this row.
    /// </summary>
    private void CancelActivityEdit(int activityId)
    {
        activityEditModels.Remove(activityId);
        editErrors.Remove(activityId);
        if (editingCell?.ActivityId == activityId)
        {
            editingCell = null;
            editingCellNeedsFocus = false;
        }

        statusMessage = null;
    }

    private async Task SaveSelectedActivityEditAsync()
    {
        if (selectedActivityId.HasValue)
        {
            await SaveActivityEditAsync(selectedActivityId.Value);
        }
    }

    private void CancelSelectedActivityEdit()
    {
        if (selectedActivityId.HasValue)
        {
            CancelActivityEdit(selectedActivityId.Value);
        }
    }

    /// <summary>
    /// Returns true without prompting when HasDirtyEdits is false. Otherwise it returns the answer
    /// to the browser's confirm dialog.
    /// </summary>
    private async Task<bool> ConfirmDiscardEditsAsync()
    {
        if (!HasDirtyEdits)
        {
            return true;
        }

        return await Js.InvokeAsync<bool>("confirm", "Discard unsaved Schedule Builder row edits?");
    }

    /// <summary>
    /// Worksheet shortcuts, checked in order: Escape, Enter, Tab, Ctrl+X, Ctrl+V, Insert, F9. Every
    /// key is ignored while a new-activity draft exists, because the draft is committed or
    /// cancelled through the script callbacks instead.
    /// </summary>
    private async Task HandleWorksheetKeyDown(KeyboardEventArgs args)
    {
        if (newActivityDraft is not null)
        {
            return;
        }

        // Escape first cancels an open edit on the selected row. Only when that row has no edit
        // model does it close the context menu.
        if (args.Key == "Escape")
        {
            if (selectedActivityId.HasValue && activityEditModels.ContainsKey(selectedActivityId.Value))
            {
                CancelActivityEdit(selectedActivityId.Value);
                return;
            }

            CloseContextMenu();
        }
        else if (args.Key == "Enter" && selectedActivityId.HasValue && IsActivityDirty(selectedActivityId.Value))
        {
            await SaveActivityEditAsync(selectedActivityId.Value);
        }
        else if (args.Key == "Tab" && editingCell is not null)
        {
            await SaveAndMoveCellEditAsync(args.ShiftKey);
        }
        else if (args.CtrlKey && string.Equals(args.Key, "x", StringComparison.OrdinalIgnoreCase))
        {
            CutSelectedActivities();
        }
        else if (args.CtrlKey && string.Equals(args.Key, "v", StringComparison.OrdinalIgnoreCase) && CanPasteToSelection)
        {
            await PasteCutActivitiesToSelectionAsync();
        }
        else if (args.Key == "Insert")
        {
            await AddActivityForSelection();
        }
        else if (string.Equals(args.Key, "F9", StringComparison.OrdinalIgnoreCase))
        {
            await RunScheduleAsync(null);
        }
    }

    private async Task SaveAndMoveCellEditAsync(bool movePrevious)
    {
        var current = editingCell;
        if (current is null)
        {
            return;
        }

        // If this save fails the row keeps its edit model and error, so movement stops here and
        // the failed edit stays open.
        await SaveActivityEditAsync(current.ActivityId);
        if (editErrors.ContainsKey(current.ActivityId))
        {
            return;
        }
        // Editable columns are taken in their visible order. For example, with visible columns
        // activity-id, name, type, planned-start and status, the list is name, type, status. Tab
        // from type opens status, and Shift+Tab opens name.
        var editableColumns = VisibleColumns
            .Where(column => IsEditableCell(column.Key))
            .Select(column => column.Key)
            .ToList();
        var currentIndex = editableColumns.FindIndex(key => string.Equals(key, current.ColumnKey, StringComparison.OrdinalIgnoreCase));
        // If the current column is hidden or not editable, the save stands and no cell opens next.
        if (currentIndex < 0)
        {
            return;
        }

        var nextIndex = movePrevious ? currentIndex - 1 : currentIndex + 1;
        // At either end of the list, the successful save has already cleared editingCell, so
        // editing simply ends.
        if (nextIndex < 0 || nextIndex >= editableColumns.Count)
        {
            return;
        }

        // The row is looked up again after the save reloaded the outline, so the next cell's edit
        // model starts from the saved values.
        var activity = activities.FirstOrDefault(item => item.Id == current.ActivityId);
        if (activity is not null)
        {
            BeginCellEdit(activity, editableColumns[nextIndex]);
        }
    }

    /// <summary>
    /// Dragging a row that belongs to a multi-row selection drags the whole selection. Otherwise
    /// only that row is dragged.
    /// </summary>
    private void StartDragging(int activityId)
    {
        draggedActivityIds.Clear();
        var ids = selectedActivityIds.Contains(activityId) && selectedActivityIds.Count > 1
            ? selectedActivityIds
            : new HashSet<int> { activityId };
        draggedActivityIds.AddRange(ids);
        statusMessage = null;
        errorMessage = null;
    }

    private void ClearDragState()
    {
        draggedActivityIds.Clear();
    }

    private async Task DropActivitiesOnSummaryAsync(ScheduleOutlineRow row)
    {
        if (!draggedActivityIds.Any())
        {
            return;
        }

        // Dropping on the unassigned group moves activities to no WBS node. Dropping on any other
        // summary row uses that row's node id.
        int? targetWbsNodeId = row.RowType == ScheduleOutlineRowType.UnassignedGroup ? null : row.WbsNode?.Id;
        await MoveActivitiesAsync(draggedActivityIds.ToList(), targetWbsNodeId, TargetLabel(row));
        draggedActivityIds.Clear();
    }

    private async Task DropActivitiesOnActivityAsync(FacadeActivity targetActivity)
    {
        // The drop target is excluded from the moved set, and the rest join the target's WBS node.
        // If only the target itself was dragged, nothing moves and the drag buffer is left as it
        // was.
        var activityIds = draggedActivityIds.Where(id => id != targetActivity.Id).ToList();
        if (!activityIds.Any())
        {
            return;
        }

        await MoveActivitiesAsync(activityIds, targetActivity.WbsNodeId, WbsLabel(targetActivity));
        draggedActivityIds.Clear();
    }

    /// <summary>
    /// Service errors of type InvalidOperationException are caught here and shown, and the
    /// selection stays unchanged. Callers clear their drag or cut buffer afterwards whether or not
    /// the move succeeded.
    /// </summary>
    private async Task MoveActivitiesAsync(IReadOnlyCollection<int> activityIds, int? targetWbsNodeId, string targetLabel)
    {
        try
        {
            errorMessage = null;
            var moved = await ActivityService.MoveActivitiesToWbsAsync(selectedProjectId, activityIds, targetWbsNodeId);
            // Pluralises the message from the returned count. One moved row reads "Moved 1
            // activity to …", and three read "Moved 3 activities to …".
            statusMessage = $"Moved {moved.Count} activit{(moved.Count == 1 ? "y" : "ies")} to {targetLabel}.";
            selectedActivityIds.Clear();
            foreach (var activity in moved)
            {
                selectedActivityIds.Add(activity.Id);
            }
            // The first moved activity becomes the primary selection. If nothing moved, the
            // previous row key is kept.
            selectedActivityId = moved.FirstOrDefault()?.Id;
            selectedRowKey = selectedActivityId.HasValue ? $"activity:{selectedActivityId.Value}" : selectedRowKey;
            await LoadOutlineAsync();
            await LoadRelationshipsAsync();
        }
        catch (InvalidOperationException ex)
        {
            errorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Cutting only records ids and replaces any earlier cut buffer. Nothing moves until a paste.
    /// </summary>
    private void CutSelectedActivities()
    {
        var activityIds = SelectedActivityOperationIds();
        if (activityIds.Count == 0)
        {
            return;
        }

        pendingCutActivityIds.Clear();
        foreach (var id in activityIds)
        {
            pendingCutActivityIds.Add(id);
        }

        statusMessage = $"Cut {CutBufferLabel}. Select a WBS group or activity row, then paste.";
        errorMessage = null;
        CloseContextMenu();
    }

    private void CancelCut()
    {
        pendingCutActivityIds.Clear();
        statusMessage = null;
        CloseContextMenu();
    }

    /// <summary>
    /// The paste target is the outline row whose key equals selectedRowKey. With no matching row,
    /// an error message is set instead.
    /// </summary>
    private async Task PasteCutActivitiesToSelectionAsync()
    {
        var row = outlineRows.FirstOrDefault(item => item.Key == selectedRowKey);
        if (row is null)
        {
            errorMessage = "Select a WBS group, unassigned group, or activity row before pasting.";
            return;
        }

        await PasteCutActivitiesToRowAsync(row);
    }

    private async Task PasteCutActivitiesToUnassignedAsync()
    {
        if (!pendingCutActivityIds.Any())
        {
            return;
        }

        await MoveActivitiesAsync(pendingCutActivityIds.ToList(), null, "Unassigned activities");
        pendingCutActivityIds.Clear();
        CloseContextMenu();
    }

    /// <summary>
    /// A right-clicked activity row pastes into that activity's WBS node. Otherwise the
    /// right-clicked summary row is the target.
    /// </summary>
    private async Task PasteCutActivitiesToContextAsync()
    {
        if (contextActivity is not null)
        {
            await MoveActivitiesAsync(pendingCutActivityIds.ToList(), contextActivity.WbsNodeId, WbsLabel(contextActivity));
            pendingCutActivityIds.Clear();
        }
        else if (contextRow is not null)
        {
            await PasteCutActivitiesToRowAsync(contextRow);
        }

        CloseContextMenu();
    }

    private async Task PasteCutActivitiesToRowAsync(ScheduleOutlineRow row)
    {
        if (!pendingCutActivityIds.Any())
        {
            return;
        }

        // An activity row resolves to its own WBS node. The unassigned group resolves to null, and
        // a WBS row resolves to its node id.
        var targetWbsNodeId = row.Activity?.WbsNodeId ??
            (row.RowType == ScheduleOutlineRowType.UnassignedGroup ? null : row.WbsNode?.Id);
        await MoveActivitiesAsync(pendingCutActivityIds.ToList(), targetWbsNodeId, TargetLabel(row));
        pendingCutActivityIds.Clear();
    }

    private async Task ArchiveSelectedActivitiesAsync()
    {
        await ArchiveActivitiesAsync(SelectedActivityOperationIds());
    }

    /// <summary>
    /// Declining the confirm prompt returns before the try block, so the context menu is left as it
    /// is. On success, archived ids leave the selection and the cut buffer. If the primary row was
    /// archived, its selection and relationship lists are cleared.
    /// </summary>
    private async Task ArchiveActivitiesAsync(IReadOnlyCollection<int> activityIds)
    {
        if (activityIds.Count == 0)
        {
            return;
        }

        var message = activityIds.Count == 1
            ? "Archive selected activity?"
            : $"Archive {activityIds.Count} selected activities?";
        var confirmed = await Js.InvokeAsync<bool>("confirm", message);
        if (!confirmed)
        {
            return;
        }

        try
        {
            errorMessage = null;
            await ActivityService.ArchiveManyAsync(activityIds);
            statusMessage = activityIds.Count == 1
                ? "Activity archived."
                : $"{activityIds.Count} activities archived.";
            foreach (var activityId in activityIds)
            {
                selectedActivityIds.Remove(activityId);
                pendingCutActivityIds.Remove(activityId);
            }

            if (selectedActivityId.HasValue && activityIds.Contains(selectedActivityId.Value))
            {
                selectedActivityId = null;
                selectedRowKey = null;
                predecessors = new List<FacadeActivityRelationship>();
                successors = new List<FacadeActivityRelationship>();
            }

            await LoadOutlineAsync();
            await SelectFirstVisibleRowAsync();
            // Assigned again after reloading and reselecting, so the archive result is the message
            // left showing and no error remains.
            statusMessage = activityIds.Count == 1
                ? "Activity archived."
                : $"{activityIds.Count} activities archived.";
            errorMessage = null;
        }
        catch (InvalidOperationException ex)
        {
            errorMessage = ex.Message;
        }
        finally
        {
            CloseContextMenu();
        }
    }

    /// <summary>
    /// A multi-row selection takes priority, then the single primary selection. With neither, the
    /// result is an empty list.
    /// </summary>
    private List<int> SelectedActivityOperationIds()
        => selectedActivityIds.Count > 0
            ? selectedActivityIds.ToList()
            : selectedActivityId.HasValue ? [selectedActivityId.Value] : [];

    private async Task ShowActivityContextMenuAsync(ScheduleOutlineRow row, MouseEventArgs args)
    {
        if (row.Activity is null)
        {
            return;
        }

        // Right-clicking inside an existing multi-row selection keeps that selection, so menu
        // actions apply to all of its rows. Right-clicking outside it selects only the clicked
        // row.
        if (!selectedActivityIds.Contains(row.Activity.Id))
        {
            selectedActivityIds.Clear();
            selectedActivityIds.Add(row.Activity.Id);
        }

        selectedActivityId = row.Activity.Id;
        selectedRowKey = row.Key;
        lastSelectedActivityId = row.Activity.Id;
        // Bumped on every right-click selection change, along with the anchor for range selection.
        selectionVersion++;
        contextRow = row;
        contextActivity = row.Activity;
        SetContextMenuPosition(args.ClientX, args.ClientY);
        contextMenuVisible = true;
        contextMenuNeedsMeasurement = false;
        await InvokeAsync(StateHasChanged);
    }

    private async Task ShowSummaryContextMenuAsync(ScheduleOutlineRow row, MouseEventArgs args)
    {
        SelectSummary(row);
        contextRow = row;
        contextActivity = null;
        SetContextMenuPosition(args.ClientX, args.ClientY);
        contextMenuVisible = true;
        contextMenuNeedsMeasurement = false;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Keeps the raw pointer as the anchor and clamps the drawn position at least 8 pixels from the
    /// top and left edges. For example, a click at (3, 120) draws the menu at (8, 120).
    /// </summary>
    private void SetContextMenuPosition(double clientX, double clientY)
    {
        contextMenuAnchorX = clientX;
        contextMenuAnchorY = clientY;
        contextMenuX = Math.Max(8, clientX);
        contextMenuY = Math.Max(8, clientY);
    }

    /// <summary>
    /// Asks the page script to place the menu. When measureRenderedMenu is set, it passes the
    /// menu's selector so the script can measure the rendered menu. The return value tells the
    /// caller whether the menu moved by more than half a pixel on either axis, and so whether
    /// another render is worthwhile.
    /// </summary>
    private async Task<bool> SetContextMenuPositionAsync(double clientX, double clientY, bool measureRenderedMenu = false)
    {
        contextMenuAnchorX = clientX;
        contextMenuAnchorY = clientY;
        var previousX = contextMenuX;
        var previousY = contextMenuY;
        try
        {
            var position = await Js.InvokeAsync<ScheduleContextMenuPosition>(
                "facadePmScheduleBuilder.positionContextMenu",
                clientX,
                clientY,
                measureRenderedMenu ? ".schedule-context-menu" : null);
            contextMenuX = position.X;
            contextMenuY = position.Y;
            contextMenuFlyoutLeft = position.FlyoutOnLeft;
        }
        catch (JSException)
        {
            // Fall back to the pointer coordinates if the browser cannot measure the menu.
            contextMenuX = clientX;
            contextMenuY = clientY;
        }

        return Math.Abs(previousX - contextMenuX) > 0.5 || Math.Abs(previousY - contextMenuY) > 0.5;
    }

    /// <summary>
    /// Selects the right-clicked activity's row, then opens the relationship flyout on the
    /// predecessors tab. If the row is no longer in the outline, only the menu closes.
    /// </summary>
    private async Task ManageContextRelationshipsAsync()
    {
        if (contextActivity is not null)
        {
            var row = outlineRows.FirstOrDefault(item => item.Activity?.Id == contextActivity.Id);
            if (row is not null)
            {
                await SelectPrimaryActivityAsync(row);
                ShowRelationshipFlyout(RelationshipTab.Predecessors);
            }
        }

        CloseContextMenu();
    }

    /// <summary>
    /// Resets the row menu, the column menu, the flyout side and the measurement request together,
    /// so the next menu opens without leftover state.
    /// </summary>
    private void CloseContextMenu()
    {
        contextMenuVisible = false;
        contextMenuIsColumnMenu = false;
        columnFlyoutVisible = false;
        contextMenuFlyoutLeft = false;
        contextMenuNeedsMeasurement = false;
        contextRow = null;
        contextActivity = null;
    }

    /// <summary>
    /// Script calls this when the user interacts outside the menu. It skips the re-render when
    /// neither the menu nor the column flyout is open.
    /// </summary>
    [JSInvokable]
    public async Task DismissScheduleBuilderContextMenuAsync()
    {
        if (!contextMenuVisible && !columnFlyoutVisible)
        {
            return;
        }

        CloseContextMenu();
        await InvokeAsync(StateHasChanged);
    }
}
