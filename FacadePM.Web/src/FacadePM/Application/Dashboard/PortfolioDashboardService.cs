/*
 * Builds the portfolio dashboard in one pass. GetSummaryAsync loads five flat lists with one query
 * each: live projects, activity statuses, budget amounts, claim amounts with status, and cash-flow
 * amounts. It then filters those lists by project in memory to make one PortfolioProjectSummary
 * per project. The PortfolioDashboardSummary totals are then folded from those rows rather than
 * from the lists, so a figure added to one record needs adding to both records and to both
 * projections. The two records carry no logic, and the database context lives only for the call.
 */
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Dashboard;

/// <summary>Portfolio totals over every live project, with one <see cref="PortfolioProjectSummary"/> per project.</summary>
public sealed record PortfolioDashboardSummary
{
    public int ActiveProjectCount { get; init; }
    public int ActivityCount { get; init; }
    public int CompletedActivityCount { get; init; }
    public int DelayedActivityCount { get; init; }
    /// <summary>Completed activities as a percentage (0-100) of all activities; 0 with none.</summary>
    public decimal ActivityCompletionPercentage { get; init; }
    public decimal OriginalBudgetTotal { get; init; }
    public decimal RevisedBudgetTotal { get; init; }
    public decimal ClaimedAmount { get; init; }
    public decimal PaidAmount { get; init; }
    public decimal ForecastRevenue { get; init; }
    public decimal ForecastCost { get; init; }
    public decimal ForecastNetCashFlow { get; init; }
    /// <summary>
    /// Rows keep the project-number order of the project query; with no live project this is empty
    /// and every total is 0.
    /// </summary>
    public IReadOnlyList<PortfolioProjectSummary> Projects { get; init; } = [];
}

/// <summary>The same figures as the portfolio totals, for one project.</summary>
public sealed record PortfolioProjectSummary
{
    public int ProjectId { get; init; }
    public string ProjectNumber { get; init; } = string.Empty;
    public string ProjectName { get; init; } = string.Empty;
    public string ClientName { get; init; } = string.Empty;
    public string Location { get; init; } = string.Empty;
    public DateOnly PlannedStartDate { get; init; }
    public DateOnly PlannedFinishDate { get; init; }
    public int ActivityCount { get; init; }
    public int CompletedActivityCount { get; init; }
    public int DelayedActivityCount { get; init; }
    public decimal ActivityCompletionPercentage { get; init; }
    public decimal OriginalBudgetTotal { get; init; }
    public decimal RevisedBudgetTotal { get; init; }
    public decimal ClaimedAmount { get; init; }
    public decimal PaidAmount { get; init; }
    public decimal ForecastRevenue { get; init; }
    public decimal ForecastCost { get; init; }
    public decimal ForecastNetCashFlow { get; init; }
}

