/*
 * Opens an inline draft row for a new schedule activity, edits a relationship, and stores the
 * edit-confirmation setting. The draft takes its values first from an optional source activity,
 * then from the anchor outline row, the Gantt date, the project and finally today.
 * BeginNewActivityRow throws away all pending cell edit state, so it stops early while any edit
 * model is dirty. UpdateRelationshipAsync reloads the relationship summaries and lists whether the
 * service accepts or rejects the change.
 */
using FacadePM.Application.Activities;
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using Microsoft.AspNetCore.Components;

namespace FacadePM.Web.Components.Pages;

public partial class ScheduleBuilder : IAsyncDisposable
{
    private async Task BeginNewActivityRow(FacadeActivity? defaultsFrom, ScheduleOutlineRow anchor, bool continueEntry)
    {
        // The clearing below would silently discard unsaved cell input, so the user must first
        // commit or cancel it.
        if (activityEditModels.Values.Any(model => model.IsDirty))
        {
            errorMessage = "Press Enter to save the current cell edit, or Esc to cancel it, before adding an activity.";
            CloseContextMenu();
            return;
        }

        activityEditModels.Clear();
        editErrors.Clear();
        editingCell = null;
        editingCellNeedsFocus = false;
        // The start date falls back through four sources, using the first non-null one: the source
        // activity, the Gantt date, the project's planned start, then today.
        var plannedStart = defaultsFrom?.PlannedStartDate
            ?? GanttDataDate() ?? SelectedProject?.PlannedStartDate
            ?? DateOnly.FromDateTime(DateTime.Today);
        var plannedFinish = defaultsFrom?.PlannedFinishDate ?? plannedStart.AddDays(4);
        // Durations count both ends. With no source activity, a start of 1 March gives a finish of
        // 5 March and 5 - 1 + 1 = 5 days. Math.Max keeps the result at 1 or more when a source
        // finish comes before the start.
        var plannedDuration = defaultsFrom?.PlannedDurationDays
            ?? Math.Max(1, plannedFinish.DayNumber - plannedStart.DayNumber + 1);
        var draft = new NewActivityInlineModel
        {
            ProjectId = selectedProjectId,
            ZoneId = defaultsFrom?.ZoneId,
            WbsNodeId = defaultsFrom?.WbsNodeId ?? anchor.WbsNode?.Id,
            BudgetItemId = defaultsFrom?.BudgetItemId
        };
        // The code is only a preview from the service. The draft is not published to
        // newActivityDraft until this await finishes.
        draft.ActivityCode = await ActivityService.PreviewNextActivityIdAsync(selectedProjectId);
        draft.ActivityType = defaultsFrom?.ActivityType ?? ActivityType.Task;
        draft.Status = ActivityStatus.NotStarted;
        draft.PlannedStartDate = plannedStart;
        draft.PlannedFinishDate = plannedFinish;
        draft.PlannedDurationDays = plannedDuration;
        // An empty or whitespace-only value from the source counts as missing, so the default is
        // used.
        draft.UnitOfMeasure = string.IsNullOrWhiteSpace(defaultsFrom?.UnitOfMeasure) ? "m2" : defaultsFrom.UnitOfMeasure;
        draft.ResponsibleParty = string.IsNullOrWhiteSpace(defaultsFrom?.ResponsibleParty) ? "Unassigned" : defaultsFrom.ResponsibleParty;
        newActivityDraft = draft;
        newActivityAnchorRowKey = anchor.Key;
        newActivityError = null;
        continueInlineActivityEntry = continueEntry;
        newActivityNeedsFocus = true;
        statusMessage = errorMessage = null;
        CloseContextMenu();
    }

    private async Task UpdateShowEditConfirmationsAsync(ChangeEventArgs args)
    {
        // Any value that is not a boolean true, including null, turns confirmations off.
        showEditConfirmations = args.Value is bool enabled && enabled;
        await PersistGanttLayoutPreferencesAsync();
    }

    private async Task UpdateRelationshipAsync(
        FacadeActivityRelationship relationship,
        ActivityRelationshipType? relationshipType = null,
        int? lagDays = null,
        ScheduleLagBasis? lagBasis = null,
        string? notes = null)
    {
        try
        {
            errorMessage = null;
            // Each argument left null keeps the relationship's current value, so callers pass only
            // the field they change.
            await RelationshipService.UpdateAsync(new ActivityRelationshipRequest
            {
                Id = relationship.Id,
                ProjectId = relationship.ProjectId,
                PredecessorActivityId = relationship.PredecessorActivityId,
                SuccessorActivityId = relationship.SuccessorActivityId,
                RelationshipType = relationshipType ?? relationship.RelationshipType,
                LagDays = lagDays ?? relationship.LagDays,
                LagBasis = lagBasis ?? relationship.LagBasis,
                Notes = notes ?? relationship.Notes
            });
            statusMessage = "Relationship updated.";
            await LoadRelationshipVisualSummariesAsync();
            await LoadRelationshipsAsync();
            // The Gantt schedule is recalculated only after a successful update. The failure path
            // below reloads just the relationship data.
            await LoadGanttCalculationAsync();
        }
        catch (InvalidOperationException exception)
        {
            errorMessage = exception.Message;
            await LoadRelationshipVisualSummariesAsync();
            await LoadRelationshipsAsync();
            // The input version counter goes up only on failure, after the relationship data is
            // reloaded.
            relationshipInputVersion++;
        }
    }

    private enum RelationshipTab
    {
        Predecessors,
        Successors,
        Resources
    }

    private enum ScheduleActivitySortDirection
    {
        Ascending,
        Descending
    }

    private enum ScheduleActivitySortField
    {
        WbsOrder,
        ActivityId,
        ActivityName,
        PlannedStart,
        PlannedFinish,
        Status,
        Progress,
        ResponsibleParty
    }

    private enum ScheduleGanttZoom
    {
        Day,
        Week,
        Month,
        Fit,
        Custom
    }

    private enum SchedulePaneResizeTarget
    {
        Top,
        Bottom,
        BottomHeight
    }
}
