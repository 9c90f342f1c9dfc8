/*
 * Handles the schedule builder's user commands: row selection (plain click, Ctrl toggle, Shift
 * range and checkboxes), outline expand and collapse, relationship create, edit and remove,
 * resource requirement and assignment forms, and inline new-activity drafts. The methods share
 * page state: selectedRowKey and selectedActivityId for the primary row, the selectedActivityIds
 * set for multi-selection, the expandedRows key set and the ordered outlineRows list. Most
 * activity selection paths end in SelectPrimaryActivityAsync, which bumps selectionVersion,
 * applies relationships from the per-activity caches and reloads the resource panel. Relationship
 * changes call the service and then reload visual summaries, relationships and the Gantt
 * calculation in that order. InvalidOperationException from relationship or activity creation
 * becomes an on-page message.
 */
using FacadePM.Application.Scheduling;
using FacadePM.Application.Activities;
using FacadePM.Application.Resources;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace FacadePM.Web.Components.Pages;

public partial class ScheduleBuilder
{
    /// <summary>
    /// Without basic resource permission this returns silently. Otherwise the project and activity
    /// ids are stamped onto the form at submit time, so a selection change since the form was last
    /// reset still targets the current activity.
    /// </summary>
    private async Task AddRequirementAsync()
    {
        if (!canUseResourcesBasic)
        {
            return;
        }

        if (SelectedActivity is null)
        {
            resourcePanelErrors = new List<string> { "Select an activity before adding a resource requirement." };
            return;
        }

        newRequirement.ProjectId = selectedProjectId;
        newRequirement.FacadeActivityId = SelectedActivity.Id;
        var result = await ResourceAssignmentService.CreateRequirementAsync(newRequirement);
        await HandleActivityResourceResultAsync(result, "Resource requirement added.");
    }

    private async Task AddAssignmentAsync()
    {
        if (!canUseResourcesBasic)
        {
            return;
        }

        if (SelectedActivity is null)
        {
            resourcePanelErrors = new List<string> { "Select an activity before assigning a resource." };
            return;
        }

        // An id of 0 means no requirement is chosen. ResetActivityResourceForms leaves it at 0
        // when the loaded panel has no requirements.
        if (selectedRequirementForAssignmentId <= 0)
        {
            resourcePanelErrors = new List<string> { "Select a requirement before assigning a named resource." };
            return;
        }

        newAssignment.FacadeActivityId = SelectedActivity.Id;
        newAssignment.ActivityResourceRequirementId = selectedRequirementForAssignmentId;
        var result = await ResourceAssignmentService.AssignResourceAsync(newAssignment);
        await HandleActivityResourceResultAsync(result, "Resource assignment added.");
    }

    /// <summary>
    /// The archive call's result is not inspected, so the status message is set and the panel
    /// reloaded whenever the call returns.
    /// </summary>
    private async Task ArchiveRequirementAsync(int requirementId)
    {
        if (!canUseResourcesBasic)
        {
            return;
        }

        await ResourceAssignmentService.ArchiveRequirementAsync(requirementId);
        statusMessage = "Resource requirement archived.";
        await LoadSelectedResourcePanelAsync();
    }

    /// <summary>
    /// On failure the service errors replace resourcePanelErrors and the panel is not reloaded, so
    /// the form keeps what the user typed. On success the status is set and the panel is refreshed.
    /// </summary>
    private async Task HandleActivityResourceResultAsync(
        ActivityResourceSaveResult result,
        string successMessage)
    {
        if (!result.Succeeded)
        {
            resourcePanelErrors = result.Errors.ToList();
            return;
        }

        statusMessage = successMessage;
        await LoadSelectedResourcePanelAsync();
    }

    /// <summary>
    /// Rebuilds both forms from the selected activity's dates. A null start becomes today, and a
    /// null finish becomes the start. For example, an activity with a start but no finish gives
    /// both forms that start as start and finish. With no activity selected the activity ids are 0.
    /// </summary>
    private void ResetActivityResourceForms()
    {
        var activity = SelectedActivity;
        var start = activity?.PlannedStartDate ?? DateOnly.FromDateTime(DateTime.Today);
        var finish = activity?.PlannedFinishDate ?? start;
        newRequirement = NewRequirement();
        newRequirement.ProjectId = selectedProjectId;
        newRequirement.FacadeActivityId = activity?.Id ?? 0;
        newRequirement.PlannedStartDate = start;
        newRequirement.PlannedFinishDate = finish;

        newAssignment = NewAssignment();
        newAssignment.FacadeActivityId = activity?.Id ?? 0;
        newAssignment.PlannedStartDate = start;
        newAssignment.PlannedFinishDate = finish;
        // Reads selectedResourcePanel as it stands, so the default requirement comes from
        // whichever panel is loaded when this runs.
        selectedRequirementForAssignmentId = selectedResourcePanel?.Requirements.FirstOrDefault()?.Id ?? 0;
    }

