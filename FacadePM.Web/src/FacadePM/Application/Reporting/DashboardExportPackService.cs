/*
 * Builds one read-only export from several dashboard services, for a single project or the whole
 * portfolio. GenerateAsync first resolves the scope label, throwing for an unknown or archived
 * project. It then deduplicates and sorts the chosen sections by enum value and runs each
 * section's service. Each result becomes one summary row, zero or more detail rows and any
 * warnings, all held in three lists that the local helpers share. After the loop, the same lists
 * feed the header, the Markdown text and both CSV texts, so each text shows exactly the rows
 * collected. The document control section reuses the status pack's register query and due-soon
 * window, so both packs count open records the same way.
 */
using System.Text;
using FacadePM.Application.Dashboard;
using FacadePM.Application.Resources;
using FacadePM.Application.Scheduling;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using static FacadePM.Application.Reporting.ReportPackText;

namespace FacadePM.Application.Reporting;

/// <summary>Export sections, in the order the pack lists them.</summary>
public enum DashboardExportPackType
{
    /// <summary>
    /// GenerateAsync sorts the selection by these members' numeric values, so the declaration order
    /// here is the order of sections in the summary rows, the Markdown and the header's section
    /// list.
    /// </summary>
    PortfolioSummary,
    CommercialDashboard,
    ScheduleDashboard,
    ResourceDemand,
    ResourcePlanningScenario,
    DocumentControl,
    /// <summary>
    /// Label and the switch in GenerateAsync have no case naming this member and reach it through
    /// their default branches, so any member added without its own case would be labelled and
    /// exported as a project status pack.
    /// </summary>
    ProjectStatusPack
}

public sealed class DashboardExportPackFilter
{
    /// <summary>Null exports the portfolio (every active project).</summary>
    public int? ProjectId { get; set; }
    /// <summary>
    /// Defaults to the server's local date; every section's window and overdue test is measured
    /// from this date.
    /// </summary>
    public DateOnly ReportDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Duplicates and order here do not matter because GenerateAsync deduplicates and sorts them;
    /// left empty, the report carries only a NO_SECTIONS warning and no rows.
    /// </summary>
    public DashboardExportPackType[] SelectedSections { get; set; } = [];
}

/// <summary>
/// Sections holds the deduplicated, sorted selection, including a status pack skipped for lack of a
/// project, and drives the section headings in the Markdown.
/// </summary>
public sealed record DashboardExportPackHeader(int? ProjectId, string ScopeLabel, DateOnly ReportDate, DateTime GeneratedAtUtc, IReadOnlyList<DashboardExportPackType> Sections);

/// <summary>
/// Status is "Attention" or "OK" from the Summary helper, or "Skipped" for a status pack requested
/// without a project; the three key values are preformatted text, not numbers.
/// </summary>
public sealed record DashboardExportPackSectionSummary(string Section, string Scope, string KeyValue1, string KeyValue2, string KeyValue3, string Status, string Notes);

/// <summary>
/// Section holds the Label text, which the Markdown uses to place each row under its heading;
/// DueDate stays a date until the CSV and table cells are built.
/// </summary>
public sealed record DashboardExportPackDetailRow(string Section, string Category, string Reference, string Description, string Value, string Status,
    string ResponsibleParty, DateOnly? DueDate, string Notes);

/// <summary>
/// The three text fields are rendered once, when the report is built, from the same lists held in
/// the structured fields.
/// </summary>
public sealed record DashboardExportPackReport(DashboardExportPackHeader Header, IReadOnlyList<DashboardExportPackSectionSummary> SectionSummaries,
    IReadOnlyList<DashboardExportPackDetailRow> DetailRows, IReadOnlyList<ReportPackWarning> Warnings, string MarkdownExportText, string SummaryCsvText, string DetailCsvText);

