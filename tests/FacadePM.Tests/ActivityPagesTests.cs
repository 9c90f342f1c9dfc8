/*
 * Renders the activity pages with bUnit on the services of a test database, drives them through
 * clicks, field changes and form submits, and then checks both the markup and the rows stored.
 * StartAsync builds the provider and one scope, and that scope serves as the bUnit fallback
 * provider, so the tests and the rendered pages resolve the same scoped services. Each test seeds
 * through those services and reads saved rows back through Db. SeedAsync, Request, NewBudget and
 * NewClaim come from the two static imports.
 */
using System.Globalization;
using Bunit;
using FacadePM.Application.Activities;
using FacadePM.Application.Commercial;
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using FacadePM.Web.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static FacadePM.Tests.ActivitiesTests;
using static FacadePM.Tests.CommercialTests;

namespace FacadePM.Tests;

/// <summary>Clicks and form posts inside the activity pages, on the services of a test database.</summary>
public class ActivityPagesTests
{
    /// <summary>
    /// Returns the root provider so the caller can dispose it, the bUnit context that renders
    /// pages, and the scoped provider that seeds data and resolves services.
    /// </summary>
    private static async Task<(ServiceProvider Provider, BunitContext Context, IServiceProvider Services)> StartAsync()
    {
        var provider = await TestDatabase.CreateServicesAsync();
        // Scoped services resolved from this one scope are the same instances for the test and for
        // the pages, so data the test adds through the scoped DbContext is on the context the
        // pages share.
        var services = provider.CreateScope().ServiceProvider;
        var context = new BunitContext();
        // Anything the bUnit context does not register itself, such as the application services
        // and NavigationManager-dependent pages' data services, is resolved from the scope.
        context.Services.AddFallbackServiceProvider(services);
        return (provider, context, services);
    }

    /// <summary>
    /// Each call creates a new context from the factory, which tracks no entities yet, so the
    /// values read come from the database and not from entities the shared scoped context already
    /// holds.
    /// </summary>
    private static FacadePmDbContext Db(IServiceProvider services) => services.GetRequiredService<IDbContextFactory<FacadePmDbContext>>().CreateDbContext();

    [Fact]
    public async Task RegisterFiltersByQueryAndArchives()
    {
        var (provider, context, services) = await StartAsync();
        // Using declarations dispose in reverse order, so the bUnit context is disposed before the
        // provider that backs it.
        await using var _ = provider;
        using var __ = context;
        var (a, b, _, _, _) = await SeedAsync(services);
        var activities = services.GetRequiredService<FacadeActivityService>();
        var kept = await activities.CreateAsync(Request(a.Id, "Brackets"));
        await activities.CreateAsync(Request(b.Id, "Elsewhere"));

        // Navigating before rendering puts projectId and status in the query string the page
        // reads, so only a.Id's not-started activities are listed.
        context.Services.GetRequiredService<NavigationManager>().NavigateTo($"activities?projectId={a.Id}&status=NotStarted");
        var page = context.Render<Activities>();
        Assert.Contains("Brackets", page.Markup);
        Assert.DoesNotContain("Elsewhere", page.Markup);
        // The first row action archives the only listed activity; the test then checks that it
        // leaves the markup and that the stored row has IsArchived set.
        page.Find("td.row-actions button").Click();
        page.WaitForAssertion(() => Assert.DoesNotContain("Brackets", page.Markup));
        Assert.True((await Db(services).FacadeActivities.FindAsync(kept.Id))!.IsArchived);

        // Once the user picks All projects, Apply lists every project instead of the URL's again.
        page.FindAll("select")[0].Change("0");
        page.Find("button:contains('Apply')").Click();
        page.WaitForAssertion(() => Assert.Contains("Elsewhere", page.Markup));
    }

    [Fact]
    public async Task CreatePreviewsTheAutomaticIdAndSaves()
    {
        var (provider, context, services) = await StartAsync();
        await using var _ = provider;
        using var __ = context;
        var (a, _, _, _, _) = await SeedAsync(services);
        var navigation = context.Services.GetRequiredService<NavigationManager>();
        navigation.NavigateTo($"activities/create?projectId={a.Id}");
        var page = context.Render<CreateActivity>();

        // The read-only code field shows the next automatic code before anything is saved, and the
        // saved row at the end keeps that same code.
        Assert.Equal("F0010", page.Find("input[readonly]").GetAttribute("value"));
        page.FindAll("label").Single(label => label.TextContent.StartsWith("Name")).QuerySelector("input")!.Change("Brackets");
        page.Find("form").Submit();
        // Submitting with only a name fails validation on the page, so no navigation happens and
        // the stored table stays empty.
        Assert.Contains("The ResponsibleParty field is required.", page.Markup);
        page.FindAll("label").Single(label => label.TextContent.StartsWith("Responsible party")).QuerySelector("input")!.Change("Site");
        page.Find("form").Submit();

        page.WaitForAssertion(() => Assert.EndsWith("/activities", navigation.Uri));
        Assert.Equal("F0010", (await Db(services).FacadeActivities.SingleAsync()).ActivityCode);
    }

