/*
 * Seeds a separate database for each test through TestDatabase, filling it with projects, budget
 * items, activities, claims and forecasts. It then checks the commercial services against totals
 * worked out from those seeds. The shared builders create entities with the fields the checks
 * depend on, and NewBudget and NewClaim call RecalculateAmounts so derived amounts are set before
 * anything is saved. Each test saves its whole graph first and only then resolves the service
 * under test from the same scope, so the service reads saved rows. The four cases cover dashboard
 * roll-ups, claim suggestions, the per-claim report and the monthly cash flow spread.
 */
using FacadePM.Application.Commercial;
using FacadePM.Application.Dashboard;
using FacadePM.Application.Reporting;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FacadePM.Tests;

public class CommercialTests
{
    /// <summary>
    /// Read once when the class is first used, so every seeded relative date in a run shares one
    /// reference day; the cash flow test uses fixed dates instead so its month splits never move.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Internal so other test classes can reuse it; archived projects are seeded to show that
    /// roll-ups leave them and their children out.
    /// </summary>
    internal static Project NewProject(string number, bool archived = false) =>
        new() { ProjectNumber = number, Name = $"Tower {number}", ClientName = "Client", Location = "City", IsArchived = archived };

    /// <summary>
    /// Planned dates span ten days from Today, and tests overwrite them where overdue or monthly
    /// cases need other dates; the budget link is optional so the unbudgeted warnings can be
    /// produced.
    /// </summary>
    internal static FacadeActivity NewActivity(Project project, string code, BudgetItem? budget = null) => new()
    {
        Project = project, BudgetItem = budget, ActivityCode = code, Name = $"Install {code}", UnitOfMeasure = "m2",
        ResponsibleParty = "Site", PlannedStartDate = Today, PlannedFinishDate = Today.AddDays(10)
    };

    internal static BudgetItem NewBudget(Project project, string code, decimal quantity, decimal rate, CostCode? costCode = null)
    {
        var item = new BudgetItem { Project = project, CostCode = costCode, Code = code, Name = $"Budget {code}", UnitOfMeasure = "m2", OriginalQuantity = quantity, OriginalRate = rate };
        // Derived amounts follow from quantity and rate only after this call, so a caller that
        // later changes variations or costs must call it again, as the dashboard test does.
        item.RecalculateAmounts();
        return item;
    }

    internal static ProgressClaim NewClaim(Project project, string number, ClaimStatus status, params ProgressClaimLine[] lines)
    {
        var claim = new ProgressClaim { Project = project, ClaimNumber = number, Status = status, ClaimDate = Today, ClaimPeriodStart = Today.AddDays(-30), ClaimPeriodEnd = Today };
        foreach (var line in lines)
        {
            // Each line is recalculated before it is added, so the claim-level recalculation after
            // the loop sums current line amounts.
            line.RecalculateAmounts();
            claim.Lines.Add(line);
        }
        claim.RecalculateAmounts();
        return claim;
    }

    /// <summary>
    /// Lines come back without recalculation; NewClaim computes their amounts, so a line built here
    /// and used outside a claim has only its raw quantities and rate.
    /// </summary>
    internal static ProgressClaimLine NewLine(FacadeActivity? activity, BudgetItem? budget, decimal previous, decimal current, decimal rate) =>
        new() { FacadeActivity = activity, BudgetItem = budget, Description = "Line", UnitOfMeasure = "m2", PreviousClaimedQuantity = previous, CurrentClaimedQuantity = current, Rate = rate };

