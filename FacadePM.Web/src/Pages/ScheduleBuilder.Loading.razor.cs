/*
 * Loads the schedule builder page's data and keeps its state consistent when the project, search
 * text, calculation preview or resource filters change. Initialisation reads three feature-gate
 * flags and the non-archived project list. The first render registers JavaScript callbacks and
 * restores saved layout, column and project preferences. Project and search changes reset edit
 * state and funnel into LoadOutlineAsync. That method rebuilds the activity list and then reloads
 * relationships, resource columns, the baseline and the scheduling calculation. A single
 * calculation report feeds both the Gantt visuals and the optional preview, and the resource
 * panels load only for a selected activity on the Resources tab.
 */
using System.Security.Claims;
using FacadePM.Application.Activities;
using FacadePM.Application.Evm;
using FacadePM.Application.Resources;
using FacadePM.Application.Scheduling;
using FacadePM.Application.Scheduling.Engine;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
 
namespace FacadePM.Web.Components.Pages;

public partial class ScheduleBuilder : ComponentBase, IAsyncDisposable
{
    protected override async Task OnInitializedAsync()
    {
        // Created before any await so the reference already exists when OnAfterRenderAsync hands
        // it to JavaScript on the first render.
        dotNetRef = DotNetObjectReference.Create(this);

        // Each flag records whether the current user can reach the named route. Later loads use
        // them as gates: basic resources for resource columns, panels and the picker,
        // resource-aware planning for the levelling panel, and change governance for baseline
        // comparison.
        canUseResourcesBasic = await FeatureGate.CanAccessRouteAsync("/project-resource-planning");
        canUseResourceAwarePlanning = await FeatureGate.CanAccessRouteAsync("/resource-levelling");
        canUseChangeGovernance = await FeatureGate.CanAccessRouteAsync("/schedule-baselines");

        // The context comes from the factory and is disposed when the method ends. Projects are
        // listed in ProjectNumber order with archived ones left out.
        await using var db = await DbFactory.CreateDbContextAsync();
        projects = await db.Projects.Where(project => !project.IsArchived).OrderBy(project => project.ProjectNumber).ToListAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && dotNetRef is not null)
        {
            // Lets the JavaScript side call back into this component instance to dismiss the
            // context menu.
            await Js.InvokeAsync<object>("facadePmScheduleBuilder.registerContextMenuDismissal", dotNetRef);
        }

        if (firstRender)
        {
            // Saved keys are kept only if they match a known optional relationship column. A null
            // result leaves the defaults untouched, while an empty array hides all optional
            // columns. For example, a saved list of "a" and "x" where only "a" is a known key
            // leaves just "a" visible.
            var savedRelationshipColumns = await Js.InvokeAsync<string[]>("facadePmScheduleBottomPanel.getRelationshipColumns");
            if (savedRelationshipColumns is not null)
            {
                visibleRelationshipColumns.Clear();
                foreach (var key in savedRelationshipColumns.Where(key => RelationshipOptionalColumns.Any(column => column.Key == key)))
                {
                    visibleRelationshipColumns.Add(key);
                }

                StateHasChanged();
            }
        }

        // LoadOutlineAsync sets the pending flag. The flag is cleared before the await so the
        // header freeze runs once per outline load rather than on every render.
        if (firstRender || worksheetSyncRefreshPending)
        {
            worksheetSyncRefreshPending = false;
            await FreezeGanttTimelineHeaderAsync();
        }

        // These focus flags are one-shot: each is cleared before focusing so later renders do not
        // pull focus back to the cell or the name box.
        if (editingCell is not null && editingCellNeedsFocus)
        {
            editingCellNeedsFocus = false;
            await FocusEditingCellAsync();
        }

        if (newActivityNeedsFocus)
        {
            newActivityNeedsFocus = false;
            await FocusNewActivityNameAsync();
        }

        // The guard flag ensures preferences are restored only once. All three restores always run
        // because each sits in its own if. Their results are combined so the page re-renders at
        // most once.
        if (firstRender && !hasLoadedGanttLayoutPreferences)
        {
            hasLoadedGanttLayoutPreferences = true;

            var scheduleBuilderNeedsRefresh = false;
            if (await RestoreGanttLayoutPreferencesAsync())
            {
                scheduleBuilderNeedsRefresh = true;
            }

            if (await RestoreColumnLayoutPreferencesAsync())
            {
                scheduleBuilderNeedsRefresh = true;
            }

            if (await RestoreSelectedProjectPreferenceAsync())
            {
                scheduleBuilderNeedsRefresh = true;
            }

            if (scheduleBuilderNeedsRefresh)
            {
                StateHasChanged();
            }
        }