    /// <summary>
    /// These defaults of quantity 1 and today's dates are mostly overwritten by
    /// ResetActivityResourceForms.
    /// </summary>
    private static ActivityResourceRequirement NewRequirement()
    {
        return new ActivityResourceRequirement
        {
            RequiredQuantity = 1,
            UnitsPerDay = 1,
            PlannedStartDate = DateOnly.FromDateTime(DateTime.Today),
            PlannedFinishDate = DateOnly.FromDateTime(DateTime.Today),
            IsPrimary = true,
            IsActive = true
        };
    }

    private static ResourceAllocation NewAssignment()
    {
        return new ResourceAllocation
        {
            AssignmentStatus = ResourceAssignmentStatus.Planned,
            PlannedQuantity = 1,
            UnitsPerDay = 1,
            IsPrimary = true,
            PlannedStartDate = DateOnly.FromDateTime(DateTime.Today),
            PlannedFinishDate = DateOnly.FromDateTime(DateTime.Today)
        };
    }

    /// <summary>
    /// Formats with DateOnly.ToString under the current culture; null shows as "-".
    /// </summary>
    private static string FormatOptionalDate(DateOnly? date) => date?.ToString() ?? "-";

    /// <summary>
    /// 0 gives "OK", 1 gives "1 warning" and 3 gives "3 warnings".
    /// </summary>
    private static string WarningText(int count) => count == 0
        ? "OK"
        : $"{count} warning{(count == 1 ? string.Empty : "s")}";

    private async Task SelectFirstVisibleRowAsync()
    {
        // Keeps the current row if it is still visible; otherwise falls back to the first visible
        // row.
        var selected = !string.IsNullOrWhiteSpace(selectedRowKey)
            && VisibleOutlineRows.Any(row => row.Key == selectedRowKey)
            ? VisibleOutlineRows.First(item => item.Key == selectedRowKey)
            : VisibleOutlineRows.FirstOrDefault();
        // An activity row gets full primary selection and a summary row clears the activity
        // panels. With no visible rows at all, every selection and panel field is reset.
        // selectedActivityIds is left untouched in each case.
        if (selected?.Activity is not null)
        {
            await SelectPrimaryActivityAsync(selected);
        }
        else if (selected is not null)
        {
            SelectSummary(selected);
        }
        else
        {
            selectedRowKey = null;
            selectedActivityId = null;
            selectedResourcePanel = null;
            selectedActivityPlanningPanel = null;
            selectedOperationsPanel = null;
            selectedLevellingPanel = null;
            await LoadRelationshipsAsync();
        }
    }

    /// <summary>
    /// Summary rows are ignored here.
    /// </summary>
    private async Task SelectActivityAsync(ScheduleOutlineRow row, MouseEventArgs args)
    {
        if (row.Activity is null)
        {
            return;
        }

        CloseContextMenu();
        // Shift-click adds the range to the existing set without clearing it, Ctrl-click toggles
        // one id, and a plain click replaces the set. The anchor then moves to the clicked row,
        // and that row becomes primary even if Ctrl just removed it from the set.
        if (args.ShiftKey && lastSelectedActivityId.HasValue)
        {
            SelectActivityRange(lastSelectedActivityId.Value, row.Activity.Id);
        }
        else if (args.CtrlKey)
        {
            if (!selectedActivityIds.Add(row.Activity.Id))
            {
                selectedActivityIds.Remove(row.Activity.Id);
            }
        }
        else
        {
            selectedActivityIds.Clear();
            selectedActivityIds.Add(row.Activity.Id);
        }

        lastSelectedActivityId = row.Activity.Id;
        await SelectPrimaryActivityAsync(row);
    }

