using FacadePM.Domain.Enums;

namespace FacadePM.Application.Evm;

/// <summary>
/// Project totals and indices. An index whose divisor is zero (or, for TCPI, a remaining budget
/// at or below zero) is null, shown as "N/A"; EAC, ETC and VAC are null while CPI is null or 0.
/// </summary>
public sealed record EvmMetrics(
    decimal BudgetAtCompletion,
    decimal PlannedValue,
    decimal EarnedValue,
    decimal ActualCost,
    decimal CostVariance,
    decimal ScheduleVariance,
    decimal? CostPerformanceIndex,
    decimal? SchedulePerformanceIndex,
    decimal? EstimateAtCompletion,
    decimal? EstimateToComplete,
    decimal? VarianceAtCompletion,
    decimal? ToCompletePerformanceIndex);

/// <summary>
/// The pure earned-value rules: planned and earned percentages of one activity and the project
/// metrics from the summed BAC, PV, EV and AC.
/// </summary>
public static class EvmCalculator
{
    /// <summary>
    /// Share of the baseline window elapsed at the data date: 0 before the start, 100 from the
    /// finish, linear by calendar days between, rounded to two places. Example: 1-11 Jan at 6 Jan
    /// gives 50.
    /// </summary>
    public static decimal PlannedPercent(DateOnly start, DateOnly finish, DateOnly dataDate)
    {
        if (dataDate >= finish) return 100m;
        if (dataDate <= start) return 0m;
        return decimal.Round((decimal)(dataDate.DayNumber - start.DayNumber) / (finish.DayNumber - start.DayNumber) * 100m, 2);
    }

    /// <summary>
    /// Earned percentage by rule of credit: PercentComplete takes the activity's percentage;
    /// ZeroHundred gives 0 until complete, then 100; FiftyFifty gives 50 once started and 100 when
    /// complete; Manual takes the entered percentage, 0 when none was entered.
    /// </summary>
    public static decimal EarnedPercent(EvmRuleOfCredit rule, decimal percentComplete, bool started, bool complete, decimal? manualPercent) => rule switch
    {
        EvmRuleOfCredit.ZeroHundred => complete ? 100m : 0m,
        EvmRuleOfCredit.FiftyFifty => complete ? 100m : started ? 50m : 0m,
        EvmRuleOfCredit.Manual => Math.Clamp(manualPercent ?? 0m, 0m, 100m),
        _ => Math.Clamp(percentComplete, 0m, 100m)
    };

    /// <summary>Budget × percentage / 100.</summary>
    public static decimal Value(decimal budgetAtCompletion, decimal percent) => budgetAtCompletion * percent / 100m;

    /// <summary>CV = EV − AC, SV = EV − PV, CPI = EV/AC, SPI = EV/PV, EAC = BAC/CPI, ETC = EAC − AC, VAC = BAC − EAC, TCPI = (BAC − EV)/(BAC − AC).</summary>
    public static EvmMetrics Metrics(decimal bac, decimal pv, decimal ev, decimal ac)
    {
        decimal? cpi = ac == 0 ? null : ev / ac;
        decimal? spi = pv == 0 ? null : ev / pv;
        decimal? eac = cpi is null or 0 ? null : bac * ac / ev;
        decimal? tcpi = bac - ac <= 0 ? null : (bac - ev) / (bac - ac);
        return new EvmMetrics(bac, pv, ev, ac, ev - ac, ev - pv, cpi, spi, eac, eac - ac, bac - eac, tcpi);
    }
}
