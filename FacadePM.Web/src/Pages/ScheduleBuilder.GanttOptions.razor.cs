/*
 * Part of the schedule builder page: it turns calculation-preview rows into summary text, status
 * labels and badge classes, works out the Gantt date range and timescale from activities, baseline
 * snapshots and the status date, and keeps zoom, pane sizes, display toggles, column layout and
 * the selected project in browser storage through `facadePmScheduleBuilder` script calls. Fields
 * such as `ganttZoom`, `customGanttPixelsPerDay` and the `showGantt*` flags are shared state: each
 * handler that changes one saves the whole layout snapshot, and the restore methods read it back
 * with clamping and fallbacks. Most interop calls catch `JSDisconnectedException` and
 * `InvalidOperationException`, so a lost circuit or unavailable interop makes them a quiet no-op,
 * or a `false` return for the restore methods.
 */
using FacadePM.Application.Scheduling;
using FacadePM.Application.Scheduling.Engine;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace FacadePM.Web.Components.Pages;

public partial class ScheduleBuilder : IAsyncDisposable
{
    /// <summary>
    /// Excluded rows are explained by their blocking diagnostic; calculated rows get a single
    /// sentence with the saved, early and late date pairs, the status label and both floats.
    /// </summary>
    private static string PreviewRowSummary(SchedulingActivityResult row)
    {
        if (!row.IsCalculated)
        {
            // Only the first diagnostic with `BlocksCalculation` is used; non-blocking diagnostics
            // are ignored here, and the generic text covers a row that has no blocking diagnostic.
            var reasonMessage = row.Diagnostics.FirstOrDefault(diagnostic => diagnostic.BlocksCalculation)?.Message
                ?? "Activity was excluded from calculation.";
            return $"Excluded: {reasonMessage}";
        }

        // A missing float is spelled out rather than shown as zero, e.g. `TotalFloatDays` 3 gives
        // "3 working-day total float" and null gives "total float not calculated".
        var totalFloat = row.TotalFloatDays.HasValue
            ? $"{row.TotalFloatDays.Value} working-day total float"
            : "total float not calculated";
        var freeFloat = row.FreeFloatDays.HasValue
            ? $"{row.FreeFloatDays.Value} working-day free float"
            : "free float not calculated";
        return $"Saved {FormatDate(row.SavedPlannedStart)} to {FormatDate(row.SavedPlannedFinish)}; " +
               $"early {FormatDate(row.EarlyStart)} to {FormatDate(row.EarlyFinish)}; " +
               $"late {FormatDate(row.LateStart)} to {FormatDate(row.LateFinish)}; {PreviewStatusLabel(row)}; {totalFloat}; {freeFloat}.";
    }

    private static string PreviewRowTitle(SchedulingActivityResult row)
    {
        // Every diagnostic message, blocking or not, is appended after the summary with spaces
        // between them; with no diagnostics the title equals the summary.
        var diagnostics = row.Diagnostics.Count == 0
            ? string.Empty
            : " " + string.Join(" ", row.Diagnostics.Select(diagnostic => diagnostic.Message));
        return PreviewRowSummary(row) + diagnostics;
    }

    /// <summary>
    /// Looks the activity up in `calculationPreviewRows` and renders each diagnostic as "Code:
    /// Message"; both an unknown activity and a row without diagnostics fall back to the same
    /// generic text.
    /// </summary>
    private string PreviewWarningsTitle(int activityId)
    {
        if (!calculationPreviewRows.TryGetValue(activityId, out var previewRow))
        {
            return "Preview diagnostic.";
        }

        var lines = previewRow.Diagnostics.Select(diagnostic => $"{diagnostic.Code}: {diagnostic.Message}").ToList();
        return lines.Count == 0 ? "Preview diagnostic." : string.Join(" ", lines);
    }

    /// <summary>
    /// Check order decides precedence: an uncalculated row is always "excluded" even if flagged
    /// critical, and critical outranks near critical.
    /// </summary>
    private static string PreviewStatusLabel(SchedulingActivityResult row)
    {
        if (!row.IsCalculated)
        {
            return "excluded";
        }

        if (row.IsCritical)
        {
            return "critical";
        }

        return row.IsNearCritical ? "near critical" : "non-critical";
    }