    /// <summary>
    /// Like SelectPrimaryActivityAsync, but it also collapses the multi-selection to this one
    /// activity and does not close the context menu. errorMessage is cleared only after the panel
    /// load.
    /// </summary>
    private async Task SelectActivityLocalAsync(ScheduleOutlineRow row)
    {
        if (row.Activity is null)
        {
            return;
        }

        selectedRowKey = row.Key;
        selectedActivityId = row.Activity.Id;
        lastSelectedActivityId = row.Activity.Id;
        selectionVersion++;
        selectedActivityIds.Clear();
        selectedActivityIds.Add(row.Activity.Id);
        ApplyCachedRelationships(row.Activity.Id);
        await LoadSelectedResourcePanelAsync();
        errorMessage = null;
    }

    private void ToggleActivitySelection(int activityId, ChangeEventArgs args)
    {
        // Only a boxed bool true counts as checked; false, null or any other value removes the id.
        if (args.Value is true)
        {
            selectedActivityIds.Add(activityId);
        }
        else
        {
            selectedActivityIds.Remove(activityId);
        }

        lastSelectedActivityId = activityId;
        // The primary id follows the toggled activity while it stays selected; otherwise it takes
        // another member of the set. An empty set yields 0, not null, and the 0 fails the > 0
        // test, so selectedRowKey stays unchanged. No panels or relationships are reloaded here.
        selectedActivityId = selectedActivityIds.Contains(activityId)
            ? activityId
            : selectedActivityIds.FirstOrDefault();
        selectedRowKey = selectedActivityId is > 0 ? $"activity:{selectedActivityId.Value}" : selectedRowKey;
    }

    /// <summary>
    /// Affects only activities in currently visible rows, so selections hidden by collapse or
    /// search survive unchecking.
    /// </summary>
    private void ToggleAllVisibleActivities(ChangeEventArgs args)
    {
        var visibleActivityIds = VisibleOutlineRows
            .Where(row => row.Activity is not null)
            .Select(row => row.Activity!.Id)
            .ToList();

        if (args.Value is true)
        {
            foreach (var activityId in visibleActivityIds)
            {
                selectedActivityIds.Add(activityId);
            }
        }
        else
        {
            foreach (var activityId in visibleActivityIds)
            {
                selectedActivityIds.Remove(activityId);
            }
        }
    }

    /// <summary>
    /// Selects inclusively in visible order. With visible ids [7,3,9,4] and a range from 9 to 3,
    /// the indexes are 2 and 1, so 3 and 9 are added.
    /// </summary>
    private void SelectActivityRange(int fromActivityId, int toActivityId)
    {
        var visibleActivityIds = VisibleOutlineRows
            .Where(row => row.Activity is not null)
            .Select(row => row.Activity!.Id)
            .ToList();

        var fromIndex = visibleActivityIds.IndexOf(fromActivityId);
        var toIndex = visibleActivityIds.IndexOf(toActivityId);
        // If either end is not visible, for example an anchor whose group was collapsed, only the
        // target is added.
        if (fromIndex < 0 || toIndex < 0)
        {
            selectedActivityIds.Add(toActivityId);
            return;
        }

        var start = Math.Min(fromIndex, toIndex);
        var end = Math.Max(fromIndex, toIndex);
        for (var index = start; index <= end; index++)
        {
            selectedActivityIds.Add(visibleActivityIds[index]);
        }
    }

    /// <summary>
    /// Callers must pass a row with a non-null Activity. selectionVersion is incremented before the
    /// awaited panel load, so each selection change gets a new number.
    /// </summary>
    private async Task SelectPrimaryActivityAsync(ScheduleOutlineRow row)
    {
        selectedRowKey = row.Key;
        selectedActivityId = row.Activity!.Id;
        errorMessage = null;
        selectionVersion++;
        ApplyCachedRelationships(row.Activity!.Id);
        await LoadSelectedResourcePanelAsync();
    }

    /// <summary>
    /// Clears the activity-specific panels and relationship lists and closes both popups. The
    /// multi-selection set is left as is.
    /// </summary>
    private void SelectSummary(ScheduleOutlineRow row)
    {
        CloseContextMenu();
        CloseRelationshipFlyout();
        selectedRowKey = row.Key;
        selectedActivityId = null;
        selectedResourcePanel = null;
        selectedActivityPlanningPanel = null;
        selectedOperationsPanel = null;
        selectedLevellingPanel = null;
        predecessors = [];
        successors = [];
        errorMessage = null;
        statusMessage = null;
    }