/// <summary>
/// Reads the portfolio from the database. Archived projects and archived rows are left out.
/// Completed/Delayed are the activity statuses Complete/Delayed; budgets sum the items' original
/// and revised amounts; claimed sums gross claim amounts of claims that are not Rejected or Void,
/// paid sums paid amounts; forecast revenue/cost sum the Revenue/Cost cash-flow rows and net is
/// revenue minus cost. Decimals are summed in memory (SQLite cannot sum them).
/// </summary>
public sealed class PortfolioDashboardService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    public async Task<PortfolioDashboardSummary> GetSummaryAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        // The OrderBy here is what orders the Projects list, because the rows are built in this
        // order and never re-sorted.
        var projects = await db.Projects.AsNoTracking().Where(p => !p.IsArchived).OrderBy(p => p.ProjectNumber).ToListAsync(cancellationToken);
        // Each list filters its own archive flag and its project's, so rows of an archived project
        // are never loaded at all. The projections keep only the columns that are counted or
        // summed below.
        var activities = await db.FacadeActivities.AsNoTracking().Where(a => !a.IsArchived && !a.Project!.IsArchived)
            .Select(a => new { a.ProjectId, a.Status }).ToListAsync(cancellationToken);
        var budgets = await db.BudgetItems.AsNoTracking().Where(b => !b.IsArchived && !b.Project!.IsArchived)
            .Select(b => new { b.ProjectId, b.OriginalAmount, b.RevisedAmount }).ToListAsync(cancellationToken);
        // Status is kept so that ClaimedAmount can leave out Rejected and Void claims; PaidAmount
        // below is summed over claims of every status.
        var claims = await db.ProgressClaims.AsNoTracking().Where(c => !c.IsArchived && !c.Project!.IsArchived)
            .Select(c => new { c.ProjectId, c.Status, c.GrossClaimAmount, c.PaidAmount }).ToListAsync(cancellationToken);
        var cashFlows = await db.CashFlowForecasts.AsNoTracking().Where(f => !f.IsArchived && !f.Project!.IsArchived)
            .Select(f => new { f.ProjectId, f.CashFlowType, f.ForecastAmount }).ToListAsync(cancellationToken);

        // Each project's figures come from filtering the whole in-memory lists by ProjectId. A
        // project with no matching rows gets zeros, because Sum over an empty sequence is 0.
        var rows = projects.Select(p =>
        {
            var projectActivities = activities.Where(a => a.ProjectId == p.Id).ToList();
            var completed = projectActivities.Count(a => a.Status == ActivityStatus.Complete);
            // Revenue and cost are taken once so that net is exactly their difference; rows of any
            // other cash-flow type count in neither. Example: revenue 120,000 and cost 95,000 give
            // a net of 25,000.
            var revenue = cashFlows.Where(f => f.ProjectId == p.Id && f.CashFlowType == CashFlowType.Revenue).Sum(f => f.ForecastAmount);
            var cost = cashFlows.Where(f => f.ProjectId == p.Id && f.CashFlowType == CashFlowType.Cost).Sum(f => f.ForecastAmount);
            return new PortfolioProjectSummary
            {
                ProjectId = p.Id,
                ProjectNumber = p.ProjectNumber,
                ProjectName = p.Name,
                ClientName = p.ClientName,
                Location = p.Location,
                PlannedStartDate = p.PlannedStartDate,
                PlannedFinishDate = p.PlannedFinishDate,
                ActivityCount = projectActivities.Count,
                CompletedActivityCount = completed,
                DelayedActivityCount = projectActivities.Count(a => a.Status == ActivityStatus.Delayed),
                ActivityCompletionPercentage = Percent(completed, projectActivities.Count),
                OriginalBudgetTotal = budgets.Where(b => b.ProjectId == p.Id).Sum(b => b.OriginalAmount),
                RevisedBudgetTotal = budgets.Where(b => b.ProjectId == p.Id).Sum(b => b.RevisedAmount),
                ClaimedAmount = claims.Where(c => c.ProjectId == p.Id && c.Status is not (ClaimStatus.Rejected or ClaimStatus.Void)).Sum(c => c.GrossClaimAmount),
                PaidAmount = claims.Where(c => c.ProjectId == p.Id).Sum(c => c.PaidAmount),
                ForecastRevenue = revenue,
                ForecastCost = cost,
                ForecastNetCashFlow = revenue - cost
            };
        }).ToList();

        // Counts and money add up the project rows, but the completion percentage is worked out
        // again from the summed counts rather than averaged. Example: 1 of 4 (25%) and 10 of 10
        // (100%) give 11 of 14, which is 78.57, not 62.5.
        return new PortfolioDashboardSummary
        {
            ActiveProjectCount = rows.Count,
            ActivityCount = rows.Sum(r => r.ActivityCount),
            CompletedActivityCount = rows.Sum(r => r.CompletedActivityCount),
            DelayedActivityCount = rows.Sum(r => r.DelayedActivityCount),
            ActivityCompletionPercentage = Percent(rows.Sum(r => r.CompletedActivityCount), rows.Sum(r => r.ActivityCount)),
            OriginalBudgetTotal = rows.Sum(r => r.OriginalBudgetTotal),
            RevisedBudgetTotal = rows.Sum(r => r.RevisedBudgetTotal),
            ClaimedAmount = rows.Sum(r => r.ClaimedAmount),
            PaidAmount = rows.Sum(r => r.PaidAmount),
            ForecastRevenue = rows.Sum(r => r.ForecastRevenue),
            ForecastCost = rows.Sum(r => r.ForecastCost),
            ForecastNetCashFlow = rows.Sum(r => r.ForecastNetCashFlow),
            Projects = rows
        };
    }

    /// <summary>
    /// A zero whole gives 0, so a project without activities does not divide by zero. Otherwise the
    /// result is rounded to two decimals with Math.Round's default to-even midpoint rule. Example:
    /// 1 of 3 gives 33.33.
    /// </summary>
    private static decimal Percent(int part, int whole) => whole == 0 ? 0m : Math.Round(part * 100m / whole, 2);
}