    [Fact]
    public async Task EditAddsAndDeletesLinksAndSavesWithRecalculatedPercent()
    {
        var (provider, context, services) = await StartAsync();
        await using var _ = provider;
        using var __ = context;
        var (a, _, zoneA, _, wbs) = await SeedAsync(services);
        var activities = services.GetRequiredService<FacadeActivityService>();
        var first = await activities.CreateAsync(Request(a.Id, "Brackets"));
        var second = await activities.CreateAsync(Request(a.Id, "Panels") with { WbsNodeId = wbs.Id });
        var page = context.Render<EditActivity>(parameters => parameters.Add(edit => edit.Id, second.Id));

        page.Find("button:contains('Add predecessor')").Click();
        // Adding with no activity chosen shows a message instead of creating a link.
        page.WaitForAssertion(() => Assert.Contains("Select a predecessor activity.", page.Markup));
        page.Find(".relationship-form select").Change(first.Id.ToString());
        page.Find("button:contains('Add predecessor')").Click();
        page.WaitForAssertion(() => Assert.Contains("F0010 - Brackets (FS)", page.Markup));
        page.Find("td.row-actions button").Click();
        page.WaitForAssertion(() => Assert.Contains("No predecessor relationships.", page.Markup));

        // The second number input gets 20, yet the saved PercentComplete is 50, so the value
        // stored is worked out on save rather than taken from this field.
        page.FindAll("input[type=number]")[1].Change("20");
        page.FindAll("form select")[1].Change(zoneA.Id.ToString());
        // Choosing the empty option clears the WBS node that second was created with, which is why
        // WbsNodeId is null after saving.
        page.FindAll("form select")[2].Change("");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.EndsWith("/activities", context.Services.GetRequiredService<NavigationManager>().Uri));
        var saved = (await Db(services).FacadeActivities.FindAsync(second.Id))!;
        Assert.Equal((50m, zoneA.Id, (int?)null), (saved.PercentComplete, saved.ZoneId, saved.WbsNodeId));
    }

    [Fact]
    public async Task EditLinksTheBudgetItemThatCashFlowAndClaimSuggestionsPrice()
    {
        var (provider, context, services) = await StartAsync();
        await using var _ = provider;
        using var __ = context;
        var (a, b, _, _, _) = await SeedAsync(services);
        var (budget, claim) = (NewBudget(a, "B1", 100, 50), NewClaim(a, "C1", ClaimStatus.Draft));
        services.GetRequiredService<FacadePmDbContext>().AddRange(budget, NewBudget(b, "B2", 1, 1), claim);
        await services.GetRequiredService<FacadePmDbContext>().SaveChangesAsync();
        var activity = await services.GetRequiredService<FacadeActivityService>().CreateAsync(Request(a.Id, "Panels"));
        var page = context.Render<EditActivity>(parameters => parameters.Add(edit => edit.Id, activity.Id));

        // Only project a's budget item is offered, after the empty choice; B2 belongs to b and is
        // left out.
        Assert.Equal(["No budget item", "B1 - Budget B1"], page.FindAll("form select")[3].Children.Select(option => option.TextContent));
        page.FindAll("form select")[3].Change(budget.Id.ToString());
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.EndsWith("/activities", context.Services.GetRequiredService<NavigationManager>().Uri));

        // The February 2026 forecast and the claim suggestion both price the activity from the
        // budget item linked on the edit page.
        var rows = await services.GetRequiredService<CashFlowForecastGenerationService>().GenerateForecastRowsAsync(
            new CashFlowForecastGenerationOptions { ProjectId = a.Id, PeriodStart = new(2026, 2, 1), PeriodEnd = new(2026, 2, 28), IncludeRevenue = true });
        Assert.Equal(5000m, Assert.Single(rows).ForecastAmount);
        var suggestion = Assert.Single(await services.GetRequiredService<ProgressClaimSuggestionService>().GetSuggestionsAsync(claim.Id));
        Assert.Equal((budget.Id, 50m, 500m), (suggestion.BudgetItemId, suggestion.Rate, suggestion.CurrentClaimAmount));
    }

    [Fact]
    public async Task EditPageAndRegisterKeepOneSetOfLinksForTheLookaheadAndTheSchedule()
    {
        var (provider, context, services) = await StartAsync();
        await using var _ = provider;
        using var __ = context;
        var (a, _, _, _, _) = await SeedAsync(services);
        var activities = services.GetRequiredService<FacadeActivityService>();
        var first = await activities.CreateAsync(Request(a.Id, "Brackets"));
        var second = await activities.CreateAsync(Request(a.Id, "Panels"));
        var third = await activities.CreateAsync(Request(a.Id, "Sealant"));
        var edit = context.Render<EditActivity>(parameters => parameters.Add(page => page.Id, second.Id));
        edit.Find(".relationship-form select").Change(first.Id.ToString());
        edit.Find("button:contains('Add predecessor')").Click();
        edit.WaitForAssertion(() => Assert.Contains("F0010 - Brackets (FS)", edit.Markup));

        // The link added on the edit page is the single row the dependency register lists, and the
        // lookahead reports F0010 as the blocking predecessor of second.
        var register = context.Render<ActivityDependencies>();
        Assert.Contains("F0020 - Panels", Assert.Single(register.FindAll("table.data-table tbody tr")).TextContent);
        var lookahead = await services.GetRequiredService<LookaheadPlanningService>().GetLookaheadAsync(new LookaheadPlanningFilter { ProjectId = a.Id, StartDate = new(2026, 2, 1), FinishDate = new(2026, 2, 28) });
        Assert.Equal("F0010", lookahead.Single(row => row.Activity.Id == second.Id).BlockingDependencies.Single().PredecessorActivity!.ActivityCode);

        register.FindAll("select")[0].Change(a.Id.ToString());
        // Waits for the project's activities to load into the select before choosing them, since
        // the options appear only after the project change.
        register.WaitForAssertion(() => Assert.Contains("F0030 - Sealant", register.FindAll("select")[4].InnerHtml));
        register.FindAll("select")[3].Change(second.Id.ToString());
        register.FindAll("select")[4].Change(third.Id.ToString());
        register.Find("form").Submit();
        register.WaitForAssertion(() => Assert.Contains("Activity dependency created.", register.Markup));
        // Recalculates the schedule with a data date of 2 February 2026 and returns third's early
        // start.
        async Task<DateOnly?> ThirdStartAsync() => (await services.GetRequiredService<ProjectScheduleCalculationService>().CalculateAsync(a.Id, dataDate: new(2026, 2, 2)))
            .Calculation.Activities.Single(row => row.ActivityId == third.Id).EarlyStart;
        // With the new second-to-third dependency, third cannot start until 16 February, later
        // than the data date.
        Assert.Equal(new DateOnly(2026, 2, 16), await ThirdStartAsync());

        // Archiving the second listed dependency returns third's early start to the data date, 2
        // February, so archived links no longer drive the schedule.
        register.FindAll("button:contains('Archive')")[1].Click();
        register.WaitForAssertion(() => Assert.Contains("Activity dependency archived.", register.Markup));
        Assert.Equal(new DateOnly(2026, 2, 2), await ThirdStartAsync());
    }

    [Fact]
    public async Task QuickAddSavesTheGridWithThePreviewedCodes()
    {
        var (provider, context, services) = await StartAsync();
        await using var _ = provider;
        using var __ = context;
        var (a, _, _, _, _) = await SeedAsync(services);
        // The existing F0100 activity makes the grid's previewed codes continue from F0110 in
        // steps of ten.
        await services.GetRequiredService<FacadeActivityService>().CreateAsync(Request(a.Id, "Existing", "F0100"));
        // A fractional bar width stays valid CSS under a comma decimal separator.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        var page = context.Render<QuickAddActivities>();

        page.Find("select").Change(a.Id.ToString());
        page.WaitForAssertion(() => Assert.Equal(["F0110", "F0120", "F0130"], page.FindAll("td.sticky-id input").Select(input => input.GetAttribute("value"))));
        page.Find("button:contains('Save all activities')").Click();
        // The blank rows fail validation, so nothing is saved on the first attempt.
        Assert.Contains("Fix row validation errors before saving.", page.Markup);
        for (var row = 0; row < 3; row++)
        {
            // Rows are looked up again before each change because the grid renders again after
            // every change.
            var inputs = page.FindAll("tbody tr:not(.validation-row)")[row].QuerySelectorAll("input");
            inputs[1].Change("Row " + row);
            page.FindAll("tbody tr:not(.validation-row)")[row].QuerySelectorAll("input")[9].Change("Site");
        }
        page.FindAll("select")[3].Change("Split");
        page.FindAll("tbody tr:not(.validation-row)")[0].QuerySelectorAll("input")[3].Change(DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"));
        // The bar width is written with a period as decimal separator even though the current
        // culture is de-DE.
        Assert.Equal("left: 0%; width: 13.33%;", page.Find(".timeline-bar").GetAttribute("style"));
        page.Find("button:contains('Save all activities')").Click();

        page.WaitForAssertion(() => Assert.Contains("Saved 3 activities.", page.Markup));
        var saved = await Db(services).FacadeActivities.Where(activity => activity.Name.StartsWith("Row")).OrderBy(activity => activity.Name).Select(activity => activity.ActivityCode).ToListAsync();
        // The stored codes are exactly the ones previewed in the grid, in row order.
        Assert.Equal(["F0110", "F0120", "F0130"], saved);
    }
}
