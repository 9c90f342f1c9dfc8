/*
 * Tests the project status pack and the dashboard export pack against one seeded project whose
 * dates are fixed relative to 10 Mar 2026. SeedAsync builds a project in which every area has
 * items that need attention and items that don't. Each test seeds its own project number so that
 * tests sharing the fixture don't collide. The page tests render the bunit pages, pick a project,
 * a date and sections, and read the copyable text through Output. The rule tests call the report
 * services directly through UseAsync, which resolves each service from a fresh scope. The last
 * test builds its own host so that an expired trial stays out of the shared fixture.
 */
using AngleSharp.Dom;
using Bunit;
using FacadePM.Application.Reporting;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using FacadePM.Web.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FacadePM.Tests;

/// <summary>
/// The project status pack and the dashboard export pack, through the program (signed-in
/// GETs, bunit choices of project, date and sections) and the pack contents rules.
/// </summary>
public class ReportPackTests(FacadePmFactory factory) : IClassFixture<FacadePmFactory>
{
    /// <summary>
    /// A fixed report date makes every overdue or upcoming case in the seed come out the same on
    /// any day the tests run.
    /// </summary>
    private static readonly DateOnly ReportDate = new(2026, 3, 10);
    /// <summary>
    /// Converts a day offset into a calendar date, for example Day(-9) is 1 Mar 2026 and Day(5) is
    /// 15 Mar 2026.
    /// </summary>
    private static DateOnly Day(int offset) => ReportDate.AddDays(offset);

