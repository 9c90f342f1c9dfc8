/*
 * Renders an interactive server page that shows a schedule delay impact report for one project and
 * lets the user pick the project, report date and near-critical threshold. An optional projectId
 * query value preselects a project. At first render, OnInitializedAsync loads the non-archived
 * projects and, when a positive id arrived, runs the report at once. The form inputs write
 * straight into private fields. "Run report" passes those fields to the delay impact service and
 * keeps the returned report, or the message of an InvalidOperationException. The hand-built render
 * tree always emits the form, then stops early when there is no report or no rows.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

[Route("/schedule-delay-impact")]
[ScheduleDelayImpact.InteractiveServerRenderMode]
public class ScheduleDelayImpact : ComponentBase
{
    [Inject]
    private IDbContextFactory<FacadePM.Infrastructure.Data.FacadePmDbContext> DbFactory { get; set; } = default!;

    [Inject]
    private FacadePM.Application.Scheduling.ScheduleDelayImpactService DelayImpactService { get; set; } = default!;

    /// <summary>
    /// Only OnInitializedAsync reads this query value, so it is copied into projectId once per
    /// component instance, and only when it is positive.
    /// </summary>
    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }

    private List<FacadePM.Domain.Entities.Project> projects = [];
    /// <summary>
    /// Zero means no project is selected, which matches the value of the "Select project"
    /// placeholder option.
    /// </summary>
    private int projectId;
    /// <summary>
    /// This is passed unchanged to the service as the near-critical threshold; ResetAsync restores
    /// the same default of 2.
    /// </summary>
    private int nearCriticalThreshold = 2;
    /// <summary>
    /// Defaults to the server's local date when the component is created; ResetAsync recomputes it
    /// rather than reusing the initial value.
    /// </summary>
    private DateOnly reportDate = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Null means no report section is rendered. LoadReportAsync clears it before each run, so a
    /// failed run never leaves an older report on screen.
    /// </summary>
    private FacadePM.Application.Scheduling.ScheduleDelayImpactReport? report;
    private string? errorMessage;

    /// <summary>
    /// Sequence numbers are fixed literals so the diffing algorithm can match frames between
    /// renders. Content after the form is skipped by early returns, so the form always renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Schedule Delay Impact")));
        builder.CloseComponent();

        builder.AddMarkupContent(3, "<header class=\"page-header\"><div><h1>Schedule Delay Impact</h1>\n        <p>Reporting-only delay and recovery visibility for facade schedules.</p></div></header>\n\n");

        builder.OpenElement(4, "section");
        builder.AddAttribute(5, "class", "summary-panel");
        builder.AddMarkupContent(6, "<h2>Project</h2>\n    ");
        builder.AddMarkupContent(7, "<p class=\"empty-state\">This report does not auto-reschedule or mutate activity dates.</p>\n    ");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "form-panel");

        builder.OpenElement(10, "label");
        builder.AddContent(11, "Project ");
        // The Value, ValueChanged and ValueExpression triple is the same binding @bind-Value would
        // produce. Choosing a project only updates projectId; it does not run the report.
        builder.OpenComponent<InputSelect<int>>(12);
        builder.AddAttribute(13, "Value", projectId);
        builder.AddAttribute(14, "ValueChanged", EventCallback.Factory.Create<int>(this, value => projectId = value));
        builder.AddAttribute(15, "ValueExpression", (Expression<Func<int>>)(() => projectId));
        builder.AddAttribute(16, "ChildContent", (RenderFragment)BuildProjectOptions);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(17, "label");
        builder.AddContent(18, "Report date ");
        builder.OpenComponent<InputDate<DateOnly>>(19);
        builder.AddAttribute(20, "Value", reportDate);
        builder.AddAttribute(21, "ValueChanged", EventCallback.Factory.Create<DateOnly>(this, value => reportDate = value));
        builder.AddAttribute(22, "ValueExpression", (Expression<Func<DateOnly>>)(() => reportDate));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(23, "label");
        builder.AddContent(24, "Near-critical threshold ");
        // Whatever value is entered is sent to the service as is; nothing here checks its range.
        builder.OpenComponent<InputNumber<int>>(25);
        builder.AddAttribute(26, "Value", nearCriticalThreshold);
        builder.AddAttribute(27, "ValueChanged", EventCallback.Factory.Create<int>(this, value => nearCriticalThreshold = value));
        builder.AddAttribute(28, "ValueExpression", (Expression<Func<int>>)(() => nearCriticalThreshold));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "form-actions");
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "type", "button");
        // Because the callback is created with this as receiver, the component re-renders after
        // LoadReportAsync finishes, showing either the report or the error.
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(LoadReportAsync)));
        builder.AddContent(34, "Run report");
        builder.CloseElement();
        builder.OpenElement(35, "button");
        builder.AddAttribute(36, "type", "button");
        builder.AddAttribute(37, "class", "secondary-button");
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(ResetAsync)));
        builder.AddContent(39, "Reset");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // After a failed run, report is null, so this error appears together with the "Select a
        // project" message below.
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(40, "p");
            builder.AddAttribute(41, "class", "error-state");
            builder.AddContent(42, errorMessage);
            builder.CloseElement();
        }

        if (report is null)
        {
            builder.AddMarkupContent(43, "<p class=\"empty-state\">Select a project to view delay impact reporting.</p>");
            return;
        }

        builder.OpenElement(44, "section");
        builder.AddAttribute(45, "class", "metric-grid");
        // Each metric gets its own outer sequence number, and AddMetric wraps its inner frames in
        // a region so they do not collide.
        AddMetric(builder, 46, "Delayed activities", report.DelayedActivityCount);
        AddMetric(builder, 47, "High priority", report.HighPriorityRecoveryCount);
        AddMetric(builder, 48, "Critical delayed", report.CriticalDelayedActivityCount);
        AddMetric(builder, 49, "Near-critical delayed", report.NearCriticalDelayedActivityCount);
        AddMetric(builder, 50, "Warnings", report.WarningCount);
        AddMetric(builder, 51, "Calculated finish", DateText(report.CalculatedProjectFinish));
        AddMetric(builder, 52, "Baseline finish", DateText(report.BaselineFinish));
        AddMetric(builder, 53, "Baseline variance", VarianceText(report.BaselineFinishVarianceWorkingDays));
        builder.CloseElement();

        // The check uses Warnings, but the block renders two lists: the per-code counts from
        // WarningSummaries first, then each individual warning message with its code.
        if (report.Warnings.Count > 0)
        {
            builder.OpenElement(54, "section");
            builder.AddAttribute(55, "class", "summary-panel");
            builder.AddMarkupContent(56, "<h2>Warnings</h2>\n            ");
            builder.OpenElement(57, "ul");
            builder.AddAttribute(58, "class", "summary-list");
            foreach (var summary in report.WarningSummaries)
            {
                builder.OpenElement(59, "li");
                builder.OpenElement(60, "span");
                builder.AddContent(61, summary.Code);
                builder.CloseElement();
                builder.OpenElement(62, "strong");
                builder.AddContent(63, summary.Count);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(64, "ul");
            builder.AddAttribute(65, "class", "summary-list");
            foreach (var warning in report.Warnings)
            {
                builder.OpenElement(66, "li");
                builder.OpenElement(67, "span");
                builder.AddContent(68, warning.Message);
                builder.CloseElement();
                builder.OpenElement(69, "strong");
                builder.AddContent(70, warning.Code);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // The metrics and warnings above are still shown when the report has no rows.
        if (report.Rows.Count == 0)
        {
            builder.AddMarkupContent(71, "<p class=\"empty-state\">No delayed, affected, or excluded activities were identified.</p>");
            return;
        }

        builder.OpenElement(72, "table");
        builder.AddAttribute(73, "class", "data-table");
        builder.AddMarkupContent(74, "<thead><tr><th>Activity</th>\n                    <th>Planned / actual</th>\n                    <th>Delay</th>\n                    <th>Recovery</th>\n                    <th>Float / path</th>\n                    <th>Downstream</th>\n                    <th></th></tr></thead>\n            ");
        builder.OpenElement(75, "tbody");
        foreach (var row in report.Rows)
        {
            builder.OpenElement(76, "tr");

            builder.OpenElement(77, "td");
            builder.OpenElement(78, "strong");
            builder.AddContent(79, row.ActivityCode);
            builder.CloseElement();
            builder.AddMarkupContent(80, "<br>");
            builder.AddContent(81, row.ActivityName);
            builder.AddMarkupContent(82, "<br>");
            builder.AddContent(83, row.Status);
            builder.CloseElement();

            builder.OpenElement(84, "td");
            // DateOnly values go through the object overload of AddContent and appear as their
            // default string form. The actual dates use DateText so that missing values read
            // "n/a".
            builder.AddContent(85, row.PlannedStart);
            builder.AddContent(86, " to ");
            builder.AddContent(87, row.PlannedFinish);
            builder.AddMarkupContent(88, "<br>Actual ");
            builder.AddContent(89, DateText(row.ActualStart));
            builder.AddContent(90, " to ");
            builder.AddContent(91, DateText(row.ActualFinish));
            builder.AddMarkupContent(92, "<br>");
            builder.AddContent(93, Percent(row.PercentComplete));
            builder.CloseElement();

            builder.OpenElement(94, "td");
            builder.AddContent(95, row.IsDelayed ? "Delayed" : "Not delayed");
            builder.AddMarkupContent(96, "<br>");
            builder.AddContent(97, VarianceText(row.DelayVarianceWorkingDays));
            builder.CloseElement();

            builder.OpenElement(98, "td");
            builder.AddContent(99, row.RecoveryPriorityLabel);
            builder.AddMarkupContent(100, "<br>");
            builder.AddContent(101, row.RecoveryReason);
            builder.CloseElement();

            builder.OpenElement(102, "td");
            builder.AddContent(103, row.FloatStatusLabel);
            builder.AddMarkupContent(104, "<br>Float ");
            builder.AddContent(105, FloatText(row.FloatRemainingWorkingDays));
            builder.AddMarkupContent(106, "<br>");
            // Critical takes precedence, so a row flagged both critical and near-critical shows
            // only "Critical".
            builder.AddContent(107, row.IsCritical ? "Critical" : row.IsNearCritical ? "Near critical" : "Non-critical");
            builder.CloseElement();

            builder.OpenElement(108, "td");
            builder.AddContent(109, "Drives ");
            builder.AddContent(110, ListText(row.DrivenSuccessorCodes));
            builder.AddMarkupContent(111, "<br>Delayed drivers ");
            builder.AddContent(112, ListText(row.DelayedDrivingPredecessorCodes));
            builder.AddMarkupContent(113, "<br>Driving pred ");
            builder.AddContent(114, ListText(row.DrivingPredecessorCodes));
            builder.CloseElement();

            builder.OpenElement(115, "td");
            builder.AddAttribute(116, "class", "row-actions");
            builder.OpenElement(117, "a");
            // The links are relative and therefore resolve against the page's base address.
            builder.AddAttribute(118, "href", "activities/" + row.ActivityId.ToString() + "/edit");
            builder.AddContent(119, "Edit activity");
            builder.CloseElement();
            builder.OpenElement(120, "a");
            // This uses the report's ProjectId rather than the projectId field, so the link still
            // points at the reported project after the select is changed without re-running.
            builder.AddAttribute(121, "href", "critical-path?projectId=" + report.ProjectId.ToString());
            builder.AddContent(122, "Critical path");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The placeholder carries value 0, and each project option carries its numeric Id, which
    /// InputSelect&lt;int&gt; parses back into projectId.
    /// </summary>
    private void BuildProjectOptions(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<option value=\"0\">Select project</option>");
        foreach (var project in projects)
        {
            builder.OpenElement(1, "option");
            builder.AddAttribute(2, "value", project.Id);
            builder.AddContent(3, project.ProjectNumber);
            builder.AddContent(4, " - ");
            builder.AddContent(5, project.Name);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// OpenRegion starts a separate sequence space, so the inner numbers 0 to 5 can repeat across
    /// calls. The value is rendered through the object overload: counts arrive as ints, dates and
    /// variances as preformatted strings.
    /// </summary>
    private static void AddMetric(RenderTreeBuilder builder, int sequence, string label, object? value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "metric");
        builder.OpenElement(2, "span");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.OpenElement(4, "strong");
        builder.AddContent(5, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// projectId is set before the project list loads so the select shows it on first render. A
    /// query value of zero, a negative number or none leaves the placeholder selected and runs no
    /// report.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (ProjectId.HasValue && ProjectId.Value > 0)
        {
            projectId = ProjectId.Value;
        }

        await LoadProjectsAsync();

        if (projectId > 0)
        {
            await LoadReportAsync();
        }
    }

    private async Task LoadProjectsAsync()
    {
        // Each call creates its own context and disposes it when the method ends.
        await using var db = await DbFactory.CreateDbContextAsync();
        // Archived projects are left out of the select. A query id naming an archived project
        // still runs the report, but the select has no matching option for it.
        projects = await db.Projects
            .Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ToListAsync();
    }

    /// <summary>
    /// The missing-project check throws the same exception type the catch handles, so it shows up
    /// as an ordinary error message. Exceptions of other types are not caught here.
    /// </summary>
    private async Task LoadReportAsync()
    {
        errorMessage = null;
        report = null;

        try
        {
            if (projectId <= 0)
            {
                throw new InvalidOperationException("Select a project before running the delay impact report.");
            }

            report = await DelayImpactService.GetReportAsync(projectId, reportDate, nearCriticalThreshold);
        }
        catch (InvalidOperationException ex)
        {
            errorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Clears the selection and the report back to their defaults. It does not reload projects or
    /// change the browser address, so any projectId query value stays in the URL.
    /// </summary>
    private async Task ResetAsync()
    {
        projectId = 0;
        ProjectId = null;
        nearCriticalThreshold = 2;
        reportDate = DateOnly.FromDateTime(DateTime.Today);
        report = null;
        errorMessage = null;
        // Awaiting a completed task only lets the method stay async to match the Func<Task>
        // callback; it adds no real wait.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Null becomes "n/a"; otherwise the date uses DateOnly's default culture-dependent format.
    /// </summary>
    private static string DateText(DateOnly? date) => date?.ToString() ?? "n/a";

    private static string FloatText(int? value) =>
        value.HasValue ? $"{value.Value} working day(s)" : "n/a";

    /// <summary>
    /// A null value matches neither relational pattern and falls to the discard. For example, 3
    /// gives "+3 working day(s)", -2 gives "-2 working day(s)", 0 gives "0 working day(s)" and null
    /// gives "n/a".
    /// </summary>
    private static string VarianceText(int? value) =>
        value switch
        {
            > 0 => $"+{value.Value} working day(s)",
            < 0 => $"{value.Value} working day(s)",
            _ => value.HasValue ? "0 working day(s)" : "n/a"
        };

    /// <summary>
    /// Formats the number as given, with no scaling and at most two decimals. For example, 40 gives
    /// "40%", 12.5 gives "12.5%" and 33.333 gives "33.33%".
    /// </summary>
    private static string Percent(decimal value) => $"{value:0.##}%";

    /// <summary>
    /// An empty list reads "None"; otherwise the codes are joined in their existing order with
    /// comma and space.
    /// </summary>
    private static string ListText(IReadOnlyList<string> values) =>
        values.Count == 0 ? "None" : string.Join(", ", values);

    /// <summary>
    /// Supplies the InteractiveServer render mode through the attribute on the class, so the button
    /// callbacks run on the server connection.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
