/*
 * Captures an earned-value snapshot of a project at a data date against one schedule baseline. The
 * run holds project-level budget, planned, earned and actual totals, who captured it and when, and
 * each EvmMeasurementRow holds the per-activity figures. Rows store their own activity code and
 * name next to the activity id rather than only referencing the activity.
 */
using System.ComponentModel.DataAnnotations;
using System.Numerics;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class EvmMeasurementRun
{
    public int Id { get; set; }

    [Range(1, int.MaxValue)]
    public int ProjectId { get; set; }

    [Range(1, int.MaxValue)]
    public int ScheduleBaselineId { get; set; }

    public DateOnly DataDate { get; set; }

    [Required]
    [StringLength(150)]
    public string CapturedBy { get; set; } = string.Empty;

    public DateTime CapturedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// These totals carry no range attributes and are not computed from Rows by this class.
    /// </summary>
    public decimal BudgetAtCompletion { get; set; }
    public decimal PlannedValue { get; set; }
    public decimal EarnedValue { get; set; }
    public decimal ActualCost { get; set; }

    [StringLength(1000)]
    public string? Notes { get; set; }

    public Project? Project { get; set; }
    public ScheduleBaseline? ScheduleBaseline { get; set; }
    public ICollection<EvmMeasurementRow> Rows { get; set; } = new List<EvmMeasurementRow>();
}

/// <summary>
/// One per-activity line of a measurement run; ProjectId is stored on the row as well as on its
/// run.
/// </summary>
public class EvmMeasurementRow
{
    public int Id { get; set; }

    [Range(1, int.MaxValue)]
    public int EvmMeasurementRunId { get; set; }

    [Range(1, int.MaxValue)]
    public int ProjectId { get; set; }

    [Range(1, int.MaxValue)]
    public int FacadeActivityId { get; set; }

    [Required]
    [StringLength(50)]
    public string ActivityCode { get; set; } = string.Empty;

    [Required]
    [StringLength(200)]
    public string ActivityName { get; set; } = string.Empty;

    public EvmRuleOfCredit RuleOfCredit { get; set; }

    public decimal BudgetAtCompletion { get; set; }
    /// <summary>
    /// Percents sit beside the matching values; this class neither derives one from the other nor
    /// range-checks them.
    /// </summary>
    public decimal PlannedPercent { get; set; }
    public decimal EarnedPercent { get; set; }
    public decimal PlannedValue { get; set; }
    public decimal EarnedValue { get; set; }
    public decimal ActualCost { get; set; }

    public EvmMeasurementRun? EvmMeasurementRun { get; set; }
    public Project? Project { get; set; }
    public FacadeActivity? FacadeActivity { get; set; }
}