        // The menu is measured only on the render after it becomes visible. The flag is cleared
        // first so the measurement is not repeated. The page re-renders only when the positioning
        // call returns true.
        if (!contextMenuVisible || !contextMenuNeedsMeasurement)
        {
            return;
        }

        contextMenuNeedsMeasurement = false;
        if (await SetContextMenuPositionAsync(contextMenuAnchorX, contextMenuAnchorY, measureRenderedMenu: true))
        {
            StateHasChanged();
        }
    }

    private async Task ProjectChangedAsync(ChangeEventArgs args)
    {
        // An empty or non-numeric value becomes 0, which later loads treat as no project selected.
        // If the user declines to discard edits, no state changes at all.
        var nextProjectId = int.TryParse(args.Value?.ToString(), out var parsed) ? parsed : 0;
        if (!await ConfirmDiscardEditsAsync())
        {
            return;
        }

        // All per-project selection, edit, panel and menu state is reset before reloading, so ids
        // from the previous project cannot survive into the new outline.
        selectedProjectId = nextProjectId;
        selectedActivityId = null;
        selectedResourcePanel = null;
        selectedActivityPlanningPanel = null;
        selectedOperationsPanel = null;
        selectedLevellingPanel = null;
        resourceColumnRows = new Dictionary<int, ResourcePlanningActivityRow>();
        selectedRowKey = null;
        lastSelectedActivityId = null;
        selectedActivityIds.Clear();
        pendingCutActivityIds.Clear();
        activityEditModels.Clear();
        editErrors.Clear();
        CancelNewActivityDraft();
        ClearCalculationPreview();
        expandedRows.Clear();
        CloseContextMenu();
        CloseRelationshipFlyout();
        errorMessage = null;
        statusMessage = null;
        await CancelGanttTimescaleStretchAsync();
        await LoadOutlineAsync();
        // LoadOutlineAsync has already calculated for the new project, so this call only copies
        // the report into the preview. It recalculates only if that calculation failed and left no
        // report.
        if (showCalculationPreview)
        {
            await LoadCalculationPreviewAsync();
        }

        await SelectFirstVisibleRowAsync();
        await PersistSelectedProjectPreferenceAsync();
    }

    private async Task SearchChangedAsync()
    {
        if (!await ConfirmDiscardEditsAsync())
        {
            // Restores the search box to the text the current outline was loaded with, so the box
            // and the rows stay in step.
            activitySearch = loadedActivitySearch;
            return;
        }

        // Unlike a project change, selection and expanded rows are kept here; LoadOutlineAsync
        // then prunes any selected or cut ids that no longer match.
        activityEditModels.Clear();
        editErrors.Clear();
        CancelNewActivityDraft();
        CloseContextMenu();
        await LoadOutlineAsync();
        if (showCalculationPreview)
        {
            await LoadCalculationPreviewAsync();
        }

        await SelectFirstVisibleRowAsync();
    }

    private async Task LoadOutlineAsync()
    {
        // Several outline rows can reference the same activity. The list keeps the first
        // occurrence of each Id and sorts by ActivityCode, so two rows for activity 7 yield one
        // entry.
        var rows = await OutlineService.GetRowsAsync(selectedProjectId, activitySearch);
        outlineRows = rows.ToList();
        loadedActivitySearch = activitySearch;
        activities = outlineRows.Where(row => row.Activity is not null)
            .Select(row => row.Activity!)
            .GroupBy(activity => activity.Id)
            .Select(group => group.First())
            .OrderBy(activity => activity.ActivityCode)
            .ToList();
        var activeIds = activities.Select(activity => activity.Id).ToHashSet();
        selectedActivityIds.RemoveWhere(id => !activeIds.Contains(id));
        pendingCutActivityIds.RemoveWhere(id => !activeIds.Contains(id));
        // The keys are copied with ToList so entries can be removed from the dictionary while
        // iterating.
        foreach (var id in activityEditModels.Keys.Where(id => !activeIds.Contains(id)).ToList())
        {
            activityEditModels.Remove(id);
            editErrors.Remove(id);
        }

        // These loads read the activities list built above, so they must follow it. Setting the
        // sync flag makes the next render refreshes the frozen Gantt header.
        await LoadRelationshipVisualSummariesAsync();
        await LoadProjectResourceColumnRowsAsync();
        await LoadGanttBaselineAsync();
        await LoadGanttCalculationAsync();
        worksheetSyncRefreshPending = true;
        // Without a search, a fresh outline whose expansion set is empty, such as after a project
        // change, opens fully expanded.
        if (!HasSearch && expandedRows.Count == 0)
        {
            ExpandAll();
        }
    }

    private async Task LoadRelationshipVisualSummariesAsync()
    {
        // With no project or no activities, all relationship maps and lists are replaced with
        // empty ones instead of querying.
        if (selectedProjectId <= 0 || activities.Count == 0)
        {
            relationshipVisualSummaries = new Dictionary<int, ActivityRelationshipVisualSummary>();
            predecessorRelationshipsByActivity = new Dictionary<int, IReadOnlyList<FacadeActivityRelationship>>();
            successorRelationshipsByActivity = new Dictionary<int, IReadOnlyList<FacadeActivityRelationship>>();
            predecessors = new List<FacadeActivityRelationship>();
            successors = new List<FacadeActivityRelationship>();
            return;
        }

        relationshipVisualSummaries = await RelationshipService.GetVisualSummariesAsync(selectedProjectId);
        var relationships = await RelationshipService.ListAsync(selectedProjectId);
        // Each map is keyed by the other end of the link. A relationship from 3 to 5 lands in
        // predecessorRelationshipsByActivity[5] and in successorRelationshipsByActivity[3].
        predecessorRelationshipsByActivity = relationships
            .GroupBy(relationship => relationship.SuccessorActivityId)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<FacadeActivityRelationship>)group.ToList());
        successorRelationshipsByActivity = relationships
            .GroupBy(relationship => relationship.PredecessorActivityId)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<FacadeActivityRelationship>)group.ToList());
        // Refreshes the predecessor and successor lists for the currently selected activity from
        // the rebuilt maps.
        ApplyCachedRelationships(selectedActivityId);
    }

    private async Task LoadGanttBaselineAsync()
    {
        // Every baseline field is reset first, so each early return leaves a consistent empty
        // state with the default message.
        ganttBaseline = null;
        ganttBaselineSnapshots = new Dictionary<int, ScheduleBaselineActivitySnapshot>();
        ganttBaselineAssignments = Array.Empty<ScheduleBaselineAssignmentRow>();
        ganttBaselineMessage = "Select a project before choosing a baseline comparison.";
        ganttBaselineWorkingDayOptions = new WorkingDayOptions();
        ganttBaselineUsesProjectCalendar = false;

        if (!canUseChangeGovernance || selectedProjectId <= 0)
        {
            return;
        }

        ganttBaselineAssignments = await BaselineAssignmentService.GetAssignmentsAsync(selectedProjectId);
        ganttBaselineWorkingDayOptions = await ProjectCalendarService.GetWorkingDayOptionsForProjectAsync(selectedProjectId);
        await using var db = await DbFactory.CreateDbContextAsync();
        // This is true only when the project has a calendar id, the calendar exists and it is not
        // archived.
        ganttBaselineUsesProjectCalendar = await db.Projects.AsNoTracking()
            .AnyAsync(project => project.Id == selectedProjectId && project.ProjectCalendarId.HasValue && project.ProjectCalendar != null && !project.ProjectCalendar.IsArchived);

        // Assignments and calendar options are always loaded above. Comparison snapshots load only
        // when baseline bars or comparison columns need them.
        if (!BaselineComparisonDataRequired())
        {
            ganttBaselineMessage = "Baseline comparison data is not loaded until baseline bars or baseline comparison columns are shown.";
            return;
        }

        var selectedType = SelectedBaselineAssignmentType();
        var selection = await BaselineAssignmentService.GetComparisonSelectionAsync(selectedProjectId, selectedType);
        ganttBaselineMessage = selection.Message;
        ganttBaselineSnapshots = selection.SnapshotsByActivityId;

        // The baseline entity is fetched only when the selection names one, using the context
        // opened above.
        if (selection.ScheduleBaselineId is int baselineId)
        {
            ganttBaseline = await db.ScheduleBaselines.AsNoTracking().FirstOrDefaultAsync(item => item.Id == baselineId);
        }
    }

    private async Task ToggleCalculationPreviewAsync()
    {
        // Turning the preview off clears only the preview fields; the Gantt calculation report
        // stays in place.
        showCalculationPreview = !showCalculationPreview;
        previewStatusMessage = null;
        if (!showCalculationPreview)
        {
            ClearCalculationPreview();
            return;
        }

        await RefreshCalculationPreviewAsync();
    }

    private async Task RefreshCalculationPreviewAsync()
    {
        if (selectedProjectId <= 0)
        {
            ClearCalculationPreview();
            previewStatusMessage = "Select a project before showing the calculation preview.";
            return;
        }

        // Unsaved inline edits block the refresh and leave any existing preview as it is, with a
        // message explaining it reflects saved data.
        if (HasDirtyEdits)
        {
            previewStatusMessage = "Manual inline edits must be saved before preview refresh. Current preview, if shown, is based on saved data only.";
            return;
        }

        // Forcing the refresh recalculates even when the current report already belongs to this
        // project.
        await LoadCalculationPreviewAsync(forceRefresh: true);
    }

    private async Task LoadGanttCalculationAsync()
    {
        if (selectedProjectId <= 0)
        {
            ganttCalculationReport = null;
            calculationPreviewRows = new Dictionary<int, SchedulingActivityResult>();
            ganttActivityVisuals = new Dictionary<int, ScheduleBuilderGanttActivityVisual>();
            calculationPreview = null;
            return;
        }

        try
        {
            var calculation = await CalculationPreviewService.CalculateAsync(selectedProjectId, previewUndatedRemainingDurationMode: 2);
            // Rows are keyed by ActivityId. Duplicate ids would make ToDictionary throw
            // ArgumentException, which the catch below does not handle.
            var rows = calculation.Calculation.Activities.ToDictionary(row => row.ActivityId);
            // The report and rows are stored before RebuildGanttActivityVisuals runs. The preview
            // mirrors the report only while it is shown.
            ganttCalculationReport = calculation;
            calculationPreviewRows = rows;
            RebuildGanttActivityVisuals();
            if (showCalculationPreview)
            {
                calculationPreview = ganttCalculationReport;
                previewStatusMessage = null;
            }
        }
        catch (InvalidOperationException exception)
        {
            // On InvalidOperationException all calculation-derived state is emptied. The message
            // is kept only while the preview is shown, and RunScheduleAsync reuses it as its error
            // text.
            ganttCalculationReport = null;
            calculationPreviewRows = new Dictionary<int, SchedulingActivityResult>();
            ganttActivityVisuals = new Dictionary<int, ScheduleBuilderGanttActivityVisual>();
            calculationPreview = null;
            previewStatusMessage = showCalculationPreview ? exception.Message : null;
        }

    }

    private async Task RunScheduleAsync(string? successMessage = null)
    {
        if (selectedProjectId <= 0)
        {
            errorMessage = "Select a project before running the schedule.";
            return;
        }

        if (HasDirtyEdits)
        {
            errorMessage = "Save or cancel inline activity edits before running the schedule.";
            return;
        }

        try
        {
            await LoadGanttCalculationAsync();
            // LoadGanttCalculationAsync handles InvalidOperationException itself, so a failure
            // shows up here as a null report rather than an exception. The error text falls back
            // to a generic message when the preview is hidden.
            if (ganttCalculationReport is null)
            {
                errorMessage = previewStatusMessage ?? "Schedule calculation is not available for this project.";
                return;
            }

            errorMessage = null;
            // A caller-supplied message wins; otherwise the text reports the Gantt data date
            // formatted by FormatDate.
            statusMessage = successMessage ?? $"Schedule recalculated at data date {FormatDate(GanttDataDate())}.";
        }
        catch (InvalidOperationException exception)
        {
            errorMessage = exception.Message;
        }
    }

    private async Task LoadCalculationPreviewAsync(bool forceRefresh = false, bool reportErrors = true)
    {
        // The calculation reruns when forced, when no report exists (a null ProjectId never equals
        // the selected id), or when the report belongs to another project.
        if (forceRefresh || ganttCalculationReport?.ProjectId != selectedProjectId)
        {
            await LoadGanttCalculationAsync();
        }

        calculationPreview = ganttCalculationReport;
        // With reportErrors false and no report, the existing status message is left untouched. A
        // successful report always clears the message. A failed one keeps any message from the
        // calculation and otherwise uses the generic text.
        if (!reportErrors && calculationPreview is null) return;
        previewStatusMessage = calculationPreview is null
            ? previewStatusMessage ?? "The scheduling engine calculation is not available for this project."
            : null;
    }

    private void ClearCalculationPreview()
    {
        calculationPreview = null;
        previewStatusMessage = null;
    }

    private async Task LoadSelectedResourcePanelAsync()
    {
        resourcePanelErrors = new List<string>();
        // Without the resources gate, a project and a selected activity, all four panels are
        // cleared, and the same happens on any tab other than Resources.
        if (!(canUseResourcesBasic && selectedProjectId > 0 && selectedActivityId.HasValue))
        {
            selectedResourcePanel = null;
            selectedActivityPlanningPanel = null;
            selectedOperationsPanel = null;
            selectedLevellingPanel = null;
            return;
        }

        if (activeRelationshipTab != RelationshipTab.Resources)
        {
            selectedResourcePanel = null;
            selectedActivityPlanningPanel = null;
            selectedOperationsPanel = null;
            selectedLevellingPanel = null;
            return;
        }

        // The panels load one after another for the same activity. Levelling is fetched only with
        // the resource-aware gate. Forms are reset and the picker reloaded after the panels.
        selectedResourcePanel = await ResourceAssignmentService.GetPanelAsync(selectedProjectId, selectedActivityId.Value);
        selectedActivityPlanningPanel = await ResourcePlanningService.GetActivityPanelAsync(selectedProjectId, selectedActivityId.Value);
        selectedOperationsPanel = await ResourceOperationsService.GetActivityPanelAsync(selectedProjectId, selectedActivityId.Value);
        selectedLevellingPanel = canUseResourceAwarePlanning
            ? await ResourceLevellingService.GetActivityPanelAsync(selectedProjectId, selectedActivityId.Value)
            : null;
        ResetActivityResourceForms();
        await LoadResourcePickerAsync();
    }

    private async Task ShowResourcesTabAsync()
    {
        if (!canUseResourcesBasic)
        {
            return;
        }

        // The tab switches even with nothing selected; the panel data loads only once both a
        // project and an activity exist.
        activeRelationshipTab = RelationshipTab.Resources;
        if (selectedProjectId > 0 && selectedActivityId.HasValue)
        {
            await LoadSelectedResourcePanelAsync();
        }
    }

    private async Task LoadProjectResourceColumnRowsAsync()
    {
        // Resource columns are fetched only when a resource column is visible, avoiding a planning
        // summary otherwise.
        if (!canUseResourcesBasic || selectedProjectId <= 0 || !AnyResourceColumnVisible())
        {
            resourceColumnRows = new Dictionary<int, ResourcePlanningActivityRow>();
            return;
        }

        // Only activities with both planned dates set define the window. Starts on day 1 and day 5
        // with finishes on day 10 and day 20 give a weekly summary from day 1 to day 20.
        var projectActivities = activities.Where(activity => activity.PlannedStartDate != default && activity.PlannedFinishDate != default).ToList();
        if (projectActivities.Count == 0)
        {
            resourceColumnRows = new Dictionary<int, ResourcePlanningActivityRow>();
            return;
        }

        var summary = await ResourcePlanningService.GetSummaryAsync(new ResourcePlanningFilter
        {
            ProjectId = selectedProjectId,
            DateFrom = projectActivities.Min(activity => activity.PlannedStartDate),
            DateTo = projectActivities.Max(activity => activity.PlannedFinishDate),
            PeriodType = ResourceDemandPeriodType.Weekly
        });
        resourceColumnRows = summary.Activities.ToDictionary(row => row.ActivityId);
    }

    private async Task LoadResourcePickerAsync()
    {
        // An empty, null or unrecognised filter string fails Enum.TryParse and passes null,
        // meaning that dimension is not filtered.
        resourcePickerRows = canUseResourcesBasic
            ? await ResourceAssignmentService.SearchResourcesAsync(
                resourcePickerSearch,
                Enum.TryParse<ResourceType>(resourceTypeFilter, out var type) ? type : null,
                Enum.TryParse<ResourceKind>(resourceKindFilter, out var kind) ? kind : null)
            : new List<ResourcePickerRow>();
    }

    private async Task ResourceTypeFilterChangedAsync(ChangeEventArgs args)
    {
        // The raw string is stored and parsed again on every picker load.
        resourceTypeFilter = args.Value?.ToString();
        await LoadResourcePickerAsync();
    }

    private async Task ResourceKindFilterChangedAsync(ChangeEventArgs args)
    {
        resourceKindFilter = args.Value?.ToString();
        await LoadResourcePickerAsync();
    }
}