    /// <summary>
    /// A project as of 10 Mar 2026 with: A1 overdue (50 %), A2 complete, A3 a late start, A4 in
    /// the future; budget revised 1000 against forecast 1500; an inspection past its date, a
    /// critical defect past target, a closed defect, a rejected and an accepted ITP item; a high
    /// observation with an open action, an observation without actions and a closed one; risks
    /// scoring 20 (with a late action), 2 with a late review, an opportunity of 16 and a closed 25;
    /// a document due in 5 days, one due in 51, an overdue RFI and an approved submittal.
    /// </summary>
    private async Task<Project> SeedAsync(string number)
    {
        // One scope and one context are used for the whole graph. Each entity points at the same
        // Project instance, so a single SaveChangesAsync inserts the project and all of its
        // children together.
        await using var scope = factory.Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
        var project = CommercialTests.NewProject(number);
        project.PlannedStartDate = new(2026, 1, 1);
        project.PlannedFinishDate = new(2026, 12, 31);
        // An actual start is set only when some progress exists, and an actual finish only for
        // Complete. A3 therefore has a planned start five days back but no actual start.
        FacadeActivity Activity(string code, ActivityStatus status, decimal percent, int start, int finish) => new()
        {
            Project = project, ActivityCode = code, Name = "Work " + code, UnitOfMeasure = "m2", ResponsibleParty = "Crew", Status = status,
            PercentComplete = percent, PlannedStartDate = Day(start), PlannedFinishDate = Day(finish),
            ActualStartDate = percent > 0 ? Day(start) : null, ActualFinishDate = status == ActivityStatus.Complete ? Day(finish) : null
        };
        // Progress is 50, 100, 0 and 0. The expected 37.5 % equals (50 + 100 + 0 + 0) / 4.
        db.AddRange(Activity("A1", ActivityStatus.InProgress, 50, -30, -9), Activity("A2", ActivityStatus.Complete, 100, -60, -40),
            Activity("A3", ActivityStatus.NotStarted, 0, -5, 50), Activity("A4", ActivityStatus.NotStarted, 0, 60, 90));
        // Revised 1000 against forecast 1500 gives the -500.00 margin behind the NEGATIVE_MARGIN
        // warning.
        db.Add(new BudgetItem { Project = project, Code = "B1", Name = "Panels", UnitOfMeasure = "m2", OriginalAmount = 1000, RevisedAmount = 1000, ForecastFinalCost = 1500 });
        // The inspection is still Planned nine days after its date. It becomes the Medium quality
        // row QI-1.
        db.Add(new QualityInspection { Project = project, InspectionNumber = "QI-1", InspectionType = "Anchors", InspectorName = "Ann", InspectionDate = Day(-9), Status = QualityInspectionStatus.Planned });
        // D-1 is Critical and open, with a target of Day(-5), which is 2026-03-05. That gives
        // "Overdue by 5 day(s)". D-2 is closed, and the expected counts leave it out.
        db.AddRange(
            new QualityDefect { Project = project, DefectNumber = "D-1", DefectType = "Seal", Description = "Gap", RaisedBy = "Ann", ResponsibleParty = "Glazier",
                DefectDate = Day(-20), Severity = QualityDefectSeverity.Critical, Status = QualityDefectStatus.Open, TargetCloseDate = Day(-5) },
            new QualityDefect { Project = project, DefectNumber = "D-2", DefectType = "Seal", Description = "Done", RaisedBy = "Ann", ResponsibleParty = "Glazier",
                DefectDate = Day(-20), Status = QualityDefectStatus.Closed, ClosedDate = Day(-1) });
        // The rejected I-1 becomes a High quality row. The accepted I-2 does not appear, even
        // though its target date has passed.
        db.AddRange(
            new ItpHandoverItem { Project = project, ItemNumber = "I-1", Title = "Pull test", RequiredBy = "Client", ResponsibleParty = "Installer", Status = ItpHandoverStatus.Rejected },
            new ItpHandoverItem { Project = project, ItemNumber = "I-2", Title = "O&M", RequiredBy = "Client", ResponsibleParty = "Installer", Status = ItpHandoverStatus.Accepted, TargetDate = Day(-30) });
        // Every observation is dated three days before the report date. Only their status, their
        // severity and whether they have actions differ.
        SafetyObservation Observation(string code, SafetySeverity severity, SafetyObservationStatus status) => new()
        {
            Project = project, ObservationNumber = code, Description = "Edge " + code, ReportedBy = "Sam", ResponsibleParty = "Supervisor",
            Severity = severity, Status = status, ObservationDate = Day(-3), ObservationType = SafetyObservationType.UnsafeCondition
        };
        // O-1 is kept in a variable so that SA-1, which is two days late, can be attached to it.
        // It then shows up as the combined reference "O-1/SA-1".
        var o1 = Observation("O-1", SafetySeverity.High, SafetyObservationStatus.Open);
        // O-2 has no action and becomes the "No open follow-up action" row. O-3 is Critical but
        // Closed, so no CRITICAL_SAFETY warning is expected.
        db.AddRange(o1, Observation("O-2", SafetySeverity.Low, SafetyObservationStatus.ActionRequired), Observation("O-3", SafetySeverity.Critical, SafetyObservationStatus.Closed));
        db.Add(new SafetyAction { SafetyObservation = o1, Project = project, ActionNumber = "SA-1", Description = "Fit rail", ResponsibleParty = "Scaffolder", DueDate = Day(-2) });
        // Only residual probability and impact are set, so the severity bands follow residual
        // scores. For example, R-1 scores 4 × 5 = 20.
        ProjectRisk Risk(string code, RiskCategory category, RiskStatus status, int probability, int impact, DateOnly? review) => new()
        {
            Project = project, RiskNumber = code, Title = "Risk " + code, Description = "D", RiskOwner = "PM", Category = category, Status = status,
            ResidualProbability = probability, ResidualImpact = impact, ReviewDueDate = review
        };
        // R-1 scores 20 (Extreme) and is reviewed 20 days ahead. It carries the late action A001.
        var r1 = Risk("R-1", RiskCategory.Procurement, RiskStatus.Open, 4, 5, Day(20));
        // R-2 scores 1 × 2 = 2 and its review is overdue. R-3 is an Opportunity scoring 16. R-4
        // scores 25 but is Closed. Only R-1 and R-2 are expected among the risk rows.
        db.AddRange(r1, Risk("R-2", RiskCategory.Design, RiskStatus.Monitoring, 1, 2, Day(-9)), Risk("R-3", RiskCategory.Opportunity, RiskStatus.Open, 4, 4, null),
            Risk("R-4", RiskCategory.Safety, RiskStatus.Closed, 5, 5, Day(-9)));
        // A001 is in progress nine days past its due date. It yields the "R-1/A001" row, which is
        // listed ahead of R-1 itself.
        db.Add(new RiskTreatmentAction { ProjectRisk = r1, Project = project, ActionNumber = "A001", Description = "Second supplier", ActionOwner = "Buyer", Status = RiskActionStatus.InProgress, DueDate = Day(-9) });
        // DOC-1 is due in 5 days and DOC-2 in 51. Only DOC-1 is expected as an action row. RFI-1
        // was due on 2026-03-01. The approved SUB-1 leaves zero open submittals.
        db.AddRange(
            new ProjectDocument { Project = project, DocumentNumber = "DOC-1", Title = "Shop drawings", Status = ProjectDocumentStatus.UnderReview, ResponsibleParty = "Architect", DueDate = Day(5) },
            new ProjectDocument { Project = project, DocumentNumber = "DOC-2", Title = "Later drawings", Status = ProjectDocumentStatus.UnderReview, DueDate = Day(51) },
            new ProjectRfi { Project = project, RfiNumber = "RFI-1", Title = "Bracket spacing", Question = "?", RaisedBy = "Site", ResponsibleParty = "Engineer", DateRaised = Day(-20), DueDate = Day(-9) },
            new ProjectSubmittal { Project = project, SubmittalNumber = "SUB-1", Title = "Sealant", SubmittedBy = "Site", ResponsibleParty = "Architect",
                Status = ProjectSubmittalStatus.Approved, DateSubmitted = Day(-30), ReviewDueDate = Day(-9) });
        // Saving assigns the database ids that the tests pass on as ProjectId.
        await db.SaveChangesAsync();
        return project;
    }

