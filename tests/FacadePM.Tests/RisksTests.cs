/*
 * Tests the risk register and safety observations, first by driving the pages through bunit and
 * then by calling ProjectRiskService and SafetyObservationService directly. Every seed is built
 * relative to Today, so the overdue, active, upcoming and expired cases move with the run date.
 * Each test seeds its own project number, and AddAsync writes each risk through its own
 * short-lived context. Field and Button find controls by caption, so the tests don't depend on
 * layout order. A test that has to end the trial restores it in a finally block, because the host
 * is shared across the class.
 */
using AngleSharp.Dom;
using Bunit;
using FacadePM.Application.Risk;
using FacadePM.Application.Safety;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using FacadePM.Web.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FacadePM.Tests;

/// <summary>Risk register and safety observations: one test per job through the program, then the rules.</summary>
public sealed class RisksTests(FacadePmFactory factory) : IClassFixture<FacadePmFactory>
{
    /// <summary>
    /// Read once, when the class is first used. Every relative date in the seeds and assertions is
    /// measured from this value.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Each call creates a new context from the registered factory, so reads done after a save see
    /// the stored rows rather than tracked entities.
    /// </summary>
    private FacadePmDbContext Db() => Service<IDbContextFactory<FacadePmDbContext>>().CreateDbContext();
    /// <summary>
    /// Resolves the service from a new scope on every call.
    /// </summary>
    private T Service<T>() where T : notnull => factory.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    /// <summary>A project with one WBS node and one activity (planned today + 5 to today + 20).</summary>
    private async Task<(Project Project, FacadeActivity Activity)> SeedProjectAsync(string number)
    {
        await using var db = Db();
        // The project number is the only thing each test varies, which keeps seeded data apart in
        // the shared database.
        var project = CommercialTests.NewProject(number);
        // The activity carries its own WBS node, so one save inserts the project, the node and the
        // activity together. A risk linked to this activity is expected to pick up its WBS node
        // and planned dates.
        var activity = new FacadeActivity
        {
            Project = project, WbsNode = new ProjectWbsNode { Project = project, Code = "01", Name = "Glazing" }, ActivityCode = "F0010", Name = "Install panels",
            UnitOfMeasure = "m2", ResponsibleParty = "Site", PlannedStartDate = Today.AddDays(5), PlannedFinishDate = Today.AddDays(20)
        };
        db.Add(activity);
        await db.SaveChangesAsync();
        return (project, activity);
    }

    /// <summary>
    /// Defaults to a residual of 2 × 2 = 4. Exposure is open-ended from yesterday, so a plain risk
    /// counts as currently exposed.
    /// </summary>
    private static ProjectRisk Risk(int projectId, string number, int p = 2, int i = 2) => new()
    {
        ProjectId = projectId, RiskNumber = number, Title = $"Risk {number}", Description = "Glass delivery late", RiskOwner = "PM",
        ResidualProbability = p, ResidualImpact = i, ExposureDateSource = RiskExposureDateSource.OpenEnded, ExposureStartDate = Today.AddDays(-1)
    };

    private async Task<ProjectRisk> AddAsync(ProjectRisk risk)
    {
        await using var db = Db();
        db.ProjectRisks.Add(risk);
        await db.SaveChangesAsync();
        return risk;
    }

    /// <summary>
    /// Lets a test change a few properties inline and still pass the same object on.
    /// </summary>
    private static T With<T>(T item, Action<T> set)
    {
        set(item);
        return item;
    }

    private static IElement Field<T>(IRenderedComponent<T> page, string caption) where T : IComponent => Field(page.FindAll("label"), caption);

    private static IElement Field(IElement scope, string caption) => Field(scope.QuerySelectorAll("label"), caption);

    /// <summary>
    /// Matches the first label whose text starts with the caption. Captions that share a prefix
    /// must be scoped, which is why the overloads accept a form or element to search inside.
    /// </summary>
    private static IElement Field(IEnumerable<IElement> labels, string caption) =>
        labels.First(label => label.TextContent.TrimStart().StartsWith(caption)).QuerySelector("input, select, textarea")!;

