using FacadePM.Domain.Enums;

namespace FacadePM.Application.Reporting;

/// <summary>
/// Read-only output of one progress claim: header, totals, warnings, a summary per cost code, the
/// lines, and the same content as Markdown and two CSV texts.
/// </summary>
public sealed record ProgressClaimReport(
    ProgressClaimReportHeader Header,
    ProgressClaimReportSummary Summary,
    IReadOnlyList<ProgressClaimReportWarning> Warnings,
    IReadOnlyList<ProgressClaimCostCodeSummary> CostCodeSummaries,
    IReadOnlyList<ProgressClaimReportLine> Lines,
    string MarkdownReportText,
    string ClaimLineCsvText,
    string CostCodeSummaryCsvText);

public sealed record ProgressClaimReportHeader(
    string ProjectNumber, string ProjectName, string ClientName, string Location, string ClaimNumber,
    ClaimStatus ClaimStatus, DateOnly ClaimPeriodStart, DateOnly ClaimPeriodEnd, DateOnly ClaimDate, DateOnly? DueDate);

public sealed record ProgressClaimReportSummary(int ClaimLineCount, decimal CurrentClaimAmount, decimal TotalClaimedAmount);

/// <summary>Code is stable (e.g. OVER_BUDGET) so readers can sort and filter on it.</summary>
public sealed record ProgressClaimReportWarning(string Code, string Message);

/// <summary>Previous = total - current; budget = revised amount of the project's live budget items under the code.</summary>
public sealed record ProgressClaimCostCodeSummary(
    string CostCode, string CostCodeName, int ClaimLineCount, decimal PreviousClaimAmount, decimal CurrentClaimAmount,
    decimal TotalClaimedAmount, decimal BudgetValue, decimal RemainingValue, string? Notes);

public sealed record ProgressClaimReportLine(
    int RowNumber, string? CostCode, string? BudgetItemCode, string? BudgetItemName, string? ActivityCode, string? ActivityName,
    string Description, decimal CurrentClaimedQuantity, string UnitOfMeasure, decimal Rate, decimal CurrentClaimAmount,
    decimal TotalClaimedAmount, string? Warnings);