    /// <summary>
    /// Each call creates and disposes its own scope. Scoped services and their contexts are
    /// therefore not shared between calls.
    /// </summary>
    private async Task<T> UseAsync<TService, T>(Func<TService, Task<T>> use) where TService : notnull
    {
        await using var scope = factory.Services.CreateAsyncScope();
        return await use(scope.ServiceProvider.GetRequiredService<TService>());
    }

    /// <summary>
    /// Finds the first "label.full" whose text starts with the caption, then returns its textarea.
    /// The copyable outputs are told apart by caption rather than by position.
    /// </summary>
    private static IElement Output<T>(IRenderedComponent<T> cut, string label) where T : IComponent =>
        cut.FindAll("label.full").First(item => item.TextContent.TrimStart().StartsWith(label)).QuerySelector("textarea")!;

    [Fact]
    public async Task StatusPackPageShowsEmptyStateErrorAndTheGeneratedPack()
    {
        // The seeded project is only used for the bunit part. The plain GETs below request the
        // page with no project and with an id that doesn't exist.
        var project = await SeedAsync("PSP-PAGE");
        var browser = await factory.SignInAsAdminAsync();
        // Without a projectId the page shows both the empty-state prompt and the validation text.
        var empty = await browser.GetStringAsync("/project-status-pack");
        Assert.Contains("Select a project and generate the project status pack.", empty);
        Assert.Contains("Select a project to generate the project status pack.", empty);
        Assert.Contains("Project 987654 was not found or is archived.", await browser.GetStringAsync("/project-status-pack?projectId=987654"));

        // A bunit context renders the page component in-process, so selects, date inputs and
        // buttons can be driven without a browser.
        using var context = factory.CreatePageContext();
        var cut = context.Render<ProjectStatusPack>();
        cut.Find("select").Change(project.Id.ToString());
        cut.Find("input[type=date]").Change("2026-03-10");
        cut.Find("button:contains('Generate pack')").Click();
        // Generation is asynchronous, so the test waits until the header "number - name" line
        // appears in the markup.
        cut.WaitForAssertion(() => Assert.Contains("PSP-PAGE - Tower PSP-PAGE", cut.Markup));
        Assert.DoesNotContain("empty-state\">Select a project", cut.Markup);
        // 37.5% is the mean progress of the four seeded activities.
        Assert.Contains("37.5%", cut.Find("ul.summary-list").TextContent);
        // Each metric tile has a caption in a span and a count in a strong element. Keying on the
        // caption keeps the check independent of tile order.
        var metrics = cut.FindAll("article.metric").ToDictionary(m => m.QuerySelector("span")!.TextContent, m => m.QuerySelector("strong")!.TextContent);
        // The quality count of 3 is D-1, I-1 and QI-1. The safety count of 2 is O-1/SA-1 and O-2.
        // The document count of 2 is RFI-1 and DOC-1.
        Assert.Equal(("3", "2", "2"), (metrics["Quality actions"], metrics["Safety actions"], metrics["Document actions"]));
        var tables = cut.FindAll("table.data-table");
        Assert.Contains("Open defects / NCRs", tables[0].TextContent);
        Assert.Contains("RFI RFI-1", tables[1].TextContent);
        Assert.Contains("NEGATIVE_MARGIN", cut.Find("ul.tree-list").TextContent);
        Assert.StartsWith("# Project status pack: PSP-PAGE", Output(cut, "Markdown status pack").TextContent);
        Assert.StartsWith("Section,Metric,Value,Notes", Output(cut, "Discipline summary CSV").TextContent);
        // The CSV row gives area, severity, item text, owner, due date, status and source. The due
        // date 2026-03-05 is D-1's target close date.
        Assert.Contains("Quality,Critical,D-1 Seal: Gap,Glazier,2026-03-05,Open,D-1", Output(cut, "Action/risk CSV").TextContent);
    }