    [Fact]
    public async Task DashboardMetricsCountHomeTotalsAndSumCommercialTotalsPerProjectOrAll()
    {
        // Each test gets its own provider and scope, both disposed at the end, so seeded rows
        // never leak between tests.
        await using var provider = await TestDatabase.CreateServicesAsync();
        await using var scope = provider.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
        var a = NewProject("P1");
        var b = NewProject("P2");
        var archived = NewProject("P3", archived: true);
        var budgetA = NewBudget(a, "B1", 100, 50);
        budgetA.ApprovedVariationAmount = 500;
        budgetA.ActualCost = 1000;
        budgetA.ForecastCostToComplete = 3000;
        budgetA.CommittedCost = 2000;
        // Recalculated after the variation and costs are set; the expected revised total 5600 is
        // B1's 5000 original plus 500 approved variation, plus B2's 100.
        budgetA.RecalculateAmounts();
        var budgetB = NewBudget(b, "B2", 10, 10);
        var done = NewActivity(a, "A1", budgetA);
        done.Status = ActivityStatus.Complete;
        done.ActualQuantity = 40;
        done.PlannedFinishDate = Today.AddDays(-5);
        // Late is InProgress and past its planned finish, yet the expected DelayedActivities
        // counts only A3's Delayed status, as the P2-only check below confirms.
        var late = NewActivity(a, "A2");
        late.Status = ActivityStatus.InProgress;
        late.PlannedFinishDate = Today.AddDays(-1);
        var flagged = NewActivity(b, "A3");
        flagged.Status = ActivityStatus.Delayed;
        // This archived activity, and A5 in the archived project, must both be left out of the
        // three counted activities.
        var hidden = NewActivity(a, "A4");
        hidden.IsArchived = true;
        var labour = new Resource { ResourceCode = "R1", Name = "Crew", ResourceType = ResourceType.Labour, UnitOfMeasure = "h", CostRateUnit = "h" };
        // Inactive, so ActiveResources expects 1 of 2; with a project filter a resource is counted
        // through its allocations, which gives P2 the crane and no active resource.
        var crane = new Resource { ResourceCode = "R2", Name = "Crane", ResourceType = ResourceType.Equipment, UnitOfMeasure = "d", CostRateUnit = "d", IsActive = false };
        // B3 sits in the archived project with a 999 rate, which would show up in the budget
        // totals if archived projects were counted.
        db.AddRange(a, b, archived, budgetA, budgetB, NewBudget(archived, "B3", 1, 999), done, late, flagged, hidden, NewActivity(archived, "A5"), labour, crane);
        db.Add(new ResourceAllocation { FacadeActivity = done, Resource = labour });
        db.Add(new ResourceAllocation { FacadeActivity = flagged, Resource = crane });
        // Claimed on A1: 10 m2 live, 5 m2 void (ignored), so 30 of the 40 m2 progress is unclaimed.
        var overpaid = NewClaim(a, "C1", ClaimStatus.Paid, NewLine(done, budgetA, 0, 10, 50));
        overpaid.CertifiedAmount = 500;
        overpaid.PaidAmount = 700;
        var open = NewClaim(b, "C2", ClaimStatus.Certified);
        open.CertifiedAmount = 300;
        open.PaidAmount = 100;
        // C2 has no lines, so its gross is set directly; the expected claimed 800 is C1's 10 × 50
        // = 500 plus this 300.
        open.GrossClaimAmount = 300;
        var voided = NewClaim(a, "C3", ClaimStatus.Void, NewLine(done, budgetA, 0, 5, 50));
        voided.CertifiedAmount = 250;
        db.AddRange(overpaid, open, voided);
        db.AddRange(
            new CashFlowForecast { Project = a, CashFlowType = CashFlowType.Revenue, ForecastAmount = 900, Source = ClaimableProgress.AutoScheduleForecastSource },
            new CashFlowForecast { Project = a, CashFlowType = CashFlowType.Cost, ForecastAmount = 400 },
            new CashFlowForecast { Project = b, CashFlowType = CashFlowType.Net, ForecastAmount = 50 },
            new CashFlowForecast { Project = b, CashFlowType = CashFlowType.Cost, ForecastAmount = 7, IsArchived = true });
        await db.SaveChangesAsync();
        var service = scope.ServiceProvider.GetRequiredService<DashboardMetricsService>();

        var all = await service.GetMetricsAsync();
        Assert.Equal((2, 3, 1, 1), (all.TotalProjects, all.TotalActivities, all.CompletedActivities, all.DelayedActivities));
        Assert.Equal((2, 1, 2), (all.TotalResources, all.ActiveResources, all.TotalResourceAllocations));
        Assert.Equal(new Dictionary<string, int> { ["Complete"] = 1, ["InProgress"] = 1, ["Delayed"] = 1 }, all.ActivitiesByStatus);
        Assert.Equal(new Dictionary<string, int> { ["Labour"] = 1, ["Equipment"] = 1 }, all.ResourcesByType);
        // Original is 100 × 50 + 10 × 10 = 5100; forecast final cost is actual 1000 plus 3000 to
        // complete; margin is the revised 5600 minus 4000.
        Assert.Equal((5100m, 5600m, 2000m, 1000m, 4000m, 1600m), (all.TotalOriginalBudget, all.TotalRevisedBudget, all.TotalCommittedCost, all.TotalActualCost, all.TotalForecastFinalCost, all.ForecastMarginAmount));
        // Void C3 is out of claimed and certified; outstanding is per claim (0 for overpaid C1), not 800 - 800.
        Assert.Equal((800m, 800m, 800m, 200m), (all.TotalClaimedAmount, all.TotalCertifiedAmount, all.TotalPaidAmount, all.TotalOutstandingAmount));
        Assert.Equal(1500m, all.UnclaimedCompletedValue);
        Assert.Equal((900m, 400m, 550m, 1, 2), (all.CashFlowForecastRevenue, all.CashFlowForecastCost, all.CashFlowForecastNet, all.AutoGeneratedForecastRows, all.ManualForecastRows));

        // Scoped to P2: its activity A3, the crane reached through A3's allocation, budget B2 and
        // claim C2; manual rows expect 1 because the archived cost row is not counted.
        var one = await service.GetMetricsAsync(b.Id);
        Assert.Equal((1, 1, 0, 1, 1, 0, 1), (one.TotalProjects, one.TotalActivities, one.CompletedActivities, one.DelayedActivities, one.TotalResources, one.ActiveResources, one.TotalResourceAllocations));
        Assert.Equal((100m, 300m, 200m, 0m, 50m, 0, 1), (one.TotalRevisedBudget, one.TotalClaimedAmount, one.TotalOutstandingAmount, one.UnclaimedCompletedValue, one.CashFlowForecastNet, one.AutoGeneratedForecastRows, one.ManualForecastRows));
    }

