using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;

namespace FacadePM.Application.Commercial;

/// <summary>
/// The one basis for claimable progress, shared by the claim suggestions, the dashboard's
/// unclaimed value and the cash-flow revenue.
/// </summary>
public static class ClaimableProgress
{
    /// <summary>Source tag of cash-flow rows written by the schedule generator; null is manual.</summary>
    public const string AutoScheduleForecastSource = "AutoScheduleForecast";

    /// <summary>Claims with these statuses are ended and count for no claimed quantity or total.</summary>
    public static bool IsEnded(ClaimStatus status) => status is ClaimStatus.Rejected or ClaimStatus.Void;

    /// <summary>
    /// The actual quantity when one is recorded, otherwise percent complete of the planned quantity.
    /// Example: planned 200 at 25% with no actual quantity gives 50.
    /// </summary>
    public static decimal ProgressQuantity(FacadeActivity activity) =>
        activity.ActualQuantity > 0
            ? activity.ActualQuantity
            : activity.PlannedQuantity * decimal.Clamp(activity.PercentComplete, 0m, 100m) / 100m;

    /// <summary>The budget item's original rate; 0 without a budget item.</summary>
    public static decimal Rate(BudgetItem? budgetItem) => budgetItem?.OriginalRate ?? 0m;
}
