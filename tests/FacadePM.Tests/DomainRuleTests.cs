/*
 * Checks the domain entities' own rules. Each test fills an entity, calls its recalculation or
 * calculation method, and compares the derived amounts, percentages or clamped quantities with
 * hand-worked figures. Validation messages come from the Errors helper, which runs the
 * data-annotation validator over a model.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;

namespace FacadePM.Tests;

public class DomainRuleTests
{
    /// <summary>
    /// Runs data-annotation validation over every property, not only the required ones, and returns
    /// the message texts. A result with no message becomes an empty string, so the Contains checks
    /// compare strings only.
    /// </summary>
    private static List<string> Errors(object model)
    {
        var results = new List<ValidationResult>();
        Validator.TryValidateObject(model, new ValidationContext(model), results, validateAllProperties: true);
        return results.Select(result => result.ErrorMessage ?? string.Empty).ToList();
    }

    [Fact]
    public void ClaimAmountsFollowLinesRetentionAndTax()
    {
        // The current amount is 12.5 × 80 = 1000. The total is (30 + 12.5) × 80 = 3400, so the
        // previous quantity is priced at the same rate.
        var line = new ProgressClaimLine { PreviousClaimedQuantity = 30, CurrentClaimedQuantity = 12.5m, Rate = 80 };
        line.RecalculateAmounts();
        Assert.Equal(1000m, line.CurrentClaimAmount);
        Assert.Equal(3400m, line.TotalClaimedAmount);

        var claim = new ProgressClaim { RetentionAmount = 50, TaxAmount = 95, CertifiedAmount = 8000, PaidAmount = 9000, Lines = { line } };
        claim.RecalculateAmounts();
        // The net amount is the line's 1000, minus the 50 retention, plus the 95 tax, giving 1045.
        // Paid (9000) exceeds certified (8000), yet the outstanding amount is expected to be 0
        // rather than negative.
        Assert.Equal(1045m, claim.NetClaimAmount);
        Assert.Equal(0m, claim.CalculateOutstandingAmount());
    }

    [Fact]
    public void BudgetAmountsAreDerivedFromQuantitiesRatesAndCosts()
    {
        var item = new BudgetItem { OriginalQuantity = 100, OriginalRate = 50, ApprovedVariationAmount = -500, ActualCost = 1200, ForecastCostToComplete = 3000 };
        item.RecalculateAmounts();
        // Original is 100 × 50 = 5000. Revised adds the −500 variation, giving 4500. The forecast
        // final cost is actual plus cost to complete: 1200 + 3000 = 4200.
        Assert.Equal((5000m, 4500m, 4200m), (item.OriginalAmount, item.RevisedAmount, item.ForecastFinalCost));
    }

    [Fact]
    public void ProgressAndRemainingQuantitiesAreClamped()
    {
        var activity = new FacadeActivity { PlannedQuantity = 120, ActualQuantity = 150 };
        activity.RecalculatePercentComplete();
        // 150 of 120 would be 125%, but the recalculated percentage is capped at 100. A zero
        // planned quantity gives 0 instead of dividing by zero.
        Assert.Equal(100m, activity.PercentComplete);
        Assert.Equal(0m, new FacadeActivity { PlannedQuantity = 0, ActualQuantity = 5 }.CalculatePercentComplete());

        var allocation = new ResourceAllocation { PlannedQuantity = 100, ActualQuantity = 130 };
        allocation.RecalculateRemainingQuantity();
        // Planned 100 minus actual 130 would leave −30 remaining. That is clamped to 0, and the
        // overrun shows only through ActualQuantityExceedsPlanned.
        Assert.Equal(0m, allocation.RemainingQuantity);
        Assert.True(allocation.ActualQuantityExceedsPlanned());
    }

    [Fact]
    public void ValidationRejectsUnselectedParentsAndReversedDates()
    {
        // An unset parent id is reported with a "Select a ..." message. A finish date before the
        // start date is rejected on both the project and the requirement.
        Assert.Contains("Select a project.", Errors(new Building { Name = "A" }));
        Assert.Contains("Select a resource.", Errors(new ActivityResourceRequirement { ProjectId = 1, FacadeActivityId = 1 }));
        Assert.Contains("Planned finish date must be on or after planned start date.",
            Errors(new Project { Name = "P", ProjectNumber = "1", ClientName = "C", Location = "L", PlannedStartDate = new(2026, 2, 1), PlannedFinishDate = new(2026, 1, 1) }));
        Assert.Contains("Planned finish date must be on or after planned start date.",
            Errors(new ActivityResourceRequirement { ProjectId = 1, FacadeActivityId = 1, ResourceId = 1, PlannedStartDate = new(2026, 2, 1), PlannedFinishDate = new(2026, 1, 1) }));
        // A new baseline assignment defaults to the Project assignment type.
        Assert.Equal(ScheduleBaselineAssignmentType.Project, new ProjectScheduleBaselineAssignment().AssignmentType);
    }
}