    [Fact]
    public async Task StatusPackListsWhatNeedsAttentionByAreaWithItsRules()
    {
        var project = await SeedAsync("PSP-RULES");
        // The service is called with the same fixed date the seed was built around.
        var pack = await UseAsync<ProjectStatusPackService, ProjectStatusPackReport>(s => s.GenerateAsync(new() { ProjectId = project.Id, ReportDate = ReportDate }));

        Assert.Equal(37.5m, pack.Header.CurrentProgressPercent);
        var rows = pack.ActionRows;
        // A1 is late at 50 % and A3 should have started five days ago. A2 is complete and A4 is 60
        // days out, so neither is a schedule action.
        Assert.Equal(["A1", "A3"], rows.Where(r => r.Area == "Schedule").Select(r => r.SourceReference).Order());
        // The resource rows are A3 and A4, the two not-started activities, rather than the
        // schedule pair.
        Assert.Equal(["A3", "A4"], rows.Where(r => r.Area == "Resource").Select(r => r.SourceReference).Order());
        // Quality rows come out in severity order: Critical, then High, then Medium.
        Assert.Equal([("D-1", "Critical"), ("I-1", "High"), ("QI-1", "Medium")], rows.Where(r => r.Area == "Quality").Select(r => (r.SourceReference, r.Severity)));
        Assert.Equal("Overdue by 5 day(s)", rows.Single(r => r.SourceReference == "D-1").Notes);
        // The observation with an open action is listed under the combined "observation/action"
        // reference. The observation without actions is listed on its own.
        Assert.Equal([("O-1/SA-1", "High"), ("O-2", "Low")], rows.Where(r => r.Area == "Safety").Select(r => (r.SourceReference, r.Severity)));
        Assert.StartsWith("No open follow-up action", rows.Single(r => r.SourceReference == "O-2").Notes);
        // The treatment action row comes before its parent risk. The opportunity R-3 and the
        // closed R-4 are absent.
        Assert.Equal([("R-1/A001", "Extreme"), ("R-1", "Extreme"), ("R-2", "Low")], rows.Where(r => r.Area == "Risk").Select(r => (r.SourceReference, r.Severity)));
        Assert.EndsWith("review overdue", rows.Single(r => r.SourceReference == "R-2").Notes);
        // The overdue RFI, rated High, comes before the document due in five days, rated Medium.
        // DOC-2, 51 days out, is absent.
        Assert.Equal([("RFI RFI-1", "High"), ("Document DOC-1", "Medium")], rows.Where(r => r.Area == "Document control").Select(r => (r.SourceReference, r.Severity)));
        // Areas appear in this fixed sequence across the whole row list.
        Assert.Equal(["Schedule", "Resource", "Quality", "Safety", "Risk", "Document control"], rows.Select(r => r.Area).Distinct());
        // The counts add up to 2 + 2 + 3 + 2 + 3 + 2 = 14, the same number of detail rows the
        // export pack shows for this seed.
        Assert.Equal((2, 2, 3, 2, 3, 2), (pack.Summary.ScheduleActionCount, pack.Summary.ResourceActionCount, pack.Summary.QualityActionCount,
            pack.Summary.SafetyActionCount, pack.Summary.RiskActionCount, pack.Summary.DocumentControlActionCount));

        var codes = pack.Warnings.Select(w => w.Code).ToList();
        // Subset only requires that each warning code raised is one of these five. It does not
        // require that all five are raised.
        Assert.Subset(codes.ToHashSet(), new HashSet<string> { "NEGATIVE_MARGIN", "CRITICAL_DEFECTS", "EXTREME_RISKS", "DOCUMENTS_OVERDUE", "OVERDUE_ACTIONS" });
        Assert.DoesNotContain("CRITICAL_SAFETY", codes);
        Assert.Equal(pack.Warnings.Count, pack.Summary.WarningCount);
        // The amount 500.00 is the forecast 1500 minus the revised budget 1000.
        Assert.Contains("by 500.00", pack.Warnings.Single(w => w.Code == "NEGATIVE_MARGIN").Message);
        var sections = pack.SectionSummaries.ToDictionary(s => s.Metric);
        // Open risks are R-1, R-2 and R-3, with the closed R-4 left out. High / extreme is 1,
        // which is R-1 alone, so the opportunity R-3 at 16 is not counted.
        Assert.Equal(("2", "3", "1"), (sections["Open documents"].Value, sections["Open risks"].Value, sections["High / extreme"].Value));
        Assert.Equal("0", sections["Open submittals"].Value);
        Assert.Contains("| Area | Severity | Item | Owner | Due | Status | Source | Notes |", pack.MarkdownReportText);
        // The CSV holds one header line plus one line per action row. TrimEnd drops the final
        // newline so that it doesn't add an empty line.
        Assert.Equal(rows.Count + 1, pack.ActionRiskCsvText!.TrimEnd().Split('\n').Length);

        // A request with no ProjectId is refused with the same text the page shows in its empty
        // state.
        var noProject = await Assert.ThrowsAsync<InvalidOperationException>(() => UseAsync<ProjectStatusPackService, ProjectStatusPackReport>(s => s.GenerateAsync(new())));
        Assert.Equal("Select a project to generate the project status pack.", noProject.Message);
        // A negative id is also refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => UseAsync<ProjectStatusPackService, ProjectStatusPackReport>(s => s.GenerateAsync(new() { ProjectId = -4 })));
    }

