/*
 * Holds one line of a progress claim: the quantities claimed before and now, their total, the
 * rate, and the current and cumulative amounts, optionally tied to a budget item or activity.
 * RecalculateAmounts derives the total quantity and both amounts.
 */
using System.ComponentModel.DataAnnotations;
using System.Numerics;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ProgressClaimLine
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a progress claim.")]
    public int ProgressClaimId { get; set; }

    public int? BudgetItemId { get; set; }

    public int? FacadeActivityId { get; set; }

    [Required]
    [StringLength(300)]
    public string Description { get; set; } = string.Empty;

    [Required]
    [StringLength(50)]
    public string UnitOfMeasure { get; set; } = string.Empty;

    public decimal PreviousClaimedQuantity { get; set; }

    public decimal CurrentClaimedQuantity { get; set; }

    public decimal TotalClaimedQuantity { get; set; }

    public decimal Rate { get; set; }

    public decimal CurrentClaimAmount { get; set; }

    public decimal TotalClaimedAmount { get; set; }

    [StringLength(2000)]
    public string? Notes { get; set; }

    public ProgressClaim? ProgressClaim { get; set; }
    public BudgetItem? BudgetItem { get; set; }
    public FacadeActivity? FacadeActivity { get; set; }

    public decimal CalculateCurrentClaimAmount()
    {
        // Negative quantity or rate counts as 0: 12 units at 85 gives 1,020, while -3 units gives
        // 0.
        return decimal.Max(CurrentClaimedQuantity, 0m) * decimal.Max(Rate, 0m);
    }

    public decimal CalculateTotalClaimedAmount()
    {
        return decimal.Max(TotalClaimedQuantity, 0m) * decimal.Max(Rate, 0m);
    }

    /// <summary>
    /// Order matters: the total quantity is refreshed before the total amount uses it. Previous 40
    /// plus current 10 at rate 5 gives total quantity 50, current amount 50 and total amount 250.
    /// </summary>
    public void RecalculateAmounts()
    {
        TotalClaimedQuantity = PreviousClaimedQuantity + CurrentClaimedQuantity;
        CurrentClaimAmount = CalculateCurrentClaimAmount();
        TotalClaimedAmount = CalculateTotalClaimedAmount();
    }
}
