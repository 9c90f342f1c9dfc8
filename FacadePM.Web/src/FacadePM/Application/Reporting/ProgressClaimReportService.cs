/*
 * Produces the report of a single progress claim without changing any data. GenerateAsync checks
 * both ids, then loads the claim in one query with its project, lines, budget items, cost codes
 * and activities, along with the project's non-archived budget items. It numbers the lines in id
 * order and flags any line missing a budget item or cost code. Lines are then grouped by cost
 * code, and each group's claimed total is compared with the revised budget summed for that code,
 * before an overdue check against the report date. The header, summary, warnings, cost code
 * summaries and lines are finally rendered to Markdown and two CSV texts by the private helpers.
 */
using System.Globalization;
using System.Text;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Reporting;

/// <summary>
/// Both ids must be set before GenerateAsync runs. ReportDate has no default, so when unset it is
/// DateOnly.MinValue, no due date can be before it, and OVERDUE cannot fire.
/// </summary>
public sealed class ProgressClaimReportFilter
{
    public int? ProjectId { get; set; }
    public int? ProgressClaimId { get; set; }

    /// <summary>Printed in the header and used for the overdue check.</summary>
    public DateOnly ReportDate { get; set; }
}

public sealed record ProgressClaimSelectorRow(int Id, string ClaimNumber, DateOnly ClaimDate, ClaimStatus Status);

