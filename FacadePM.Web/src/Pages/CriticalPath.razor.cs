/*
 * A Blazor page at /critical-path lets the user pick a non-archived project and a near-critical
 * threshold, then shows the report from CriticalPathService. The report appears as metric cards,
 * warning lists, the critical activity sequence and a table with one row per activity.
 * OnInitializedAsync loads the project list and runs the report at once when a positive projectId
 * arrives in the query string. After that, the Run report button calls LoadReportAsync and Reset
 * clears the page. The inputs write straight into the projectId and nearCriticalThreshold fields,
 * and LoadReportAsync reads them when it runs, so a report uses the values selected at that
 * moment.
 */
using System.Linq.Expressions;
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

[Route("/critical-path")]
[CriticalPath.InteractiveServerRenderModeAttribute]
public class CriticalPath : ComponentBase
{
    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = null!;

    [Inject]
    private CriticalPathService CriticalPathService { get; set; } = null!;

    /// <summary>
    /// Read only in OnInitializedAsync, where a value of zero or less is ignored.
    /// </summary>
    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }

    /// <summary>
    /// Supplies the options of the project select and stays empty until LoadProjectsAsync finishes.
    /// </summary>
    private List<Project> projects = [];
    /// <summary>
    /// Null means no report is shown; BuildRenderTree stops after the empty-state message while it
    /// is null.
    /// </summary>
    private CriticalPathReport? report;
    /// <summary>
    /// Zero means nothing is selected and matches the value of the "Select project" placeholder
    /// option.
    /// </summary>
    private int projectId;
    /// <summary>
    /// Passed to the service with each report run; ResetAsync restores this same default of 2.
    /// </summary>
    private int nearCriticalThreshold = 2;
    private string? errorMessage;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, nameof(PageTitle.ChildContent), (RenderFragment)(title => title.AddContent(0, "Critical Path")));
        builder.CloseComponent();

        builder.AddMarkupContent(2, "<header class=\"page-header\"><div><h1>Critical Path</h1>\n        <p>Reporting-only critical path prototype for project activities and dependencies.</p></div></header>\n\n");

        RenderProjectForm(builder, 3);

        // LoadReportAsync clears report before it can set an error, so an error is always followed
        // by the empty-state message below it.
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(4, "p");
            builder.AddAttribute(5, "class", "error-state");
            builder.AddContent(6, errorMessage);
            builder.CloseElement();
        }

        if (report is null)
        {
            builder.AddMarkupContent(7, "<p class=\"empty-state\">Select a project to view critical path reporting.</p>");
            return;
        }

        builder.OpenElement(8, "section");
        builder.AddAttribute(9, "class", "metric-grid");
        AddMetric(builder, 10, "Activities", report.ActivityCount);
        AddMetric(builder, 11, "Dependencies", report.DependencyCount);
        AddMetric(builder, 12, "Critical activities", report.CriticalActivityCount);
        AddMetric(builder, 13, "Near critical", report.NearCriticalActivityCount);
        AddMetric(builder, 14, "Warnings", report.WarningCount);
        AddMetric(builder, 15, "Not calculated", report.NotCalculatedActivityCount);
        AddMetric(builder, 16, "Calendar", report.CalendarName);
        AddMetric(builder, 17, "Calculated finish", DateText(report.ProjectEarliestFinish));
        builder.CloseElement();

        // The panel is gated on Warnings alone; it lists WarningSummaries as code and count, then
        // each warning as message and code.
        if (report.Warnings.Count > 0)
        {
            builder.OpenElement(18, "section");
            builder.AddAttribute(19, "class", "summary-panel");
            builder.AddMarkupContent(20, "<h2>Warnings</h2>");

            builder.OpenElement(21, "ul");
            builder.AddAttribute(22, "class", "summary-list");
            foreach (var summary in report.WarningSummaries)
            {
                // Every iteration reuses sequence 23. The region opened in AddSummaryItem keeps
                // the inner numbers apart, and with no keys set the diff pairs items by position.
                AddSummaryItem(builder, 23, summary.Code, summary.Count);
            }
            builder.CloseElement();

            builder.OpenElement(24, "ul");
            builder.AddAttribute(25, "class", "summary-list");
            foreach (var warning in report.Warnings)
            {
                AddSummaryItem(builder, 26, warning.Message, warning.Code);
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(27, "section");
        builder.AddAttribute(28, "class", "summary-panel");
        builder.AddMarkupContent(29, "<h2>Critical sequence</h2>");
        if (report.CriticalActivities.Count == 0)
        {
            builder.AddMarkupContent(30, "<p class=\"empty-state\">No critical activities were calculated for this report.</p>");
        }
        else
        {
            builder.OpenElement(31, "p");
            // Codes A, B and C render as "A -> B -> C", in the order CriticalActivities holds
            // them.
            builder.AddContent(32, string.Join(" -> ", report.CriticalActivities.Select(activity => activity.ActivityCode)));
            builder.CloseElement();
        }
        builder.CloseElement();

        // This return comes after the critical-sequence panel, so that panel still shows when the
        // report has no activities.
        if (report.Activities.Count == 0)
        {
            builder.AddMarkupContent(33, "<p class=\"empty-state\">No active activities were available for this project.</p>");
            return;
        }

        builder.OpenElement(34, "table");
        builder.AddAttribute(35, "class", "data-table");
        builder.AddMarkupContent(36, "<thead><tr><th>Activity</th>\n                    <th>Planned dates</th>\n                    <th>Reported early dates</th>\n                    <th>Reported late dates</th>\n                    <th>Float</th>\n                    <th>Driving path</th>\n                    <th>Status</th>\n                    <th></th></tr></thead>");
        builder.OpenElement(37, "tbody");
        foreach (var activity in report.Activities)
        {
            // report.ProjectId is passed instead of the projectId field, because the select may
            // have changed since the report ran. This keeps the Dependencies link tied to the
            // project on screen.
            RenderActivityRow(builder, 38, activity, report.ProjectId);
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The region at the given sequence gives the form its own number space, so its sequences 0 to
    /// 28 never clash with those in BuildRenderTree.
    /// </summary>
    private void RenderProjectForm(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "summary-panel");
        builder.AddMarkupContent(2, "<h2>Project</h2>\n    <p class=\"empty-state\">This report does not auto-reschedule or mutate activity dates.</p>\n    ");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "form-panel");

        builder.OpenElement(5, "label");
        builder.AddContent(6, "Project ");
        builder.OpenComponent<InputSelect<int>>(7);
        builder.AddAttribute(8, nameof(InputSelect<int>.Value), projectId);
        // Only updates the field; no report runs until the button is pressed.
        builder.AddAttribute(9, nameof(InputSelect<int>.ValueChanged), EventCallback.Factory.Create<int>(this, value => projectId = value));
        // Input components need this expression to identify the bound field.
        builder.AddAttribute(10, nameof(InputSelect<int>.ValueExpression), (Expression<Func<int>>)(() => projectId));
        builder.AddAttribute(11, nameof(InputSelect<int>.ChildContent), (RenderFragment)RenderProjectOptions);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(12, "label");
        builder.AddContent(13, "Near-critical threshold ");
        builder.OpenComponent<InputNumber<int>>(14);
        builder.AddAttribute(15, nameof(InputNumber<int>.Value), nearCriticalThreshold);
        builder.AddAttribute(16, nameof(InputNumber<int>.ValueChanged), EventCallback.Factory.Create<int>(this, value => nearCriticalThreshold = value));
        builder.AddAttribute(17, nameof(InputNumber<int>.ValueExpression), (Expression<Func<int>>)(() => nearCriticalThreshold));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "form-actions");

        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "button");
        // Because this is an EventCallback, the component re-renders when LoadReportAsync's task
        // completes, which shows the new report or error.
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadReportAsync));
        builder.AddContent(23, "Run report");
        builder.CloseElement();

        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "type", "button");
        builder.AddAttribute(26, "class", "secondary-button");
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAsync));
        builder.AddContent(28, "Reset");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// Value 0 stands for no selection, and LoadReportAsync rejects it; each project option reads
    /// "ProjectNumber - Name".
    /// </summary>
    private void RenderProjectOptions(RenderTreeBuilder builder)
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
    /// Builds the eight cells in the same order as the table header. The region keeps the row's
    /// sequences 0 to 48 apart from the caller's numbers, because every row is added with the same
    /// outer sequence.
    /// </summary>
    private static void RenderActivityRow(RenderTreeBuilder builder, int sequence, CriticalPathActivityRow activity, int reportProjectId)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "tr");

        builder.OpenElement(1, "td");
        builder.OpenElement(2, "strong");
        builder.AddContent(3, activity.ActivityCode);
        builder.CloseElement();
        builder.AddMarkupContent(4, "<br>");
        builder.AddContent(5, activity.ActivityName);
        builder.CloseElement();

        builder.OpenElement(6, "td");
        builder.AddContent(7, activity.PlannedStart);
        builder.AddMarkupContent(8, "<br>");
        builder.AddContent(9, activity.PlannedFinish);
        builder.CloseElement();

        builder.OpenElement(10, "td");
        builder.AddContent(11, DateText(activity.EarliestStart));
        builder.AddMarkupContent(12, "<br>");
        builder.AddContent(13, DateText(activity.EarliestFinish));
        builder.CloseElement();

        builder.OpenElement(14, "td");
        builder.AddContent(15, DateText(activity.LatestStart));
        builder.AddMarkupContent(16, "<br>");
        builder.AddContent(17, DateText(activity.LatestFinish));
        builder.CloseElement();

        // Shows the duration, the float label and the float text; for example,
        // TotalFloatWorkingDays of 3 gives "Float 3 working day(s)", and null gives "Float n/a".
        builder.OpenElement(18, "td");
        builder.AddContent(19, activity.WorkingDayDuration);
        builder.AddMarkupContent(20, " working day(s)<br>");
        builder.AddContent(21, activity.FloatStatusLabel);
        builder.AddMarkupContent(22, "<br>");
        builder.AddContent(23, FloatText(activity.TotalFloatWorkingDays));
        builder.CloseElement();

        builder.OpenElement(24, "td");
        builder.AddContent(25, "Driving pred ");
        builder.AddContent(26, ListText(activity.DrivingPredecessorCodes));
        builder.AddMarkupContent(27, "<br>Driven succ ");
        builder.AddContent(28, ListText(activity.DrivenSuccessorCodes));
        builder.AddMarkupContent(29, "<br>All pred ");
        builder.AddContent(30, ListText(activity.PredecessorCodes));
        builder.AddMarkupContent(31, "<br>All succ ");
        builder.AddContent(32, ListText(activity.SuccessorCodes));
        builder.CloseElement();

        builder.OpenElement(33, "td");
        builder.AddContent(34, activity.Status);
        builder.AddMarkupContent(35, "<br>");
        builder.AddContent(36, activity.FloatStatusLabel);
        builder.AddMarkupContent(37, "<br>");
        builder.AddContent(38, activity.IsAffectedByWarning ? "Warning affected" : "Clean");
        builder.AddMarkupContent(39, "<br>");
        builder.AddContent(40, activity.Explanation);
        builder.CloseElement();

        builder.OpenElement(41, "td");
        builder.AddAttribute(42, "class", "row-actions");
        builder.OpenElement(43, "a");
        // These hrefs are relative, so they resolve against the app's base URI.
        builder.AddAttribute(44, "href", $"activities/{activity.ActivityId}/edit");
        builder.AddContent(45, "Edit activity");
        builder.CloseElement();
        builder.OpenElement(46, "a");
        builder.AddAttribute(47, "href", $"activity-dependencies?projectId={reportProjectId}");
        builder.AddContent(48, "Dependencies");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The value is typed as object so that counts, the calendar name and formatted date text can
    /// all go through one helper.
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
    /// Shared by two lists: warning summaries pass a code and a count, while single warnings pass a
    /// message and a code.
    /// </summary>
    private static void AddSummaryItem(RenderTreeBuilder builder, int sequence, string? label, object? value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "li");
        builder.OpenElement(1, "span");
        builder.AddContent(2, label);
        builder.CloseElement();
        builder.OpenElement(3, "strong");
        builder.AddContent(4, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        if (ProjectId is > 0)
        {
            projectId = ProjectId.Value;
        }

        // Projects load before the report so that the select has its options when a query-supplied
        // project is preselected.
        await LoadProjectsAsync();
        if (projectId > 0)
        {
            await LoadReportAsync();
        }
    }

    private async Task LoadProjectsAsync()
    {
        // Each call makes a short-lived context from the factory and disposes it when the method
        // ends.
        await using var db = await DbFactory.CreateDbContextAsync();
        projects = await db.Projects
            .Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ToListAsync();
    }

    private async Task LoadReportAsync()
    {
        // Clearing both fields first means a failed run never leaves an old report beside a new
        // error.
        errorMessage = null;
        report = null;

        try
        {
            if (projectId <= 0)
            {
                // Thrown into this method's own catch, so a missing selection shows up as the
                // page's error text.
                throw new InvalidOperationException("Select a project before running the critical path report.");
            }

            report = await CriticalPathService.GetReportAsync(projectId, nearCriticalThreshold);
        }
        catch (InvalidOperationException exception)
        {
            // Only InvalidOperationException is caught here, whether it comes from the check above
            // or from the service; any other exception type propagates out of the handler.
            errorMessage = exception.Message;
        }
    }

    /// <summary>
    /// Leaves the project list loaded and does not navigate, so the query string in the address bar
    /// is unchanged. It returns a task only to fit the async button handler.
    /// </summary>
    private async Task ResetAsync()
    {
        projectId = 0;
        ProjectId = null;
        report = null;
        nearCriticalThreshold = 2;
        errorMessage = null;
        await Task.CompletedTask;
    }

    private static string DateText(DateOnly? date)
    {
        // A null date gives "n/a"; otherwise DateOnly.ToString formats the date using the current
        // culture.
        return date?.ToString() ?? "n/a";
    }

    private static string FloatText(int? value)
    {
        return value is null
            ? "Float n/a"
            : $"Float {value.Value} working day(s)";
    }

    private static string ListText(IReadOnlyList<string> values)
    {
        // An empty list gives "None"; ["A10", "A20"] gives "A10, A20".
        return values.Count == 0 ? "None" : string.Join(", ", values);
    }

    /// <summary>
    /// Sets interactive server rendering for the page, so the button callbacks and input bindings
    /// run against this component instance.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
