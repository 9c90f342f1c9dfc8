/*
 * Interactive server-side page that lets a user pick a project, one of its progress claims and a
 * report date, then shows the generated claim report as metric cards, tables and copyable text
 * blocks. The render tree is built by hand from the private fields below, and Blazor re-runs
 * BuildRenderTree after each event handler finishes, so the handlers only change fields and never
 * render anything themselves. Projects come straight from the database once at startup, while
 * claim lists and reports come from the injected report service. Choosing a project clears the
 * claim and report before its claims are fetched, and a non-blank error message hides the report
 * sections entirely.
 */
using System.Linq.Expressions;
using FacadePM.Application.Reporting;
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

/// <summary>
/// The nested InteractiveServerMode attribute sets the render mode to InteractiveServer; without an
/// interactive mode the select, date and button callbacks would not reach this component.
/// </summary>
[Route("/progress-claim-report")]
[InteractiveServerMode]
public class ProgressClaimReport : ComponentBase
{
    /// <summary>
    /// Used only in OnInitializedAsync, which creates and disposes its own short-lived context
    /// rather than holding one for the component's lifetime.
    /// </summary>
    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    /// <summary>
    /// Supplies both the claim list for the second dropdown and the finished report.
    /// </summary>
    [Inject]
    private ProgressClaimReportService ReportService { get; set; } = default!;

    /// <summary>
    /// Stays empty until OnInitializedAsync completes, so the first render shows only the "Select
    /// project" placeholder.
    /// </summary>
    private List<Project> projects = new();
    /// <summary>
    /// Empty until a project is chosen, and emptied again by ResetAsync.
    /// </summary>
    private IReadOnlyList<ProgressClaimSelectorRow> claims = Array.Empty<ProgressClaimSelectorRow>();
    /// <summary>
    /// Fully qualified because this component class has the same name as the report type. Null
    /// means no report has been generated since the last project change or reset, which selects the
    /// empty-state message.
    /// </summary>
    private FacadePM.Application.Reporting.ProgressClaimReport? report;
    /// <summary>
    /// Defaults to today's date on the server, taken from DateTime.Today; ResetAsync restores the
    /// same default.
    /// </summary>
    private DateOnly reportDate = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// When this holds non-blank text the render stops after showing it, even if a report from an
    /// earlier run is still stored.
    /// </summary>
    private string? errorMessage;
    /// <summary>
    /// Zero means nothing is selected; it matches the value "0" of each dropdown's placeholder
    /// option, and GenerateAsync turns it into a null filter value.
    /// </summary>
    private int selectedProjectId;
    private int selectedClaimId;

