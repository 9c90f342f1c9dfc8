/*
 * Renders a read-only project status report page and regenerates it on demand. On first load it
 * copies the `projectId` query value into the editable `projectId` field, fills the project
 * dropdown from the database and then asks `ProjectStatusPackService` for a report.
 * `BuildRenderTree` builds the markup by hand. The filters and any error message always appear,
 * and the report sections appear only while `report` is non-null. The Generate and Reset buttons
 * both end in `GenerateAsync`, which reads the current field values, so changing the dropdown or
 * date does nothing until a button is pressed.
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
/// The nested attribute below supplies the interactive server render mode, which the button and
/// input callbacks need in order to reach this component.
/// </summary>
[ProjectStatusPack.InteractiveServerRenderMode]
[Route("/project-status-pack")]
public class ProjectStatusPack : ComponentBase
{
    /// <summary>
    /// Filled once by `LoadProjectsAsync` and read only when building the dropdown options.
    /// </summary>
    private List<Project> projects = [];
    /// <summary>
    /// Null means only the filters, the error and an empty-state prompt are rendered.
    /// `GenerateAsync` sets it, or clears it on failure.
    /// </summary>
    private ProjectStatusPackReport? report;
    /// <summary>
    /// Zero stands for "no project selected". It matches the placeholder option's value and is sent
    /// to the service as a null `ProjectId`.
    /// </summary>
    private int projectId;
    /// <summary>
    /// Evaluated when the component instance is created, so it holds the server's local date at
    /// that moment.
    /// </summary>
    private DateOnly reportDate = DateOnly.FromDateTime(DateTime.Today);
    private string? errorMessage;

    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;
    [Inject] private ProjectStatusPackService StatusPackService { get; set; } = default!;

    /// <summary>
    /// Null when the URL has no `projectId`. It is read only on initialization and on Reset, never
    /// written by the dropdown.
    /// </summary>
    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }

    protected override async Task OnInitializedAsync()
    {
        projectId = ProjectId ?? 0;
        await LoadProjectsAsync();
        // Runs even when no project was chosen. The filter then carries a null `ProjectId`, and
        // the resulting report depends on the service.
        await GenerateAsync();
    }

    /// <summary>
    /// Sequence numbers are fixed literals. Each helper is wrapped in its own region, so it can
    /// restart numbering at 0 without clashing with the numbers used here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Project Status Pack")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "<header class=\"page-header\"><div><h1>Project Status Pack</h1>\n        <p>Read-only project status report with copyable markdown and CSV-style text outputs.</p></div></header>");

        builder.OpenRegion(4);
        BuildFilters(builder);
        builder.CloseRegion();

        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(5, "p");
            builder.AddAttribute(6, "class", "validation-message");
            builder.AddContent(7, errorMessage);
            builder.CloseElement();
        }

        // Returning here skips all six report regions, leaving only the filters and the optional
        // error above.
        if (report is null)
        {
            builder.AddMarkupContent(8, "<p class=\"empty-state\">Select a project and generate the project status pack.</p>");
            return;
        }

        builder.OpenRegion(9);
        BuildHeader(builder, report);
        builder.CloseRegion();

        builder.OpenRegion(10);
        BuildMetrics(builder, report);
        builder.CloseRegion();

        builder.OpenRegion(11);
        BuildSectionSummaries(builder, report);
        builder.CloseRegion();

        builder.OpenRegion(12);
        BuildWarnings(builder, report);
        builder.CloseRegion();

        builder.OpenRegion(13);
        BuildActionRows(builder, report);
        builder.CloseRegion();

        builder.OpenRegion(14);
        BuildOutputs(builder, report);
        builder.CloseRegion();
    }

    private void BuildFilters(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "summary-panel");
        builder.AddMarkupContent(2, "<h2>Report filters</h2>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "form-panel");

        builder.OpenElement(5, "label");
        builder.AddContent(6, "Project ");
        builder.OpenComponent<InputSelect<int>>(7);
        builder.AddAttribute(8, "Value", projectId);
        // Only stores the new selection. The report is not rebuilt until Generate is clicked.
        builder.AddAttribute(9, "ValueChanged", EventCallback.Factory.Create<int>(this, value => projectId = value));
        builder.AddAttribute(10, "ValueExpression", (Expression<Func<int>>)(() => projectId));
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(options =>
        {
            // Value 0 matches the field's default, so a page opened without a query value shows
            // this placeholder as selected.
            options.AddMarkupContent(12, "<option value=\"0\">Select project</option>");
            // Every loop pass reuses the same sequence numbers, 13 to 17, which Blazor allows
            // because each iteration emits the same structure.
            foreach (var project in projects)
            {
                options.OpenElement(13, "option");
                // The option value is the project id, which `InputSelect<int>` parses back into an
                // int for `ValueChanged`.
                options.AddAttribute(14, "value", project.Id);
                options.AddContent(15, project.ProjectNumber);
                options.AddContent(16, " - ");
                options.AddContent(17, project.Name);
                options.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(18, "label");
        builder.AddContent(19, "Report date ");
        builder.OpenComponent<InputDate<DateOnly>>(20);
        builder.AddAttribute(21, "Value", reportDate);
        builder.AddAttribute(22, "ValueChanged", EventCallback.Factory.Create<DateOnly>(this, value => reportDate = value));
        builder.AddAttribute(23, "ValueExpression", (Expression<Func<DateOnly>>)(() => reportDate));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "form-actions");
        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "type", "button");
        // The callback wraps an async method, so the component re-renders after the returned task
        // completes and the new report or error is shown.
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateAsync));
        builder.AddContent(29, "Generate pack");
        builder.CloseElement();
        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "type", "button");
        builder.AddAttribute(32, "class", "secondary-button");
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAsync));
        builder.AddContent(34, "Reset");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// A blank project name replaces the title with "No project selected". The remaining items
    /// substitute "n/a" for missing text, dates and status.
    /// </summary>
    private static void BuildHeader(RenderTreeBuilder builder, ProjectStatusPackReport report)
    {
        var header = report.Header;

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "summary-panel");
        builder.OpenElement(2, "h2");
        builder.AddContent(3, string.IsNullOrWhiteSpace(header.ProjectName)
            ? "No project selected"
            : header.ProjectNumber + " - " + header.ProjectName);
        builder.CloseElement();

        builder.OpenElement(4, "ul");
        builder.AddAttribute(5, "class", "summary-list");
        BuildSummaryItem(builder, 6, "Client", Display(header.ClientName));
        BuildSummaryItem(builder, 7, "Location", Display(header.Location));
        BuildSummaryItem(builder, 8, "Status", header.Status?.ToString() ?? "n/a");
        BuildSummaryItem(builder, 9, "Reporting date", $"{header.ReportDate}");
        BuildSummaryItem(builder, 10, "Planned dates", DateText(header.PlannedStart) + " to " + DateText(header.PlannedFinish));
        // Progress goes through `Quantity`, so a value such as 12.50 displays as "12.5%".
        BuildSummaryItem(builder, 11, "Current progress", Quantity(header.CurrentProgressPercent) + "%");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The caller passes a distinct outer sequence per item. Opening a region lets every item reuse
    /// the inner sequence numbers 0 to 4.
    /// </summary>
    private static void BuildSummaryItem(RenderTreeBuilder builder, int sequence, string label, string value)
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

    private static void BuildMetrics(RenderTreeBuilder builder, ProjectStatusPackReport report)
    {
        var summary = report.Summary;

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "metric-grid");
        BuildMetric(builder, 2, "Schedule actions", summary.ScheduleActionCount);
        BuildMetric(builder, 3, "Resource actions", summary.ResourceActionCount);
        BuildMetric(builder, 4, "Quality actions", summary.QualityActionCount);
        BuildMetric(builder, 5, "Safety actions", summary.SafetyActionCount);
        BuildMetric(builder, 6, "Document actions", summary.DocumentControlActionCount);
        BuildMetric(builder, 7, "Warnings", summary.WarningCount);
        builder.CloseElement();
    }

    /// <summary>
    /// `value` is typed as object so the integer counts can be passed straight through to
    /// `AddContent`.
    /// </summary>
    private static void BuildMetric(RenderTreeBuilder builder, int sequence, string label, object value)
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
    /// One table row is emitted per summary entry in the order the report lists them. An empty list
    /// leaves only the table header.
    /// </summary>
    private static void BuildSectionSummaries(RenderTreeBuilder builder, ProjectStatusPackReport report)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "summary-panel");
        builder.AddMarkupContent(2, "<h2>Section summaries</h2>");
        builder.OpenElement(3, "table");
        builder.AddAttribute(4, "class", "data-table");
        builder.AddMarkupContent(5, "<thead><tr><th>Section</th><th>Metric</th><th>Value</th><th>Notes</th></tr></thead>");
        builder.OpenElement(6, "tbody");
        foreach (var summary in report.SectionSummaries)
        {
            builder.OpenElement(7, "tr");
            BuildCell(builder, 8, summary.Section);
            BuildCell(builder, 9, summary.Metric);
            BuildCell(builder, 10, summary.Value);
            BuildCell(builder, 11, summary.Notes);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private static void BuildWarnings(RenderTreeBuilder builder, ProjectStatusPackReport report)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "summary-panel");
        builder.AddMarkupContent(2, "<h2>Warnings / Notes</h2>");
        builder.OpenElement(3, "ul");
        builder.AddAttribute(4, "class", "tree-list");
        // Each warning shows its code in bold followed by its message. No empty-state text is
        // shown when there are none.
        foreach (var warning in report.Warnings)
        {
            builder.OpenElement(5, "li");
            builder.OpenElement(6, "strong");
            builder.AddContent(7, warning.Code);
            builder.CloseElement();
            builder.OpenElement(8, "span");
            builder.AddContent(9, warning.Message);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private static void BuildActionRows(RenderTreeBuilder builder, ProjectStatusPackReport report)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "summary-panel");
        builder.AddMarkupContent(2, "<h2>Actions / Risks</h2>");
        // An empty list shows a message instead of a header-only table.
        if (report.ActionRows.Count == 0)
        {
            builder.AddMarkupContent(3, "<p class=\"empty-state\">No action/risk rows generated for this status pack.</p>");
        }
        else
        {
            builder.OpenElement(4, "table");
            builder.AddAttribute(5, "class", "data-table");
            builder.AddMarkupContent(6, "<thead><tr><th>Area</th><th>Severity</th><th>Item</th><th>Owner</th><th>Due</th><th>Status</th><th>Source</th><th>Notes</th></tr></thead>");
            builder.OpenElement(7, "tbody");
            foreach (var row in report.ActionRows)
            {
                builder.OpenElement(8, "tr");
                BuildCell(builder, 9, row.Area);
                BuildCell(builder, 10, row.Severity);
                BuildCell(builder, 11, row.Item);
                BuildCell(builder, 12, row.Owner);
                BuildCell(builder, 13, DateText(row.DueDate));
                BuildCell(builder, 14, row.Status);
                BuildCell(builder, 15, row.SourceReference);
                BuildCell(builder, 16, row.Notes);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Accepts any value, and the builder writes its `ToString` text into the cell. Nullable fields
    /// can therefore be passed without conversion.
    /// </summary>
    private static void BuildCell(RenderTreeBuilder builder, int sequence, object? value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        builder.AddContent(1, value);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void BuildOutputs(RenderTreeBuilder builder, ProjectStatusPackReport report)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "summary-panel");
        builder.AddMarkupContent(2, "<h2>Copyable outputs</h2>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "form-panel");
        // The `rows` values 16 and 10 set the textarea heights, with the longer markdown output
        // getting more room.
        BuildOutput(builder, 5, "Markdown status pack ", "16", report.MarkdownReportText);
        BuildOutput(builder, 6, "Discipline summary CSV ", "10", report.SummaryCsvText);
        BuildOutput(builder, 7, "Action/risk CSV ", "10", report.ActionRiskCsvText);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The text is placed as textarea content with the `readonly` attribute. Users can select and
    /// copy it but not edit it.
    /// </summary>
    private static void BuildOutput(RenderTreeBuilder builder, int sequence, string label, string rows, string? text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "full");
        builder.AddContent(2, label);
        builder.OpenElement(3, "textarea");
        builder.AddAttribute(4, "readonly");
        builder.AddAttribute(5, "rows", rows);
        builder.AddContent(6, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// A short-lived context comes from the factory and is disposed when the method returns.
    /// Tracking is off because the list is only displayed. Archived projects are excluded and the
    /// rest are ordered by project number.
    /// </summary>
    private async Task LoadProjectsAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        projects = await db.Projects
            .AsNoTracking()
            .Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ToListAsync();
    }

    /// <summary>
    /// The old error is cleared first, so a successful run removes a message left by an earlier
    /// failure.
    /// </summary>
    private async Task GenerateAsync()
    {
        errorMessage = null;
        try
        {
            // A selection of 0, or any negative id, becomes a null `ProjectId` in the filter.
            report = await StatusPackService.GenerateAsync(new ProjectStatusPackFilter
            {
                ProjectId = projectId <= 0 ? null : projectId,
                ReportDate = reportDate
            });
        }
        catch (InvalidOperationException exception)
        {
            // Clearing the report keeps an earlier report from appearing beside an error about the
            // new request.
            report = null;
            errorMessage = exception.Message;
        }
    }

    /// <summary>
    /// Restores the query-string project rather than leaving the current selection, and resets the
    /// date to today before regenerating.
    /// </summary>
    private async Task ResetAsync()
    {
        projectId = ProjectId ?? 0;
        reportDate = DateOnly.FromDateTime(DateTime.Today);
        await GenerateAsync();
    }

    /// <summary>
    /// A null date becomes "n/a". Otherwise the date is written as four-digit year, two-digit month
    /// and two-digit day, separated by hyphens.
    /// </summary>
    private static string DateText(DateOnly? date)
    {
        return date?.ToString("yyyy-MM-dd") ?? "n/a";
    }

    /// <summary>
    /// Null, empty or whitespace-only text is shown as "n/a".
    /// </summary>
    private static string Display(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "n/a" : value;
    }

    /// <summary>
    /// Uses at most two decimals and drops trailing zeros. For example, 40.00 gives "40", 12.50
    /// gives "12.5" and 33.333 rounds to "33.33".
    /// </summary>
    private static string Quantity(decimal value) => $"{value:0.##}";

    /// <summary>
    /// Applied to the page class above, so the page renders with the interactive server mode that
    /// `RenderMode.InteractiveServer` returns.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
