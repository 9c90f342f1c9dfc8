/*
 * Stores the earned-value control inputs for one activity within one project: budget at
 * completion, actual cost to date, the rule of credit used to earn value, and an optional manual
 * earned percent, with created and updated UTC stamps.
 */
using System.ComponentModel.DataAnnotations;
using System.Numerics;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class EvmActivityControl
{
    public int Id { get; set; }

    [Range(1, int.MaxValue)]
    public int ProjectId { get; set; }

    [Range(1, int.MaxValue)]
    public int FacadeActivityId { get; set; }

    /// <summary>
    /// Negative budgets fail this range check, and so do negative actual costs below.
    /// </summary>
    [Range(0, 999999999999)]
    public decimal BudgetAtCompletion { get; set; }

    [Range(0, 999999999999)]
    public decimal ActualCost { get; set; }

    public EvmRuleOfCredit RuleOfCredit { get; set; }

    /// <summary>
    /// Optional; when set it must lie between 0 and 100.
    /// </summary>
    [Range(0, 100)]
    public decimal? ManualEarnedPercent { get; set; }

    [StringLength(1000)]
    public string? Notes { get; set; }

    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    public Project? Project { get; set; }
    public FacadeActivity? FacadeActivity { get; set; }
}
