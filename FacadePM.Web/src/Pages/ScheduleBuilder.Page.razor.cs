/*
 * Partial of the schedule builder page, rendered interactively on the server. It builds a
 * per-activity execution meter from the resolved execution state and the Gantt visual. It also
 * handles column visibility toggles: it updates the visible key set, loads resource or baseline
 * data when those columns change, then saves the layout.
 */
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;

namespace FacadePM.Web.Components.Pages;

/// <summary>
/// Presents a project schedule WBS with relationships and Gantt work areas.
/// </summary>
[ScheduleBuilder.InteractiveServerRenderMode]
[Route("/schedule-builder")]
public partial class ScheduleBuilder : ComponentBase, IAsyncDisposable
{
    private sealed record GanttGridLine(string LeftPx, string ClassName);

    private sealed record RelationshipOptionalColumn(string Key, string Label);

    /// <summary>
    /// Nested attribute whose Mode returns InteractiveServer, so the page runs over a live server
    /// connection.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }

    private RenderFragment RenderExecutionMeter(FacadeActivity activity) => builder =>
    {
        ScheduleActivityExecutionStateResult executionState
            = ScheduleActivityExecutionStateResolver.Resolve(activity, GanttDataDate());
        ScheduleBuilderGanttActivityVisual visual = GanttActivityVisual(activity);
        decimal percentComplete = Math.Clamp(
            executionState.NormalizedPercentComplete,
            0m,
            100m);

        // In-progress activities with an actual start but 0% show 8% so the bar is visible;
        // otherwise the value is clamped to 2–99.99, e.g. 100 becomes 99.99 and 1 becomes 2, so it
        // never looks empty or finished. Complete shows 100 and every other state shows 0.
        decimal progress = executionState.ExecutionState switch
        {
            ScheduleActivityExecutionState.InProgress
                => activity.ActualStartDate.HasValue && percentComplete == 0m
                    ? 8m
                    : Math.Clamp(percentComplete, 2m, 99.99m),
            ScheduleActivityExecutionState.Complete => 100m,
            _ => 0m
        };

        bool isDelayed = IsDelayedForGantt(activity, visual);
        string title = ExecutionMeterTitle(activity, executionState, visual);
        List<string> classes =
        [
            "schedule-execution-meter",
            "schedule-execution-meter-" + executionState.ExecutionState.ToString().ToLowerInvariant()
        ];

        if (activity.Status == ActivityStatus.Cancelled)
        {
            classes.Add("schedule-execution-meter-cancelled");
        }

        if (isDelayed)
        {
            classes.Add("schedule-execution-meter-delayed");
        }

        if (visual.IsCritical)
        {
            classes.Add("schedule-execution-meter-critical");
        }

        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", string.Join(" ", classes));
        // Invariant culture keeps a dot as the decimal separator in CSS; with "0.##", 37.5 renders
        // as "37.5%".
        builder.AddAttribute(
            2,
            "style",
            string.Create(
                CultureInfo.InvariantCulture,
                $"--schedule-execution-progress: {progress:0.##}%;"));
        builder.AddAttribute(3, "title", title);
        builder.AddAttribute(4, "aria-label", title);
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "schedule-execution-meter-fill");
        builder.CloseElement();

        // Each optional marker keeps its own fixed sequence numbers, so the render diff stays
        // stable when a marker appears or disappears.
        if (isDelayed)
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "schedule-execution-meter-warning");
            builder.CloseElement();
        }

        if (visual.IsCritical)
        {
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "schedule-execution-meter-critical-marker");
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    private async Task ToggleColumnVisibilityAsync(
        ScheduleBuilderColumnDefinition column,
        ChangeEventArgs args)
    {
        if (!CanUseEmbeddedColumn(column.Key))
        {
            return;
        }

        // Columns that cannot be hidden are re-added whatever the checkbox says, so they stay
        // visible.
        if (!column.CanHide)
        {
            visibleColumnKeys.Add(column.Key);
            return;
        }

        // Any value other than boolean true, including null, counts as unchecked.
        bool isVisible = args.Value is bool value && value;
        if (isVisible)
        {
            visibleColumnKeys.Add(column.Key);
        }
        else
        {
            visibleColumnKeys.Remove(column.Key);
        }

        // The set is replaced by the normalized result before any data loads or persistence.
        visibleColumnKeys = ScheduleBuilderColumnDefinition.NormalizeVisibleKeys(
            visibleColumnKeys);
        if (IsResourceColumn(column.Key))
        {
            await LoadProjectResourceColumnRowsAsync();
        }

        if (IsBaselineComparisonColumn(column.Key))
        {
            await LoadGanttBaselineAsync();
        }

        // Preferences are saved last, after any column data has loaded.
        await PersistColumnLayoutPreferencesAsync();
    }
}