    [Fact]
    public async Task SuggestionsClaimProgressNotOnLiveClaimsAndAddingRecalculatesTheDraft()
    {
        await using var provider = await TestDatabase.CreateServicesAsync();
        await using var scope = provider.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
        var project = NewProject("P1");
        // A 35 m budget against activities measured in m2 raises both the unit-mismatch and the
        // over-quantity warnings checked on the first suggestion.
        var budget = NewBudget(project, "B1", 35, 50);
        budget.UnitOfMeasure = "m";
        var measured = NewActivity(project, "A1", budget);
        measured.ActualQuantity = 40;
        var unbudgeted = NewActivity(project, "A2");
        // With no budget, the claimable quantity is 25% of 200 = 50, but there is no rate, so its
        // amount is 0.
        unbudgeted.PlannedQuantity = 200;
        unbudgeted.PercentComplete = 25;
        // Submitted C1 counts as previously claimed (10) while rejected C2's 8 does not, so 40 −
        // 10 = 30 remains claimable at rate 50, giving 1500.
        var submitted = NewClaim(project, "C1", ClaimStatus.Submitted, NewLine(measured, budget, 0, 10, 50));
        var rejected = NewClaim(project, "C2", ClaimStatus.Rejected, NewLine(measured, budget, 0, 8, 50));
        var draft = NewClaim(project, "C3", ClaimStatus.Draft);
        // With retention and tax set, net becomes 1500 − 100 + 30 = 1430 once the added line's
        // gross is included.
        draft.RetentionAmount = 100;
        draft.TaxAmount = 30;
        db.AddRange(project, budget, measured, unbudgeted, submitted, rejected, draft);
        await db.SaveChangesAsync();
        var service = scope.ServiceProvider.GetRequiredService<ProgressClaimSuggestionService>();

        var suggestions = await service.GetSuggestionsAsync(draft.Id);
        Assert.Equal(2, suggestions.Count);
        var first = suggestions[0];
        Assert.Equal((measured.Id, budget.Id, 10m, 30m, 50m, 1500m), (first.FacadeActivityId, first.BudgetItemId, first.PreviousClaimedQuantity, first.CurrentClaimableQuantity, first.Rate, first.CurrentClaimAmount));
        Assert.Contains("differs from budget unit", first.WarningMessage);
        Assert.Contains("exceeds the budget quantity", first.WarningMessage);
        Assert.Equal((null, 0m, 50m, 0m), (suggestions[1].BudgetItemId, suggestions[1].PreviousClaimedQuantity, suggestions[1].CurrentClaimableQuantity, suggestions[1].CurrentClaimAmount));
        Assert.Contains("No budget item", suggestions[1].WarningMessage);

        // Adding writes the suggestion as a line on the draft and recalculates the claim; the
        // total claimed amount 40 × 50 = 2000 includes the earlier 10.
        await service.AddSuggestionAsync(draft.Id, first);
        var saved = await db.ProgressClaims.AsNoTracking().Include(c => c.Lines).SingleAsync(c => c.Id == draft.Id);
        var line = Assert.Single(saved.Lines);
        Assert.Equal((10m, 30m, 40m, 1500m, 2000m), (line.PreviousClaimedQuantity, line.CurrentClaimedQuantity, line.TotalClaimedQuantity, line.CurrentClaimAmount, line.TotalClaimedAmount));
        Assert.Equal((1500m, 1430m), (saved.GrossClaimAmount, saved.NetClaimAmount));
        // Once it is on the draft, the activity is no longer suggested; adding it again, or adding
        // to a claim that is not a draft, throws.
        Assert.DoesNotContain(await service.GetSuggestionsAsync(draft.Id), s => s.FacadeActivityId == measured.Id);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.AddSuggestionAsync(draft.Id, first));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.AddSuggestionAsync(submitted.Id, first));
        Assert.Empty(await service.GetSuggestionsAsync(submitted.Id));
    }

    [Fact]
    public async Task ClaimReportSumsLinesPerCostCodeWithWarningsMarkdownAndCsv()
    {
        await using var provider = await TestDatabase.CreateServicesAsync();
        await using var scope = provider.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
        var project = NewProject("P1");
        var other = NewProject("P2");
        var facade = new CostCode { Code = "CC-10", Name = "Facade" };
        // B1 (10 × 100) and B2 (5 × 100) share CC-10, so the cost code's budget value is 1500 even
        // though only B1 has a claim line.
        var budget = NewBudget(project, "B1", 10, 100, facade);
        var sibling = NewBudget(project, "B2", 5, 100, facade);
        var activity = NewActivity(project, "A1", budget);
        // Line one has 8 previous and 7 current at 100, giving 800, 700 and 1500; line two has no
        // budget or cost code and claims 2 × 25 = 50, so the summary shows 750 current and 1550
        // total.
        var claim = NewClaim(project, "C1", ClaimStatus.Certified,
            NewLine(activity, budget, 8, 7, 100),
            new ProgressClaimLine { Description = "Extra, \"urgent\"", UnitOfMeasure = "item", CurrentClaimedQuantity = 2, Rate = 25 });
        // Due yesterday, which produces the OVERDUE warning code.
        claim.DueDate = Today.AddDays(-1);
        claim.CertifiedAmount = 1000;
        db.AddRange(project, other, facade, budget, sibling, activity, claim);
        await db.SaveChangesAsync();
        var service = scope.ServiceProvider.GetRequiredService<ProgressClaimReportService>();

        // Project id 0 lists no claims; generating without a project, or with a project the claim
        // does not belong to, throws.
        Assert.Empty(await service.GetProgressClaimsForProjectAsync(0));
        Assert.Equal("C1", Assert.Single(await service.GetProgressClaimsForProjectAsync(project.Id)).ClaimNumber);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GenerateAsync(new ProgressClaimReportFilter { ProgressClaimId = claim.Id }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GenerateAsync(new ProgressClaimReportFilter { ProjectId = other.Id, ProgressClaimId = claim.Id }));

        var report = await service.GenerateAsync(new ProgressClaimReportFilter { ProjectId = project.Id, ProgressClaimId = claim.Id, ReportDate = Today });
        Assert.Equal((2, 750m, 1550m), (report.Summary.ClaimLineCount, report.Summary.CurrentClaimAmount, report.Summary.TotalClaimedAmount));
        Assert.Equal(new[] { 1, 2 }, report.Lines.Select(l => l.RowNumber));
        Assert.Null(report.Lines.Single(l => l.CostCode == "CC-10").Warnings);
        Assert.Equal("No budget item.", report.Lines.Single(l => l.CostCode == null).Warnings);
        var facadeRow = report.CostCodeSummaries[0];
        Assert.Equal(("CC-10", 1, 800m, 700m, 1500m, 1500m, 0m, (string?)null), (facadeRow.CostCode, facadeRow.ClaimLineCount, facadeRow.PreviousClaimAmount, facadeRow.CurrentClaimAmount, facadeRow.TotalClaimedAmount, facadeRow.BudgetValue, facadeRow.RemainingValue, facadeRow.Notes));
        // The unassigned group has no budget, so 0 − 50 = −50 and it is flagged as over budget.
        Assert.Equal(("Unassigned", 50m, -50m, "Over budget"), (report.CostCodeSummaries[1].CostCode, report.CostCodeSummaries[1].TotalClaimedAmount, report.CostCodeSummaries[1].RemainingValue, report.CostCodeSummaries[1].Notes));
        Assert.Equal(new[] { "MISSING_BUDGET_ITEM", "OVER_BUDGET", "OVERDUE" }, report.Warnings.Select(w => w.Code));
        Assert.Contains("# Progress claim C1", report.MarkdownReportText);
        // Markdown shows two decimals with thousand separators, and a dash where notes are empty.
        Assert.Contains("| CC-10 | Facade | 1 | 800.00 | 700.00 | 1,500.00 | 1,500.00 | 0.00 | - |", report.MarkdownReportText);
        // Rows end in CRLF and numbers are plain; a field containing a comma or quotes is wrapped
        // in quotes, with the inner quotes doubled.
        var csv = report.ClaimLineCsvText.Split("\r\n");
        Assert.StartsWith("Row,Cost code,", csv[0]);
        Assert.Contains(",,,,,,\"Extra, \"\"urgent\"\"\",2,item,25,50,50,No budget item.", csv.Single(row => row.Contains("Extra")));
        Assert.StartsWith("CC-10,Facade,1,800,700,1500,1500,0,", report.CostCodeSummaryCsvText.Split("\r\n")[1]);
    }

    [Fact]
    public async Task CashFlowSpreadsBudgetsOverActivityDaysByMonthAndReplacesOnlyGeneratedRows()
    {
        await using var provider = await TestDatabase.CreateServicesAsync();
        await using var scope = provider.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
        var project = NewProject("P1");
        // Revenue spreads the 22 × 100 = 2200 budget amount; costs spread the 1100 forecast as 600
        // in January and 500 in February, each dated at its month end with no lag.
        var budget = NewBudget(project, "B1", 22, 100);
        budget.ForecastCostToComplete = 1100;
        budget.RecalculateAmounts();
        var activity = NewActivity(project, "A1", budget);
        activity.PlannedStartDate = new DateOnly(2030, 1, 20);
        activity.PlannedFinishDate = new DateOnly(2030, 2, 10);
        // Has no budget link, so the preview shows it with a zero amount and a no-budget warning,
        // and it produces no saved row.
        var unlinked = NewActivity(project, "A2");
        unlinked.PlannedStartDate = new DateOnly(2030, 2, 1);
        unlinked.PlannedFinishDate = new DateOnly(2030, 2, 2);
        // A manual row with no Source, which must come through every regeneration below
        // unarchived.
        var manual = new CashFlowForecast { Project = project, CashFlowType = CashFlowType.Cost, PeriodStart = new DateOnly(2030, 1, 1), PeriodEnd = new DateOnly(2030, 1, 31), ForecastAmount = 99 };
        db.AddRange(project, budget, activity, unlinked, manual);
        await db.SaveChangesAsync();
        var service = scope.ServiceProvider.GetRequiredService<CashFlowForecastGenerationService>();
        // The window ends on 31 March, after the latest lagged revenue date of 30 March.
        var options = new CashFlowForecastGenerationOptions
        {
            ProjectId = project.Id, PeriodStart = new DateOnly(2030, 1, 1), PeriodEnd = new DateOnly(2030, 3, 31),
            PaymentLagDays = 30, IncludeRevenue = true, IncludeCosts = true, ReplaceExistingAutoGeneratedRows = true
        };

        // Preview only: the suggestions are returned and nothing is written.
        var preview = await service.GenerateSuggestionsAsync(options);
        Assert.Equal(0, await db.CashFlowForecasts.CountAsync(f => f.Source != null));
        // 22 planned days: 12 in January, 10 in February; revenue 2200 is paid 30 days after each month end.
        var amounts = preview.Where(s => s.WarningMessage == null).Select(s => (s.CashFlowType, s.PeriodStart.Month, s.ForecastDate, s.ForecastAmount));
        Assert.Equal(new[]
        {
            (CashFlowType.Revenue, 1, new DateOnly(2030, 3, 2), 1200m), (CashFlowType.Cost, 1, new DateOnly(2030, 1, 31), 600m),
            (CashFlowType.Revenue, 2, new DateOnly(2030, 3, 30), 1000m), (CashFlowType.Cost, 2, new DateOnly(2030, 2, 28), 500m)
        }, amounts);
        Assert.Contains(preview, s => s.ForecastAmount == 0 && s.WarningMessage!.Contains("No budget item"));

        // A second run with replace on archives the four earlier generated rows and writes four
        // new ones; with replace off, the third run writes nothing, leaving 4 live and 4 archived
        // generated rows.
        Assert.Equal(4, (await service.GenerateForecastRowsAsync(options)).Count);
        Assert.Equal(4, (await service.GenerateForecastRowsAsync(options)).Count);
        options.ReplaceExistingAutoGeneratedRows = false;
        Assert.Empty(await service.GenerateForecastRowsAsync(options));
        var rows = await db.CashFlowForecasts.AsNoTracking().ToListAsync();
        Assert.Equal((4, 4), (rows.Count(r => r.Source != null && !r.IsArchived), rows.Count(r => r.IsArchived)));
        Assert.False(rows.Single(r => r.Id == manual.Id).IsArchived);

        // Turning off both revenue and costs is refused, and so are options with no project set.
        options.IncludeRevenue = options.IncludeCosts = false;
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GenerateSuggestionsAsync(options));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GenerateForecastRowsAsync(new CashFlowForecastGenerationOptions { IncludeCosts = true }));
    }
}
