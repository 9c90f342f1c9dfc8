/*
 * Builds an interactive page that collects schedule recovery assumptions, asks
 * ScheduleRecoveryScenarioService for a what-if report and renders it as summary metrics, warning
 * lists and an activity table. On first load it reads an optional projectId from the query string,
 * fills the project dropdown from the database and, when a project is already known, runs the
 * report immediately. The form inputs write straight into private fields. The Run scenario button
 * turns those fields into a request, and the result or error is kept in report and errorMessage
 * for the next render. Reset restores the same defaults the fields start with.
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

/// <summary>
/// The query-string value is read only in OnInitializedAsync, so later changes to it on the same
/// component instance do not reselect the project.
/// </summary>
[Route("/schedule-recovery-scenarios")]
[ScheduleRecoveryScenarios.InteractiveServerRenderMode]
public class ScheduleRecoveryScenarios : ComponentBase
{
	[SupplyParameterFromQuery(Name = "projectId")]
	public int? ProjectId { get; set; }

	/// <summary>
	/// A factory is injected instead of a single context so each load opens its own short-lived
	/// context rather than sharing one across the component's lifetime.
	/// </summary>
	[Inject]
	private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

	[Inject]
	private ScheduleRecoveryScenarioService ScenarioService { get; set; } = default!;

	/// <summary>
	/// Filled once during initialization and used only to build the dropdown options.
	/// </summary>
	private List<Project> projects = new();
	/// <summary>
	/// Null means no report is shown, either because none has run yet, the last run failed, or
	/// Reset cleared it; the render method stops early in that case.
	/// </summary>
	private ScheduleRecoveryScenarioReport? report;
	private DateOnly reportDate = DateOnly.FromDateTime(DateTime.Today);
	/// <summary>
	/// Zero is the "Select project" option value and is treated as no project chosen.
	/// </summary>
	private int projectId;
	/// <summary>
	/// These defaults are repeated in ResetAsync, so a change here must be mirrored there to keep
	/// Reset consistent.
	/// </summary>
	private int recoveryWorkingDays = 1;
	private int nearCriticalThreshold = 2;
	private bool applyHighPriority = true;
	private bool criticalOnly = true;
	private bool includeBaselineWarning;
	/// <summary>
	/// Set only from the message of an InvalidOperationException caught in LoadReportAsync, and
	/// cleared at the start of each run and on Reset.
	/// </summary>
	private string? errorMessage;

	/// <summary>
	/// Sequence numbers are fixed per source position rather than per rendered item. Loop bodies
	/// reuse the same numbers for every iteration so the renderer can diff the tree by location.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<PageTitle>(0);
		builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
		{
			title.AddContent(2, "Schedule Recovery Scenarios");
		}));
		builder.CloseComponent();
		builder.AddMarkupContent(3, "\n\n");
		builder.AddMarkupContent(4, "<header class=\"page-header\"><div><h1>Schedule Recovery Scenarios</h1>\n        <p>In-memory recovery what-if reporting for delayed and critical facade activities.</p></div></header>\n\n");

		builder.OpenElement(5, "section");
		builder.AddAttribute(6, "class", "summary-panel");
		builder.AddMarkupContent(7, "<h2>Scenario assumptions</h2>\n    ");
		builder.AddMarkupContent(8, "<p class=\"empty-state\">Scenario dates are not saved and do not mutate activity dates, dependencies, baselines, or calendars.</p>\n    ");
		builder.OpenElement(9, "div");
		builder.AddAttribute(10, "class", "form-panel");

		builder.OpenElement(11, "label");
		builder.AddContent(12, "Project ");
		// Value, ValueChanged and ValueExpression together form a two-way binding. ValueChanged
		// writes the chosen value back to the field, and ValueExpression tells the input which
		// field it edits.
		builder.OpenComponent<InputSelect<int>>(13);
		builder.AddComponentParameter(14, "Value", projectId);
		// Passing this as the receiver makes the component re-render after the field is updated.
		builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { projectId = value; }));
		builder.AddComponentParameter(16, "ValueExpression", (Expression<Func<int>>)(() => projectId));
		builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(options =>
		{
			// Value 0 maps to projectId 0, which LoadReportAsync rejects with the select-a-project
			// message.
			options.AddMarkupContent(18, "<option value=\"0\">Select project</option>");
			foreach (var project in projects)
			{
				options.OpenElement(19, "option");
				options.AddAttribute(20, "value", project.Id);
				options.AddContent(21, project.ProjectNumber);
				options.AddContent(22, " - ");
				options.AddContent(23, project.Name);
				options.CloseElement();
			}
		}));
		builder.CloseComponent();
		builder.CloseElement();
		builder.AddMarkupContent(24, "\n        ");

		builder.OpenElement(25, "label");
		builder.AddContent(26, "Report date ");
		builder.OpenComponent<InputDate<DateOnly>>(27);
		builder.AddComponentParameter(28, "Value", reportDate);
		builder.AddComponentParameter(29, "ValueChanged", EventCallback.Factory.Create<DateOnly>(this, value => { reportDate = value; }));
		builder.AddComponentParameter(30, "ValueExpression", (Expression<Func<DateOnly>>)(() => reportDate));
		builder.CloseComponent();
		builder.CloseElement();
		builder.AddMarkupContent(31, "\n        ");

		builder.OpenElement(32, "label");
		builder.AddContent(33, "Recovery working days ");
		builder.OpenComponent<InputNumber<int>>(34);
		builder.AddComponentParameter(35, "Value", recoveryWorkingDays);
		builder.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { recoveryWorkingDays = value; }));
		builder.AddComponentParameter(37, "ValueExpression", (Expression<Func<int>>)(() => recoveryWorkingDays));
		builder.CloseComponent();
		builder.CloseElement();
		builder.AddMarkupContent(38, "\n        ");

		builder.OpenElement(39, "label");
		builder.AddContent(40, "Near-critical threshold ");
		builder.OpenComponent<InputNumber<int>>(41);
		builder.AddComponentParameter(42, "Value", nearCriticalThreshold);
		builder.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { nearCriticalThreshold = value; }));
		builder.AddComponentParameter(44, "ValueExpression", (Expression<Func<int>>)(() => nearCriticalThreshold));
		builder.CloseComponent();
		builder.CloseElement();
		builder.AddMarkupContent(45, "\n        ");

		builder.OpenElement(46, "label");
		builder.AddAttribute(47, "class", "checkbox");
		builder.OpenComponent<InputCheckbox>(48);
		builder.AddComponentParameter(49, "Value", applyHighPriority);
		builder.AddComponentParameter(50, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { applyHighPriority = value; }));
		builder.AddComponentParameter(51, "ValueExpression", (Expression<Func<bool>>)(() => applyHighPriority));
		builder.CloseComponent();
		builder.AddContent(52, " Apply to high-priority delayed activities");
		builder.CloseElement();
		builder.AddMarkupContent(53, "\n        ");

		builder.OpenElement(54, "label");
		builder.AddAttribute(55, "class", "checkbox");
		builder.OpenComponent<InputCheckbox>(56);
		builder.AddComponentParameter(57, "Value", criticalOnly);
		builder.AddComponentParameter(58, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { criticalOnly = value; }));
		builder.AddComponentParameter(59, "ValueExpression", (Expression<Func<bool>>)(() => criticalOnly));
		builder.CloseComponent();
		builder.AddContent(60, " Focus critical and near-critical only");
		builder.CloseElement();
		builder.AddMarkupContent(61, "\n        ");

		builder.OpenElement(62, "label");
		builder.AddAttribute(63, "class", "checkbox");
		builder.OpenComponent<InputCheckbox>(64);
		builder.AddComponentParameter(65, "Value", includeBaselineWarning);
		builder.AddComponentParameter(66, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { includeBaselineWarning = value; }));
		builder.AddComponentParameter(67, "ValueExpression", (Expression<Func<bool>>)(() => includeBaselineWarning));
		builder.CloseComponent();
		builder.AddContent(68, " Warn when no baseline exists");
		builder.CloseElement();
		builder.AddMarkupContent(69, "\n        ");

		builder.OpenElement(70, "div");
		builder.AddAttribute(71, "class", "form-actions");
		builder.OpenElement(72, "button");
		builder.AddAttribute(73, "type", "button");
		// LoadReportAsync ignores the mouse arguments; the callback awaits it and then re-renders,
		// so the report or error appears once the service call finishes.
		builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadReportAsync));
		builder.AddContent(75, "Run scenario");
		builder.CloseElement();
		builder.AddMarkupContent(76, "\n            ");
		builder.OpenElement(77, "button");
		builder.AddAttribute(78, "type", "button");
		builder.AddAttribute(79, "class", "secondary-button");
		builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAsync));
		builder.AddContent(81, "Reset");
		builder.CloseElement();
		// These closes end form-actions, form-panel and the summary-panel section, leaving the
		// tree balanced before any of the early returns below.
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		if (!string.IsNullOrWhiteSpace(errorMessage))
		{
			builder.OpenElement(82, "p");
			builder.AddAttribute(83, "class", "error-state");
			builder.AddContent(84, errorMessage);
			builder.CloseElement();
		}

		// Returning here is safe because every element opened so far has been closed; nothing from
		// the results area is rendered without a report.
		if (report is null)
		{
			builder.AddMarkupContent(85, "<p class=\"empty-state\">Select a project to run a recovery scenario.</p>");
			return;
		}

		builder.OpenElement(86, "section");
		builder.AddAttribute(87, "class", "metric-grid");

		// Each metric card passes possibly-null dates and the improvement through the text
		// helpers, so missing values show as "n/a" instead of an empty cell.
		builder.OpenElement(88, "article");
		builder.AddAttribute(89, "class", "metric");
		builder.AddMarkupContent(90, "<span>Current finish</span>");
		builder.OpenElement(91, "strong");
		builder.AddContent(92, DateText(report.CurrentCalculatedProjectFinish));
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(93, "\n        ");

		builder.OpenElement(94, "article");
		builder.AddAttribute(95, "class", "metric");
		builder.AddMarkupContent(96, "<span>Scenario finish</span>");
		builder.OpenElement(97, "strong");
		builder.AddContent(98, DateText(report.ScenarioCalculatedProjectFinish));
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(99, "\n        ");

		builder.OpenElement(100, "article");
		builder.AddAttribute(101, "class", "metric");
		builder.AddMarkupContent(102, "<span>Improvement</span>");
		builder.OpenElement(103, "strong");
		builder.AddContent(104, VarianceText(report.WorkingDayImprovement));
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(105, "\n        ");

		builder.OpenElement(106, "article");
		builder.AddAttribute(107, "class", "metric");
		builder.AddMarkupContent(108, "<span>Affected critical</span>");
		builder.OpenElement(109, "strong");
		builder.AddContent(110, report.AffectedCriticalActivityCount);
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(111, "\n        ");

		builder.OpenElement(112, "article");
		builder.AddAttribute(113, "class", "metric");
		builder.AddMarkupContent(114, "<span>Affected near-critical</span>");
		builder.OpenElement(115, "strong");
		builder.AddContent(116, report.AffectedNearCriticalActivityCount);
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(117, "\n        ");

		builder.OpenElement(118, "article");
		builder.AddAttribute(119, "class", "metric");
		builder.AddMarkupContent(120, "<span>Warnings</span>");
		builder.OpenElement(121, "strong");
		builder.AddContent(122, report.WarningCount);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		// The whole warnings section is gated on the Warnings list, but it renders both the
		// per-code summaries and the individual warnings inside it.
		if (report.Warnings.Count > 0)
		{
			builder.OpenElement(123, "section");
			builder.AddAttribute(124, "class", "summary-panel");
			builder.AddMarkupContent(125, "<h2>Warnings</h2>\n            ");
			builder.OpenElement(126, "ul");
			builder.AddAttribute(127, "class", "summary-list");
			foreach (var summary in report.WarningSummaries)
			{
				builder.OpenElement(128, "li");
				builder.OpenElement(129, "span");
				builder.AddContent(130, summary.Code);
				builder.CloseElement();
				builder.OpenElement(131, "strong");
				builder.AddContent(132, summary.Count);
				builder.CloseElement();
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.AddMarkupContent(133, "\n            ");
			builder.OpenElement(134, "ul");
			builder.AddAttribute(135, "class", "summary-list");
			foreach (var warning in report.Warnings)
			{
				builder.OpenElement(136, "li");
				builder.OpenElement(137, "span");
				builder.AddContent(138, warning.Message);
				builder.CloseElement();
				builder.OpenElement(139, "strong");
				builder.AddContent(140, warning.Code);
				builder.CloseElement();
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();
		}

		// The metric grid and warnings section are already closed, so returning here leaves the
		// tree balanced. The metrics stay visible and only the table is replaced by the
		// empty-state message.
		if (report.Rows.Count == 0)
		{
			builder.AddMarkupContent(141, "<p class=\"empty-state\">No activities matched the current recovery assumptions.</p>");
			return;
		}

		builder.OpenElement(142, "table");
		builder.AddAttribute(143, "class", "data-table");
		builder.AddMarkupContent(144, "<thead><tr><th>Activity</th>\n                    <th>Current dates</th>\n                    <th>Scenario dates</th>\n                    <th>Float</th>\n                    <th>Recovery context</th>\n                    <th>Result</th>\n                    <th></th></tr></thead>\n            ");
		builder.OpenElement(145, "tbody");
		// Every row reuses sequences 146 to 189; the table is rebuilt in the report's row order.
		foreach (var row in report.Rows)
		{
			builder.OpenElement(146, "tr");

			builder.OpenElement(147, "td");
			builder.OpenElement(148, "strong");
			builder.AddContent(149, row.ActivityCode);
			builder.CloseElement();
			builder.AddMarkupContent(150, "<br>");
			builder.AddContent(151, row.ActivityName);
			builder.CloseElement();
			builder.AddMarkupContent(152, "\n                        ");

			builder.OpenElement(153, "td");
			// Current planned dates are rendered directly, while scenario dates go through
			// DateText because they may be null.
			builder.AddContent(154, row.CurrentPlannedStart);
			builder.AddMarkupContent(155, "<br>");
			builder.AddContent(156, row.CurrentPlannedFinish);
			builder.CloseElement();
			builder.AddMarkupContent(157, "\n                        ");

			builder.OpenElement(158, "td");
			builder.AddContent(159, DateText(row.ScenarioStart));
			builder.AddMarkupContent(160, "<br>");
			builder.AddContent(161, DateText(row.ScenarioFinish));
			builder.CloseElement();
			builder.AddMarkupContent(162, "\n                        ");

			builder.OpenElement(163, "td");
			builder.AddContent(164, "Current ");
			builder.AddContent(165, FloatText(row.CurrentFloatWorkingDays));
			builder.AddMarkupContent(166, "<br>Scenario ");
			builder.AddContent(167, FloatText(row.ScenarioFloatWorkingDays));
			builder.CloseElement();
			builder.AddMarkupContent(168, "\n                        ");

			builder.OpenElement(169, "td");
			builder.AddContent(170, row.CurrentRecoveryPriorityLabel);
			builder.AddMarkupContent(171, "<br>");
			// Critical wins over near-critical, so a row flagged as both is labelled "Critical".
			builder.AddContent(172, row.IsCurrentlyCritical ? "Critical" : row.IsCurrentlyNearCritical ? "Near critical" : "Non-critical");
			builder.AddMarkupContent(173, "<br>");
			builder.AddContent(174, row.RecoveryApplied ? "Recovery applied" : "No recovery applied");
			builder.CloseElement();
			builder.AddMarkupContent(175, "\n                        ");

			builder.OpenElement(176, "td");
			builder.AddContent(177, row.ImprovesDrivingPath ? "Improves driving path" : "No finish improvement");
			builder.AddMarkupContent(178, "<br>");
			builder.AddContent(179, row.Explanation);
			builder.CloseElement();
			builder.AddMarkupContent(180, "\n                        ");

			builder.OpenElement(181, "td");
			builder.AddAttribute(182, "class", "row-actions");
			builder.OpenElement(183, "a");
			// Relative links resolve against the app's base address; the delay-impact link uses
			// the report's project, not the dropdown field, so it matches the rows shown even if
			// the dropdown has since changed.
			builder.AddAttribute(184, "href", $"activities/{row.ActivityId}/edit");
			builder.AddContent(185, "Edit activity");
			builder.CloseElement();
			builder.AddMarkupContent(186, "\n                            ");
			builder.OpenElement(187, "a");
			builder.AddAttribute(188, "href", $"schedule-delay-impact?projectId={report.ProjectId}");
			builder.AddContent(189, "Delay impact");
			builder.CloseElement();
			builder.CloseElement();

			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseElement();
	}

	/// <summary>
	/// Projects are loaded before any report so the dropdown has options when the preselected
	/// project is shown. The report runs automatically only when a positive projectId arrived in
	/// the query string.
	/// </summary>
	protected override async Task OnInitializedAsync()
	{
		// The "is > 0" pattern is false for null, so a missing, zero or negative query value
		// leaves projectId at 0.
		if (ProjectId is > 0)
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
		// The context is disposed when the method returns; the list is fully materialized first,
		// so the disposed context is never used for rendering.
		await using var db = await DbFactory.CreateDbContextAsync();
		// Archived projects are excluded and the rest are sorted by project number, which is the
		// order the options appear in.
		projects = await db.Projects
			.Where(project => !project.IsArchived)
			.OrderBy(project => project.ProjectNumber)
			.ToListAsync();
	}

	/// <summary>
	/// Builds the request from the current form fields and stores the service's report, or the
	/// failure message, for the next render.
	/// </summary>
	private async Task LoadReportAsync()
	{
		// Clearing both values first means a failed run never leaves an earlier report on screen
		// beside the new error.
		errorMessage = null;
		report = null;

		try
		{
			// The missing-project case throws the same exception type the catch handles, so it is
			// shown through the same error path as service failures.
			if (projectId <= 0)
			{
				throw new InvalidOperationException("Select a project before running the recovery scenario.");
			}

			report = await ScenarioService.GetReportAsync(new ScheduleRecoveryScenarioRequest
			{
				ProjectId = projectId,
				ReportDate = reportDate,
				RecoveryWorkingDays = recoveryWorkingDays,
				NearCriticalThresholdWorkingDays = nearCriticalThreshold,
				ApplyToHighPriorityDelayedActivities = applyHighPriority,
				ApplyOnlyToCriticalAndNearCriticalActivities = criticalOnly,
				IncludeBaselineWarning = includeBaselineWarning
			});
		}
		catch (InvalidOperationException exception)
		{
			// Only InvalidOperationException is turned into an on-page message; any other
			// exception type is not caught here and propagates to the caller.
			errorMessage = exception.Message;
		}
	}

	/// <summary>
	/// Restores every input to its initial default and clears the report and error. The project
	/// list is not reloaded and no report runs, so the page returns to the "Select a project"
	/// state.
	/// </summary>
	private async Task ResetAsync()
	{
		projectId = 0;
		// Clearing the parameter as well keeps it from disagreeing with projectId.
		ProjectId = null;
		reportDate = DateOnly.FromDateTime(DateTime.Today);
		recoveryWorkingDays = 1;
		nearCriticalThreshold = 2;
		applyHighPriority = true;
		criticalOnly = true;
		includeBaselineWarning = false;
		report = null;
		errorMessage = null;
		// The method has no asynchronous work; awaiting a completed task lets it keep the
		// Task-returning shape used by the button callback.
		await Task.CompletedTask;
	}

	/// <summary>
	/// Uses DateOnly's default formatting, so the text follows the current culture; null becomes
	/// "n/a".
	/// </summary>
	private static string DateText(DateOnly? date)
	{
		return date?.ToString() ?? "n/a";
	}

	/// <summary>
	/// For example, 3 gives "3 working day(s)" and null gives "n/a"; negative float keeps its minus
	/// sign, as in "-2 working day(s)".
	/// </summary>
	private static string FloatText(int? value)
	{
		return value.HasValue ? $"{value.Value} working day(s)" : "n/a";
	}

	/// <summary>
	/// Each branch produces the same shape of text. For example, 4 gives "4 working day(s)", -3
	/// gives "-3 working day(s)", 0 gives "0 working day(s)" and null gives "n/a".
	/// </summary>
	private static string VarianceText(int? value)
	{
		return value.HasValue
			? value.Value > 0
				? $"{value.Value} working day(s)"
				: value.Value < 0
					? $"{value.Value} working day(s)"
					: "0 working day(s)"
			: "n/a";
	}

	/// <summary>
	/// Applied to the component class so it renders in interactive server mode, which lets the
	/// button and input callbacks run on the server and trigger re-renders.
	/// </summary>
	private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
	{
		public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
	}
}
