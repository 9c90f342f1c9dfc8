/*
 * Drives the earned-value page through bunit against the running program's services, and checks
 * the EVM calculator and service directly. SeedAsync builds a three-activity project, optionally
 * with a baseline and an earlier measurement run. Open renders the page, picks that project and
 * loads it, then returns a context the caller must dispose. The page tests read KPI tiles, grid
 * rows and run lists from the markup, and confirm what was stored through DbAsync in a separate
 * scope. The tests share the class fixture's database, and each seed uses a distinct project
 * number.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Net;
using AngleSharp.Dom;
using Bunit;
using FacadePM.Application.EarnedValue;
using FacadePM.Application.Evm;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using FacadePM.Web.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FacadePM.Tests;

/// <summary>
/// The earned-value page (licence check, load, settings, activity controls, capture)
/// through the program, and the EVM rules.
/// </summary>
public class EarnedValueTests(FacadePmFactory factory) : IClassFixture<FacadePmFactory>
{
    /// <summary>
    /// Start of every seeded baseline window and the reference date for the calculator checks. The
    /// seeded data date is Jan1 plus five days, 6 Jan.
    /// </summary>
    private static readonly DateOnly Jan1 = new(2026, 1, 1);

    /// <summary>
    /// Runs the action on a context from a fresh async scope that is disposed afterwards, so reads
    /// see committed rows and share no tracked entities with the page's scope.
    /// </summary>
    private async Task<T> DbAsync<T>(Func<FacadePmDbContext, Task<T>> action)
    {
        await using var scope = factory.Services.CreateAsyncScope();
        return await action(scope.ServiceProvider.GetRequiredService<FacadePmDbContext>());
    }

    /// <summary>
    /// A project with A1 (1-11 Jan in the baseline, 40 %, BAC 1000, AC 300, PercentComplete),
    /// A2 (1-21 Jan, started at 10 %, BAC 2000, AC 100, FiftyFifty) and A3 (not in the baseline,
    /// no control); settings at 6 Jan with the 0/100 default and one earlier measurement.
    /// </summary>
    private Task<Project> SeedAsync(string number, bool withBaseline = true) => DbAsync(async db =>
    {
        // CommercialTests.NewProject builds the project. EF saves it through the graph when the
        // activities and controls that reference it are added.
        var project = CommercialTests.NewProject(number);
        // All three activities are planned a month after Jan1, yet the load shows PV at 6 Jan and
        // A2's window as 1-21 Jan, so the EVM figures follow the baseline snapshot dates. Status
        // follows the percent: A1 and A2 are in progress, A3 is not started.
        FacadeActivity Activity(string code, string name, decimal percent) => new()
        {
            Project = project, ActivityCode = code, Name = name, UnitOfMeasure = "m2", ResponsibleParty = "Site", PercentComplete = percent,
            Status = percent > 0 ? ActivityStatus.InProgress : ActivityStatus.NotStarted, PlannedStartDate = Jan1.AddDays(30), PlannedFinishDate = Jan1.AddDays(60)
        };
        var (a1, a2, a3) = (Activity("A1", "Brackets", 40), Activity("A2", "Panels", 10), Activity("A3", "Sealant", 0));
        db.AddRange(a1, a2, a3);
        // A3 gets no control, so it adds nothing to BAC or AC and shows the settings' default
        // rule. AC totals 300 + 100 = 400 and BAC totals 1000 + 2000 = 3000.
        db.Add(new EvmActivityControl { Project = project, FacadeActivity = a1, BudgetAtCompletion = 1000, ActualCost = 300, RuleOfCredit = EvmRuleOfCredit.PercentComplete });
        db.Add(new EvmActivityControl { Project = project, FacadeActivity = a2, BudgetAtCompletion = 2000, ActualCost = 100, RuleOfCredit = EvmRuleOfCredit.FiftyFifty });
        db.Add(new EvmProjectSettings { Project = project, DataDate = Jan1.AddDays(5), DefaultRuleOfCredit = EvmRuleOfCredit.ZeroHundred, Notes = "Weekly" });
        if (withBaseline)
        {
            ScheduleBaselineActivitySnapshot Snap(FacadeActivity a, int days) => new()
            {
                ProjectId = project.Id, ActivityId = a.Id, ActivityCode = a.ActivityCode, ActivityName = a.Name, PlannedStart = Jan1, PlannedFinish = Jan1.AddDays(days)
            };
            var baseline = new ScheduleBaseline { Project = project, BaselineNumber = "BL-1", CapturedBy = "admin" };
            // The assignment is what makes BL-1 the project's baseline. Seeds without it get the
            // "no baseline assigned" notice, and capture is refused.
            await db.AddRangeAsync(baseline, new ProjectScheduleBaselineAssignment { Project = project, ScheduleBaseline = baseline });
            // Saving here assigns the project and activity ids, which Snap copies into the
            // snapshots; before this save they are not yet set.
            await db.SaveChangesAsync();
            baseline.ActivitySnapshots.Add(Snap(a1, 10));
            baseline.ActivitySnapshots.Add(Snap(a2, 20));
            // An earlier run, three days back with PV 123, so the run list already has one entry
            // before any capture.
            db.Add(new EvmMeasurementRun { Project = project, ScheduleBaseline = baseline, DataDate = Jan1, CapturedBy = "earlier", CapturedAtUtc = DateTime.UtcNow.AddDays(-3), PlannedValue = 123 });
        }
        await db.SaveChangesAsync();
        return project;
    });

    /// <summary>
    /// Currency with no decimals in the culture current at the call. Expectations built before the
    /// culture switch below keep the starting culture.
    /// </summary>
    private static string Money(decimal value) => value.ToString("C0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Picks the grid row whose bold cell is the activity code. It throws if no row matches, and
    /// the null-forgiving selector assumes every body row has a strong element.
    /// </summary>
    private static IElement Row(IRenderedComponent<EarnedValue> cut, string code) =>
        cut.FindAll("tbody tr").First(row => row.QuerySelector("strong")!.TextContent == code);

    /// <summary>
    /// Matches a prefix of the trimmed text and takes the first button in document order, so a
    /// prefix shared by two buttons picks the earlier one.
    /// </summary>
    private static IElement Button(IRenderedComponent<EarnedValue> cut, string text) =>
        cut.FindAll("button").First(button => button.TextContent.Trim().StartsWith(text));

    /// <summary>
    /// The page fills the project selector after it loads, so the test waits for it before
    /// choosing. The KPI grid appears only once Load EVM has finished. The caller owns and disposes
    /// the returned context.
    /// </summary>
    private (BunitContext Page, IRenderedComponent<EarnedValue> Cut) Open(Project project)
    {
        var page = factory.CreatePageContext();
        var cut = page.Render<EarnedValue>();
        cut.WaitForAssertion(() => cut.Find("#evm-project"));
        cut.Find("#evm-project").Change(project.Id.ToString());
        Button(cut, "Load EVM").Click();
        cut.WaitForAssertion(() => Assert.Contains("evm-kpi-grid", cut.Markup));
        return (page, cut);
    }

    [Fact]
    public async Task PageOpensDuringTheTrialAndSendsToNotLicensedOnceTheTrialHasEnded()
    {
        // This first half uses the shared fixture, whose trial is still running: a plain GET
        // renders the selector, not the loading text.
        var admin = await factory.SignInAsAdminAsync();
        var response = await admin.GetAsync("/earned-value");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var html = await response.Content.ReadAsStringAsync();
        Assert.Contains("Select project", html);
        Assert.DoesNotContain("Loading Earned Value Management", html);

        // A separate host with its own database, so ending the trial leaves the other tests on the
        // shared fixture untouched. CreateClient starts it before its services are used.
        using var host = new FacadePmFactory();
        host.CreateClient();
        // Moves the trial end to yesterday on every licence row, as a direct update without
        // loading entities.
        await using (var scope = host.Services.CreateAsyncScope())
            await scope.ServiceProvider.GetRequiredService<FacadePmDbContext>().ApplicationLicences
                .ExecuteUpdateAsync(row => row.SetProperty(item => item.TrialEndsAtUtc, DateTime.UtcNow.AddDays(-1)));
        using var page = host.CreatePageContext();
        var cut = page.Render<EarnedValue>();
        var navigation = page.Services.GetRequiredService<NavigationManager>();
        // The licence check navigates to the not-licensed page for the Commercial.EarnedValue
        // feature, and the component is left showing only its loading text.
        cut.WaitForAssertion(() => Assert.EndsWith("/feature-not-licensed?feature=Commercial.EarnedValue", navigation.Uri));
        Assert.Contains("Loading Earned Value Management", cut.Markup);
    }

    [Fact]
    public async Task LoadShowsKpisGridProfileAndTrendPoints()
    {
        var project = await SeedAsync("EVM-LOAD");
        var (page, cut) = Open(project);
        using var _ = page;

        // At 6 Jan: PV = 1000×50% + 2000×25% = 1000; EV = 1000×40% + 2000×50% = 1400; AC = 400.
        var kpis = cut.FindAll(".evm-kpi").ToDictionary(k => k.QuerySelector("span")!.TextContent, k => k.QuerySelector("strong")!.TextContent);
        Assert.Equal(Money(3000), kpis["BAC"]);
        Assert.Equal((Money(1000), Money(1400), Money(400)), (kpis["PV"], kpis["EV"], kpis["AC"]));
        // CV is EV − AC = 1400 − 400 = 1000, and SV is EV − PV = 1400 − 1000 = 400.
        Assert.Equal((Money(1000), Money(400)), (kpis["CV"], kpis["SV"]));
        // CPI = 1400/400, SPI = 1400/1000 and TCPI = (BAC − EV)/(BAC − AC) = 1600/2600, each shown
        // to three decimals.
        Assert.Equal(("3.500", "1.400", (1600m / 2600m).ToString("0.000")), (kpis["CPI"], kpis["SPI"], kpis["TCPI"]));
        // EAC = BAC/CPI = 3000 × 400/1400 ≈ 857, ETC = EAC − 400 and VAC = 3000 − EAC ≈ 2143.
        Assert.Equal((Money(3000m * 400 / 1400), Money(3000m * 400 / 1400 - 400), Money(3000 - 3000m * 400 / 1400)), (kpis["EAC"], kpis["ETC"], kpis["VAC"]));
        Assert.Contains($"{project.ProjectNumber} - {project.Name}", cut.Markup);
        Assert.Contains("Baseline BL-1", cut.Markup);
        // A3 is the one activity with no snapshot in BL-1.
        Assert.Contains("1 activities are not in baseline BL-1", cut.Markup);

        // A3 still gets a row, although it has no control; rows run in code order.
        Assert.Equal(["A1", "A2", "A3"], cut.FindAll("tbody tr strong").Select(s => s.TextContent));
        Assert.Contains("01/01/2026 - 21/01/2026", Row(cut, "A2").TextContent);
        // A3 has no control, so its rule selector shows the settings' ZeroHundred default.
        Assert.Equal("ZeroHundred", Row(cut, "A3").QuerySelector("select")!.GetAttribute("value"));
        // The three values equal 1000, 1400 and 400 over BAC 3000, rounded to one decimal.
        Assert.Equal(["33.3%", "46.7%", "13.3%"], cut.FindAll(".evm-profile-row strong").Select(s => s.TextContent));
        // The seeded earlier run is listed with its PV and CapturedBy.
        Assert.Contains(Money(123), cut.Find(".evm-run-list").TextContent);
        Assert.Contains("earlier", cut.Find(".evm-run-list").TextContent);

        // Same activities and controls, but no baseline or run. BAC still sums the controls to
        // 3000, PV is 0 without snapshots, and SPI = EV/PV has a zero divisor, so it shows N/A.
        var empty = Open(await SeedAsync("EVM-NONE", withBaseline: false));
        using var __ = empty.Page;
        var live = empty.Cut.FindAll(".evm-kpi").ToDictionary(k => k.QuerySelector("span")!.TextContent, k => k.QuerySelector("strong")!.TextContent);
        Assert.Contains("No project baseline is assigned", empty.Cut.Markup);
        Assert.Equal((Money(3000), Money(0)), (live["BAC"], live["PV"]));
        Assert.Equal("N/A", live["SPI"]);

        // The progress bars' widths stay valid CSS under a comma decimal separator.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        cut.Render();
        Assert.Equal("width:33.33%", cut.Find(".evm-profile-row i").GetAttribute("style"));
    }

    [Fact]
    public async Task SaveSettingsStoresDataDateRuleAndNotes()
    {
        var project = await SeedAsync("EVM-SET");
        var (page, cut) = Open(project);
        using var _ = page;

        // At 11 Jan, A1 is 10 of 10 days in (1000) and A2 is 10 of 20 (1000), so PV becomes 2000.
        cut.Find("input[type=date]").Change("2026-01-11");
        // The default-rule selector is the toolbar select that is not the project picker.
        cut.Find(".evm-toolbar select:not(#evm-project)").Change("Manual");
        cut.Find(".evm-notes-field input").Change("Month end");
        Button(cut, "Save settings").Click();
        cut.WaitForAssertion(() => Assert.Contains("EVM project settings saved.", cut.Markup));

        var settings = await DbAsync(db => db.EvmProjectSettings.AsNoTracking().SingleAsync(s => s.ProjectId == project.Id));
        Assert.Equal((new DateOnly(2026, 1, 11), EvmRuleOfCredit.Manual, "Month end"), (settings.DataDate, settings.DefaultRuleOfCredit, settings.Notes));
        // A3 has no control, so its selector follows the newly saved default.
        Assert.Equal("Manual", Row(cut, "A3").QuerySelector("select")!.GetAttribute("value"));
        Assert.Contains(Money(2000), cut.FindAll(".evm-kpi").First(k => k.TextContent.StartsWith("PV")).TextContent);
    }

    [Fact]
    public async Task ActivityControlsSaveOneRowAndBulkRulesOnVisibleRows()
    {
        var project = await SeedAsync("EVM-ROW");
        var (page, cut) = Open(project);
        using var _ = page;

        // A3's inputs by position are BAC, AC and then the manual earned percent, which is filled
        // after the rule is set to Manual.
        Row(cut, "A3").QuerySelectorAll("input")[0].Change("500");
        Row(cut, "A3").QuerySelectorAll("input")[1].Change("50");
        Row(cut, "A3").QuerySelector("select")!.Change("Manual");
        Row(cut, "A3").QuerySelectorAll("input")[2].Change("30");
        // The row's first button saves this row's control.
        Row(cut, "A3").QuerySelector("button")!.Click();
        cut.WaitForAssertion(() => Assert.Contains("EVM control saved for A3.", cut.Markup));
        var a3 = await DbAsync(db => db.EvmActivityControls.AsNoTracking().SingleAsync(c => c.ProjectId == project.Id && c.FacadeActivity!.ActivityCode == "A3"));
        Assert.Equal((500m, 50m, EvmRuleOfCredit.Manual, (decimal?)30m), (a3.BudgetAtCompletion, a3.ActualCost, a3.RuleOfCredit, a3.ManualEarnedPercent));
        // Manual 30 % of BAC 500 earns 150.
        Assert.Contains(Money(150), Row(cut, "A3").TextContent);

        // Filtering by name leaves A2 visible. The bulk rule and Save visible act on that row, so
        // A1 keeps PercentComplete.
        cut.Find(".evm-search").Input("Panels");
        cut.Find(".evm-bulk-group select").Change("ZeroHundred");
        Button(cut, "Apply").Click();
        // The Apply message is checked at once, without waiting; stored rules are read only after
        // Save visible.
        Assert.Contains("Applied 0/100 to the visible activities.", cut.Markup);
        Button(cut, "Save visible (1)").Click();
        cut.WaitForAssertion(() => Assert.Contains("1 visible EVM activity controls saved.", cut.Markup));
        var rules = await DbAsync(db => db.EvmActivityControls.AsNoTracking().Include(c => c.FacadeActivity).Where(c => c.ProjectId == project.Id)
            .ToDictionaryAsync(c => c.FacadeActivity!.ActivityCode, c => c.RuleOfCredit));
        Assert.Equal((EvmRuleOfCredit.PercentComplete, EvmRuleOfCredit.ZeroHundred), (rules["A1"], rules["A2"]));
    }

    [Fact]
    public async Task CaptureStoresARunAtThePageDataDateAgainstTheProjectBaseline()
    {
        var project = await SeedAsync("EVM-CAP");
        var (page, cut) = Open(project);
        using var _ = page;

        // The date is changed on the page but not saved, so the run takes 11 Jan while the stored
        // settings still say 6 Jan.
        cut.Find("input[type=date]").Change("2026-01-11");
        Button(cut, "Capture measurement").Click();
        cut.WaitForAssertion(() => Assert.Matches(@"EVM measurement #\d+ captured\.", cut.Markup));

        // The newest run for the project by id, with its rows and baseline.
        var run = await DbAsync(db => db.EvmMeasurementRuns.AsNoTracking().Include(r => r.Rows).Include(r => r.ScheduleBaseline)
            .Where(r => r.ProjectId == project.Id).OrderByDescending(r => r.Id).FirstAsync());
        Assert.Contains($"EVM measurement #{run.Id} captured.", cut.Markup);
        Assert.Equal(("BL-1", new DateOnly(2026, 1, 11), FacadePmFactory.AdminUserName), (run.ScheduleBaseline!.BaselineNumber, run.DataDate, run.CapturedBy));
        // At 11 Jan PV = 1000 + 1000 = 2000. EV and AC equal the 6 Jan load, because percent
        // complete, rules and costs are unchanged.
        Assert.Equal((3000m, 2000m, 1400m, 400m), (run.BudgetAtCompletion, run.PlannedValue, run.EarnedValue, run.ActualCost));
        var a2 = run.Rows.Single(r => r.ActivityCode == "A2");
        // A2 is 10 of 20 days in (50 %), and FiftyFifty credits 50 % once started, giving 1000
        // planned and 1000 earned of BAC 2000.
        Assert.Equal((EvmRuleOfCredit.FiftyFifty, 50m, 50m, 1000m, 1000m, 100m), (a2.RuleOfCredit, a2.PlannedPercent, a2.EarnedPercent, a2.PlannedValue, a2.EarnedValue, a2.ActualCost));
        // A3 gets a row too, although it is not in the baseline.
        Assert.Equal(3, run.Rows.Count);
        // The seeded earlier run plus the new one.
        Assert.Equal(2, cut.FindAll(".evm-run-list article").Count);
    }

    [Fact]
    public void RulesOfCreditPlannedPercentAndIndicesWithZeroDivisors()
    {
        // PlannedPercent(start, finish, dataDate) gives 0 at the start, 5 of 10 days = 50, 100 at
        // the finish, and 100 for a zero-length window instead of dividing by zero.
        Assert.Equal((0m, 50m, 100m, 100m), (EvmCalculator.PlannedPercent(Jan1, Jan1.AddDays(10), Jan1), EvmCalculator.PlannedPercent(Jan1, Jan1.AddDays(10), Jan1.AddDays(5)),
            EvmCalculator.PlannedPercent(Jan1, Jan1.AddDays(10), Jan1.AddDays(10)), EvmCalculator.PlannedPercent(Jan1, Jan1, Jan1)));
        // PercentComplete returns the activity's percent and ignores the manual value of 90.
        Assert.Equal(40m, EvmCalculator.EarnedPercent(EvmRuleOfCredit.PercentComplete, 40, true, false, 90));
        // ZeroHundred earns nothing until the second flag is set, whatever the percent.
        Assert.Equal((0m, 100m), (EvmCalculator.EarnedPercent(EvmRuleOfCredit.ZeroHundred, 90, true, false, null), EvmCalculator.EarnedPercent(EvmRuleOfCredit.ZeroHundred, 90, true, true, null)));
        // FiftyFifty earns 0 with neither flag, 50 with the first and 100 with both.
        Assert.Equal((0m, 50m, 100m), (EvmCalculator.EarnedPercent(EvmRuleOfCredit.FiftyFifty, 0, false, false, null),
            EvmCalculator.EarnedPercent(EvmRuleOfCredit.FiftyFifty, 5, true, false, null), EvmCalculator.EarnedPercent(EvmRuleOfCredit.FiftyFifty, 100, true, true, null)));
        // Manual uses the manual percent, and 0 when it is null.
        Assert.Equal((25m, 0m), (EvmCalculator.EarnedPercent(EvmRuleOfCredit.Manual, 80, true, false, 25), EvmCalculator.EarnedPercent(EvmRuleOfCredit.Manual, 80, true, false, null)));

        // The arguments are BAC, PV, EV and AC, as nothingEarned's CV of −1000 and SV of −200
        // show. With AC and PV at zero, CPI and SPI are null, EAC, ETC and VAC are null too, and
        // TCPI = (1000 − 0)/(1000 − 0) = 1.
        var nothingSpent = EvmCalculator.Metrics(1000, 0, 0, 0);
        Assert.Equal((decimal?)null, nothingSpent.CostPerformanceIndex);
        Assert.Null(nothingSpent.SchedulePerformanceIndex);
        Assert.Equal((null, null, null, 1m), (nothingSpent.EstimateAtCompletion, nothingSpent.EstimateToComplete, nothingSpent.VarianceAtCompletion, nothingSpent.ToCompletePerformanceIndex));
        // CPI = 0/1000 and SPI = 0/200 are both 0. EAC would divide BAC by that zero CPI, and TCPI
        // by BAC − AC = 0, so both are null.
        var nothingEarned = EvmCalculator.Metrics(1000, 200, 0, 1000);
        Assert.Equal((0m, 0m, -1000m, -200m), (nothingEarned.CostPerformanceIndex!.Value, nothingEarned.SchedulePerformanceIndex!.Value, nothingEarned.CostVariance, nothingEarned.ScheduleVariance));
        Assert.Null(nothingEarned.EstimateAtCompletion);
        Assert.Null(nothingEarned.ToCompletePerformanceIndex);
        // CPI = 400/500 = 0.8, SPI = 400/500 = 0.8, EAC = 1000/0.8 = 1250, ETC = 1250 − 500 = 750,
        // VAC = 1000 − 1250 = −250, TCPI = 600/500 = 1.2.
        var normal = EvmCalculator.Metrics(1000, 500, 400, 500);
        Assert.Equal((0.8m, 0.8m, 1250m, 750m, -250m, 1.2m), (normal.CostPerformanceIndex!.Value, normal.SchedulePerformanceIndex!.Value,
            normal.EstimateAtCompletion!.Value, normal.EstimateToComplete!.Value, normal.VarianceAtCompletion!.Value, normal.ToCompletePerformanceIndex!.Value));
    }

    [Fact]
    public async Task ServiceRefusesBadInputAndNeedsABaselineToCapture()
    {
        // Two projects without baselines. The second supplies an A1 that belongs to a different
        // project.
        var project = await SeedAsync("EVM-ERR", withBaseline: false);
        var other = await SeedAsync("EVM-ERR2", withBaseline: false);
        // An archived project, whose workspace the service refuses.
        var archived = await DbAsync(async db => { var p = CommercialTests.NewProject("EVM-ARC", archived: true); db.Add(p); await db.SaveChangesAsync(); return p; });
        // The service comes from its own scope, apart from the scopes DbAsync reads through.
        await using var scope = factory.Services.CreateAsyncScope();
        var service = scope.ServiceProvider.GetRequiredService<EarnedValueService>();
        var (a1, foreign) = await DbAsync(async db => (
            await db.FacadeActivities.SingleAsync(a => a.ProjectId == project.Id && a.ActivityCode == "A1"),
            await db.FacadeActivities.SingleAsync(a => a.ProjectId == other.Id && a.ActivityCode == "A1")));

        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GetWorkspaceAsync(archived.Id));
        // A control pairing this project with the other project's activity is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SaveActivityControlAsync(new(project.Id, foreign.Id, 1, 0, EvmRuleOfCredit.PercentComplete, null, null)));
        // A manual percent of 150 fails validation.
        await Assert.ThrowsAsync<ValidationException>(() => service.SaveActivityControlAsync(new(project.Id, a1.Id, 1, 0, EvmRuleOfCredit.Manual, 150, null)));
        // With a rule other than Manual, the manual percent of 20 is dropped, and a note of only a
        // space is stored as null.
        await service.SaveActivityControlAsync(new(project.Id, a1.Id, 10, 2, EvmRuleOfCredit.FiftyFifty, 20, " "));
        var control = await DbAsync(db => db.EvmActivityControls.AsNoTracking().SingleAsync(c => c.FacadeActivityId == a1.Id));
        Assert.Equal((10m, EvmRuleOfCredit.FiftyFifty, (decimal?)null, (string?)null), (control.BudgetAtCompletion, control.RuleOfCredit, control.ManualEarnedPercent, control.Notes));

        // Without a baseline assignment, capture throws and writes no run.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.CaptureMeasurementAsync(new(project.Id, Jan1, "admin", null)));
        Assert.Contains("Assign a project baseline", error.Message);
        Assert.False(await DbAsync(db => db.EvmMeasurementRuns.AnyAsync(r => r.ProjectId == project.Id)));
    }
}
