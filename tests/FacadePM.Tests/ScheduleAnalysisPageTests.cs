/*
 * Drives the project calendar and schedule analysis pages through bUnit the way a user would. Each
 * test seeds its own project under a distinct project number. It renders one page and fills the
 * labelled controls through Field and Choose. It clicks the page's action button and waits for the
 * rerender before asserting on markup. Where a page writes data, a separate context from Db checks
 * what was stored.
 */
using AngleSharp.Dom;
using Bunit;
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using FacadePM.Web.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static FacadePM.Tests.SchedulingEngineTests;

namespace FacadePM.Tests;

/// <summary>
/// The calendar and schedule analysis pages driven through their own controls, each on its own
/// copy of the <see cref="ScheduleAnalysisTests"/> project (A10 -> A20 | A30 -> A35 -> A40).
/// </summary>
public class ScheduleAnalysisPageTests(FacadePmFactory factory) : IClassFixture<FacadePmFactory>
{
    /// <summary>
    /// Seeding runs in its own async scope, so the scoped services it resolves are disposed once
    /// the new project's id is returned.
    /// </summary>
    private async Task<int> SeedAsync(string projectNumber)
    {
        await using var scope = factory.Services.CreateAsyncScope();
        return await ScheduleAnalysisTests.SeedAsync(scope.ServiceProvider, projectNumber);
    }

    /// <summary>
    /// Each call opens a new context that the caller owns and must dispose. Its queries read the
    /// database rather than any state the page's own context holds.
    /// </summary>
    private static FacadePmDbContext Db(BunitContext context) => context.Services.GetRequiredService<IDbContextFactory<FacadePmDbContext>>().CreateDbContext();

    /// <summary>The input, select or textarea inside the first label whose text starts with the words.</summary>
    private static IElement Field<T>(IRenderedComponent<T> page, string label) where T : IComponent =>
        page.FindAll("label").First(item => item.TextContent.Trim().StartsWith(label)).QuerySelector("input, select, textarea")!;

    /// <summary>
    /// With no finish date the single "Report date" field is set. With a finish date the "Start"
    /// and "Finish" pair is set instead. Dates go in as yyyy-MM-dd, the value format of an HTML
    /// date input.
    /// </summary>
    private static void Choose<T>(IRenderedComponent<T> page, int projectId, DateOnly start, DateOnly? finish = null) where T : IComponent
    {
        Field(page, "Project").Change(projectId.ToString());
        Field(page, finish is null ? "Report date" : "Start").Change(start.ToString("yyyy-MM-dd"));
        if (finish is not null) Field(page, "Finish").Change(finish.Value.ToString("yyyy-MM-dd"));
    }

    [Fact]
    public async Task ProjectCalendarsPageCreatesADefaultCalendarAddsAnExceptionAndAssignsAndClearsIt()
    {
        // The seeded project exists only so the calendar can be assigned to it and cleared later
        // in this test.
        var projectId = await SeedAsync("P-CAL");
        using var context = factory.CreatePageContext();
        var page = context.Render<ProjectCalendars>();
        Field(page, "Name").Change("Six day site");
        // Change(true) sets a checkbox, unlike the string values used for text and select fields.
        Field(page, "Default calendar").Change(true);
        Field(page, "Saturday").Change(true);
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("Project calendar saved.", page.Markup));
        await using var db = Db(context);
        // A local function, so each call queries again and sees the assignment as it stands after
        // the latest click.
        Task<int?> AssignedAsync() => db.Projects.Where(item => item.Id == projectId).Select(item => item.ProjectCalendarId).SingleAsync();
        var saved = await db.ProjectCalendars.AsNoTracking().SingleAsync(item => item.Name == "Six day site");
        // The mask is checked as the stored number, while the rendered day list below shows what
        // the page makes of it.
        Assert.Equal((true, 126), (saved.IsDefault, saved.WorkingDaysMask));
        // The list must hold exactly this one name, so the test fails if any other default
        // calendar is left in the database.
        Assert.Equal(["Six day site"], await db.ProjectCalendars.Where(item => item.IsDefault).Select(item => item.Name).ToListAsync());
        Assert.Contains("Six day site details", page.Markup);
        Assert.Contains("Mon, Tue, Wed, Thu, Fri, Sat", page.Markup);