    /// <summary>
    /// Unlike `PreviewStatusLabel`, criticality is tested before `IsCalculated`, so a row flagged
    /// critical or near critical keeps that class even when uncalculated or blocked; only the
    /// remaining rows split into excluded and float.
    /// </summary>
    private static string PreviewBadgeClass(SchedulingActivityResult row)
    {
        if (row.IsCritical)
        {
            return "schedule-preview-critical";
        }

        if (row.IsNearCritical)
        {
            return "schedule-preview-near-critical";
        }

        return !row.IsCalculated || row.HasBlockingDiagnostics
            ? "schedule-preview-excluded"
            : "schedule-preview-float";
    }

    private string GanttDateRangeLabel
    {
        get
        {
            // `GanttDateRange` is rerun on every read, so the label follows the current zoom
            // alignment and data.
            var (start, finish) = GanttDateRange();
            return $"{FormatDate(start)} to {FormatDate(finish)}";
        }
    }

    /// <summary>
    /// The custom width is passed for every mode; it is null unless a custom zoom was set or
    /// restored.
    /// </summary>
    private int GanttPixelsPerDay =>
        ScheduleBuilderTimescale.PixelsForMode(ToTimescaleMode(ganttZoom), customGanttPixelsPerDay);

    /// <summary>
    /// A new layout is built from the current range on every call, so each read of
    /// `GanttTimelineWidth` recomputes both the range and the layout.
    /// </summary>
    private ScheduleBuilderTimescaleLayout GanttTimescaleLayout()
    {
        var (rangeStart, rangeFinish) = GanttDateRange();
        return ScheduleBuilderTimescale.Create(
            rangeStart,
            rangeFinish,
            ToTimescaleMode(ganttZoom),
            GanttPixelsPerDay,
            720);
    }

    private int GanttTimelineWidth =>
        GanttTimescaleLayout().TimelineWidth;

    private string GanttTimelineWidthPx =>
        $"{GanttTimelineWidth}px";

    /// <summary>
    /// Leaving custom zoom drops the stretched width, so the saved snapshot carries no stale custom
    /// value; the layout is saved before the worksheet refresh is flagged.
    /// </summary>
    private async Task SetGanttZoomAsync(ScheduleGanttZoom zoom)
    {
        ganttZoom = zoom;
        if (zoom != ScheduleGanttZoom.Custom)
        {
            customGanttPixelsPerDay = null;
        }
        await PersistGanttLayoutPreferencesAsync();
        worksheetSyncRefreshPending = true;
    }

    /// <summary>
    /// Any zoom value without its own case maps to the week timescale; `ToGanttZoom` is the mirror
    /// mapping with the same week fallback.
    /// </summary>
    private static ScheduleBuilderTimescaleMode ToTimescaleMode(ScheduleGanttZoom zoom) => zoom switch
    {
        ScheduleGanttZoom.Day => ScheduleBuilderTimescaleMode.Day,
        ScheduleGanttZoom.Month => ScheduleBuilderTimescaleMode.Month,
        ScheduleGanttZoom.Fit => ScheduleBuilderTimescaleMode.Fit,
        ScheduleGanttZoom.Custom => ScheduleBuilderTimescaleMode.Custom,
        _ => ScheduleBuilderTimescaleMode.Week
    };

    private static ScheduleGanttZoom ToGanttZoom(ScheduleBuilderTimescaleMode mode) => mode switch
    {
        ScheduleBuilderTimescaleMode.Day => ScheduleGanttZoom.Day,
        ScheduleBuilderTimescaleMode.Month => ScheduleGanttZoom.Month,
        ScheduleBuilderTimescaleMode.Fit => ScheduleGanttZoom.Fit,
        ScheduleBuilderTimescaleMode.Custom => ScheduleGanttZoom.Custom,
        _ => ScheduleGanttZoom.Week
    };

