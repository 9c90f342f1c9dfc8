using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

/// <summary>
/// A line of a project's budget. The stored amounts are derived by RecalculateAmounts.
/// </summary>
public class BudgetItem
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    /// <summary>
    /// Null means no cost code.
    /// </summary>
    public int? CostCodeId { get; set; }

    [Required]
    [StringLength(50)]
    public string Code { get; set; } = string.Empty;

    [Required]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    [StringLength(2000)]
    public string? Description { get; set; }

    public BudgetItemType BudgetItemType { get; set; }

    public CommercialStatus Status { get; set; }

    [Range(0, 999999999, ErrorMessage = "Original quantity cannot be negative.")]
    public decimal OriginalQuantity { get; set; }

    [Required]
    [StringLength(50)]
    public string UnitOfMeasure { get; set; } = string.Empty;

    [Range(0, 999999999, ErrorMessage = "Original rate cannot be negative.")]
    public decimal OriginalRate { get; set; }

    public decimal OriginalAmount { get; set; }

    /// <summary>
    /// May be negative: an approved variation can reduce the budget.
    /// </summary>
    public decimal ApprovedVariationAmount { get; set; }

    public decimal RevisedAmount { get; set; }

    [Range(0, 999999999, ErrorMessage = "Committed cost cannot be negative.")]
    public decimal CommittedCost { get; set; }

    [Range(0, 999999999, ErrorMessage = "Actual cost cannot be negative.")]
    public decimal ActualCost { get; set; }

    [Range(0, 999999999, ErrorMessage = "Forecast cost to complete cannot be negative.")]
    public decimal ForecastCostToComplete { get; set; }

    public decimal ForecastFinalCost { get; set; }

    [StringLength(2000)]
    public string? Notes { get; set; }

    public bool IsArchived { get; set; }

    public DateTime? ArchivedAt { get; set; }

    public Project? Project { get; set; }
    public CostCode? CostCode { get; set; }

    /// <summary>
    /// Original = quantity x rate; revised = original + approved variations; forecast final =
    /// actual + forecast to complete. Example: 100 m2 at 50 with a 500 variation gives 5000 and 5500.
    /// </summary>
    public void RecalculateAmounts()
    {
        OriginalAmount = OriginalQuantity * OriginalRate;
        RevisedAmount = OriginalAmount + ApprovedVariationAmount;
        ForecastFinalCost = ActualCost + ForecastCostToComplete;
    }
}
