using FacadePM.Application.Evm;
using FacadePM.Domain.Enums;

namespace FacadePM.Application.EarnedValue;

/// <summary>
/// The EVM view of one project at the saved data date: settings, the baseline used for planned
/// dates, one row per live activity and the project metrics. Warnings explain missing inputs.
/// </summary>
public sealed record EvmWorkspace(
    string ProjectLabel,
    string BaselineLabel,
    IReadOnlyList<string> Warnings,
    DateOnly DataDate,
    EvmRuleOfCredit DefaultRuleOfCredit,
    string? SettingsNotes,
    IReadOnlyList<EvmActivityRow> Rows,
    EvmMetrics Metrics);

/// <summary>
/// One activity's control values and its PV and EV at the data date. Baseline dates are the
/// baseline snapshot's planned dates, or the live planned dates when the activity has none.
/// </summary>
public sealed record EvmActivityRow(
    int ActivityId,
    string ActivityCode,
    string ActivityName,
    DateOnly BaselineStart,
    DateOnly BaselineFinish,
    decimal ActivityPercentComplete,
    decimal BudgetAtCompletion,
    decimal ActualCost,
    EvmRuleOfCredit RuleOfCredit,
    decimal? ManualEarnedPercent,
    string? Notes,
    decimal PlannedPercent,
    decimal EarnedPercent,
    decimal PlannedValue,
    decimal EarnedValue);