    /// <summary>
    /// Creates the shared `DotNetObjectReference` lazily, the same one `FocusNewActivityNameAsync`
    /// uses, so script can call this component's `[JSInvokable]` methods; passes the pointer X
    /// position and the current scale. This call has no exception handling.
    /// </summary>
    private async Task StartGanttTimescaleStretchAsync(PointerEventArgs args)
    {
        dotNetRef ??= DotNetObjectReference.Create(this);
        await Js.InvokeAsync<object>(
            "facadePmScheduleBuilder.startTimescaleStretch",
            dotNetRef,
            args.ClientX,
            GanttPixelsPerDay);
    }

    /// <summary>
    /// Entry point from script. The width is clamped first, and a repeat of the same clamped width
    /// while already in custom zoom returns before saving or rendering again.
    /// </summary>
    [JSInvokable]
    public async Task SetCustomGanttPixelsPerDayFromJs(int pixelsPerDay)
    {
        var clamped = ScheduleBuilderTimescale.ClampPixelsPerDay(pixelsPerDay);
        if (ganttZoom == ScheduleGanttZoom.Custom && customGanttPixelsPerDay == clamped)
        {
            return;
        }

        ganttZoom = ScheduleGanttZoom.Custom;
        customGanttPixelsPerDay = clamped;
        worksheetSyncRefreshPending = true;
        await PersistGanttLayoutPreferencesAsync();
        // Called from script, so the re-render is marshalled through `InvokeAsync` onto the
        // component's dispatcher.
        await InvokeAsync(StateHasChanged);
    }

    private async Task ToggleGanttRelationshipLinesAsync()
    {
        showGanttRelationshipLines = !showGanttRelationshipLines;
        await PersistGanttLayoutPreferencesAsync();
    }

    private async Task ToggleGanttBaselineBarsAsync()
    {
        // Baseline display can only change with change governance available; otherwise the click
        // is ignored and nothing is saved.
        if (!canUseChangeGovernance)
        {
            return;
        }

        showGanttBaselineBars = !showGanttBaselineBars;
        await PersistGanttLayoutPreferencesAsync();
        // `LoadGanttBaselineAsync` runs after the new flag is saved.
        await LoadGanttBaselineAsync();
    }

    private async Task BaselineComparisonSlotChangedAsync(ChangeEventArgs args)
    {
        if (!canUseChangeGovernance)
        {
            return;
        }

        // A null select value is stored as an empty slot name before saving and reloading the
        // baseline.
        selectedBaselineComparisonSlot = args.Value?.ToString() ?? string.Empty;
        await PersistGanttLayoutPreferencesAsync();
        await LoadGanttBaselineAsync();
    }

    private async Task GanttDataDateChangedAsync(ChangeEventArgs args)
    {
        // A missing project or an unparsable date sets the error and returns without calling the
        // status-date service.
        if (selectedProjectId <= 0
            || !DateOnly.TryParse(args.Value?.ToString(), out var dataDate))
        {
            errorMessage = "Enter a valid project schedule status date.";
            return;
        }

        // The value returned by the service, not the typed date, is copied to the selected project
        // and shown in the message before the schedule is recalculated.
        var persisted = await ProjectScheduleStatusDateService.UpdateAsync(selectedProjectId, dataDate);
        if (SelectedProject is not null)
        {
            SelectedProject.ScheduleDataDate = persisted;
        }

        errorMessage = null;
        await RunScheduleAsync($"Schedule status date set to {FormatDate(persisted)} and schedule recalculated.");
    }

    private async Task ToggleGanttDataDateAsync()
    {
        showGanttDataDate = !showGanttDataDate;
        await PersistGanttLayoutPreferencesAsync();
    }

    private async Task ToggleGanttProgressLineAsync()
    {
        showGanttProgressLine = !showGanttProgressLine;
        await PersistGanttLayoutPreferencesAsync();
    }

    private async Task ToggleGanttTimeGridAsync()
    {
        showGanttTimeGrid = !showGanttTimeGrid;
        await PersistGanttLayoutPreferencesAsync();
    }