    [Fact]
    public async Task ExportPackPageExportsChosenSectionsForAProjectOrThePortfolio()
    {
        var project = await SeedAsync("DEP-PAGE");
        var browser = await factory.SignInAsAdminAsync();
        // The export pack page shows this prompt before any sections have been generated.
        Assert.Contains("Select export sections and generate the dashboard export pack.", await browser.GetStringAsync("/dashboard-export-pack"));

        using var context = factory.CreatePageContext();
        var cut = context.Render<DashboardExportPack>();
        // Finds a section check box by its exact trimmed caption.
        IElement Box(string label) => cut.FindAll("label.checkbox-label").First(item => item.TextContent.Trim() == label).QuerySelector("input")!;
        // The project list loads asynchronously. The select is only changed once the seeded
        // project appears among its options.
        cut.WaitForAssertion(() => Assert.Contains("DEP-PAGE - Tower DEP-PAGE", cut.Find("select").TextContent));
        cut.Find("select").Change(project.Id.ToString());
        cut.Find("input[type=date]").Change("2026-03-10");
        // Schedule is turned off and Document control on. The table expected below lists four
        // sections, in the order shown there.
        Box("Schedule dashboard").Change(false);
        Box("Document control dashboard").Change(true);
        cut.Find("button:contains('Generate pack')").Click();
        cut.WaitForAssertion(() => Assert.Contains("Copyable export text", cut.Markup));
        // The first table lists one row per generated section, with the section name in the first
        // cell.
        Assert.Equal(["Portfolio summary", "Commercial dashboard", "Document control", "Project status pack"],
            cut.FindAll("table.data-table")[0].QuerySelectorAll("tbody tr td:first-child").Select(td => td.TextContent));
        var markdown = Output(cut, "Markdown export pack").TextContent;
        Assert.Contains("- Scope: DEP-PAGE - Tower DEP-PAGE", markdown);
        Assert.Contains("- Sections: Portfolio summary, Commercial dashboard, Document control, Project status pack", markdown);
        Assert.StartsWith("Section,Scope,KeyValue1,KeyValue2,KeyValue3,Status,Notes", Output(cut, "Summary CSV").TextContent);
        // The detail row shows RFI-1 overdue by 9 days from its due date of 2026-03-01, with the
        // project number as the last column.
        Assert.Contains("Document control,RFI,RFI-1,Bracket spacing,Overdue by 9 day(s),Open,Engineer,2026-03-01,DEP-PAGE", Output(cut, "Detail CSV").TextContent);

        // Option value 0 sets the scope to the whole portfolio.
        cut.Find("select").Change("0");
        cut.Find("button:contains('Generate pack')").Click();
        // The status pack needs a single project. At portfolio scope it is marked Skipped and
        // raises STATUS_PACK_NEEDS_PROJECT, while the other sections are still exported.
        cut.WaitForAssertion(() => Assert.Contains("STATUS_PACK_NEEDS_PROJECT", cut.Markup));
        Assert.Contains("- Scope: Portfolio", Output(cut, "Markdown export pack").TextContent);
        Assert.Contains("Project status pack,Portfolio,,,,Skipped", Output(cut, "Summary CSV").TextContent);
    }