    /// <summary>
    /// Sequence numbers are fixed literals tied to their source position so the diffing can match
    /// frames between renders; the loops reuse the same numbers on every iteration. Any new frame
    /// needs its own literal rather than one computed at run time.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Progress Claim Report")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<header class=\"page-header\"><div><h1>Progress claim report</h1>\n        <p>Read-only claim output generated from existing commercial metadata.</p></div></header>\n\n");

        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "class", "summary-panel");
        builder.AddMarkupContent(7, "<h2>Report filters</h2>\n    ");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "form-panel");

        builder.OpenElement(10, "label");
        builder.AddMarkupContent(11, "Project\n            ");
        builder.OpenComponent<InputSelect<int>>(12);
        builder.AddAttribute(13, "Value", selectedProjectId);
        // The handler awaits ProjectChangedAsync, so the claim list is already replaced when the
        // re-render that follows the callback runs.
        builder.AddAttribute(14, "ValueChanged", EventCallback.Factory.Create<int>(this, async value =>
        {
            selectedProjectId = value;
            await ProjectChangedAsync();
        }));
        // Input components need ValueExpression to identify the bound field; it must point at the
        // same field that Value and ValueChanged use.
        builder.AddAttribute(15, "ValueExpression", (Expression<Func<int>>)(() => selectedProjectId));
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(options =>
        {
            // Placeholder value 0 binds back to selectedProjectId as "no project".
            options.AddMarkupContent(17, "<option value=\"0\">Select project</option>");
            foreach (var project in projects)
            {
                options.OpenElement(18, "option");
                // The numeric Id is written as the option value and parsed back into an int by
                // InputSelect<int> when the user picks it.
                options.AddAttribute(19, "value", project.Id);
                options.AddContent(20, project.ProjectNumber);
                options.AddContent(21, " - ");
                options.AddContent(22, project.Name);
                options.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n        ");

        builder.OpenElement(24, "label");
        builder.AddMarkupContent(25, "Progress claim\n            ");
        builder.OpenComponent<InputSelect<int>>(26);
        builder.AddAttribute(27, "Value", selectedClaimId);
        // Picking a claim only stores its id; the report is not regenerated until the Generate
        // button is pressed.
        builder.AddAttribute(28, "ValueChanged", EventCallback.Factory.Create<int>(this, value => selectedClaimId = value));
        builder.AddAttribute(29, "ValueExpression", (Expression<Func<int>>)(() => selectedClaimId));
        builder.AddAttribute(30, "ChildContent", (RenderFragment)(options =>
        {
            options.AddMarkupContent(31, "<option value=\"0\">Select claim</option>");
            foreach (var claim in claims)
            {
                options.OpenElement(32, "option");
                options.AddAttribute(33, "value", claim.Id);
                options.AddContent(34, claim.ClaimNumber);
                options.AddContent(35, " - ");
                // ClaimDate is written with its default string form in the current culture.
                options.AddContent(36, claim.ClaimDate);
                options.AddContent(37, " (");
                options.AddContent(38, claim.Status);
                options.AddContent(39, ")");
                options.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n        ");

        builder.OpenElement(41, "label");
        builder.AddContent(42, "Report date ");
        // Changing the date only updates reportDate; it reaches the service on the next Generate.
        builder.OpenComponent<InputDate<DateOnly>>(43);
        builder.AddAttribute(44, "Value", reportDate);
        builder.AddAttribute(45, "ValueChanged", EventCallback.Factory.Create<DateOnly>(this, value => reportDate = value));
        builder.AddAttribute(46, "ValueExpression", (Expression<Func<DateOnly>>)(() => reportDate));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n        ");

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "form-actions");
        builder.OpenElement(50, "button");
        builder.AddAttribute(51, "type", "button");
        // The EventCallback is bound to this component, so a re-render follows once GenerateAsync
        // finishes and the new report or error appears.
        builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateAsync));
        builder.AddContent(53, "Generate report");
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n            ");
        builder.OpenElement(55, "button");
        builder.AddAttribute(56, "type", "button");
        builder.AddAttribute(57, "class", "secondary-button");
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAsync));
        builder.AddContent(59, "Reset");
        builder.CloseElement();
        // These three closes end the form-actions div, the form-panel div and the filter section,
        // in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Errors take priority over the report; the early return skips every report section, so a
        // stale report is not shown beside a failure message.
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(60, "p");
            builder.AddAttribute(61, "class", "validation-summary");
            builder.AddContent(62, errorMessage);
            builder.CloseElement();
            return;
        }

        // Reached when no error is set and no report exists yet, for example on first load or
        // right after a project change.
        if (report is null)
        {
            builder.AddMarkupContent(63, "<p class=\"empty-state\">Select a project and progress claim to generate the report.</p>");
            return;
        }

        builder.OpenElement(64, "section");
        builder.AddAttribute(65, "class", "metric-grid");
        builder.OpenElement(66, "article");
        builder.AddAttribute(67, "class", "metric");
        builder.AddMarkupContent(68, "<span>Lines</span>");
        builder.OpenElement(69, "strong");
        builder.AddContent(70, report.Summary.ClaimLineCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(71, "\n        ");
        builder.OpenElement(72, "article");
        builder.AddAttribute(73, "class", "metric");
        builder.AddMarkupContent(74, "<span>Current claim</span>");
        builder.OpenElement(75, "strong");
        // "C0" formats as currency in the current culture with no decimals, so 12345.67 would show
        // as $12,346 under en-US.
        builder.AddContent(76, report.Summary.CurrentClaimAmount.ToString("C0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(77, "\n        ");
        builder.OpenElement(78, "article");
        builder.AddAttribute(79, "class", "metric");
        builder.AddMarkupContent(80, "<span>Total claimed</span>");
        builder.OpenElement(81, "strong");
        builder.AddContent(82, report.Summary.TotalClaimedAmount.ToString("C0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(83, "\n        ");
        builder.OpenElement(84, "article");
        builder.AddAttribute(85, "class", "metric");
        builder.AddMarkupContent(86, "<span>Warnings</span>");
        builder.OpenElement(87, "strong");
        // Counts the report's warning list, the same list the warnings table below shows.
        builder.AddContent(88, report.Warnings.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(89, "section");
        builder.AddAttribute(90, "class", "summary-panel");
        builder.AddMarkupContent(91, "<h2>Claim header</h2>\n        ");
        builder.OpenElement(92, "table");
        builder.AddAttribute(93, "class", "data-table");
        builder.OpenElement(94, "tbody");
        builder.OpenElement(95, "tr");
        builder.AddMarkupContent(96, "<th>Project</th>");
        builder.OpenElement(97, "td");
        builder.AddContent(98, report.Header.ProjectNumber);
        builder.AddContent(99, " - ");
        builder.AddContent(100, report.Header.ProjectName);
        builder.CloseElement();
        builder.AddMarkupContent(101, "<th>Claim</th>");
        builder.OpenElement(102, "td");
        builder.AddContent(103, report.Header.ClaimNumber);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(104, "\n                ");
        builder.OpenElement(105, "tr");
        builder.AddMarkupContent(106, "<th>Client</th>");
        builder.OpenElement(107, "td");
        builder.AddContent(108, report.Header.ClientName);
        builder.CloseElement();
        builder.AddMarkupContent(109, "<th>Status</th>");
        builder.OpenElement(110, "td");
        builder.AddContent(111, report.Header.ClaimStatus);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(112, "\n                ");
        builder.OpenElement(113, "tr");
        builder.AddMarkupContent(114, "<th>Location</th>");
        builder.OpenElement(115, "td");
        builder.AddContent(116, report.Header.Location);
        builder.CloseElement();
        builder.AddMarkupContent(117, "<th>Period</th>");
        builder.OpenElement(118, "td");
        builder.AddContent(119, report.Header.ClaimPeriodStart);
        builder.AddContent(120, " to ");
        builder.AddContent(121, report.Header.ClaimPeriodEnd);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(122, "\n                ");
        builder.OpenElement(123, "tr");
        builder.AddMarkupContent(124, "<th>Claim date</th>");
        builder.OpenElement(125, "td");
        builder.AddContent(126, report.Header.ClaimDate);
        builder.CloseElement();
        builder.AddMarkupContent(127, "<th>Due date</th>");
        builder.OpenElement(128, "td");
        // DueDate is nullable; a missing date shows as "-" rather than an empty cell.
        builder.AddContent(129, report.Header.DueDate?.ToString() ?? "-");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(130, "section");
        builder.AddAttribute(131, "class", "summary-panel");
        builder.AddMarkupContent(132, "<h2>Warnings / notes</h2>");
        // An empty warning list gets a message instead of a table with no rows.
        if (report.Warnings.Count == 0)
        {
            builder.AddMarkupContent(133, "<p class=\"empty-state\">No warnings generated.</p>");
        }
        else
        {
            builder.OpenElement(134, "table");
            builder.AddAttribute(135, "class", "data-table");
            builder.AddMarkupContent(136, "<thead><tr><th>Code</th><th>Message</th></tr></thead>\n                ");
            builder.OpenElement(137, "tbody");
            // Sorting by Code affects display only; report.Warnings itself keeps the service's
            // order.
            foreach (var warning in report.Warnings.OrderBy(item => item.Code))
            {
                builder.OpenElement(138, "tr");
                builder.OpenElement(139, "td");
                builder.AddContent(140, warning.Code);
                builder.CloseElement();
                builder.OpenElement(141, "td");
                builder.AddContent(142, warning.Message);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(143, "section");
        builder.AddAttribute(144, "class", "summary-panel");
        builder.AddMarkupContent(145, "<h2>Cost code summary</h2>");
        // An empty summary list shows a message in place of the table.
        if (report.CostCodeSummaries.Count == 0)
        {
            builder.AddMarkupContent(146, "<p class=\"empty-state\">No cost code summary rows generated.</p>");
        }
        else
        {
            builder.OpenElement(147, "table");
            builder.AddAttribute(148, "class", "data-table");
            builder.AddMarkupContent(149, "<thead><tr><th>Cost code</th><th>Lines</th><th>Previous</th><th>Current</th><th>Total</th><th>Budget</th><th>Remaining</th><th>Notes</th></tr></thead>\n                ");
            builder.OpenElement(150, "tbody");
            // Rows are shown in the order the service returned them, without re-sorting.
            foreach (var row in report.CostCodeSummaries)
            {
                builder.OpenElement(151, "tr");
                builder.OpenElement(152, "td");
                builder.AddContent(153, row.CostCode);
                builder.AddContent(154, " - ");
                builder.AddContent(155, row.CostCodeName);
                builder.CloseElement();
                builder.OpenElement(156, "td");
                builder.AddContent(157, row.ClaimLineCount);
                builder.CloseElement();
                builder.OpenElement(158, "td");
                builder.AddContent(159, row.PreviousClaimAmount.ToString("C0"));
                builder.CloseElement();
                builder.OpenElement(160, "td");
                builder.AddContent(161, row.CurrentClaimAmount.ToString("C0"));
                builder.CloseElement();
                builder.OpenElement(162, "td");
                builder.AddContent(163, row.TotalClaimedAmount.ToString("C0"));
                builder.CloseElement();
                builder.OpenElement(164, "td");
                builder.AddContent(165, row.BudgetValue.ToString("C0"));
                builder.CloseElement();
                builder.OpenElement(166, "td");
                builder.AddContent(167, row.RemainingValue.ToString("C0"));
                builder.CloseElement();
                builder.OpenElement(168, "td");
                // Notes is written as plain text content, so any markup it contains is encoded
                // rather than rendered.
                builder.AddContent(169, row.Notes);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(170, "section");
        builder.AddAttribute(171, "class", "summary-panel");
        builder.AddMarkupContent(172, "<h2>Claim lines</h2>");
        // With no lines the header row is skipped too, leaving only the empty-state message.
        if (report.Lines.Count == 0)
        {
            builder.AddMarkupContent(173, "<p class=\"empty-state\">No claim lines generated.</p>");
        }
        else
        {
            builder.OpenElement(174, "table");
            builder.AddAttribute(175, "class", "data-table");
            builder.AddMarkupContent(176, "<thead><tr><th>#</th><th>Cost code</th><th>Budget</th><th>Activity</th><th>Description</th><th>Current qty</th><th>Rate</th><th>Current</th><th>Total</th><th>Warnings</th></tr></thead>\n                ");
            builder.OpenElement(177, "tbody");
            foreach (var line in report.Lines)
            {
                builder.OpenElement(178, "tr");
                builder.OpenElement(179, "td");
                // RowNumber comes from the report itself; the page does not number rows from loop
                // position.
                builder.AddContent(180, line.RowNumber);
                builder.CloseElement();
                builder.OpenElement(181, "td");
                builder.AddContent(182, line.CostCode);
                builder.CloseElement();
                builder.OpenElement(183, "td");
                builder.AddContent(184, line.BudgetItemCode);
                builder.AddContent(185, " - ");
                builder.AddContent(186, line.BudgetItemName);
                builder.CloseElement();
                builder.OpenElement(187, "td");
                builder.AddContent(188, line.ActivityCode);
                builder.AddContent(189, " - ");
                builder.AddContent(190, line.ActivityName);
                builder.CloseElement();
                builder.OpenElement(191, "td");
                builder.AddContent(192, line.Description);
                builder.CloseElement();
                builder.OpenElement(193, "td");
                // Quantity and unit are joined with a single space, such as "12.5 m2".
                builder.AddContent(194, line.CurrentClaimedQuantity);
                builder.AddContent(195, " ");
                builder.AddContent(196, line.UnitOfMeasure);
                builder.CloseElement();
                builder.OpenElement(197, "td");
                // Rate also uses "C0", so fractional rates appear rounded to whole currency units.
                builder.AddContent(198, line.Rate.ToString("C0"));
                builder.CloseElement();
                builder.OpenElement(199, "td");
                builder.AddContent(200, line.CurrentClaimAmount.ToString("C0"));
                builder.CloseElement();
                builder.OpenElement(201, "td");
                builder.AddContent(202, line.TotalClaimedAmount.ToString("C0"));
                builder.CloseElement();
                builder.OpenElement(203, "td");
                // Blank or whitespace-only warning text shows as "-" so the column never looks
                // empty by mistake.
                builder.AddContent(204, string.IsNullOrWhiteSpace(line.Warnings) ? "-" : line.Warnings);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(205, "section");
        builder.AddAttribute(206, "class", "summary-panel");
        builder.AddMarkupContent(207, "<h2>Copyable report text</h2>\n        ");
        builder.OpenElement(208, "div");
        builder.AddAttribute(209, "class", "form-panel");
        builder.OpenElement(210, "label");
        builder.AddAttribute(211, "class", "full");
        builder.AddContent(212, "Markdown claim report ");
        builder.OpenElement(213, "textarea");
        // The attribute is added with no value, so it appears by name alone and keeps the text
        // from being edited while still letting it be selected and copied.
        builder.AddAttribute(214, "readonly");
        builder.AddAttribute(215, "rows", "16");
        // The Markdown is added as text content, so it appears as raw Markdown source inside the
        // textarea rather than being rendered.
        builder.AddContent(216, report.MarkdownReportText);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(217, "\n            ");
        builder.OpenElement(218, "label");
        builder.AddAttribute(219, "class", "full");
        builder.AddContent(220, "Claim line CSV ");
        builder.OpenElement(221, "textarea");
        builder.AddAttribute(222, "readonly");
        builder.AddAttribute(223, "rows", "10");
        // Both CSV blocks are shown exactly as built by the report service; this page does no CSV
        // formatting.
        builder.AddContent(224, report.ClaimLineCsvText);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(225, "\n            ");
        builder.OpenElement(226, "label");
        builder.AddAttribute(227, "class", "full");
        builder.AddContent(228, "Cost code CSV ");
        builder.OpenElement(229, "textarea");
        builder.AddAttribute(230, "readonly");
        builder.AddAttribute(231, "rows", "10");
        builder.AddContent(232, report.CostCodeSummaryCsvText);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs once when the component starts, loading projects read-only with AsNoTracking since they
    /// are only displayed. Archived projects are excluded and the list is sorted by ProjectNumber
    /// for the dropdown. The context is disposed by the await using before the method returns.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        projects = await db.Projects
            .AsNoTracking()
            .Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ToListAsync();
    }

    /// <summary>
    /// Clearing the claim id and report before the await keeps a claim chosen under the previous
    /// project from being used with the new one, and stops the old report from showing. The claims
    /// list is replaced only once the service call returns; choosing the placeholder passes 0 to
    /// the service.
    /// </summary>
    private async Task ProjectChangedAsync()
    {
        selectedClaimId = 0;
        report = null;
        claims = await ReportService.GetProgressClaimsForProjectAsync(selectedProjectId);
    }

    /// <summary>
    /// The error is cleared first so a successful run can display its report. Zero selections
    /// become null filter values, so project 5 with no claim chosen sends ProjectId 5 and
    /// ProgressClaimId null, and the service decides how to handle the missing claim. Any exception
    /// from the service is caught and its message shown, while report keeps whatever value it had
    /// before.
    /// </summary>
    private async Task GenerateAsync()
    {
        errorMessage = null;

        try
        {
            report = await ReportService.GenerateAsync(new ProgressClaimReportFilter
            {
                ProjectId = selectedProjectId == 0 ? null : selectedProjectId,
                ProgressClaimId = selectedClaimId == 0 ? null : selectedClaimId,
                ReportDate = reportDate
            });
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Puts every field back to its starting state, including today's date and an empty claim list,
    /// so the page looks as it did on first load apart from the already loaded projects.
    /// </summary>
    private async Task ResetAsync()
    {
        selectedProjectId = 0;
        selectedClaimId = 0;
        report = null;
        errorMessage = null;
        reportDate = DateOnly.FromDateTime(DateTime.Today);
        claims = Array.Empty<ProgressClaimSelectorRow>();
        // Awaiting a completed task only gives the async method an await; the reset itself is
        // entirely synchronous.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Private attribute used by the class-level InteractiveServerMode marker to supply the render
    /// mode.
    /// </summary>
    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