    /// <summary>
    /// Puts pane sizes and custom width back to null, zoom to week, links, status date and progress
    /// line on, and baseline, grid and edit confirmations off, then clears stored preferences
    /// instead of saving these defaults.
    /// </summary>
    private async Task ResetGanttLayoutAsync()
    {
        ganttTablePaneWidthPx = null;
        relationshipMainPaneWidthPx = null;
        relationshipBottomPaneHeightPx = null;
        ganttZoom = ScheduleGanttZoom.Week;
        customGanttPixelsPerDay = null;
        showGanttRelationshipLines = true;
        showGanttBaselineBars = false;
        showGanttDataDate = true;
        showGanttProgressLine = true;
        showGanttTimeGrid = false;
        showEditConfirmations = false;
        await ClearGanttLayoutPreferencesAsync();
        StateHasChanged();
    }

    /// <summary>
    /// These interop helpers ignore disconnection and interop-unavailable errors, so a dropped
    /// circuit never surfaces as a page error.
    /// </summary>
    private async Task FreezeGanttTimelineHeaderAsync()
    {
        try
        {
            await Js.InvokeAsync<object>("facadePmScheduleBuilder.freezeGanttTimelineHeader");
        }
        catch (JSDisconnectedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    private async Task CancelGanttTimescaleStretchAsync()
    {
        try
        {
            await Js.InvokeAsync<object>("facadePmScheduleBuilder.cancelTimescaleStretch");
        }
        catch (JSDisconnectedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    private async Task FocusEditingCellAsync()
    {
        try
        {
            await Js.InvokeAsync<bool>("facadePmScheduleBuilder.focusEditingCell");
        }
        catch (JSDisconnectedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Only disconnection is caught here; an `InvalidOperationException` reaches the caller.
    /// </summary>
    private async Task FocusNewActivityNameAsync()
    {
        try
        {
            dotNetRef ??= DotNetObjectReference.Create(this);
            await Js.InvokeAsync<bool>("facadePmScheduleBuilder.activateNewActivityDraft", dotNetRef);
        }
        catch (JSDisconnectedException)
        {
        }
    }

    /// <summary>
    /// Returns false when nothing is stored or interop fails. Stored values are clamped or fall
    /// back to current fields.
    /// </summary>
    private async Task<bool> RestoreGanttLayoutPreferencesAsync()
    {
        try
        {
            var preferences = await Js.InvokeAsync<ScheduleBuilderGanttLayoutPreferences?>(
                "facadePmScheduleBuilder.getGanttLayoutPreferences");
            if (preferences is null)
            {
                return false;
            }

            // Pane sizes are clamped to fixed ranges, e.g. a stored top width of 2000 becomes 1800
            // and 300 becomes 420; a missing value becomes null.
            ganttTablePaneWidthPx = preferences.TopPaneWidth is { } topPaneWidth
                ? Math.Clamp(topPaneWidth, 420, 1800)
                : null;
            relationshipMainPaneWidthPx = preferences.BottomMainPaneWidth is { } bottomMainPaneWidth
                ? Math.Clamp(bottomMainPaneWidth, 360, 1600)
                : null;
            relationshipBottomPaneHeightPx = preferences.BottomPaneHeight is { } bottomPaneHeight
                ? Math.Clamp(bottomPaneHeight, 118, 420)
                : null;
            // The zoom name is parsed ignoring case; a missing or unknown name keeps the current
            // zoom.
            if (!string.IsNullOrWhiteSpace(preferences.Zoom)
                && Enum.TryParse<ScheduleGanttZoom>(preferences.Zoom, ignoreCase: true, out var zoom))
            {
                ganttZoom = zoom;
            }

            customGanttPixelsPerDay =
                ScheduleBuilderTimescale.SanitizeCustomPixelsPerDay(preferences.CustomPixelsPerDay);
            // Custom zoom needs a valid width, so when sanitizing leaves none the zoom falls back
            // to week.
            if (ganttZoom == ScheduleGanttZoom.Custom && customGanttPixelsPerDay is null)
            {
                ganttZoom = ScheduleGanttZoom.Week;
            }

            // Missing toggles and baseline slot leave the fields as they were, so partial
            // snapshots still restore what they contain.
            showGanttRelationshipLines = preferences.ShowLinks ?? showGanttRelationshipLines;
            showGanttBaselineBars = preferences.ShowBaseline ?? showGanttBaselineBars;
            showGanttDataDate = preferences.ShowDataDate ?? showGanttDataDate;
            showGanttProgressLine = preferences.ShowProgress ?? showGanttProgressLine;
            showGanttTimeGrid = preferences.ShowTimeGrid ?? showGanttTimeGrid;
            showEditConfirmations = preferences.ShowEditConfirmations ?? showEditConfirmations;
            selectedBaselineComparisonSlot = preferences.BaselineComparisonSlot ?? selectedBaselineComparisonSlot;
            return true;
        }
        catch (JSDisconnectedException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs only before any project is selected and after projects are loaded; returns true only
    /// when a project was selected here.
    /// </summary>
    private async Task<bool> RestoreSelectedProjectPreferenceAsync()
    {
        try
        {
            if (selectedProjectId > 0 || projects.Count == 0)
            {
                return false;
            }

            // A query-string project id wins when it matches a loaded project; otherwise the id
            // stored in the browser is used.
            var savedProjectId = ProjectIdFromQuery is int queryId && projects.Any(project => project.Id == queryId) ? queryId : await Js.InvokeAsync<int?>(
                "facadePmScheduleBuilder.getSelectedProjectId");
            if (savedProjectId is null or <= 0)
            {
                return false;
            }

            var projectId = savedProjectId.Value;
            // A stored id for a project that is no longer listed is cleared, so later loads do not
            // retry it.
            if (!projects.Any(project => project.Id == projectId))
            {
                await ClearSelectedProjectPreferenceAsync();
                return false;
            }

            // Selection, cut list, edit models, errors, preview, expanded rows and open menus are
            // reset before the outline loads, so nothing from an earlier state leaks into the new
            // project.
            selectedProjectId = projectId;
            selectedActivityId = null;
            selectedRowKey = null;
            lastSelectedActivityId = null;
            selectedActivityIds.Clear();
            pendingCutActivityIds.Clear();
            activityEditModels.Clear();
            editErrors.Clear();
            ClearCalculationPreview();
            expandedRows.Clear();
            CloseContextMenu();
            CloseRelationshipFlyout();
            errorMessage = null;
            statusMessage = null;
            await LoadOutlineAsync();
            if (showCalculationPreview)
            {
                await LoadCalculationPreviewAsync(false);
            }

            await SelectFirstVisibleRowAsync();
            // Saving here also stores a project chosen through the query string.
            await PersistSelectedProjectPreferenceAsync();
            return true;
        }
        catch (JSDisconnectedException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private async Task PersistSelectedProjectPreferenceAsync()
    {
        try
        {
            // Only a positive id is saved; otherwise any stored id is cleared.
            if (selectedProjectId > 0)
            {
                await Js.InvokeAsync<object>(
                    "facadePmScheduleBuilder.saveSelectedProjectId",
                    selectedProjectId);
                return;
            }

            await ClearSelectedProjectPreferenceAsync();
        }
        catch (JSDisconnectedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    private async Task ClearSelectedProjectPreferenceAsync()
    {
        try
        {
            await Js.InvokeAsync<object>("facadePmScheduleBuilder.clearSelectedProjectId");
        }
        catch (JSDisconnectedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    private async Task PersistGanttLayoutPreferencesAsync()
    {
        try
        {
            // Writes a full snapshot every time; `Zoom` is the enum name, which the restore method
            // parses back ignoring case.
            await Js.InvokeAsync<object>(
                "facadePmScheduleBuilder.saveGanttLayoutPreferences",
                new ScheduleBuilderGanttLayoutPreferences
                {
                    TopPaneWidth = ganttTablePaneWidthPx,
                    BottomMainPaneWidth = relationshipMainPaneWidthPx,
                    BottomPaneHeight = relationshipBottomPaneHeightPx,
                    Zoom = ganttZoom.ToString(),
                    CustomPixelsPerDay = customGanttPixelsPerDay,
                    ShowLinks = showGanttRelationshipLines,
                    ShowBaseline = showGanttBaselineBars,
                    ShowDataDate = showGanttDataDate,
                    ShowProgress = showGanttProgressLine,
                    ShowTimeGrid = showGanttTimeGrid,
                    ShowEditConfirmations = showEditConfirmations,
                    BaselineComparisonSlot = selectedBaselineComparisonSlot
                });
        }
        catch (JSDisconnectedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    private async Task ClearGanttLayoutPreferencesAsync()
    {
        try
        {
            await Js.InvokeAsync<object>("facadePmScheduleBuilder.clearGanttLayoutPreferences");
        }
        catch (JSDisconnectedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Returns false when nothing is stored or interop fails; otherwise applies the stored layout
    /// and loads resource column rows.
    /// </summary>
    private async Task<bool> RestoreColumnLayoutPreferencesAsync()
    {
        try
        {
            var preferences = await Js.InvokeAsync<ScheduleBuilderColumnLayoutPreferences?>(
                "facadePmScheduleBuilder.getColumnLayoutPreferences");
            if (preferences is null)
            {
                return false;
            }

            // Visible columns are replaced only by a non-empty stored list; an empty list keeps
            // the current set.
            if (preferences.VisibleColumns is { Count: > 0 })
            {
                visibleColumnKeys =
                    ScheduleBuilderColumnDefinition.NormalizeVisibleKeys(preferences.VisibleColumns);
            }

            // Column order is always passed through `NormalizeColumnOrder`, even when nothing was
            // stored for it.
            columnOrder = NormalizeColumnOrder(preferences.ColumnOrder);
            if (preferences.ColumnWidths is { Count: > 0 })
            {
                // Stored widths are laid over the defaults and clamped to
                // `MinColumnWidth`..`MaxColumnWidth`, so columns missing from storage keep their
                // default widths.
                var restoredWidths = DefaultColumnWidths();
                foreach (var (key, width) in preferences.ColumnWidths)
                {
                    restoredWidths[key] = Math.Clamp(width, MinColumnWidth, MaxColumnWidth);
                }

                columnWidths = restoredWidths;
            }

            await LoadProjectResourceColumnRowsAsync();
            return true;
        }
        catch (JSDisconnectedException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private async Task PersistColumnLayoutPreferencesAsync()
    {
        try
        {
            await Js.InvokeAsync<object>(
                "facadePmScheduleBuilder.saveColumnLayoutPreferences",
                new ScheduleBuilderColumnLayoutPreferences
                {
                    VisibleColumns = visibleColumnKeys.ToList(),
                    ColumnOrder = columnOrder.ToList(),
                    ColumnWidths = columnWidths
                });
        }
        catch (JSDisconnectedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// The active zoom button gets the active class; every other zoom button gets the secondary
    /// style.
    /// </summary>
    private string GanttZoomButtonClass(ScheduleGanttZoom zoom) =>
        zoom == ganttZoom ? "schedule-gantt-zoom-button schedule-gantt-zoom-active" : "schedule-gantt-zoom-button secondary-button";

    private string GanttGridButtonClass =>
        showGanttTimeGrid
            ? "schedule-gantt-zoom-button schedule-gantt-grid-button schedule-gantt-grid-button-active"
            : "schedule-gantt-zoom-button schedule-gantt-grid-button";

    /// <summary>
    /// Custom has no case of its own and is labelled "Week" by the fallback.
    /// </summary>
    private static string GanttZoomLabel(ScheduleGanttZoom zoom) => zoom switch
    {
        ScheduleGanttZoom.Day => "Day",
        ScheduleGanttZoom.Week => "Week",
        ScheduleGanttZoom.Month => "Month",
        ScheduleGanttZoom.Fit => "Fit",
        _ => "Week"
    };

    /// <summary>
    /// Returns the visible timeline window, aligned to the current zoom.
    /// </summary>
    private (DateOnly Start, DateOnly Finish) GanttDateRange()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var datedActivities = activities
            .Where(activity =>
                !activity.IsArchived
                && IsUsableGanttDate(activity.PlannedStartDate)
                && IsUsableGanttDate(activity.PlannedFinishDate))
            .ToList();

        // Without any non-archived activity that has usable start and finish dates, the window
        // runs from 14 days before today to 56 days after, then is aligned.
        if (datedActivities.Count == 0)
        {
            return (AlignGanttStart(today.AddDays(-14)), AlignGanttFinish(today.AddDays(56)));
        }

        var visuals = datedActivities.Select(GanttActivityVisual).ToList();
        var minStart = visuals.Min(visual => visual.BarStart);
        var maxFinish = visuals.Max(visual => visual.BarFinish);
        // Baseline snapshots can widen the window on either side; start and finish are checked
        // separately.
        foreach (var baseline in ganttBaselineSnapshots.Values)
        {
            if (IsUsableGanttDate(baseline.PlannedStart))
            {
                minStart = baseline.PlannedStart < minStart ? baseline.PlannedStart : minStart;
            }
            // A baseline whose finish is before its start uses its start as the finish.
            var baselineFinish = baseline.PlannedFinish < baseline.PlannedStart
                ? baseline.PlannedStart : baseline.PlannedFinish;
            if (IsUsableGanttDate(baselineFinish))
            {
                maxFinish = baselineFinish > maxFinish ? baselineFinish : maxFinish;
            }
        }

        // The timeline spans activity bars, loaded baseline bars and the saved data date.
        var dataDate = GanttDataDate();
        if (dataDate is { } statusDate)
        {
            minStart = statusDate < minStart ? statusDate : minStart;
            maxFinish = statusDate > maxFinish ? statusDate : maxFinish;
        }
        // Today is always inside the window, padded by 14 days before and 28 after. Example: bars
        // from 10 to 40 days ahead give a window from 14 days before today to 68 days after,
        // before alignment.
        var start = (minStart < today ? minStart : today).AddDays(-14);
        var finish = (maxFinish > today ? maxFinish : today).AddDays(28);
        if (finish < start)
        {
            finish = start;
        }

        return (AlignGanttStart(start), AlignGanttFinish(finish));
    }

    /// <summary>
    /// Week zoom snaps the start back to Monday, day zoom leaves it, and month, fit and custom zoom
    /// snap it to the first of the month.
    /// </summary>
    private DateOnly AlignGanttStart(DateOnly value) => ganttZoom switch
    {
        ScheduleGanttZoom.Week => StartOfWeek(value),
        ScheduleGanttZoom.Day => value,
        ScheduleGanttZoom.Fit => new DateOnly(value.Year, value.Month, 1),
        ScheduleGanttZoom.Custom => new DateOnly(value.Year, value.Month, 1),
        ScheduleGanttZoom.Month => new DateOnly(value.Year, value.Month, 1),
        _ => value
    };

    /// <summary>
    /// Week zoom extends the finish to that week's Sunday and month zoom to the month's last day;
    /// the other zooms leave it.
    /// </summary>
    private DateOnly AlignGanttFinish(DateOnly value) => ganttZoom switch
    {
        ScheduleGanttZoom.Week =>
            // Whole weeks so the final week column is not clipped.
            StartOfWeek(value).AddDays(6),
        ScheduleGanttZoom.Day => value,
        ScheduleGanttZoom.Fit => value,
        ScheduleGanttZoom.Custom => value,
        ScheduleGanttZoom.Month => new DateOnly(value.Year, value.Month, 1).AddMonths(1).AddDays(-1),
        _ => value
    };

    private static DateOnly StartOfWeek(DateOnly value)
    {
        // `DayOfWeek` counts Sunday as 0, so the shift gives Monday 0, Wednesday 2 and Sunday 6,
        // moving every date back to its Monday.
        var delta = ((int)value.DayOfWeek + 6) % 7;
        return value.AddDays(-delta);
    }
}