    [Fact]
    public async Task ExportPackOrdersSectionsWarnsAndRefusesUnknownProjects()
    {
        var project = await SeedAsync("DEP-RULES");
        // Builds a request for the fixed date. The params array lets each call list sections in
        // any order, including duplicates.
        Task<DashboardExportPackReport> Generate(int? id, params DashboardExportPackType[] sections) =>
            UseAsync<DashboardExportPackService, DashboardExportPackReport>(s => s.GenerateAsync(new() { ProjectId = id, ReportDate = ReportDate, SelectedSections = sections }));

        // DocumentControl is passed twice and after CommercialDashboard. The result has one
        // section of each, ordered Commercial dashboard then Document control.
        var pack = await Generate(project.Id, DashboardExportPackType.DocumentControl, DashboardExportPackType.CommercialDashboard, DashboardExportPackType.DocumentControl);
        Assert.Equal(["Commercial dashboard", "Document control"], pack.SectionSummaries.Select(s => s.Section));
        var documents = pack.SectionSummaries[1];
        // The two open documents are DOC-1 and DOC-2. The status is Attention, while submittals
        // stay at 0 because SUB-1 is approved.
        Assert.Equal(("Open documents: 2", "Open RFIs: 1", "Open submittals: 0", "Attention"), (documents.KeyValue1, documents.KeyValue2, documents.KeyValue3, documents.Status));
        // Only RFI-1 and DOC-1 become detail rows. DOC-2, due 51 days out, is counted as open but
        // not listed.
        Assert.Equal(["RFI-1", "DOC-1"], pack.DetailRows.Where(r => r.Section == "Document control").Select(r => r.Reference));
        // The forecast margin is 1000 - 1500 = -500.00, which puts the commercial section into
        // Attention.
        Assert.Equal(("Forecast margin: -500.00", "Attention"), (pack.SectionSummaries[0].KeyValue3, pack.SectionSummaries[0].Status));
        // Warnings follow section order: the commercial warning first, then document control.
        Assert.Equal(["NEGATIVE_MARGIN", "DOCUMENTS_OVERDUE"], pack.Warnings.Select(w => w.Code));

        var status = await Generate(project.Id, DashboardExportPackType.ProjectStatusPack);
        // The 14 detail rows match the status pack's six area counts, 2 + 2 + 3 + 2 + 3 + 2.
        Assert.Equal(14, status.DetailRows.Count);
        Assert.Equal("Actions / risks: 14", status.SectionSummaries.Single().KeyValue2);

        // With no sections selected, the pack contains only a NO_SECTIONS warning and no
        // summaries.
        var none = await Generate(null);
        Assert.Equal(("NO_SECTIONS", 0), (none.Warnings.Single().Code, none.SectionSummaries.Count));
        // An unknown project id is refused even for the portfolio summary section.
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => Generate(987654, DashboardExportPackType.PortfolioSummary));
        Assert.Equal("The selected project was not found or is archived.", unknown.Message);
    }

    [Fact]
    public async Task ExportPackSendsToNotLicensedOnceTheTrialHasEnded()
    {
        // A separate host is built so that the expired trial set below never reaches the class
        // fixture the other tests share.
        using var host = new FacadePmFactory();
        // The client is created before the host's services are used.
        host.CreateClient();
        // ExecuteUpdateAsync rewrites the trial end on every licence row to one day in the past,
        // directly in the database.
        await using (var scope = host.Services.CreateAsyncScope())
            await scope.ServiceProvider.GetRequiredService<FacadePmDbContext>().ApplicationLicences
                .ExecuteUpdateAsync(row => row.SetProperty(item => item.TrialEndsAtUtc, DateTime.UtcNow.AddDays(-1)));
        using var page = host.CreatePageContext();
        var cut = page.Render<DashboardExportPack>();
        var navigation = page.Services.GetRequiredService<NavigationManager>();
        // Rendering with an ended trial sends the page to "/feature-not-licensed".
        // WaitForAssertion retries until the navigation has happened.
        cut.WaitForAssertion(() => Assert.EndsWith("/feature-not-licensed", navigation.Uri));
        // The project select is left with no real projects, only the option whose value is 0.
        Assert.Empty(cut.Find("select").QuerySelectorAll("option[value]:not([value='0'])"));
    }
}