/// <summary>
/// Gathers the chosen dashboards (each from its own service) for one project or the portfolio as
/// of a report date into one read-only pack: a summary line and detail rows per section, warnings,
/// and Markdown and CSV text. Windows start at the report date (the schedule dashboard's runs from
/// 14 days before to 42 after, as on its page; resource demand 4 weeks). The project status pack
/// needs a project, so a portfolio export skips it with a warning.
/// </summary>
public sealed class DashboardExportPackService(
    IDbContextFactory<FacadePmDbContext> dbFactory,
    PortfolioDashboardService portfolio,
    DashboardMetricsService dashboardMetrics,
    ScheduleDashboardService scheduleDashboard,
    ResourceDemandService resourceDemand,
    ResourceAwarePlanningReviewService resourceReview,
    ProjectStatusPackService statusPack)
{
    /// <summary>
    /// The returned text is stored as each row's Section and is what Markdown matches detail rows
    /// on, so two members must not share a label.
    /// </summary>
    public static string Label(DashboardExportPackType type) => type switch
    {
        DashboardExportPackType.PortfolioSummary => "Portfolio summary",
        DashboardExportPackType.CommercialDashboard => "Commercial dashboard",
        DashboardExportPackType.ScheduleDashboard => "Schedule dashboard",
        DashboardExportPackType.ResourceDemand => "Resource demand",
        DashboardExportPackType.ResourcePlanningScenario => "Resource-aware planning review",
        DashboardExportPackType.DocumentControl => "Document control",
        _ => "Project status pack"
    };

    /// <summary>Throws InvalidOperationException for an unknown or archived project.</summary>
    public async Task<DashboardExportPackReport> GenerateAsync(DashboardExportPackFilter filter)
    {
        var date = filter.ReportDate;
        var projectId = filter.ProjectId;
        // This context serves the scope lookup and the document control query; the other sections
        // load through their own services.
        await using var db = await dbFactory.CreateDbContextAsync();
        var scope = "Portfolio";
        // For a project, the scope becomes its number and name joined by " - "; otherwise it stays
        // "Portfolio". The check runs before any section, so a bad id throws without partial
        // output.
        if (projectId is { } id)
            scope = await db.Projects.AsNoTracking().Where(item => item.Id == id && !item.IsArchived).Select(item => item.ProjectNumber + " - " + item.Name).FirstOrDefaultAsync()
                ?? throw new InvalidOperationException("The selected project was not found or is archived.");
        // Example: a selection of DocumentControl, PortfolioSummary, DocumentControl becomes
        // PortfolioSummary, DocumentControl.
        var selected = filter.SelectedSections.Distinct().Order().ToList();
        var summaries = new List<DashboardExportPackSectionSummary>();
        var details = new List<DashboardExportPackDetailRow>();
        var warnings = new List<ReportPackWarning>();
        if (selected.Count == 0) warnings.Add(new("NO_SECTIONS", "No export sections were selected."));

        foreach (var type in selected)
        {
            // Both local helpers capture this iteration's section label, so every row they add is
            // tagged with the section being built; Summary maps the attention flag to "Attention"
            // or "OK", and Detail turns a null responsible party into an empty string.
            var section = Label(type);
            void Summary(string scopeLabel, string value1, string value2, string value3, bool attention, string notes) =>
                summaries.Add(new(section, scopeLabel, value1, value2, value3, attention ? "Attention" : "OK", notes));
            void Detail(string category, string reference, string description, string value, string status, string? responsible, DateOnly? due, string notes) =>
                details.Add(new(section, category, reference, description, value, status, responsible ?? "", due, notes));
            switch (type)
            {
                case DashboardExportPackType.PortfolioSummary:
                    // This section ignores the chosen project: the service call takes no project
                    // id, and the summary scope is always "Portfolio", even in a project export.
                    var totals = await portfolio.GetSummaryAsync();
                    // Attention is raised only by delayed activities; the claimed, paid and
                    // forecast figures go into the notes without affecting the status.
                    Summary("Portfolio", $"Projects: {totals.ActiveProjectCount}", $"Activities: {totals.ActivityCount} ({Percent(totals.ActivityCompletionPercentage)} complete)",
                        $"Revised budget: {Money(totals.RevisedBudgetTotal)}", totals.DelayedActivityCount > 0,
                        $"{totals.DelayedActivityCount} delayed activities; claimed {Money(totals.ClaimedAmount)}; paid {Money(totals.PaidAmount)}; forecast net {Money(totals.ForecastNetCashFlow)}");
                    // One detail row per portfolio project, with the client as responsible party
                    // and the planned finish as due date.
                    foreach (var row in totals.Projects)
                        Detail("Project", row.ProjectNumber, row.ProjectName, $"{Percent(row.ActivityCompletionPercentage)} complete",
                            row.DelayedActivityCount > 0 ? $"{row.DelayedActivityCount} delayed" : "On track", row.ClientName, row.PlannedFinishDate,
                            $"Revised budget {Money(row.RevisedBudgetTotal)}; claimed {Money(row.ClaimedAmount)}");
                    break;
                case DashboardExportPackType.CommercialDashboard:
                    // Unlike the portfolio section, this passes the chosen project id, so the
                    // figures follow the export's scope.
                    var money = await dashboardMetrics.GetMetricsAsync(projectId);
                    Summary(scope, $"Revised budget: {Money(money.TotalRevisedBudget)}", $"Forecast final cost: {Money(money.TotalForecastFinalCost)}",
                        $"Forecast margin: {Money(money.ForecastMarginAmount)}", money.ForecastMarginAmount < 0,
                        $"Claimed {Money(money.TotalClaimedAmount)}; certified {Money(money.TotalCertifiedAmount)}; paid {Money(money.TotalPaidAmount)}; outstanding {Money(money.TotalOutstandingAmount)}");
                    // Fourteen fixed rows in this order, with the row name in Reference and the
                    // scope label in Description; only the forecast margin row can be marked
                    // Attention, and only when it is negative.
                    foreach (var (category, name, amount) in new (string, string, decimal)[]
                    {
                        ("Budget", "Original budget", money.TotalOriginalBudget), ("Budget", "Revised budget", money.TotalRevisedBudget),
                        ("Budget", "Committed cost", money.TotalCommittedCost), ("Budget", "Actual cost", money.TotalActualCost),
                        ("Budget", "Forecast final cost", money.TotalForecastFinalCost), ("Budget", "Forecast margin", money.ForecastMarginAmount),
                        ("Claims", "Claimed", money.TotalClaimedAmount), ("Claims", "Certified", money.TotalCertifiedAmount), ("Claims", "Paid", money.TotalPaidAmount),
                        ("Claims", "Outstanding", money.TotalOutstandingAmount), ("Claims", "Unclaimed completed value", money.UnclaimedCompletedValue),
                        ("Cash flow", "Forecast revenue", money.CashFlowForecastRevenue), ("Cash flow", "Forecast cost", money.CashFlowForecastCost),
                        ("Cash flow", "Forecast net", money.CashFlowForecastNet)
                    })
                        Detail(category, name, scope, Money(amount), category == "Budget" && name == "Forecast margin" && amount < 0 ? "Attention" : "OK", null, null, "");
                    // The margin is negated so the message gives the excess of cost over budget as
                    // a positive amount; a margin of -2,500 is reported as an excess of 2,500.
                    if (money.ForecastMarginAmount < 0)
                        warnings.Add(new("NEGATIVE_MARGIN", $"{scope}: forecast final cost exceeds the revised budget by {Money(-money.ForecastMarginAmount)}."));
                    break;
                case DashboardExportPackType.ScheduleDashboard:
                    // The window spans 56 days, from 14 days before the report date to 42 days
                    // after it.
                    var (from, to) = (date.AddDays(-14), date.AddDays(42));
                    var schedule = await scheduleDashboard.GetSummaryAsync(new ScheduleDashboardFilter { ProjectId = projectId, StartDate = from, FinishDate = to });
                    // Attention also counts delayed starts and delayed finishes, although only the
                    // overdue and blocked counts are shown as key values.
                    Summary(scope, $"Activities: {schedule.TotalActiveActivities}", $"Overdue: {schedule.OverdueCount}", $"Blocked: {schedule.BlockedCount}",
                        schedule.OverdueCount + schedule.DelayedFinishCount + schedule.DelayedStartCount + schedule.BlockedCount > 0,
                        $"{schedule.OverallSchedulePosition}; window {Date(from)} to {Date(to)}; average progress {Percent(schedule.AverageProgressPercentage)}");
                    // Only rows needing attention become detail rows: rows labelled On track,
                    // Complete or Cancelled are left out, and a missing finish variance prints as
                    // 0.
                    foreach (var row in schedule.Rows.Where(row => row.HealthLabel is not ("On track" or "Complete" or "Cancelled")))
                        Detail(row.HealthLabel, row.ActivityCode, row.ActivityName, Percent(row.PercentComplete), row.Status.ToString(), null, row.PlannedFinishDate,
                            $"{row.ProjectNumber}; finish variance {row.FinishVarianceDays ?? 0} day(s)");
                    break;
                case DashboardExportPackType.ResourceDemand:
                    // Demand covers the 28 days from the report date, the same range printed in
                    // the summary notes.
                    var demand = await resourceDemand.GetSummaryAsync(new ResourceDemandFilter { ProjectId = projectId, DateFrom = date, DateTo = date.AddDays(28) });
                    // The peak period is appended in parentheses only when the service names one.
                    Summary(scope, $"Allocations: {demand.TotalAllocationCount}", $"Planned demand: {ResourcePlanningMath.Quantity(demand.TotalPlannedDemand)}",
                        $"Peak labour: {ResourcePlanningMath.Quantity(demand.PeakLabourDemandValue)}{(demand.PeakLabourDemandPeriod is { } peak ? $" ({peak})" : "")}",
                        demand.ActivitiesWithoutResourceAllocations > 0, $"{demand.ActivitiesWithoutResourceAllocations} activity(ies) without allocations; {Date(date)} to {Date(date.AddDays(28))}");
                    // One detail row per demand period; the period end fills the due date column,
                    // and the four resource kinds go in the notes.
                    foreach (var period in demand.Periods)
                        Detail("Period", period.PeriodLabel, $"{Date(period.PeriodStart)} to {Date(period.PeriodEnd)}", ResourcePlanningMath.Quantity(period.TotalDemand),
                            $"{period.AllocationCount} allocation(s)", null, period.PeriodEnd,
                            $"Labour {ResourcePlanningMath.Quantity(period.LabourDemand)}; equipment {ResourcePlanningMath.Quantity(period.EquipmentDemand)}; material {ResourcePlanningMath.Quantity(period.MaterialDemand)}; subcontractor {ResourcePlanningMath.Quantity(period.SubcontractorDemand)}");
                    break;
                case DashboardExportPackType.ResourcePlanningScenario:
                    // Only the start date is set, so the review decides the end; the summary
                    // prints the range the review returns.
                    var review = await resourceReview.GenerateAsync(new ResourceAwarePlanningFilter { ProjectId = projectId, DateFrom = date });
                    // The scope shown is the review's own project label rather than the export's
                    // scope, and Attention means the review returned any warning.
                    Summary(review.ProjectLabel, $"Activities reviewed: {review.Summary.ActivePlannedActivitiesReviewed}", $"Without allocations: {review.Summary.ActivitiesWithoutAllocations}",
                        $"High-demand periods: {review.Summary.HighDemandPeriods}", review.Warnings.Count > 0, $"{Date(review.DateFrom)} to {Date(review.DateTo)}; {review.Warnings.Count} warning(s)");
                    // Activities whose review notes are exactly "OK" are left out.
                    foreach (var row in review.Activities.Where(row => row.ReviewNotes != "OK"))
                        Detail(row.FloatStatusLabel, row.ActivityCode, row.ActivityName, Percent(row.PercentComplete), row.Status.ToString(), row.ResponsibleParty, row.PlannedFinish, row.ReviewNotes);
                    // Review warning codes get a RESOURCE_ prefix, as in the status pack, which
                    // keeps them apart from this pack's own codes.
                    warnings.AddRange(review.Warnings.Select(warning => new ReportPackWarning("RESOURCE_" + warning.Code, warning.Message)));
                    break;
                case DashboardExportPackType.DocumentControl:
                    // With no project id, the register covers every non-archived project, so a
                    // portfolio export lists records across projects.
                    var register = await ProjectStatusPackService.OpenDocumentControlAsync(db, projectId);
                    // A record without a due date is neither overdue nor due soon, because
                    // comparisons with a null DueDate are false.
                    var overdue = register.Count(item => item.DueDate < date);
                    int Open(string name) => register.Count(item => item.Register == name);
                    // Due soon runs from the report date to DueSoonDays after it, both ends
                    // included; with 7 days and report day number N, days N and N+7 count and N+8
                    // does not.
                    Summary(scope, $"Open documents: {Open("Document")}", $"Open RFIs: {Open("RFI")}", $"Open submittals: {Open("Submittal")}", overdue > 0,
                        $"{overdue} overdue; {register.Count(item => item.DueDate >= date && item.DueDate?.DayNumber <= date.DayNumber + ProjectStatusPackService.DueSoonDays)} due within {ProjectStatusPackService.DueSoonDays} days");
                    // Detail rows take every overdue record plus those due within the window; the
                    // project number goes in the notes because portfolio rows span projects.
                    foreach (var item in register.Where(item => item.DueDate?.DayNumber <= date.DayNumber + ProjectStatusPackService.DueSoonDays))
                        Detail(item.Register, item.Reference, item.Title, ProjectStatusPackService.Due(item.DueDate, date), item.Status, item.ResponsibleParty, item.DueDate, item.ProjectNumber);
                    if (overdue > 0)
                        warnings.Add(new("DOCUMENTS_OVERDUE", $"{overdue} document control record(s) are overdue as of {Date(date)}."));
                    break;
                default:
                    // The status pack needs one project, so a portfolio export adds a Skipped
                    // summary and a warning instead, and the break leaves the switch without
                    // calling the pack service.
                    if (projectId is not { } packProjectId)
                    {
                        summaries.Add(new(section, scope, "", "", "", "Skipped", "Choose a project to include its status pack."));
                        warnings.Add(new("STATUS_PACK_NEEDS_PROJECT", "The project status pack covers one project; the portfolio export leaves it out."));
                        break;
                    }
                    // The pack runs all its own areas for the same project and report date; its
                    // summary and action rows become this section's rows.
                    var pack = await statusPack.GenerateAsync(new ProjectStatusPackFilter { ProjectId = packProjectId, ReportDate = date });
                    var counts = pack.Summary;
                    // Attention means the pack produced any action row or any warning.
                    Summary(scope, $"Progress: {Percent(pack.Header.CurrentProgressPercent)}", $"Actions / risks: {pack.ActionRows.Count}", $"Warnings: {pack.Warnings.Count}",
                        pack.ActionRows.Count + pack.Warnings.Count > 0,
                        $"Schedule {counts.ScheduleActionCount}; resource {counts.ResourceActionCount}; quality {counts.QualityActionCount}; safety {counts.SafetyActionCount}; risk {counts.RiskActionCount}; document control {counts.DocumentControlActionCount}");
                    // Pack action rows map column for column: area as category, source reference
                    // as reference, item as description and severity in the value column.
                    foreach (var row in pack.ActionRows)
                        Detail(row.Area, row.SourceReference, row.Item, row.Severity, row.Status, row.Owner, row.DueDate, row.Notes);
                    // Pack warnings already in the list, as judged by ReportPackWarning's
                    // equality, are skipped; the pack words its RESOURCE_ and DOCUMENTS_OVERDUE
                    // warnings the same way as the resource review and document control sections
                    // do for the same project and date.
                    warnings.AddRange(pack.Warnings.Where(warning => !warnings.Contains(warning)));
                    break;
            }
        }

        // GeneratedAtUtc is taken once, after all sections have run, and appears in the Markdown
        // but in neither CSV.
        var header = new DashboardExportPackHeader(projectId, scope, date, DateTime.UtcNow, selected);
        // The Markdown and both CSV texts are built from the same lists returned here, so the
        // texts and the structured fields hold the same rows.
        return new DashboardExportPackReport(header, summaries, details, warnings, Markdown(header, summaries, details, warnings),
            Csv(SummaryHeaders, summaries.Select(SummaryCells)), Csv(DetailHeaders, details.Select(DetailCells)));
    }

    /// <summary>
    /// The header arrays and the cell functions below must list columns in the same order, because
    /// the CSV texts and the Markdown tables both pair them.
    /// </summary>
    private static readonly string[] SummaryHeaders = ["Section", "Scope", "KeyValue1", "KeyValue2", "KeyValue3", "Status", "Notes"];
    private static readonly string[] DetailHeaders = ["Section", "Category", "Reference", "Description", "Value", "Status", "ResponsibleParty", "DueDate", "Notes"];
    private static string[] SummaryCells(DashboardExportPackSectionSummary row) => [row.Section, row.Scope, row.KeyValue1, row.KeyValue2, row.KeyValue3, row.Status, row.Notes];
    /// <summary>
    /// The due date is the only column formatted here; the others were already text when the row
    /// was built.
    /// </summary>
    private static string[] DetailCells(DashboardExportPackDetailRow row) =>
        [row.Section, row.Category, row.Reference, row.Description, row.Value, row.Status, row.ResponsibleParty, Date(row.DueDate), row.Notes];

    private static string Markdown(DashboardExportPackHeader header, List<DashboardExportPackSectionSummary> summaries, List<DashboardExportPackDetailRow> details, List<ReportPackWarning> warnings)
    {
        var text = new StringBuilder().AppendLine("# Dashboard export pack").AppendLine()
            .AppendLine($"- Scope: {header.ScopeLabel}")
            .AppendLine($"- Report date: {Date(header.ReportDate)}")
            .AppendLine($"- Generated (UTC): {header.GeneratedAtUtc:yyyy-MM-dd HH:mm}")
            .AppendLine($"- Sections: {(header.Sections.Count == 0 ? "none" : string.Join(", ", header.Sections.Select(Label)))}").AppendLine()
            .AppendLine("## Section summaries").AppendLine();
        // The summary table lists every selected section in sorted order, including a skipped
        // status pack.
        AppendTable(text, SummaryHeaders, summaries.Select(SummaryCells));
        // Headings come from the header's section list, so each selected section gets one even
        // when it has no detail rows.
        foreach (var section in header.Sections.Select(Label))
        {
            text.AppendLine().AppendLine($"## {section}").AppendLine();
            // Rows are matched by label text, which is why Label must give each section a
            // different string.
            var rows = details.Where(row => row.Section == section).ToList();
            // When there are rows, the table drops the first column from both the headers and the
            // cells, since the heading already names the section.
            if (rows.Count == 0) text.AppendLine("- No detail rows.");
            else AppendTable(text, DetailHeaders[1..], rows.Select(row => DetailCells(row)[1..]));
        }
        text.AppendLine().AppendLine("## Warnings / notes").AppendLine();
        if (warnings.Count == 0) text.AppendLine("- None");
        // Warnings appear in the order they were added: section by section in sorted order, so
        // status pack warnings come last.
        foreach (var warning in warnings) text.AppendLine($"- **{warning.Code}**: {warning.Message}");
        return text.ToString();
    }
}
