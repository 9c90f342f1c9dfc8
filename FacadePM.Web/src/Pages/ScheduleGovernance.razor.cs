/*
 * Renders a read-only schedule governance dashboard for one project, where the user picks a
 * project and a stale-pending threshold and then loads the report. On initialization the optional
 * projectId query value seeds the selector, non-archived projects are read through a short-lived
 * DbContext, and the report loads at once when a project is already chosen. After that, only the
 * Load button reloads it. LoadReportAsync asks ScheduleGovernanceDashboardService for the report
 * and copies its summary and CSV text into editable fields. BuildRenderTree draws filters,
 * metrics, activity dates, risks, warnings, guardrails, the review pack and the event table from
 * that report, and static helpers turn nullable values into display text, with "n/a" for missing
 * ones.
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
/// Served at /schedule-governance with interactive server rendering, so the button and input
/// callbacks below run on the server, and each one re-renders the component.
/// </summary>
[Route("/schedule-governance")]
[InteractiveServerRenderMode]
public class ScheduleGovernance : ComponentBase
{
    /// <summary>
    /// Bound from the projectId query string. OnInitializedAsync copies it into the projectId field
    /// once, and only when it is above zero, so null, zero and negative values leave the selector
    /// on its placeholder.
    /// </summary>
    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }

    /// <summary>
    /// A factory rather than one context, so each load opens and disposes its own DbContext instead
    /// of holding one for the life of the interactive component.
    /// </summary>
    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    /// <summary>
    /// Produces the whole report and its summary and CSV text. This component only displays what
    /// the service returns and never writes schedule data itself.
    /// </summary>
    [Inject]
    private ScheduleGovernanceDashboardService GovernanceService { get; set; } = default!;

    /// <summary>
    /// Non-archived projects for the selector, ordered by project number. It starts empty, so any
    /// render before LoadProjectsAsync finishes shows only the placeholder option.
    /// </summary>
    private List<Project> projects = new();
    /// <summary>
    /// Null when nothing has been loaded, while a load is in progress, or after a failed load.
    /// BuildRenderTree stops after the filters and the error message whenever it is null.
    /// </summary>
    private ScheduleGovernanceDashboardReport? report;
    /// <summary>
    /// Selected project id bound to the selector. A value of 0 means none, which matches the
    /// placeholder option's value, and LoadReportAsync refuses to load for 0 or below.
    /// </summary>
    private int projectId;
    /// <summary>
    /// Passed unchanged to the service on each load. It defaults to 7, and the number input accepts
    /// any int, so zero or negative values reach the service unchecked.
    /// </summary>
    private int stalePendingThresholdDays = 7;
    /// <summary>
    /// Set only from an InvalidOperationException message in LoadReportAsync and cleared at the
    /// start of every load.
    /// </summary>
    private string? errorMessage;
    /// <summary>
    /// Both text fields are cleared at the start of each load and filled from the report on
    /// success. Edits in the text areas change only these fields, and nothing in this component
    /// saves them.
    /// </summary>
    private string summaryText = string.Empty;
    private string csvText = string.Empty;

    /// <summary>
    /// Builds the markup by hand with RenderTreeBuilder. Each sequence number is a constant tied to
    /// one position in the code, and loop bodies reuse the same numbers on every iteration.
    /// Blazor's diff matches frames by these numbers, so a new element needs its own unused number
    /// rather than renumbering the existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the browser document title from its child content, so the title stays in
        // step with the page.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Schedule Governance")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<header class=\"page-header\"><div><h1>Schedule Governance</h1>\n        <p>Read-only approval, apply, reversal, and governance audit review.</p></div></header>\n\n");

        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "class", "summary-panel");
        builder.AddMarkupContent(7, "<h2>Report filters</h2>\n    ");
        builder.AddMarkupContent(8, "<p class=\"empty-state\">This dashboard does not approve, reject, apply, reverse, or mutate schedule data.</p>\n    ");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "form-panel");

        builder.OpenElement(11, "label");
        builder.AddContent(12, "Project ");
        // Two-way binding written out by hand. Value supplies the current id, ValueChanged stores
        // the pick, and ValueExpression identifies the bound field for the input. Picking a
        // project only changes projectId; the report stays as it is until the button is clicked.
        builder.OpenComponent<InputSelect<int>>(13);
        builder.AddComponentParameter(14, "Value", projectId);
        builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { projectId = value; }));
        builder.AddComponentParameter(16, "ValueExpression", (Expression<Func<int>>)(() => projectId));
        builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(options =>
        {
            // The placeholder's value 0 is the sentinel that LoadReportAsync rejects with an error
            // message.
            options.AddMarkupContent(18, "<option value=\"0\">Select project</option>");
            foreach (var project in projects)
            {
                options.OpenElement(19, "option");
                // The option value is the project's Id, which InputSelect<int> parses back into an
                // int when the user picks it.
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
        builder.AddContent(26, "Stale pending threshold (days) ");
        // Bound the same way as the selector. The entered value is stored as typed and is used
        // only on the next load.
        builder.OpenComponent<InputNumber<int>>(27);
        builder.AddComponentParameter(28, "Value", stalePendingThresholdDays);
        builder.AddComponentParameter(29, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { stalePendingThresholdDays = value; }));
        builder.AddComponentParameter(30, "ValueExpression", (Expression<Func<int>>)(() => stalePendingThresholdDays));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n        ");

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "form-actions");
        builder.OpenElement(34, "button");
        builder.AddAttribute(35, "type", "button");
        // Runs LoadReportAsync directly. The component renders once after the synchronous part,
        // showing the cleared state, and again when the task completes, showing either the new
        // report or the error message.
        builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadReportAsync));
        builder.AddContent(37, "Load governance report");
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n            ");
        builder.AddMarkupContent(39, "<a class=\"secondary-button\" href=\"schedule-change-approvals\">Change approvals</a>\n            ");
        builder.AddMarkupContent(40, "<a class=\"secondary-button\" href=\"schedule-change-history\">Change history</a>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Shown above the report area. A null or whitespace-only message renders nothing, so a
        // successful load, which clears the message, removes the previous error.
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(41, "p");
            builder.AddAttribute(42, "class", "error-state");
            builder.AddContent(43, errorMessage);
            builder.CloseElement();
        }

        // Without a report, the page ends here after the filters, the optional error and this
        // hint. The metric, activity, guardrail, review pack and event sections all need a loaded
        // report.
        if (report is null)
        {
            builder.AddMarkupContent(44, "<p class=\"empty-state\">Select a project to review schedule governance status.</p>");
            return;
        }

        builder.OpenElement(45, "section");
        builder.AddAttribute(46, "class", "summary-panel");
        builder.AddMarkupContent(47, "<h2>Read-only notice</h2>\n        ");
        builder.OpenElement(48, "p");
        builder.AddAttribute(49, "class", "empty-state");
        // The service supplies the read-only wording, so this panel shows whatever note comes back
        // with the report.
        builder.AddContent(50, report.ReadOnlyNote);
        builder.CloseElement();
        builder.CloseElement();

        // One article per counter, each taken straight from the report with no arithmetic here.
        builder.OpenElement(51, "section");
        builder.AddAttribute(52, "class", "metric-grid");
        builder.OpenElement(53, "article");
        builder.AddAttribute(54, "class", "metric");
        builder.AddMarkupContent(55, "<span>Pending review</span>");
        builder.OpenElement(56, "strong");
        builder.AddContent(57, report.PendingReviewCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(58, "\n        ");
        builder.OpenElement(59, "article");
        builder.AddAttribute(60, "class", "metric");
        builder.AddMarkupContent(61, "<span>Approved not applied</span>");
        builder.OpenElement(62, "strong");
        builder.AddContent(63, report.ApprovedNotAppliedCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(64, "\n        ");
        builder.OpenElement(65, "article");
        builder.AddAttribute(66, "class", "metric");
        builder.AddMarkupContent(67, "<span>Applied approvals</span>");
        builder.OpenElement(68, "strong");
        builder.AddContent(69, report.AppliedApprovalCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(70, "\n        ");
        builder.OpenElement(71, "article");
        builder.AddAttribute(72, "class", "metric");
        builder.AddMarkupContent(73, "<span>Rejected</span>");
        builder.OpenElement(74, "strong");
        builder.AddContent(75, report.RejectedCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(76, "\n        ");
        builder.OpenElement(77, "article");
        builder.AddAttribute(78, "class", "metric");
        builder.AddMarkupContent(79, "<span>Superseded</span>");
        builder.OpenElement(80, "strong");
        builder.AddContent(81, report.SupersededCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(82, "\n        ");
        builder.OpenElement(83, "article");
        builder.AddAttribute(84, "class", "metric");
        builder.AddMarkupContent(85, "<span>Apply audits</span>");
        builder.OpenElement(86, "strong");
        builder.AddContent(87, report.ControlledApplyAuditCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(88, "\n        ");
        builder.OpenElement(89, "article");
        builder.AddAttribute(90, "class", "metric");
        builder.AddMarkupContent(91, "<span>Reversal audits</span>");
        builder.OpenElement(92, "strong");
        builder.AddContent(93, report.ReversalAuditCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(94, "\n        ");
        builder.OpenElement(95, "article");
        builder.AddAttribute(96, "class", "metric");
        builder.AddMarkupContent(97, "<span>Reversed applies</span>");
        builder.OpenElement(98, "strong");
        builder.AddContent(99, report.ReversedApplyOperationCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(100, "\n        ");
        builder.OpenElement(101, "article");
        builder.AddAttribute(102, "class", "metric");
        builder.AddMarkupContent(103, "<span>Stale pending</span>");
        builder.OpenElement(104, "strong");
        builder.AddContent(105, report.StalePendingApprovalCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(106, "\n        ");
        builder.OpenElement(107, "article");
        builder.AddAttribute(108, "class", "metric");
        builder.AddMarkupContent(109, "<span>Warnings</span>");
        builder.OpenElement(110, "strong");
        builder.AddContent(111, report.WarningCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(112, "\n        ");
        builder.OpenElement(113, "article");
        builder.AddAttribute(114, "class", "metric");
        // The blocking and warning guardrail counts appear both here and in the Guardrails section
        // below, so both places show the same numbers.
        builder.AddMarkupContent(115, "<span>Guardrail blocking</span>");
        builder.OpenElement(116, "strong");
        builder.AddContent(117, report.GuardrailBlockingCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(118, "\n        ");
        builder.OpenElement(119, "article");
        builder.AddAttribute(120, "class", "metric");
        builder.AddMarkupContent(121, "<span>Guardrail warnings</span>");
        builder.OpenElement(122, "strong");
        builder.AddContent(123, report.GuardrailWarningCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(124, "section");
        builder.AddAttribute(125, "class", "summary-panel");
        builder.AddMarkupContent(126, "<h2>Latest activity</h2>\n        ");
        builder.OpenElement(127, "ul");
        builder.AddAttribute(128, "class", "summary-list");
        builder.OpenElement(129, "li");
        builder.AddMarkupContent(130, "<span>Latest approval</span>");
        builder.OpenElement(131, "strong");
        // DateTimeText shows "n/a" when the report has no date for that kind of event.
        builder.AddContent(132, DateTimeText(report.LatestApprovalDate));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(133, "\n            ");
        builder.OpenElement(134, "li");
        builder.AddMarkupContent(135, "<span>Latest apply</span>");
        builder.OpenElement(136, "strong");
        builder.AddContent(137, DateTimeText(report.LatestApplyDate));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(138, "\n            ");
        builder.OpenElement(139, "li");
        builder.AddMarkupContent(140, "<span>Latest reversal</span>");
        builder.OpenElement(141, "strong");
        builder.AddContent(142, DateTimeText(report.LatestReversalDate));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(143, "\n            ");
        builder.OpenElement(144, "li");
        builder.AddMarkupContent(145, "<span>Generated UTC</span>");
        builder.OpenElement(146, "strong");
        // Uses the same fixed pattern as the event rows, so generation time and event times read
        // alike.
        builder.AddContent(147, report.GeneratedAtUtc.ToString("yyyy-MM-dd HH:mm:ss"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(148, "section");
        builder.AddAttribute(149, "class", "summary-panel");
        builder.AddMarkupContent(150, "<h2>Governance risks</h2>\n        ");
        builder.OpenElement(151, "ul");
        builder.AddAttribute(152, "class", "summary-list");
        // One list item per indicator, with label and detail stacked by a line break. The count is
        // followed by a space and the severity, so a count of 3 shows as "3" and then the severity
        // text. With no indicators the list is simply empty.
        foreach (var indicator in report.RiskIndicators)
        {
            builder.OpenElement(153, "li");
            builder.OpenElement(154, "span");
            builder.AddContent(155, indicator.Label);
            builder.AddMarkupContent(156, "<br>");
            builder.AddContent(157, indicator.Detail);
            builder.CloseElement();
            builder.OpenElement(158, "strong");
            builder.AddContent(159, indicator.Count);
            builder.AddContent(160, " ");
            builder.AddContent(161, indicator.Severity);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The Warnings panel is left out entirely when the report has none, rather than showing an
        // empty list.
        if (report.Warnings.Count > 0)
        {
            builder.OpenElement(162, "section");
            builder.AddAttribute(163, "class", "summary-panel");
            builder.AddMarkupContent(164, "<h2>Warnings</h2>\n            ");
            builder.OpenElement(165, "ul");
            builder.AddAttribute(166, "class", "summary-list");
            foreach (var warning in report.Warnings)
            {
                builder.OpenElement(167, "li");
                builder.OpenElement(168, "span");
                builder.AddContent(169, warning.Message);
                builder.CloseElement();
                builder.OpenElement(170, "strong");
                builder.AddContent(171, warning.Code);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(172, "section");
        builder.AddAttribute(173, "class", "summary-panel");
        builder.AddMarkupContent(174, "<h2>Guardrails</h2>\n        ");
        builder.OpenElement(175, "ul");
        builder.AddAttribute(176, "class", "summary-list");
        builder.OpenElement(177, "li");
        builder.AddMarkupContent(178, "<span>Info</span>");
        builder.OpenElement(179, "strong");
        builder.AddContent(180, report.GuardrailInfoCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(181, "\n            ");
        builder.OpenElement(182, "li");
        builder.AddMarkupContent(183, "<span>Warning</span>");
        builder.OpenElement(184, "strong");
        builder.AddContent(185, report.GuardrailWarningCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(186, "\n            ");
        builder.OpenElement(187, "li");
        builder.AddMarkupContent(188, "<span>Blocking</span>");
        builder.OpenElement(189, "strong");
        builder.AddContent(190, report.GuardrailBlockingCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(191, "\n        ");
        builder.OpenElement(192, "div");
        builder.AddAttribute(193, "class", "form-actions");
        builder.OpenElement(194, "a");
        builder.AddAttribute(195, "class", "secondary-button");
        // Built from the projectId field, which is the current selector value. Changing the
        // selector without reloading already changes this link's target.
        builder.AddAttribute(196, "href", $"schedule-governance-guardrails?projectId={projectId}");
        builder.AddContent(197, "Open guardrail review");
        builder.CloseElement();
        builder.CloseElement();
        // The guardrail table appears only when there is at least one guardrail; otherwise only
        // the counts and the link show.
        if (report.Guardrails.Count > 0)
        {
            builder.OpenElement(198, "table");
            builder.AddAttribute(199, "class", "data-table");
            builder.AddMarkupContent(200, "<thead><tr><th>Severity</th>\n                        <th>Area</th>\n                        <th>Issue</th>\n                        <th>Links</th>\n                        <th>Action</th></tr></thead>\n                ");
            builder.OpenElement(201, "tbody");
            foreach (var guardrail in report.Guardrails)
            {
                builder.OpenElement(202, "tr");
                builder.OpenElement(203, "td");
                builder.AddContent(204, guardrail.Severity);
                builder.AddMarkupContent(205, "<br>");
                builder.AddContent(206, guardrail.Code);
                builder.CloseElement();
                builder.AddMarkupContent(207, "\n                            ");
                builder.OpenElement(208, "td");
                builder.AddContent(209, guardrail.Area);
                builder.CloseElement();
                builder.AddMarkupContent(210, "\n                            ");
                builder.OpenElement(211, "td");
                builder.AddContent(212, guardrail.Message);
                builder.CloseElement();
                builder.AddMarkupContent(213, "\n                            ");
                builder.OpenElement(214, "td");
                builder.AddContent(215, "Approval ");
                builder.AddContent(216, IdText(guardrail.ApprovalRecordId));
                builder.AddMarkupContent(217, "<br>Apply ");
                builder.AddContent(218, IdText(guardrail.ApplyAuditId));
                builder.AddMarkupContent(219, "<br>Reversal ");
                builder.AddContent(220, IdText(guardrail.ReversalAuditId));
                builder.AddMarkupContent(221, "<br>Activity ");
                // Prefers the activity number. When that is null, it falls back to the id text, so
                // ActivityNumber null and ActivityId 42 show "42", and both null show "n/a".
                builder.AddContent(222, guardrail.ActivityNumber ?? IdText(guardrail.ActivityId));
                builder.CloseElement();
                builder.AddMarkupContent(223, "\n                            ");
                builder.OpenElement(224, "td");
                builder.AddContent(225, guardrail.RecommendedAction);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(226, "section");
        builder.AddAttribute(227, "class", "summary-panel");
        builder.AddMarkupContent(228, "<h2>Review pack</h2>\n        ");
        builder.OpenElement(229, "div");
        builder.AddAttribute(230, "class", "form-panel");
        builder.OpenElement(231, "label");
        builder.AddContent(232, "Summary text ");
        // InputTextArea has no rows parameter, so "rows" is captured into its additional
        // attributes and rendered onto the textarea element.
        builder.OpenComponent<InputTextArea>(233);
        builder.AddComponentParameter(234, "rows", "12");
        builder.AddComponentParameter(235, "Value", summaryText);
        builder.AddComponentParameter(236, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { summaryText = value; }));
        builder.AddComponentParameter(237, "ValueExpression", (Expression<Func<string>>)(() => summaryText));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(238, "\n            ");
        builder.OpenElement(239, "label");
        builder.AddContent(240, "CSV event rows ");
        builder.OpenComponent<InputTextArea>(241);
        builder.AddComponentParameter(242, "rows", "12");
        builder.AddComponentParameter(243, "Value", csvText);
        builder.AddComponentParameter(244, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { csvText = value; }));
        builder.AddComponentParameter(245, "ValueExpression", (Expression<Func<string>>)(() => csvText));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(246, "section");
        builder.AddAttribute(247, "class", "summary-panel");
        builder.AddMarkupContent(248, "<h2>Governance events</h2>");
        // An empty event list shows a message instead of a table with only headers.
        if (report.Rows.Count == 0)
        {
            builder.AddMarkupContent(249, "<p class=\"empty-state\">No governance events found for this project.</p>");
        }
        else
        {
            builder.OpenElement(250, "table");
            builder.AddAttribute(251, "class", "data-table");
            builder.AddMarkupContent(252, "<thead><tr><th>Event</th>\n                        <th>Status</th>\n                        <th>Finish</th>\n                        <th>Counts</th>\n                        <th>Links</th>\n                        <th>Notes</th></tr></thead>\n                ");
            builder.OpenElement(253, "tbody");
            foreach (var row in report.Rows)
            {
                builder.OpenElement(254, "tr");
                builder.OpenElement(255, "td");
                builder.OpenElement(256, "strong");
                builder.AddContent(257, row.EventType);
                builder.CloseElement();
                builder.AddMarkupContent(258, "<br>");
                // Event times are formatted from the row's UTC value without any conversion.
                builder.AddContent(259, row.EventDateUtc.ToString("yyyy-MM-dd HH:mm:ss"));
                builder.CloseElement();
                builder.AddMarkupContent(260, "\n                            ");
                builder.OpenElement(261, "td");
                builder.AddContent(262, row.Status);
                builder.CloseElement();
                builder.AddMarkupContent(263, "\n                            ");
                builder.OpenElement(264, "td");
                builder.AddContent(265, "Current ");
                builder.AddContent(266, DateText(row.CurrentFinishDate));
                builder.AddMarkupContent(267, "<br>Proposed ");
                builder.AddContent(268, DateText(row.ProposedFinishDate));
                builder.AddMarkupContent(269, "<br>");
                // MovementText labels the improvement; for example, 3 shows "+3 working day(s)"
                // and a missing value shows "n/a".
                builder.AddContent(270, MovementText(row.WorkingDayImprovement));
                builder.CloseElement();
                builder.AddMarkupContent(271, "\n                            ");
                builder.OpenElement(272, "td");
                builder.AddContent(273, "Affected ");
                builder.AddContent(274, row.AffectedActivityCount);
                builder.AddMarkupContent(275, "<br>Warnings ");
                builder.AddContent(276, row.WarningCount);
                builder.CloseElement();
                builder.AddMarkupContent(277, "\n                            ");
                builder.OpenElement(278, "td");
                builder.AddContent(279, "Approval ");
                builder.AddContent(280, IdText(row.ApprovalRecordId));
                builder.AddMarkupContent(281, "<br>Apply ");
                builder.AddContent(282, IdText(row.ApplyAuditId));
                builder.AddMarkupContent(283, "<br>Reversal ");
                builder.AddContent(284, IdText(row.ReversalAuditId));
                builder.CloseElement();
                builder.AddMarkupContent(285, "\n                            ");
                builder.OpenElement(286, "td");
                // Null, empty or whitespace-only notes all show "No notes.".
                builder.AddContent(287, string.IsNullOrWhiteSpace(row.Notes) ? "No notes." : row.Notes);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// The order matters: the query id is copied first, projects load next so the selector has
    /// options, and the report loads last only when an id above zero was given. Any exception from
    /// LoadProjectsAsync is not caught here.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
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

    /// <summary>
    /// Reads only non-archived projects, sorted by project number, and replaces the whole list. The
    /// context is disposed as soon as the list is materialized.
    /// </summary>
    private async Task LoadProjectsAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        projects = await db.Projects
            .Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ToListAsync();
    }

    /// <summary>
    /// State is reset before anything else, so a failed or rejected load never leaves the previous
    /// project's report, summary or CSV text on screen.
    /// </summary>
    private async Task LoadReportAsync()
    {
        errorMessage = null;
        report = null;
        summaryText = string.Empty;
        csvText = string.Empty;

        try
        {
            // Throwing here reuses the catch below, so a missing selection shows up as the same
            // kind of error message as a failure from the service.
            if (projectId <= 0)
            {
                throw new InvalidOperationException("Select a project before loading schedule governance.");
            }

            // Passes null as the second argument and the threshold as entered. The summary and CSV
            // fields are filled only after the call returns.
            report = await GovernanceService.GetReportAsync(projectId, null, stalePendingThresholdDays);
            summaryText = report.SummaryText;
            csvText = report.CsvText;
        }
        catch (InvalidOperationException exception)
        {
            errorMessage = exception.Message;
        }
    }

    /// <summary>
    /// A null date becomes "n/a"; otherwise DateOnly's default ToString is used, which follows the
    /// current culture's short date format.
    /// </summary>
    private static string DateText(DateOnly? date)
    {
        return date?.ToString() ?? "n/a";
    }

    /// <summary>
    /// A null value becomes "n/a"; otherwise the value is shown as year-month-day and 24-hour time
    /// to the second.
    /// </summary>
    private static string DateTimeText(DateTime? date)
    {
        return date?.ToString("yyyy-MM-dd HH:mm:ss") ?? "n/a";
    }

    /// <summary>
    /// Used for every approval, apply, reversal and activity id link, so each missing link reads
    /// "n/a"; for example, 15 shows "15".
    /// </summary>
    private static string IdText(int? value)
    {
        return value?.ToString() ?? "n/a";
    }

    /// <summary>
    /// Only positive values get an explicit plus sign. For example, 3 becomes "+3 working day(s)",
    /// -2 becomes "-2 working day(s)", 0 becomes "0 working day(s)", and null becomes "n/a".
    /// </summary>
    private static string MovementText(int? value)
    {
        return value switch
        {
            null => "n/a",
            > 0 => $"+{value.Value} working day(s)",
            < 0 => $"{value.Value} working day(s)",
            _ => "0 working day(s)"
        };
    }

    /// <summary>
    /// RenderModeAttribute exposes an abstract Mode, and this subclass returns InteractiveServer,
    /// so wherever it is applied the component gets the interactive server render mode.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