    /// <summary>
    /// StartsWith lets buttons with counts or suffixes in their text, such as "+ New risk", be
    /// found by their leading words.
    /// </summary>
    private static IElement Button<T>(IRenderedComponent<T> page, string text) where T : IComponent =>
        page.FindAll("button").First(button => button.TextContent.Trim().StartsWith(text));

    private IRenderedComponent<ProjectRisks> OpenRisks(BunitContext context, int projectId)
    {
        var page = context.Render<ProjectRisks>();
        // The project select only exists once the page has loaded, so the change is retried until
        // it succeeds.
        page.WaitForAssertion(() => page.Find("label.risk-v2-project select").Change(projectId.ToString()));
        return page;
    }

    [Fact]
    public async Task RegisterFiltersTheProjectsRisksAndShowsTheTiles()
    {
        var html = await (await factory.SignInAsAdminAsync()).GetStringAsync("/project-risks");
        Assert.Contains("Risk register", html);
        var (project, _) = await SeedProjectAsync("RK-1");
        // R001 scores 4 × 4 = 16, its review was due yesterday, and its manual exposure runs from
        // -9 to -2 days, so it is already expired.
        await AddAsync(With(Risk(project.Id, "R001", 4, 4), r => { r.ReviewDueDate = Today.AddDays(-1); r.ExposureDateSource = RiskExposureDateSource.ManualOverride; r.ExposureOverrideReason = "x"; r.ExposureStartDate = Today.AddDays(-9); r.ExposureFinishDate = Today.AddDays(-2); }));
        // R002 scores 1 × 2 = 2 and is an Opportunity. Its title holds "façade", the search term
        // used below.
        await AddAsync(With(Risk(project.Id, "R002", 1, 2), r => { r.Title = "Early façade award"; r.Category = RiskCategory.Opportunity; }));
        // R003 is archived, so it only shows once archived risks are included.
        await AddAsync(With(Risk(project.Id, "R003"), r => { r.IsArchived = true; }));
        using var context = factory.CreatePageContext();

        var page = OpenRisks(context, project.Id);
        // Two rows are shown because the archived R003 is hidden by default.
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("tbody tr").Count));
        // Each tile's text is caption and number run together. Open counts R001 and R002. Average
        // residual is (16 + 2) / 2 = 9.
        Assert.Equal(["Open2", "High / extreme1", "Overdue reviews1", "Overdue actions0", "Opportunities1", "Average residual9"],
            page.FindAll(".risk-v2-summary > *").Select(tile => tile.TextContent.Trim()));
        string[] Rows() => page.FindAll("tbody tr td:first-child strong").Select(cell => cell.TextContent).ToArray();
        // The search is for "façade" with the cedilla, which matches only R002's title.
        page.Find(".risk-v2-search input").Change("façade");
        page.WaitForAssertion(() => Assert.Equal(["R002"], Rows()));
        Button(page, "Reset").Click();
        // The expired exposure filter keeps R001, whose window ended two days ago.
        page.Find(".risk-v2-exposure-filter select").Change("expired");
        page.WaitForAssertion(() => Assert.Equal(["R001"], Rows()));
        Button(page, "Reset").Click();
        Field(page, "Category").Change("Opportunity");
        page.WaitForAssertion(() => Assert.Equal(["R002"], Rows()));
        Button(page, "Reset").Click();
        // The second check box brings the archived R003 into the list.
        page.FindAll(".risk-v2-check input")[1].Change(true);
        page.WaitForAssertion(() => Assert.Equal(["R001", "R002", "R003"], Rows()));
        // Turning on the first check box as well narrows the list to R001.
        page.FindAll(".risk-v2-check input")[0].Change(true);
        page.WaitForAssertion(() => Assert.Equal(["R001"], Rows()));
    }

    [Fact]
    public async Task CreateAndEditARiskLinkedToAnActivityWithTheNumberClashMessageAndTheLicenceCheck()
    {
        var (project, activity) = await SeedProjectAsync("RK-2");
        using var context = factory.CreatePageContext();
        var page = OpenRisks(context, project.Id);
        // The "+ New risk" button is retried until the page has loaded the project.
        page.WaitForAssertion(() => Button(page, "+ New risk").Click());
        // The editor proposes R001, the first free number in an empty register.
        page.WaitForAssertion(() => Assert.Equal("R001", page.Find(".risk-v2-editor-title strong").TextContent));
        Field(page, "Title").Change("Late glass");
        Field(page, "Description").Change("Glass arrives late");
        Field(page, "Risk owner").Change("PM");
        page.Find(".risk-v3-activity-launcher").Click();
        page.Find(".risk-v3-picker-search input").Input("panels");
        // Picking the activity fills the exposure dates from its planned start and finish.
        page.Find(".risk-v3-picker-results button").Click();
        Assert.Equal(activity.PlannedStartDate.ToString("yyyy-MM-dd"), Field(page, "Exposure start").GetAttribute("value"));
        // A risk numbered R001 is written directly to the database after the editor proposed that
        // number, so the submit that follows hits the number clash.
        await AddAsync(Risk(project.Id, "R001"));

        page.Find("form").Submit();
        // The clash is shown as a banner error, and the editor moves on to the next free number,
        // R002.
        page.WaitForAssertion(() => Assert.Contains(ProjectRiskService.NumberClashMessage, page.Find(".risk-v2-banner-error").TextContent));
        Assert.Equal("R002", page.Find(".risk-v2-editor-title strong").TextContent);
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("R002 was created successfully.", page.Markup));
        await using (var db = Db())
        {
            var stored = await db.ProjectRisks.SingleAsync(r => r.ProjectId == project.Id && r.RiskNumber == "R002");
            // The stored risk takes its activity, WBS node and exposure dates from the picked
            // activity. The scores 9, 4 and 2 are the form's default inherent, residual and target
            // values.
            Assert.Equal((activity.Id, activity.WbsNodeId, activity.PlannedStartDate, activity.PlannedFinishDate, 9, 4, 2),
                (stored.FacadeActivityId, stored.WbsNodeId, stored.ExposureStartDate, stored.ExposureFinishDate, stored.InherentScore, stored.ResidualScore, stored.TargetScore));
        }

        page.Find("button[title='Edit selected risk']").Click();
        // Switching to a manual override makes an override reason mandatory, so the first save
        // below is refused.
        Field(page, "Date source").Change(nameof(RiskExposureDateSource.ManualOverride));
        Field(page, "Exposure finish").Change(Today.AddDays(40).ToString("yyyy-MM-dd"));
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("Manual exposure requires an override reason.", page.Markup));
        Field(page, "Override reason").Change("Crane booked late");
        Button(page, "Assessment").Click();
        // Setting probability 4 on the second assessment card raises the residual score from 4 to
        // 8 (4 × 2).
        page.FindAll(".risk-v2-assessment-card")[1].QuerySelectorAll("select")[0].Change("4");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("R002 was updated successfully.", page.Markup));
        await using (var db = Db())
        {
            var stored = await db.ProjectRisks.SingleAsync(r => r.ProjectId == project.Id && r.RiskNumber == "R002");
            Assert.Equal((Today.AddDays(40), "Crane booked late", 8), (stored.ExposureFinishDate, stored.ExposureOverrideReason, stored.ResidualScore));
        }

        await using var licences = Db();
        // The current trial end is saved first, so that the finally block can put back exactly
        // what the shared host had.
        var trialEnd = (await licences.ApplicationLicences.SingleAsync()).TrialEndsAtUtc;
        // Ending the trial a minute ago disables Risk Management for any page rendered after this
        // point.
        await licences.ApplicationLicences.ExecuteUpdateAsync(row => row.SetProperty(l => l.TrialEndsAtUtc, DateTime.UtcNow.AddMinutes(-1)));
        try
        {
            var closed = context.Render<ProjectRisks>();
            closed.WaitForAssertion(() => Assert.Contains("Risk Management is not enabled.", closed.Markup));
            Assert.True(Button(closed, "+ New risk").HasAttribute("disabled"));
        }
        finally
        {
            // Restored even if the assertions fail, so later tests in this class still run with an
            // active licence.
            await licences.ApplicationLicences.ExecuteUpdateAsync(row => row.SetProperty(l => l.TrialEndsAtUtc, trialEnd));
        }
    }

    [Fact]
    public async Task ArchiveAddACompletedActionAndRecordAReview()
    {
        var (project, _) = await SeedProjectAsync("RK-3");
        // The risk scores 3 × 4 = 12 before its review.
        var risk = await AddAsync(Risk(project.Id, "R001", 3, 4));
        using var context = factory.CreatePageContext();
        var page = OpenRisks(context, project.Id);
        page.WaitForAssertion(() => page.Find("tbody tr").Click());
        page.WaitForAssertion(() => Button(page, "Actions").Click());
        // The action form proposes A001 for a risk that has no actions yet.
        Assert.Equal("A001", Field(page, "No.").GetAttribute("value"));
        Field(page, "Owner").Change("Site lead");
        Field(page, "Action").Change("Book second supplier");
        // The Status caption appears in more than one form, so the lookup is scoped to the action
        // form.
        Field(page.Find(".risk-v2-action-form"), "Status").Change(nameof(RiskActionStatus.Completed));
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("Treatment action added.", page.Markup));
        Assert.Contains("Book second supplier", page.Find(".risk-v2-subtable tbody").TextContent);

        Button(page, "Reviews").Click();
        Button(page, "Record review").Click();
        // Recording a review straight away is refused with the review-required message.
        page.WaitForAssertion(() => Assert.Contains(ProjectRiskService.ReviewRequiredMessage, page.Markup));
        Field(page.Find(".risk-v2-review-form"), "Status").Change(nameof(RiskStatus.Monitoring));
        // With probability 1 and the seeded impact 4, the residual becomes 1 × 4 = 4, which is
        // checked after archiving.
        Field(page, "Probability").Change("1");
        Field(page, "Review note").Change("Supplier confirmed");
        Button(page, "Record review").Click();
        page.WaitForAssertion(() => Assert.Contains("Risk review recorded.", page.Markup));
        Assert.Contains("Supplier confirmed", page.Find(".risk-v2-history").TextContent);

        page.Find("button[title='Archive selected risk']").Click();
        page.WaitForAssertion(() => Assert.Contains("Risk archived.", page.Markup));
        // The archived risk disappears from the default list, leaving the "No risks match" row.
        Assert.Contains("No risks match", page.Find("tbody").TextContent);
        var stored = await Service<ProjectRiskService>().GetAsync(risk.Id);
        // The review is stored under the signed-in user, "admin", and its status and residual
        // score are copied onto the risk.
        Assert.Equal((true, RiskStatus.Monitoring, 4, "admin"), (stored!.IsArchived, stored.Status, stored.ResidualScore, stored.ReviewHistory.Single().ReviewedBy));
        // The page action inherits the risk's project, and completing it through the page stamps
        // today's date.
        Assert.Equal((project.Id, Today), (stored.TreatmentActions.Single().ProjectId, stored.TreatmentActions.Single().CompletedDate));
    }

    [Fact]
    public async Task SafetyObservationsAndTheirActionsAreCreatedEditedAndArchived()
    {
        Assert.Contains("Safety Observations", await (await factory.SignInAsAdminAsync()).GetStringAsync("/safety-observations"));
        var (project, _) = await SeedProjectAsync("SO-1");
        using var context = factory.CreatePageContext();
        var page = context.Render<SafetyObservations>();
        // The first form is looked up again on each use because re-rendering can replace the
        // elements that were found earlier.
        var form = () => page.FindAll("form")[0];
        page.WaitForAssertion(() => Field(form(), "Project").Change(project.Id.ToString()));
        Field(form(), "Observation number").Change("SO-001");
        Field(form(), "Reported by").Change("Inspector");
        Field(form(), "Responsible party").Change("Scaffold Co");
        Field(form(), "Description").Change("Missing toe board");
        form().Submit();
        page.WaitForAssertion(() => Assert.Contains("Safety observation created.", page.Markup));
        Button(page, "Edit").Click();
        // Edit loads the observation into the same first form. The change is retried until the
        // form is populated.
        page.WaitForAssertion(() => Field(form(), "Severity").Change(nameof(SafetySeverity.High)));
        form().Submit();
        page.WaitForAssertion(() => Assert.Contains("Safety observation updated.", page.Markup));

        Button(page, "Actions").Click();
        page.WaitForAssertion(() => Assert.Contains("Actions for SO-001", page.Markup));
        // The action form is the second form on the page and only appears once an observation's
        // actions are opened.
        var actionForm = () => page.FindAll("form")[1];
        IElement ActionField(string caption) => Field(actionForm(), caption);
        ActionField("Action number").Change("SA-1");
        ActionField("Description").Change("Fit toe boards");
        ActionField("Responsible party").Change("Scaffold Co");
        ActionField("Status").Change(nameof(SafetyActionStatus.Completed));
        actionForm().Submit();
        page.WaitForAssertion(() => Assert.Contains("Safety action created.", page.Markup));
        // Archive is clicked in the second table, the actions table, rather than the first table,
        // which lists observations.
        page.FindAll("table")[1].QuerySelectorAll("button").First(b => b.TextContent == "Archive").Click();
        page.WaitForAssertion(() => Assert.Contains("(Archived)", page.FindAll("table")[1].TextContent));

        await using var db = Db();
        var stored = await db.SafetyObservations.Include(o => o.Actions).SingleAsync(o => o.ProjectId == project.Id);
        // ObservationType was never set on the page, so it keeps Other. The archived action keeps
        // its Completed status.
        Assert.Equal((SafetySeverity.High, SafetyObservationType.Other, true, SafetyActionStatus.Completed), (stored.Severity, stored.ObservationType, stored.Actions.Single().IsArchived, stored.Actions.Single().Status));
        // An action edit left open is dropped when the observation's actions are opened again, so the
        // blank form creates a new action instead of updating one with id 0.
        page.FindAll("table")[1].QuerySelectorAll("button").First(b => b.TextContent == "Edit").Click();
        Button(page, "Actions").Click();
        page.WaitForAssertion(() => Assert.Contains("Create action", actionForm().TextContent));
        ActionField("Action number").Change("SA-2");
        ActionField("Description").Change("Brief the crew");
        ActionField("Responsible party").Change("Scaffold Co");
        actionForm().Submit();
        page.WaitForAssertion(() => Assert.Contains("Safety action created.", page.Markup));
        // This Archive button sits in the first table and archives the observation itself.
        page.FindAll("table")[0].QuerySelectorAll("button").First(b => b.TextContent == "Archive").Click();
        page.WaitForAssertion(() => Assert.Contains("Safety observation archived.", page.Markup));
        // A fresh context reads the row from the database rather than from the context that loaded
        // it earlier.
        Assert.True((await Db().SafetyObservations.SingleAsync(o => o.Id == stored.Id)).IsArchived);
    }

    [Fact]
    public void ScoresAreProbabilityTimesImpactBandedLowMediumHighExtreme()
    {
        // Each score is probability × impact: 5 × 4 = 20, 3 × 4 = 12 and 1 × 5 = 5.
        var risk = new ProjectRisk { InherentProbability = 5, InherentImpact = 4, ResidualProbability = 3, ResidualImpact = 4, TargetProbability = 1, TargetImpact = 5 };
        Assert.Equal((20, 12, 5), (risk.InherentScore, risk.ResidualScore, risk.TargetScore));
        // The pairs pin the band edges: 5 is Low, 6 to 11 Medium, 12 to 19 High, and 20 and above
        // Extreme.
        Assert.Equal(["Low", "Medium", "Medium", "High", "High", "Extreme", "Extreme"],
            new[] { 5, 6, 11, 12, 19, 20, 25 }.Select(ProjectRiskService.Rating));
    }

    [Fact]
    public async Task SummaryAndExposureWindowsFollowTodayAndTheRiskStatus()
    {
        var (project, _) = await SeedProjectAsync("RK-4");
        var service = Service<ProjectRiskService>();
        // Builds a manually dated risk with its window given as day offsets from today. A null
        // offset leaves that end open, and a Closed status also sets a closed date of today.
        ProjectRisk Window(string number, int? start, int? finish, RiskStatus status = RiskStatus.Open) => With(Risk(project.Id, number), r => { r.ExposureDateSource = RiskExposureDateSource.ManualOverride; r.ExposureOverrideReason = "set"; r.Status = status; r.ClosedDate = status == RiskStatus.Closed ? Today : null; r.ExposureStartDate = start is null ? null : Today.AddDays(start.Value); r.ExposureFinishDate = finish is null ? null : Today.AddDays(finish.Value); });
        // The windows cover a finish of today, an open finish, a start in 3 days, a start in 30
        // days, one that ended yesterday, and a closed risk whose window ended yesterday.
        var risks = new[] { Window("R001", -5, 0), Window("R002", -5, null), Window("R003", 3, 9), Window("R004", 30, 40), Window("R005", -9, -1), Window("R006", -9, -1, RiskStatus.Closed) };
        foreach (var risk in risks)
            await AddAsync(risk);
        // A window ending today is still Active, and an open finish counts as Active. Both future
        // starts are Upcoming, including the one 30 days out.
        Assert.Equal(["Active", "Active", "Upcoming", "Upcoming", "Expired", "Expired"], risks.Select(r => ProjectRiskService.ExposureStatus(r, Today)));
        // A risk with no exposure dates is reported as "Not dated".
        Assert.Equal("Not dated", ProjectRiskService.ExposureStatus(new ProjectRisk(), Today));
        // The duration counts both ends: -5 to 0 is 6 days. An open finish has no duration.
        Assert.Equal((6, (int?)null), (risks[0].ExposureDurationDays, risks[1].ExposureDurationDays));

        async Task<string[]> Numbers(Action<ProjectRiskFilter> set)
        {
            var filter = new ProjectRiskFilter { ProjectId = project.Id };
            set(filter);
            return (await service.ListAsync(filter)).Select(r => r.RiskNumber).ToArray();
        }
        Assert.Equal(["R001", "R002"], await Numbers(f => f.ActiveExposureOnly = true));
        // Only R005 is returned. The closed R006 has an ended window too but is not listed.
        Assert.Equal(["R005"], await Numbers(f => f.ExpiredExposureOnly = true));
        // A 14-day look-ahead keeps R003 (starting in 3 days) and drops R004 (starting in 30).
        Assert.Equal(["R003"], await Numbers(f => f.UpcomingExposureDays = 14));

        // R007 scores 4 × 5 = 20 and is an Opportunity. It is the only risk reaching a residual of
        // 12.
        await AddAsync(With(Risk(project.Id, "R007", 4, 5), r => { r.Category = RiskCategory.Opportunity; }));
        await using (var db = Db())
        {
            var r1 = await db.ProjectRisks.SingleAsync(r => r.ProjectId == project.Id && r.RiskNumber == "R001");
            // R001 gets two actions that were both due yesterday. One of them is Cancelled.
            db.RiskTreatmentActions.AddRange(
                new RiskTreatmentAction { ProjectRiskId = r1.Id, ProjectId = project.Id, ActionNumber = "A001", Description = "d", ActionOwner = "o", DueDate = Today.AddDays(-1) },
                new RiskTreatmentAction { ProjectRiskId = r1.Id, ProjectId = project.Id, ActionNumber = "A002", Description = "d", ActionOwner = "o", DueDate = Today.AddDays(-1), Status = RiskActionStatus.Cancelled });
            await db.SaveChangesAsync();
        }
        Assert.Equal(new ProjectRiskSummary(6, 1, 0, 1, 1, 6.3, 1), await service.GetSummaryAsync(project.Id));
        // Every other seeded risk keeps the default residual of 4, below the minimum of 12.
        Assert.Equal(["R007"], await Numbers(f => f.MinimumResidualScore = 12));
    }

    [Fact]
    public async Task OverdueReviewIsBeforeTodayAndNeverOnAClosedRisk()
    {
        var (project, _) = await SeedProjectAsync("RK-5");
        // R001's review was due yesterday, so it is overdue. R002's review falls due today, which
        // does not count as overdue.
        await AddAsync(With(Risk(project.Id, "R001"), r => { r.ReviewDueDate = Today.AddDays(-1); }));
        await AddAsync(With(Risk(project.Id, "R002"), r => { r.ReviewDueDate = Today; }));
        // R003 is closed, so its past review date is never overdue. Its identified date is moved
        // back to before the review and closed dates.
        await AddAsync(With(Risk(project.Id, "R003"), r => { r.ReviewDueDate = Today.AddDays(-3); r.Status = RiskStatus.Closed; r.ClosedDate = Today; r.IdentifiedDate = Today.AddDays(-9); }));
        await AddAsync(With(Risk(project.Id, "R004"), r => { r.ReviewDueDate = Today.AddDays(-3); r.IsArchived = true; r.IdentifiedDate = Today.AddDays(-9); }));
        var service = Service<ProjectRiskService>();
        Assert.Equal(["R001"], (await service.ListAsync(new ProjectRiskFilter { ProjectId = project.Id, OverdueReviewsOnly = true })).Select(r => r.RiskNumber));
        // The archived R004 is overdue too, but only appears once archived risks are included.
        Assert.Equal(["R001", "R004"], (await service.ListAsync(new ProjectRiskFilter { ProjectId = project.Id, OverdueReviewsOnly = true, IncludeArchived = true })).Select(r => r.RiskNumber));
        Assert.Equal(1, (await service.GetSummaryAsync(project.Id)).OverdueReviews);
        // Numbering continues after all four existing risks, including the closed and the archived
        // one.
        Assert.Equal("R005", await service.GetNextRiskNumberAsync(project.Id));
    }

    [Fact]
    public async Task ReviewsKeepTheHistoryAndMoveTheResidualScoreAndClosureOntoTheRisk()
    {
        var (project, _) = await SeedProjectAsync("RK-6");
        var risk = await AddAsync(Risk(project.Id, "R001", 4, 4));
        var service = Service<ProjectRiskService>();
        // A blank reviewer (a single space) is refused with the review-required message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => service.AddReviewAsync(new(risk.Id, " ", RiskStatus.Open, 2, 2, "note")));
        Assert.Equal(ProjectRiskService.ReviewRequiredMessage, refused.Message);
        // A probability of 6 is refused, even though the reviewer and note are valid.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.AddReviewAsync(new(risk.Id, "QS", RiskStatus.Open, 6, 2, "out of scale")));

        await service.AddReviewAsync(new(risk.Id, "QS", RiskStatus.Monitoring, 3, 2, "Supplier on site"));
        await service.AddReviewAsync(new(risk.Id, "PM", RiskStatus.Closed, 1, 1, "Installed"));
        var stored = (await service.GetAsync(risk.Id))!;
        // The closing review sets the status and residual score on the risk and stamps today as
        // the closed date.
        Assert.Equal((RiskStatus.Closed, 1, Today), (stored.Status, stored.ResidualScore, stored.ClosedDate));
        // Both reviews are kept in order of id. The first review's residual is 3 × 2 = 6 and the
        // second's is 1 × 1 = 1.
        Assert.Equal([("QS", 6, RiskStatus.Monitoring), ("PM", 1, RiskStatus.Closed)],
            stored.ReviewHistory.OrderBy(h => h.Id).Select(h => (h.ReviewedBy, h.ResidualProbability * h.ResidualImpact, h.Status)));
    }

    [Fact]
    public async Task TreatmentActionsBelongToTheRisksProjectAndCompletedNeedsADate()
    {
        var (project, _) = await SeedProjectAsync("RK-7");
        var risk = await AddAsync(Risk(project.Id, "R001"));
        var service = Service<ProjectRiskService>();
        // The action is built without a ProjectId, so the project has to come from the linked
        // risk.
        RiskTreatmentAction Action(RiskActionStatus status, DateOnly? completed) =>
            new() { ProjectRiskId = risk.Id, ActionNumber = "A001", Description = "Book crane", ActionOwner = "Site", Status = status, CompletedDate = completed };
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => service.AddActionAsync(Action(RiskActionStatus.Completed, null), "admin"));
        Assert.Equal("Completed actions require a completed date.", refused.Message);
        await service.AddActionAsync(Action(RiskActionStatus.Completed, Today), "admin");
        // The stored action carries the project of its risk.
        Assert.Equal(project.Id, (await service.GetAsync(risk.Id))!.TreatmentActions.Single().ProjectId);
        // An action with no risk (ProjectRiskId 0) is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.AddActionAsync(With(Action(RiskActionStatus.InProgress, null), r => { r.ProjectRiskId = 0; }), "admin"));
    }

    [Fact]
    public async Task SafetyRulesDatesCompletionArchivedRowsAndFilters()
    {
        var (project, activity) = await SeedProjectAsync("SO-2");
        var service = Service<SafetyObservationService>();
        SafetyObservation Observation(string number) => new()
        {
            ProjectId = project.Id, ObservationNumber = number, ObservationType = SafetyObservationType.NearMiss, ReportedBy = "Inspector",
            ResponsibleParty = "Glaze Co", Description = "Dropped bracket", FacadeActivityId = activity.Id
        };
        // A due date of yesterday is refused because it falls before the observation date.
        var late = await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateAsync(With(Observation("SO-9"), r => { r.DueDate = Today.AddDays(-1); })));
        Assert.Equal("Due date must be on or after the observation date.", late.Message);
        var kept = Observation("SO-1");
        await service.CreateAsync(kept);
        var archived = With(Observation("SO-2"), r => { r.ObservationType = SafetyObservationType.Housekeeping; });
        await service.CreateAsync(archived);
        // SO-2 is archived right after creation, so only the filters that include archived rows
        // return it.
        await service.ArchiveObservationAsync(archived.Id);

        async Task<string[]> Numbers(SafetyObservationFilter filter) => (await service.ListAsync(filter)).Select(o => o.ObservationNumber).ToArray();
        Assert.Equal(["SO-1"], await Numbers(new() { ProjectId = project.Id }));
        // Filtering by activity alone, with no project, finds both observations once archived rows
        // are included.
        Assert.Equal(["SO-1", "SO-2"], await Numbers(new() { FacadeActivityId = activity.Id, IncludeArchived = true }));
        Assert.Equal(["SO-2"], await Numbers(new() { ProjectId = project.Id, IncludeArchived = true, ObservationType = SafetyObservationType.Housekeeping }));
        // The lowercase "so-1" matches "SO-1", so the search ignores case.
        Assert.Equal(["SO-1"], await Numbers(new() { ProjectId = project.Id, SearchText = "so-1" }));

        SafetyAction Action(string number, SafetyActionStatus status) => new() { SafetyObservationId = kept.Id, ProjectId = project.Id, ActionNumber = number, Description = "Tie off", ResponsibleParty = "Site", Status = status };
        var done = Action("SA-1", SafetyActionStatus.Completed);
        await service.CreateActionAsync(done);
        var open = Action("SA-2", SafetyActionStatus.Open);
        await service.CreateActionAsync(open);
        // SA-2 is opened and later completed, with a completion date two days back that is stored
        // as given.
        await service.UpdateActionAsync(With(open, r => { r.Status = SafetyActionStatus.Completed; r.CompletedDate = Today.AddDays(-2); }));
        await service.ArchiveActionAsync(done.Id);
        var actions = (await service.ListActionsAsync(new() { SafetyObservationId = kept.Id })).ToList();
        // SA-1 was created Completed with no date and is stored with a null completed date. After
        // archiving it is still listed when IncludeArchived is not set.
        Assert.Equal([("SA-1", (DateOnly?)null, true), ("SA-2", Today.AddDays(-2), false)], actions.Select(a => (a.ActionNumber, a.CompletedDate, a.IsArchived)));
        // Setting IncludeArchived to false explicitly hides SA-1 and leaves only SA-2.
        Assert.Single(await service.ListActionsAsync(new() { SafetyObservationId = kept.Id, IncludeArchived = false }));
    }
}