    /// <summary>
    /// Completes synchronously because it only copies from the cached dictionaries; the Task return
    /// lets callers await it alongside real loads.
    /// </summary>
    private Task LoadRelationshipsAsync()
    {
        ApplyCachedRelationships(selectedActivityId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// ToList copies the cached lists, so edits to predecessors or successors leave the cache
    /// untouched. An id missing from the cache yields empty lists.
    /// </summary>
    private void ApplyCachedRelationships(int? activityId)
    {
        if (!activityId.HasValue)
        {
            predecessors = [];
            successors = [];
            return;
        }

        predecessors = predecessorRelationshipsByActivity.GetValueOrDefault(activityId.Value, []).ToList();
        successors = successorRelationshipsByActivity.GetValueOrDefault(activityId.Value, []).ToList();
    }
    /// <summary>
    /// Adds every summary key, including nested ones under collapsed parents, so the whole tree
    /// opens.
    /// </summary>
    private void ExpandAll()
    {
        foreach (var row in outlineRows.Where(row => row.IsSummary))
        {
            expandedRows.Add(row.Key);
        }
    }

    private void CollapseAll()
    {
        // After clearing, only level-0 summary rows stay visible, because IsVisibleByExpansion
        // always shows them.
        expandedRows.Clear();
    }

    private void ToggleRow(ScheduleOutlineRow row)
    {
        // Add returns false when the key is already present, which turns the call into a toggle.
        if (!expandedRows.Add(row.Key))
        {
            expandedRows.Remove(row.Key);
        }
    }

    /// <summary>
    /// An active search forces every row to report as expanded.
    /// </summary>
    private bool IsExpanded(ScheduleOutlineRow row) => HasSearch || expandedRows.Contains(row.Key);

    /// <summary>
    /// Relies on outlineRows being in outline order, with each parent before its children. It walks
    /// backwards, checking each successively shallower summary ancestor, and hides the row if any
    /// one of them is collapsed. For summary A (level 0), summary B (level 1) and activity C (level
    /// 2), C checks B and then A, skipping rows at level 2 or deeper.
    /// </summary>
    private bool IsVisibleByExpansion(ScheduleOutlineRow row)
    {
        if (HasSearch || (row.IsSummary && row.Level == 0))
        {
            return true;
        }

        // A row not found in the list gives -1, so the loop does not run and the row counts as
        // visible.
        var rowIndex = outlineRows.IndexOf(row);
        var lowestLevel = row.Level;
        for (var i = rowIndex - 1; i >= 0; i--)
        {
            var parent = outlineRows[i];
            if (!parent.IsSummary || parent.Level >= lowestLevel)
            {
                continue;
            }

            lowestLevel = parent.Level;

            if (!expandedRows.Contains(parent.Key))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Each context-menu action closes the menu even when there is no context row.
    /// </summary>
    private void ExpandContextRow()
    {
        if (contextRow is not null)
        {
            expandedRows.Add(contextRow.Key);
        }
        CloseContextMenu();
    }

    private void CollapseContextRow()
    {
        if (contextRow is not null)
        {
            expandedRows.Remove(contextRow.Key);
        }
        CloseContextMenu();
    }

    private void ExpandContextChildren()
    {
        if (contextRow is null)
        {
            CloseContextMenu();
            return;
        }

        foreach (var child in DescendantSummaryRows(contextRow))
        {
            expandedRows.Add(child.Key);
        }

        CloseContextMenu();
    }

    private void CollapseContextChildren()
    {
        if (contextRow is null)
        {
            CloseContextMenu();
            return;
        }

        foreach (var child in DescendantSummaryRows(contextRow))
        {
            expandedRows.Remove(child.Key);
        }

        CloseContextMenu();
    }

    /// <summary>
    /// Scans forward from the parent and stops at the first row at the parent's level or shallower.
    /// It yields summary descendants at every depth, but not the parent itself.
    /// </summary>
    private IEnumerable<ScheduleOutlineRow> DescendantSummaryRows(ScheduleOutlineRow parent)
    {
        var index = outlineRows.IndexOf(parent);
        for (var i = index + 1; i < outlineRows.Count; i++)
        {
            var row = outlineRows[i];
            if (row.Level <= parent.Level)
            {
                yield break;
            }

            if (row.IsSummary)
            {
                yield return row;
            }
        }
    }

    /// <summary>
    /// The picked activity becomes the predecessor of the selected activity; AddSuccessorAsync
    /// reverses the direction.
    /// </summary>
    private async Task AddPredecessorAsync(int predecessorActivityId)
    {
        if (SelectedActivity is null)
        {
            return;
        }

        await AddRelationshipAsync(new ActivityRelationshipRequest
        {
            ProjectId = selectedProjectId,
            PredecessorActivityId = predecessorActivityId,
            SuccessorActivityId = SelectedActivity.Id
        });
    }

    private async Task AddSuccessorAsync(int successorActivityId)
    {
        if (SelectedActivity is null)
        {
            return;
        }

        await AddRelationshipAsync(new ActivityRelationshipRequest
        {
            ProjectId = selectedProjectId,
            PredecessorActivityId = SelectedActivity.Id,
            SuccessorActivityId = successorActivityId
        });
    }

    private async Task AddRelationshipFromFlyoutAsync(int activityId)
    {
        // Any tab other than Predecessors is treated as the successors tab.
        if (activeRelationshipTab == RelationshipTab.Predecessors)
        {
            await AddPredecessorAsync(activityId);
        }
        else
        {
            await AddSuccessorAsync(activityId);
        }
    }

    /// <summary>
    /// Only InvalidOperationException is turned into errorMessage; other exceptions propagate.
    /// LoadRelationshipsAsync only reads the per-activity caches, so it shows the new link only if
    /// those caches were refreshed before it runs.
    /// </summary>
    private async Task AddRelationshipAsync(ActivityRelationshipRequest request)
    {
        try
        {
            errorMessage = null;
            await RelationshipService.CreateAsync(request);
            statusMessage = "Relationship added.";
            await LoadRelationshipVisualSummariesAsync();
            await LoadRelationshipsAsync();
            await LoadGanttCalculationAsync();
        }
        catch (InvalidOperationException ex)
        {
            errorMessage = ex.Message;
        }
    }

    private async Task UpdateTypeAsync(FacadeActivityRelationship relationship, ChangeEventArgs args)
    {
        // On a parse failure only errorMessage is set; the relationship list is not reloaded and
        // relationshipInputVersion is not bumped.
        if (Enum.TryParse<ActivityRelationshipType>(args.Value?.ToString(), out var relationshipType))
        {
            await UpdateRelationshipAsync(relationship, relationshipType: relationshipType);
        }
        else
        {
            errorMessage = "Select a valid relationship type.";
        }
    }

    private async Task UpdateLagAsync(FacadeActivityRelationship relationship, ChangeEventArgs args)
    {
        // "12.5" fails the integer parse and "4000" fails the range check. Either way the cached
        // relationships are reapplied and relationshipInputVersion is incremented, so the inputs
        // can show the stored values again.
        if (int.TryParse(args.Value?.ToString(), out var lagDays) && lagDays is >= -3650 and <= 3650)
        {
            await UpdateRelationshipAsync(relationship, lagDays: lagDays);
        }
        else
        {
            errorMessage = "Lag must be a whole number between -3650 and 3650 days.";
            await LoadRelationshipsAsync();
            relationshipInputVersion++;
        }
    }

    private async Task UpdateLagBasisAsync(FacadeActivityRelationship relationship, ChangeEventArgs args)
    {
        // Enum.IsDefined rejects numeric strings that TryParse alone would accept even when they
        // match no named value.
        if (Enum.TryParse<ScheduleLagBasis>(args.Value?.ToString(), out var lagBasis) && Enum.IsDefined(lagBasis))
        {
            await UpdateRelationshipAsync(relationship, lagBasis: lagBasis);
        }
        else
        {
            errorMessage = "Select a valid lag basis.";
            await LoadRelationshipsAsync();
            relationshipInputVersion++;
        }
    }

    /// <summary>
    /// A null input value is saved as an empty string.
    /// </summary>
    private Task UpdateNotesAsync(FacadeActivityRelationship relationship, ChangeEventArgs args) =>
        UpdateRelationshipAsync(relationship, notes: args.Value?.ToString() ?? string.Empty);

    /// <summary>
    /// There is no catch here, so a failing delete propagates before any status or reload.
    /// </summary>
    private async Task RemoveRelationshipAsync(int relationshipId)
    {
        await RelationshipService.DeleteAsync(relationshipId);
        statusMessage = "Relationship removed.";
        await LoadRelationshipVisualSummariesAsync();
        await LoadRelationshipsAsync();
        await LoadGanttCalculationAsync();
    }

    private Task AddActivityForSummary(ScheduleOutlineRow row, bool continueEntry = false)
    {
        return StartNewActivityDraftAsync(row, defaultsFrom: null, continueEntry);
    }

    private async Task AddFirstActivityAsync()
    {
        // A synthetic unassigned group row is appended and expanded so the first draft has an
        // anchor row in an empty outline.
        var unassigned = new ScheduleOutlineRow
        {
            RowType = ScheduleOutlineRowType.UnassignedGroup,
            Key = "unassigned",
            ActivityCount = 0,
            Level = 0
        };
        outlineRows.Add(unassigned);
        expandedRows.Add(unassigned.Key);
        await StartNewActivityDraftAsync(unassigned, null);
    }

    private async Task AddActivityForSelection()
    {
        // A selected activity row anchors the draft and supplies its defaults. A summary row
        // anchors a draft with no defaults, and with no selected row nothing happens.
        var selected = outlineRows.FirstOrDefault(row => row.Key == selectedRowKey);
        if (selected?.Activity is not null)
        {
            await StartNewActivityDraftAsync(selected, selected.Activity);
            return;
        }

        if (selected is not null)
        {
            await AddActivityForSummary(selected);
        }
    }

    private async Task AddActivityToContextSummary()
    {
        if (contextRow is not null)
        {
            await AddActivityForSummary(contextRow);
        }

        CloseContextMenu();
    }

    private async Task AddMultipleActivitiesToContextSummary()
    {
        if (contextRow is not null)
        {
            await AddActivityForSummary(contextRow, continueEntry: true);
        }

        CloseContextMenu();
    }

    private async Task AddActivityBelowContext()
    {
        if (contextActivity is not null)
        {
            // The anchor is found by activity id. If that activity is no longer in the outline, no
            // draft starts but the menu still closes.
            var contextActivityRow = outlineRows.FirstOrDefault(row => row.Activity?.Id == contextActivity.Id);
            if (contextActivityRow is not null)
            {
                await StartNewActivityDraftAsync(contextActivityRow, contextActivity);
            }
        }
        CloseContextMenu();
    }

    private async Task AddMultipleActivitiesBelowContext()
    {
        if (contextActivity is not null)
        {
            var contextActivityRow = outlineRows.FirstOrDefault(row => row.Activity?.Id == contextActivity.Id);
            if (contextActivityRow is not null)
            {
                await StartNewActivityDraftAsync(contextActivityRow, contextActivity, continueEntry: true);
            }
        }

        CloseContextMenu();
    }

    /// <summary>
    /// Does nothing without a selected project. The anchor key is added to expandedRows after the
    /// draft row begins.
    /// </summary>
    private async Task StartNewActivityDraftAsync(ScheduleOutlineRow anchor, FacadeActivity? defaultsFrom, bool continueEntry = false)
    {
        if (SelectedProject is null)
        {
            return;
        }

        await BeginNewActivityRow(defaultsFrom, anchor, continueEntry);
        expandedRows.Add(anchor.Key);
    }

    private async Task SaveNewActivityAsync()
    {
        if (newActivityDraft is null)
        {
            return;
        }

        // Validation errors stop the save before any service call.
        newActivityError = ValidateNewActivityDraft(newActivityDraft);
        if (newActivityError is not null)
        {
            return;
        }

        try
        {
            // Captured before continueInlineActivityEntry is cleared below, so continuous entry
            // survives the reset.
            var keepAdding = continueInlineActivityEntry;
            var created = await ActivityService.CreateAsync(newActivityDraft.ToRequest());
            newActivityDraft = null;
            newActivityAnchorRowKey = null;
            newActivityError = null;
            continueInlineActivityEntry = false;
            newActivityNeedsFocus = false;
            SetRoutineSaveConfirmation($"Created {created.ActivityCode}.");
            await LoadOutlineAsync();
            // First throws InvalidOperationException if the reloaded outline lacks the created
            // activity, and the catch below reports that as newActivityError.
            var createdRow = outlineRows.First(row => row.Activity?.Id == created.Id);
            selectedActivityIds.Clear();
            selectedActivityIds.Add(created.Id);
            lastSelectedActivityId = created.Id;
            await SelectPrimaryActivityAsync(createdRow);
            // In continuous mode the next draft is anchored on the new row and takes its defaults,
            // so rows can be entered one after another.
            if (keepAdding)
            {
                await StartNewActivityDraftAsync(createdRow, created, continueEntry: true);
            }
        }
        catch (InvalidOperationException ex)
        {
            newActivityError = ex.Message;
        }
    }
}