/// <summary>
/// Builds the read-only progress claim report; it never writes.
/// </summary>
public sealed class ProgressClaimReportService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>
    /// Shared key for lines without a cost code and for budget items without one, so their amounts
    /// meet in one group; that group is sorted last.
    /// </summary>
    private const string Unassigned = "Unassigned";

    /// <summary>The project's non-archived claims, newest first; empty for 0 or an unknown project.</summary>
    public async Task<IReadOnlyList<ProgressClaimSelectorRow>> GetProgressClaimsForProjectAsync(int projectId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Claims with the same date fall back to claim number order, which keeps the list order
        // stable.
        return await db.ProgressClaims.AsNoTracking()
            .Where(c => c.ProjectId == projectId && !c.IsArchived)
            .OrderByDescending(c => c.ClaimDate).ThenBy(c => c.ClaimNumber)
            .Select(c => new ProgressClaimSelectorRow(c.Id, c.ClaimNumber, c.ClaimDate, c.Status))
            .ToListAsync();
    }

    /// <summary>
    /// Throws InvalidOperationException with a message for the user when the project or claim is
    /// not chosen, or the claim is not one of the project's.
    /// </summary>
    public async Task<ProgressClaimReport> GenerateAsync(ProgressClaimReportFilter filter)
    {
        // These checks run before a context is opened, so a missing choice costs no query.
        if (filter.ProjectId is not int projectId)
            throw new InvalidOperationException("Select a project.");
        if (filter.ProgressClaimId is not int claimId)
            throw new InvalidOperationException("Select a progress claim.");

        await using var db = await dbFactory.CreateDbContextAsync();
        // Filtering on both ids means a claim id from another project is reported as not found
        // rather than shown under the wrong project.
        var claim = await db.ProgressClaims.AsNoTracking()
            .Include(c => c.Project)
            .Include(c => c.Lines).ThenInclude(l => l.BudgetItem).ThenInclude(b => b!.CostCode)
            .Include(c => c.Lines).ThenInclude(l => l.FacadeActivity)
            .FirstOrDefaultAsync(c => c.Id == claimId && c.ProjectId == projectId)
            ?? throw new InvalidOperationException("The selected progress claim was not found in the selected project.");
        var project = claim.Project!;
        // Only the code and revised amount are kept; budget items without a cost code are gathered
        // under Unassigned so they meet the unassigned group of lines.
        var budgets = await db.BudgetItems.AsNoTracking().Include(b => b.CostCode)
            .Where(b => b.ProjectId == projectId && !b.IsArchived)
            .Select(b => new { Code = b.CostCode == null ? Unassigned : b.CostCode.Code, b.RevisedAmount })
            .ToListAsync();

        var warnings = new List<ProgressClaimReportWarning>();
        var lines = new List<ProgressClaimReportLine>();
        // Lines are numbered from 1 in id order; line ids 7, 3 and 9 become rows 2, 1 and 3, and
        // the warnings cite these row numbers.
        foreach (var (line, index) in claim.Lines.OrderBy(l => l.Id).Select((l, i) => (l, i + 1)))
        {
            string? lineWarning = null;
            // A missing budget item is checked first, and only a line that has a budget item can
            // get the missing cost code warning, so each line gets at most one warning.
            if (line.BudgetItem is null)
            {
                lineWarning = "No budget item.";
                warnings.Add(new("MISSING_BUDGET_ITEM", $"Line {index} ({line.Description}) has no budget item."));
            }
            else if (line.BudgetItem.CostCode is null)
            {
                lineWarning = "No cost code.";
                warnings.Add(new("MISSING_COST_CODE", $"Line {index}: budget item {line.BudgetItem.Code} has no cost code."));
            }

            // Null-conditional reads leave the code, name and activity columns null when a link is
            // missing; Cell prints those as "-".
            lines.Add(new(index, line.BudgetItem?.CostCode?.Code, line.BudgetItem?.Code, line.BudgetItem?.Name,
                line.FacadeActivity?.ActivityCode, line.FacadeActivity?.Name, line.Description, line.CurrentClaimedQuantity,
                line.UnitOfMeasure, line.Rate, line.CurrentClaimAmount, line.TotalClaimedAmount, lineWarning));
        }

        if (lines.Count == 0)
            warnings.Add(new("NO_LINES", "The claim has no lines."));

        // Lines without a budget item and lines whose budget item has no cost code both fall into
        // the Unassigned group. Because the order key is false for named codes, they come first in
        // code order and Unassigned comes last.
        var summaries = claim.Lines
            .GroupBy(l => l.BudgetItem?.CostCode is { } code ? (code.Code, code.Name) : (Unassigned, "No cost code"))
            .OrderBy(g => g.Key.Item1 == Unassigned).ThenBy(g => g.Key.Item1)
            .Select(g =>
            {
                var current = g.Sum(l => l.CurrentClaimAmount);
                var total = g.Sum(l => l.TotalClaimedAmount);
                // Budget sums the revised amounts of all the project's live budget items under
                // this code, not only those the claim uses; with none it is 0, so any positive
                // claimed total counts as over budget.
                var budget = budgets.Where(b => b.Code == g.Key.Item1).Sum(b => b.RevisedAmount);
                // Example: current 2,000, total 5,000 and budget 4,500 give previous 3,000,
                // remaining -500 and an OVER_BUDGET warning.
                var over = total > budget;
                // The warning is added inside Select, and ToList runs it at once, so OVER_BUDGET
                // warnings follow the line and NO_LINES warnings, in cost code order.
                if (over)
                    warnings.Add(new("OVER_BUDGET", $"Cost code {g.Key.Item1}: claimed {Money(total)} exceeds budget {Money(budget)}."));
                return new ProgressClaimCostCodeSummary(g.Key.Item1, g.Key.Item2, g.Count(), total - current, current, total,
                    budget, budget - total, over ? "Over budget" : null);
            }).ToList();

        // The outstanding amount comes from the claim entity; a due date in the past with nothing
        // outstanding gives no warning.
        var outstanding = claim.CalculateOutstandingAmount();
        // Only a due date before the report date is overdue, so a claim due on the report date
        // itself is not.
        if (claim.DueDate is { } due && due < filter.ReportDate && outstanding > 0)
            warnings.Add(new("OVERDUE", $"The claim was due on {due:yyyy-MM-dd}; {Money(outstanding)} is outstanding."));

        var header = new ProgressClaimReportHeader(project.ProjectNumber, project.Name, project.ClientName, project.Location,
            claim.ClaimNumber, claim.Status, claim.ClaimPeriodStart, claim.ClaimPeriodEnd, claim.ClaimDate, claim.DueDate);
        // Totals are summed over the report lines, so they match the claim lines table exactly.
        var summary = new ProgressClaimReportSummary(lines.Count, lines.Sum(l => l.CurrentClaimAmount), lines.Sum(l => l.TotalClaimedAmount));

        return new ProgressClaimReport(header, summary, warnings, summaries, lines,
            Markdown(header, summary, warnings, summaries, lines, filter.ReportDate),
            Csv(["Row", "Cost code", "Budget item code", "Budget item name", "Activity code", "Activity name", "Description",
                    "Current quantity", "Unit", "Rate", "Current amount", "Total claimed amount", "Warnings"],
                lines.Select(l => new object?[] { l.RowNumber, l.CostCode, l.BudgetItemCode, l.BudgetItemName, l.ActivityCode, l.ActivityName,
                    l.Description, l.CurrentClaimedQuantity, l.UnitOfMeasure, l.Rate, l.CurrentClaimAmount, l.TotalClaimedAmount, l.Warnings })),
            Csv(["Cost code", "Cost code name", "Claim lines", "Previous claimed", "Current claim", "Total claimed", "Budget value",
                    "Remaining value", "Notes"],
                summaries.Select(s => new object?[] { s.CostCode, s.CostCodeName, s.ClaimLineCount, s.PreviousClaimAmount, s.CurrentClaimAmount,
                    s.TotalClaimedAmount, s.BudgetValue, s.RemainingValue, s.Notes })));
    }

    private static string Markdown(ProgressClaimReportHeader h, ProgressClaimReportSummary s, List<ProgressClaimReportWarning> warnings,
        List<ProgressClaimCostCodeSummary> summaries, List<ProgressClaimReportLine> lines, DateOnly reportDate)
    {
        var md = new StringBuilder();
        md.AppendLine($"# Progress claim {h.ClaimNumber}").AppendLine()
            .AppendLine($"- Project: {h.ProjectNumber} - {h.ProjectName}")
            .AppendLine($"- Client: {h.ClientName}")
            .AppendLine($"- Location: {h.Location}")
            .AppendLine($"- Status: {h.ClaimStatus}")
            .AppendLine($"- Claim period: {h.ClaimPeriodStart:yyyy-MM-dd} to {h.ClaimPeriodEnd:yyyy-MM-dd}")
            .AppendLine($"- Claim date: {h.ClaimDate:yyyy-MM-dd}")
            .AppendLine($"- Due date: {h.DueDate?.ToString("yyyy-MM-dd") ?? "-"}")
            .AppendLine($"- Report date: {reportDate:yyyy-MM-dd}").AppendLine()
            .AppendLine("## Summary").AppendLine()
            .AppendLine($"- Claim lines: {s.ClaimLineCount}")
            .AppendLine($"- Current claim: {Money(s.CurrentClaimAmount)}")
            .AppendLine($"- Total claimed: {Money(s.TotalClaimedAmount)}").AppendLine()
            .AppendLine("## Warnings").AppendLine();
        if (warnings.Count == 0)
            md.AppendLine("None.");
        foreach (var w in warnings)
            md.AppendLine($"- {w.Code}: {w.Message}");
        md.AppendLine().AppendLine("## Cost codes").AppendLine()
            .AppendLine("| Cost code | Name | Lines | Previous | Current | Total | Budget | Remaining | Notes |")
            .AppendLine("|---|---|---:|---:|---:|---:|---:|---:|---|");
        foreach (var c in summaries)
            md.AppendLine($"| {Cell(c.CostCode)} | {Cell(c.CostCodeName)} | {c.ClaimLineCount} | {Money(c.PreviousClaimAmount)} | {Money(c.CurrentClaimAmount)} | {Money(c.TotalClaimedAmount)} | {Money(c.BudgetValue)} | {Money(c.RemainingValue)} | {Cell(c.Notes)} |");
        md.AppendLine().AppendLine("## Claim lines").AppendLine()
            .AppendLine("| # | Cost code | Budget item | Activity | Description | Current qty | Rate | Current | Total | Warnings |")
            .AppendLine("|---:|---|---|---|---|---:|---:|---:|---:|---|");
        // Quantity and unit share one cell, so quantity 12.500 with unit m2 prints as 12.5 m2.
        foreach (var l in lines)
            md.AppendLine($"| {l.RowNumber} | {Cell(l.CostCode)} | {Cell(l.BudgetItemCode)} | {Cell(l.ActivityCode)} | {Cell(l.Description)} | {Number(l.CurrentClaimedQuantity)} {Cell(l.UnitOfMeasure)} | {Money(l.Rate)} | {Money(l.CurrentClaimAmount)} | {Money(l.TotalClaimedAmount)} | {Cell(l.Warnings)} |");
        return md.ToString();
    }

    /// <summary>Header row plus one row per record, RFC 4180 quoting, invariant numbers.</summary>
    private static string Csv(string[] header, IEnumerable<object?[]> rows)
    {
        var csv = new StringBuilder();
        // Each line ends with CRLF, and every header and cell passes through ReportPackText.Quote.
        csv.Append(string.Join(",", header.Select(ReportPackText.Quote))).Append("\r\n");
        // Decimals go through Number, so 1234.50 prints as 1234.5 with no thousands separator;
        // other values use the invariant culture, and null becomes empty.
        foreach (var row in rows)
            csv.Append(string.Join(",", row.Select(v => ReportPackText.Quote(v is decimal d ? Number(d) : Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty)))).Append("\r\n");
        return csv.ToString();
    }

    /// <summary>
    /// Blank text prints as "-"; pipes are escaped and newlines replaced so that a value cannot
    /// break its Markdown table row.
    /// </summary>
    private static string Cell(string? value) => string.IsNullOrWhiteSpace(value) ? "-" : value.Replace("|", "\\|").Replace("\n", " ");

    /// <summary>
    /// Prints up to twelve decimals and drops trailing zeros: 3.000 prints 3, and 0.125 prints
    /// 0.125.
    /// </summary>
    private static string Number(decimal value) => value.ToString("0.############", CultureInfo.InvariantCulture);

    /// <summary>
    /// Prints two decimals with comma thousands separators, so 1234.5 prints 1,234.50.
    /// </summary>
    private static string Money(decimal value) => value.ToString("N2", CultureInfo.InvariantCulture);
}