        Field(page, "Date").Change("2025-03-08");
        // The exception form has its own Name field after the calendar's, so Last is used here;
        // Field would return the first Name input.
        page.FindAll("label").Last(item => item.TextContent.Trim().StartsWith("Name")).QuerySelector("input")!.Change("Saturday shutdown");
        // Index 1 is the exception form; index 0 is the calendar form submitted earlier.
        page.FindAll("form")[1].Submit();
        page.WaitForAssertion(() => Assert.Contains("Calendar exception saved.", page.Markup));
        Assert.Equal((saved.Id, new DateOnly(2025, 3, 8), false), await db.ProjectCalendarExceptions.Where(item => item.Name == "Saturday shutdown")
            .Select(item => ValueTuple.Create(item.ProjectCalendarId, item.Date, item.IsWorkingDay)).SingleAsync());

        // The assignment section takes the project id and the calendar id of the calendar saved
        // above.
        Field(page, "Project").Change(projectId.ToString());
        Field(page, "Calendar").Change(saved.Id.ToString());
        page.Find("button:contains('Assign')").Click();
        page.WaitForAssertion(() => Assert.Contains("Project calendar assigned.", page.Markup));
        Assert.Equal(saved.Id, await AssignedAsync());
        Assert.Contains("1 active project(s) currently use this calendar.", page.Markup);
        // Clearing has to leave the project's calendar id null, not point it at another calendar.
        page.Find("button:contains('Clear project calendar')").Click();
        page.WaitForAssertion(() => Assert.Contains("Project calendar assignment cleared.", page.Markup));
        Assert.Null(await AssignedAsync());
    }

    [Fact]
    public async Task ScheduleDashboardShowsMetricsRowsAndBlockersForTheChosenProject()
    {
        var projectId = await SeedAsync("P-DASH");
        // A second project is seeded so that the single-project filter is proven: every row must
        // belong to P-DASH.
        await SeedAsync("P-OTHER");
        using var context = factory.CreatePageContext();
        var page = context.Render<ScheduleDashboard>();
        Choose(page, projectId, D(-14), D(42));
        page.Find("button:contains('Apply')").Click();
        page.WaitForAssertion(() => Assert.Equal(5, page.FindAll("tbody tr").Count));
        // TextContent joins the cell's child nodes with no separator, so project number and name
        // run together.
        Assert.All(page.FindAll("tbody tr"), row => Assert.Equal("P-DASHTower", row.Children[1].TextContent));
        Assert.Contains("Total activities</span><strong>5</strong>", page.Markup);
        Assert.Contains("Blocked</span><strong>4</strong>", page.Markup);
        // The second row's blocker column names A10 by code and name.
        Assert.Equal("A10 - A10 work", page.FindAll("tbody tr")[1].Children[8].TextContent);
    }

    [Fact]
    public async Task LookaheadShowsTheComingWindowWithDependencyIndicatorsAndPredecessors()
    {
        var projectId = await SeedAsync("P-LOOK");
        using var context = factory.CreatePageContext();
        var page = context.Render<LookaheadPlanning>();
        Choose(page, projectId, D(7), D(28));
        page.Find("button:contains('Apply')").Click();
        // The wait holds until exactly these three activity codes are listed, in this order.
        page.WaitForAssertion(() => Assert.Equal(["A20", "A35", "A40"], page.FindAll("tbody tr td:first-child strong").Select(cell => cell.TextContent)));
        var rows = page.FindAll("tbody tr");
        // Squash collapses the whitespace that layout markup leaves inside the indicator cell.
        Assert.Equal(("Blocked(1 blocker(s))", "A10 (FinishToStart, lag 0)"), (Squash(rows[0].Children[6].TextContent), rows[0].Children[7].TextContent));
        // The predecessor column lists three links, while the indicator counts two blockers.
        Assert.Equal(("Blocked(2 blocker(s))", "A20 (FinishToStart, lag 0); A35 (FinishToStart, lag 0); A99 (FinishToStart, lag 0)"), (Squash(rows[2].Children[6].TextContent), rows[2].Children[7].TextContent));
    }

    [Fact]
    public async Task DelayImpactShowsDelayedAffectedAndExcludedActivitiesAsOfTheDate()
    {
        var projectId = await SeedAsync("P-DELAY");
        using var context = factory.CreatePageContext();
        // The edits are saved and this context disposed before rendering, so the page loads the
        // changed activities.
        await using (var db = Db(context))
        {
            var activities = await db.FacadeActivities.Where(item => item.ProjectId == projectId).ToDictionaryAsync(item => item.ActivityCode);
            activities["A40"].PlannedFinishDate = D(18);                             // room to absorb the delay: affected only
            activities["A35"].ConstraintType = ScheduleConstraintType.StartNoEarlierThan;   // no constraint date: excluded
            await db.SaveChangesAsync();
        }
        var page = context.Render<ScheduleDelayImpact>();
        Choose(page, projectId, D(2));
        // The threshold is raised to 5 so that A30's float counts as near critical.
        Field(page, "Near-critical threshold").Change("5");
        page.Find("button:contains('Run report')").Click();
        page.WaitForAssertion(() => Assert.Equal(5, page.FindAll("tbody tr").Count));
        // Rows are keyed by the activity code in their first strong element. Each keeps the delay
        // cell and the recovery cell.
        var rows = page.FindAll("tbody tr").ToDictionary(row => row.QuerySelector("strong")!.TextContent, row => (Delay: row.Children[2].TextContent, Recovery: row.Children[3].TextContent));
        // Only the first four characters of the recovery cell are compared, since the cell also
        // carries explanatory text.
        Assert.Equal(("Delayed+2 working day(s)", "High"), (rows["A10"].Delay, rows["A10"].Recovery[..4]));
        Assert.StartsWith("Medium", rows["A30"].Recovery);      // 5 days of float are near critical at threshold 5
        // A40 ends up two working days ahead after absorbing the delay, so it is listed as not
        // delayed but affected through A20.
        Assert.Equal(("Not delayed-2 working day(s)", "MonitorDriven by delayed A20."), rows["A40"]);
        Assert.StartsWith("Not calculatedExcluded: A35: constraint StartNoEarlierThan needs a constraint date.", rows["A35"].Recovery);
    }

    [Fact]
    public async Task RecoveryScenarioShowsCurrentAgainstScenarioFinishAndSavesNothing()
    {
        var projectId = await SeedAsync("P-REC");
        using var context = factory.CreatePageContext();
        await using var db = Db(context);
        // Each activity's planned dates and duration are flattened into one string and ordered by
        // Id. Equal arrays then mean nothing was changed.
        Task<string[]> PlannedAsync() => db.FacadeActivities.Where(item => item.ProjectId == projectId).OrderBy(item => item.Id)
            .Select(item => item.ActivityCode + " " + item.PlannedStartDate + " " + item.PlannedFinishDate + " " + item.PlannedDurationDays).ToArrayAsync();
        var before = await PlannedAsync();
        var page = context.Render<ScheduleRecoveryScenarios>();
        Choose(page, projectId, D(2));
        page.Find("button:contains('Run scenario')").Click();
        // The current finish appears once the scenario has run; the scenario finish and
        // improvement are read from the same render.
        page.WaitForAssertion(() => Assert.Contains($"Current finish</span><strong>{D(16)}</strong>", page.Markup));
        Assert.Contains($"Scenario finish</span><strong>{D(11)}</strong>", page.Markup);
        Assert.Contains("Improvement</span><strong>3 working day(s)</strong>", page.Markup);
        Assert.Equal(3, page.FindAll("tbody td:contains('Recovery applied')").Count);   // A10, A20, A40
        // Running the scenario must leave every stored planned value as it was before the page was
        // rendered.
        Assert.Equal(before, await PlannedAsync());
    }

    [Fact]
    public async Task ReportingPackShowsTheSummaryAndCsvOfTheChosenReport()
    {
        var projectId = await SeedAsync("P-PACK");
        using var context = factory.CreatePageContext();
        var page = context.Render<ScheduleReportingPack>();
        Choose(page, projectId, D(2));
        // The select takes the enum member's name as its value.
        Field(page, "Report type").Change(nameof(ScheduleReportingPackReportType.DelayImpact));
        page.Find("button:contains('Generate pack')").Click();
        // Both textareas appear only after the pack is generated: the summary first, then the CSV.
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("textarea").Count));
        var (summary, csv) = (page.FindAll("textarea")[0].TextContent, page.FindAll("textarea")[1].TextContent);
        Assert.StartsWith("Schedule Reporting Pack - Delay Impact", summary);
        Assert.Contains("Project: P-PACK - Tower", summary);
        Assert.Contains("As of: 2025-03-05", summary);
        Assert.StartsWith("ActivityCode,ActivityName,Status,PlannedFinish,ForecastFinish", csv);
        // The DelayImpact CSV carries one line per activity. A40's line must show its planned and
        // forecast finish and the values that follow.
        Assert.Contains("A40,A40 work,NotStarted,2025-03-17,2025-03-19,2,High", csv);
    }

    /// <summary>
    /// Splitting on a null separator splits on any whitespace, and RemoveEmptyEntries drops the
    /// empty runs. For example, "  Blocked(1\n   blocker(s)) " becomes "Blocked(1 blocker(s))".
    /// </summary>
    private static string Squash(string text) => string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
