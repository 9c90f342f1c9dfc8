/*
 * Each test seeds its own project under a distinct number, because all tests in the class share
 * one factory through the class fixture, and later lookups filter by that project's ids.
 * SeedSiteAsync writes the rows and returns their ids as a Site. The entity builders fill in
 * records from those ids. UseAsync and RefusedAsync run one service call in a fresh scope, either
 * to read its result or to capture the message it throws. Page tests first do a signed-in GET,
 * then render the same URL with bunit and drive the form by label caption and the table by row
 * text.
 */
using AngleSharp.Dom;
using Bunit;
using FacadePM.Application.Quality;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using FacadePM.Web.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FacadePM.Tests;

/// <summary>
/// Quality inspections, defects / NCRs and ITP / handover items, through the program
/// (signed-in GETs, bunit clicks and posts) and through their services.
/// </summary>
public class QualityTests(FacadePmFactory factory) : IClassFixture<FacadePmFactory>
{
    /// <summary>
    /// Holds the ids of one seeded hierarchy. ProjectId scopes every builder and filter. The other
    /// ids serve as valid links here, or as cross-project links in the refusal test.
    /// </summary>
    private sealed record Site(int ProjectId, int BuildingId, int ElevationId, int ZoneId, int ActivityId);

    /// <summary>A project with one building, elevation, zone and activity.</summary>
    private async Task<Site> SeedSiteAsync(string number)
    {
        // The scope, and the DbContext it owns, are disposed when this method returns, so nothing
        // tracked here leaks into later calls.
        await using var scope = factory.Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
        // Names carry the number so page text can tell sites apart, for example "Zone QI-1" in the
        // inspections test.
        var project = new Project { ProjectNumber = number, Name = "Tower " + number, ClientName = "C", Location = "L", PlannedStartDate = new(2026, 1, 1), PlannedFinishDate = new(2026, 6, 30) };
        // The zone reaches its elevation, building and project through navigations, so adding the
        // zone brings the whole chain into the context.
        var zone = new Zone { Name = "Zone " + number, LevelFrom = "L1", LevelTo = "L2", GridlineFrom = "A", GridlineTo = "B",
            Elevation = new Elevation { Name = "North " + number, Orientation = "North", Building = new Building { Name = "Podium " + number, Project = project } } };
        // The activity reuses the same project and zone instances, so the save creates one project
        // rather than two.
        var activity = new FacadeActivity { Project = project, Zone = zone, ActivityCode = "F0010", Name = "Install", UnitOfMeasure = "m2", ResponsibleParty = "Crew" };
        db.AddRange(zone, activity);
        // Ids, and foreign keys such as Elevation.BuildingId, are only filled in by EF after the
        // save, which is why they are read afterwards.
        await db.SaveChangesAsync();
        return new Site(project.Id, zone.Elevation.BuildingId, zone.ElevationId, zone.Id, activity.Id);
    }

    /// <summary>
    /// Each call gets its own scope, which is disposed once use completes. Results must therefore
    /// be fully built inside use, which is why callers run ToArray or Single there.
    /// </summary>
    private async Task<T> UseAsync<TService, T>(Func<TService, Task<T>> use) where TService : notnull
    {
        await using var scope = factory.Services.CreateAsyncScope();
        return await use(scope.ServiceProvider.GetRequiredService<TService>());
    }

    /// <summary>
    /// Adapts a Task-returning call to UseAsync by returning true. The test fails unless an
    /// InvalidOperationException is thrown, and the message is returned for an exact comparison.
    /// </summary>
    private async Task<string> RefusedAsync<TService>(Func<TService, Task> use) where TService : notnull =>
        (await Assert.ThrowsAsync<InvalidOperationException>(() => UseAsync<TService, bool>(async service => { await use(service); return true; }))).Message;

    /// <summary>
    /// The builders set no zone, activity, inspection or defect link, so each test assigns only the
    /// link it is checking.
    /// </summary>
    private static QualityInspection Inspection(Site site, string number) =>
        new() { ProjectId = site.ProjectId, InspectionNumber = number, InspectionType = "Bracket check", InspectorName = "Ann" };

    /// <summary>
    /// DefectDate 2026-03-02 is the baseline for the date rules. A target or closed date of 03-01
    /// is refused, while 03-06 and 03-09 are accepted.
    /// </summary>
    private static QualityDefect Defect(Site site, string number) =>
        new() { ProjectId = site.ProjectId, DefectNumber = number, DefectType = "Sealant", Description = "Gap", RaisedBy = "Ann", ResponsibleParty = "Glazier", DefectDate = new(2026, 3, 2) };

    private static ItpHandoverItem Item(Site site, string number) =>
        new() { ProjectId = site.ProjectId, ItemNumber = number, Title = "Anchor test", RequiredBy = "Client", ResponsibleParty = "Installer" };

    /// <summary>The input, select or text area of the editor form whose label starts with the caption.</summary>
    private static IElement Field<T>(IRenderedComponent<T> page, string caption) where T : IComponent =>
        page.Find("form").QuerySelectorAll("label").First(label => label.TextContent.TrimStart().StartsWith(caption)).QuerySelector("input, select, textarea")!;

    /// <summary>
    /// Takes the first body row whose text contains rowText, then the button whose text matches
    /// exactly. First throws when either is missing, which fails the test.
    /// </summary>
    private static IElement RowButton<T>(IRenderedComponent<T> page, string rowText, string button) where T : IComponent =>
        page.FindAll("tbody tr").First(row => row.TextContent.Contains(rowText)).QuerySelectorAll("button").First(b => b.TextContent == button);

    /// <summary>
    /// The HTTP GET checks that the server-rendered page carries the heading. Navigating bunit's
    /// NavigationManager before Render gives the component the same query string, such as
    /// projectId.
    /// </summary>
    private async Task<IRenderedComponent<T>> OpenAsync<T>(BunitContext context, string url, string heading) where T : IComponent
    {
        var browser = await factory.SignInAsAdminAsync();
        Assert.Contains(heading, await browser.GetStringAsync(url));
        context.Services.GetRequiredService<NavigationManager>().NavigateTo(url);
        return context.Render<T>();
    }

    [Fact]
    public async Task InspectionsPageFiltersCreatesEditsArchivesAndLinks()
    {
        var site = await SeedSiteAsync("QI-1");
        using var context = factory.CreatePageContext();
        var page = await OpenAsync<QualityInspections>(context, $"/quality-inspections?projectId={site.ProjectId}", "Inspection register for facade project quality checks.");

        // Submitting the empty form first shows that InspectionNumber is required.
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("The InspectionNumber field is required.", page.Markup));
        Field(page, "Inspection number").Change("QI-001");
        Field(page, "Inspection type").Change("Bracket check");
        Field(page, "Inspector").Change("Ann");
        // The zone select takes the zone id as its string value.
        Field(page, "Zone").Change(site.ZoneId.ToString());
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("Quality inspection created.", page.Markup));
        // Single holds because this project was seeded fresh for this test and has exactly one
        // inspection.
        var id = await UseAsync<QualityInspectionService, int>(async s => (await s.ListAsync(new() { ProjectId = site.ProjectId })).Single().Id);
        // The ampersand appears as &amp; because the markup HTML-encodes link URLs.
        Assert.Contains($"quality-defects?projectId={site.ProjectId}&amp;qualityInspectionId={id}", page.Markup);
        Assert.Contains($"itp-handover?projectId={site.ProjectId}&amp;qualityInspectionId={id}", page.Markup);
        // The table shows the zone's name, not its id.
        Assert.Contains("Zone QI-1", page.Find("tbody").TextContent);

        // Edit loads the row into the editor form, so the next submit updates the inspection
        // instead of creating one.
        RowButton(page, "QI-001", "Edit").Click();
        Field(page, "Inspector").Change("Bob");
        Field(page, "Result").Change(nameof(QualityInspectionResult.Passed));
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("Quality inspection updated.", page.Markup));
        Assert.Contains("Bob", page.Find("tbody").TextContent);

        // Field only looks inside the first form, so the search box is found across the whole page
        // instead.
        page.FindAll("label").First(label => label.TextContent.StartsWith("Search")).QuerySelector("input")!.Change("nothing-like-it");
        page.Find("button:contains('Apply')").Click();
        // A search with no match shows the empty-state text rather than an empty table.
        page.WaitForAssertion(() => Assert.Contains("No quality inspections yet.", page.Markup));
        page.Find("button:contains('Reset')").Click();
        page.WaitForAssertion(() => Assert.Contains("QI-001", page.Markup));

        // Archiving removes the row from the default list, which hides archived records.
        RowButton(page, "QI-001", "Archive").Click();
        page.WaitForAssertion(() => Assert.Contains("Quality inspection archived.", page.Markup));
        Assert.DoesNotContain("QI-001", page.Markup);
    }

    [Fact]
    public async Task DefectsPageRaisesFromAnInspectionEditsArchivesAndOpensItp()
    {
        var site = await SeedSiteAsync("QD-1");
        var inspection = Inspection(site, "QI-7");
        // CreateAsync fills inspection.Id on this same instance, and the URL below uses it.
        await UseAsync<QualityInspectionService, bool>(async s => { await s.CreateAsync(inspection); return true; });
        using var context = factory.CreatePageContext();
        // The qualityInspectionId in the query links the new defect to QI-7, which the filtered
        // ListAsync below relies on.
        var page = await OpenAsync<QualityDefects>(context, $"/quality-defects?projectId={site.ProjectId}&qualityInspectionId={inspection.Id}", "Defect / NCR register");

        Field(page, "Defect number").Change("NCR-01");
        Field(page, "Defect type").Change("Sealant");
        Field(page, "Description").Change("Gap at mullion");
        Field(page, "Raised by").Change("Ann");
        Field(page, "Responsible").Change("Glazier");
        // Date inputs take yyyy-MM-dd text.
        Field(page, "Defect date").Change("2026-03-02");
        // 03-01 falls before the 03-02 defect date, so the save is refused with a message and the
        // form stays filled.
        Field(page, "Target close").Change("2026-03-01");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("Target close date must be on or after the defect date.", page.Markup));
        Field(page, "Target close").Change("2026-03-09");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("Quality defect created.", page.Markup));
        var defect = await UseAsync<QualityDefectService, QualityDefect>(async s => (await s.ListAsync(new() { QualityInspectionId = inspection.Id })).Single());
        // The form never set status or severity, and they come back as Open and Medium.
        Assert.Equal((QualityDefectStatus.Open, QualityDefectSeverity.Medium), (defect.Status, defect.Severity));
        Assert.Contains("QI-7", page.Find("tbody").TextContent);
        Assert.Contains($"itp-handover?projectId={site.ProjectId}&amp;qualityDefectId={defect.Id}", page.Markup);

        RowButton(page, "NCR-01", "Edit").Click();
        Field(page, "Severity").Change(nameof(QualityDefectSeverity.High));
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("Quality defect updated.", page.Markup));
        RowButton(page, "NCR-01", "Archive").Click();
        page.WaitForAssertion(() => Assert.Contains("Quality defect archived.", page.Markup));
        // Only one defect belongs to this project, so archiving it leaves the table body empty.
        Assert.Empty(page.FindAll("tbody tr"));
    }

    [Fact]
    public async Task ItpPageFiltersCreatesEditsAndArchives()
    {
        var site = await SeedSiteAsync("ITP-1");
        var defect = Defect(site, "NCR-9");
        await UseAsync<QualityDefectService, bool>(async s => { await s.CreateAsync(defect); return true; });
        using var context = factory.CreatePageContext();
        var page = await OpenAsync<ItpHandover>(context, $"/itp-handover?projectId={site.ProjectId}&qualityDefectId={defect.Id}", "ITP / Handover");

        // The item type select starts at ItpChecklist before anything is chosen.
        Assert.Equal(nameof(ItpHandoverItemType.ItpChecklist), Field(page, "Item type").GetAttribute("value"));
        Field(page, "Item number").Change("ITP-01");
        Field(page, "Title").Change("Anchor pull test");
        Field(page, "Required by").Change("Client");
        Field(page, "Responsible").Change("Installer");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("ITP / handover item created.", page.Markup));
        // The defect id from the query links the item to NCR-9, which the table shows.
        Assert.Contains("NCR-9", page.Find("tbody").TextContent);

        RowButton(page, "ITP-01", "Edit").Click();
        Field(page, "Status").Change(nameof(ItpHandoverStatus.NotRequired));
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("ITP / handover item updated.", page.Markup));
        Assert.Contains("NotRequired", page.Find("tbody").TextContent);

        RowButton(page, "ITP-01", "Archive").Click();
        page.WaitForAssertion(() => Assert.Contains("ITP / handover item archived.", page.Markup));
        Assert.DoesNotContain("ITP-01", page.Markup);
    }

    [Fact]
    public async Task RegistersFilterByEveryFieldAndHideArchived()
    {
        var site = await SeedSiteAsync("F-1");
        var other = await SeedSiteAsync("F-2");
        var located = Inspection(site, "QI-A");
        // QI-A takes every filterable value, so one query can match all of them at once.
        located.ZoneId = site.ZoneId; located.FacadeActivityId = site.ActivityId; located.Status = QualityInspectionStatus.Completed; located.Result = QualityInspectionResult.Failed;
        var archived = Inspection(site, "QI-B");
        await UseAsync<QualityInspectionService, bool>(async s =>
        {
            // QI-C sits under the other project and must never appear in this project's results.
            await s.CreateAsync(located); await s.CreateAsync(archived); await s.CreateAsync(Inspection(other, "QI-C"));
            await s.ArchiveAsync(archived.Id);
            return true;
        });
        async Task<string[]> Inspections(QualityInspectionFilter filter) =>
            await UseAsync<QualityInspectionService, string[]>(async s => (await s.ListAsync(filter)).Select(i => i.InspectionNumber).ToArray());
        // Archived QI-B is left out unless IncludeArchived is set.
        Assert.Equal(["QI-A"], await Inspections(new() { ProjectId = site.ProjectId }));
        // Order sorts the list, because the service's list order is not what this check is about.
        Assert.Equal(["QI-A", "QI-B"], (await Inspections(new() { ProjectId = site.ProjectId, IncludeArchived = true })).Order());
        // No ProjectId is given here, yet only QI-A matches, because the zone and activity belong
        // only to this site. The padded, lower-case search text still matches, which shows the
        // search is trimmed and ignores case.
        Assert.Equal(["QI-A"], await Inspections(new() { ZoneId = site.ZoneId, FacadeActivityId = site.ActivityId, Status = QualityInspectionStatus.Completed, Result = QualityInspectionResult.Failed, SearchText = " qi-a " }));
        // The zone matches but the result does not, and the list is empty, so the filters combine
        // with AND.
        Assert.Empty(await Inspections(new() { ZoneId = site.ZoneId, Result = QualityInspectionResult.Passed }));

        var severe = Defect(site, "D-1");
        severe.QualityInspectionId = located.Id; severe.Severity = QualityDefectSeverity.Critical; severe.Status = QualityDefectStatus.RectificationRequired;
        await UseAsync<QualityDefectService, bool>(async s => { await s.CreateAsync(severe); await s.CreateAsync(Defect(site, "D-2")); return true; });
        async Task<string[]> Defects(QualityDefectFilter filter) =>
            await UseAsync<QualityDefectService, string[]>(async s => (await s.ListAsync(filter)).Select(d => d.DefectNumber).ToArray());
        Assert.Equal(["D-1"], await Defects(new() { QualityInspectionId = located.Id }));
        Assert.Equal(["D-1"], await Defects(new() { ProjectId = site.ProjectId, Severity = QualityDefectSeverity.Critical, Status = QualityDefectStatus.RectificationRequired }));
        // D-2 never set a severity and is stored as Medium, so it alone matches.
        Assert.Equal(["D-2"], await Defects(new() { ProjectId = site.ProjectId, Severity = QualityDefectSeverity.Medium }));

        var handover = Item(site, "H-1");
        handover.ItemType = ItpHandoverItemType.AsBuiltRecord; handover.QualityDefectId = severe.Id; handover.Status = ItpHandoverStatus.Submitted;
        await UseAsync<ItpHandoverService, bool>(async s => { await s.CreateAsync(handover); await s.CreateAsync(Item(site, "H-2")); return true; });
        async Task<string[]> Items(ItpHandoverFilter filter) =>
            await UseAsync<ItpHandoverService, string[]>(async s => (await s.ListAsync(filter)).Select(i => i.ItemNumber).ToArray());
        Assert.Equal(["H-1"], await Items(new() { QualityDefectId = severe.Id }));
        Assert.Equal(["H-1"], await Items(new() { ProjectId = site.ProjectId, ItemType = ItpHandoverItemType.AsBuiltRecord, Status = ItpHandoverStatus.Submitted }));
        // H-2 never set a type, so it is stored as ItpChecklist, and the lower-case search finds
        // it.
        Assert.Equal(["H-2"], await Items(new() { ProjectId = site.ProjectId, ItemType = ItpHandoverItemType.ItpChecklist, SearchText = "h-2" }));
    }

    [Fact]
    public async Task LinksMustBelongToTheProjectAndMissingRecordsAreReported()
    {
        var site = await SeedSiteAsync("L-1");
        var other = await SeedSiteAsync("L-2");
        var foreignInspection = Inspection(other, "QI-X");
        var foreignDefect = Defect(other, "D-X");
        await UseAsync<QualityInspectionService, bool>(async s => { await s.CreateAsync(foreignInspection); return true; });
        await UseAsync<QualityDefectService, bool>(async s => { await s.CreateAsync(foreignDefect); return true; });

        var inspection = Inspection(site, "QI-L");
        inspection.BuildingId = other.BuildingId;
        // Each link is checked alone. The bad link is cleared before the next one is set, so
        // exactly one message fires at a time.
        Assert.Equal("The selected building does not belong to the selected project.", await RefusedAsync<QualityInspectionService>(s => s.CreateAsync(inspection)));
        inspection.BuildingId = null; inspection.ElevationId = other.ElevationId;
        Assert.Equal("The selected elevation does not belong to the selected project.", await RefusedAsync<QualityInspectionService>(s => s.CreateAsync(inspection)));
        inspection.ElevationId = null; inspection.FacadeActivityId = other.ActivityId;
        Assert.Equal("The selected activity does not belong to the selected project.", await RefusedAsync<QualityInspectionService>(s => s.CreateAsync(inspection)));
        var defect = Defect(site, "D-L");
        defect.ZoneId = other.ZoneId;
        Assert.Equal("The selected zone does not belong to the selected project.", await RefusedAsync<QualityDefectService>(s => s.CreateAsync(defect)));
        // The zone is set back to a valid one, so the inspection link is the only fault left.
        defect.ZoneId = site.ZoneId; defect.QualityInspectionId = foreignInspection.Id;
        Assert.Equal("The selected inspection does not belong to the selected project.", await RefusedAsync<QualityDefectService>(s => s.CreateAsync(defect)));
        var item = Item(site, "H-L");
        item.QualityDefectId = foreignDefect.Id;
        Assert.Equal("The selected defect does not belong to the selected project.", await RefusedAsync<ItpHandoverService>(s => s.CreateAsync(item)));
        // ProjectId 0 is refused as no project selected.
        item.QualityDefectId = null; item.ProjectId = 0;
        Assert.Equal("Select a project.", await RefusedAsync<ItpHandoverService>(s => s.CreateAsync(item)));

        // Archiving an id with no row throws, whereas GetByIdAsync for the same id returns null.
        Assert.Equal("Quality inspection was not found.", await RefusedAsync<QualityInspectionService>(s => s.ArchiveAsync(99999)));
        // This defect was never created, so updating it is reported as not found.
        Assert.Equal("Quality defect was not found.", await RefusedAsync<QualityDefectService>(s => s.UpdateAsync(Defect(site, "D-?"))));
        Assert.Equal("ITP / handover item was not found.", await RefusedAsync<ItpHandoverService>(s => s.ArchiveAsync(99999)));
        Assert.Null(await UseAsync<QualityInspectionService, QualityInspection?>(s => s.GetByIdAsync(99999)));
    }

    [Fact]
    public async Task StatusWorkflowsFollowTheClosureAndDateRules()
    {
        var site = await SeedSiteAsync("W-1");
        // Inspection status and result are independent; an update keeps the creation time.
        var inspection = Inspection(site, "QI-W");
        inspection.Status = QualityInspectionStatus.Completed;
        await UseAsync<QualityInspectionService, bool>(async s => { await s.CreateAsync(inspection); return true; });
        // CreatedAt is read back from the instance after CreateAsync, to compare once the update
        // has run.
        var created = inspection.CreatedAt;
        // CreatedAt is moved back a year, so the check below shows that UpdateAsync keeps the
        // stored creation time.
        inspection.Status = QualityInspectionStatus.Cancelled; inspection.Result = QualityInspectionResult.PassedWithComments; inspection.CreatedAt = DateTime.UtcNow.AddYears(-1);
        var stored = await UseAsync<QualityInspectionService, QualityInspection?>(async s => { await s.UpdateAsync(inspection); return await s.GetByIdAsync(inspection.Id); });
        Assert.Equal((QualityInspectionStatus.Cancelled, QualityInspectionResult.PassedWithComments), (stored!.Status, stored.Result));
        // A one-second tolerance allows for the stored precision of the timestamp.
        Assert.Equal(created, stored.CreatedAt, TimeSpan.FromSeconds(1));
        Assert.NotNull(stored.UpdatedAt);

        // Defect: the status and the closed date are stored as given; the closed date follows the defect date.
        var defect = Defect(site, "D-W");
        await UseAsync<QualityDefectService, bool>(async s => { await s.CreateAsync(defect); return true; });
        // The closed date 03-06 falls on or after the 03-02 defect date, so Closed is saved as
        // given.
        defect.Status = QualityDefectStatus.Closed; defect.ClosedDate = new DateOnly(2026, 3, 6);
        var closedDefect = (await UseAsync<QualityDefectService, QualityDefect?>(async s => { await s.UpdateAsync(defect); return await s.GetByIdAsync(defect.Id); }))!;
        Assert.Equal((QualityDefectStatus.Closed, new DateOnly(2026, 3, 6)), (closedDefect.Status, closedDefect.ClosedDate));
        Assert.Equal("Closed date must be on or after the defect date.", await RefusedAsync<QualityDefectService>(s =>
        {
            // The mutation runs inside the refused call. A closed date of 03-01, before 03-02,
            // trips the closed-date rule.
            defect.Status = QualityDefectStatus.Closed; defect.ClosedDate = new DateOnly(2026, 3, 1);
            return s.UpdateAsync(defect);
        }));
        // The closed date is cleared, so only the 03-01 target date breaks a rule.
        defect.ClosedDate = null; defect.TargetCloseDate = new DateOnly(2026, 3, 1);
        Assert.Equal("Target close date must be on or after the defect date.", await RefusedAsync<QualityDefectService>(s => s.UpdateAsync(defect)));

        // ITP: completing before the target is refused; NotRequired closes with no submission or dates.
        var item = Item(site, "H-W");
        // Completion on 04-09, one day before the 04-10 target, is refused.
        item.TargetDate = new DateOnly(2026, 4, 10); item.CompletedDate = new DateOnly(2026, 4, 9); item.Status = ItpHandoverStatus.Accepted;
        Assert.Equal("Completed date should be on or after the target date.", await RefusedAsync<ItpHandoverService>(s => s.CreateAsync(item)));
        // A completion equal to the target date is accepted, since the rule is on or after.
        item.CompletedDate = new DateOnly(2026, 4, 10);
        await UseAsync<ItpHandoverService, bool>(async s => { await s.CreateAsync(item); return true; });
        var waived = Item(site, "H-N");
        // NotRequired saves with no target, completion or submission set.
        waived.Status = ItpHandoverStatus.NotRequired;
        await UseAsync<ItpHandoverService, bool>(async s => { await s.CreateAsync(waived); return true; });
        Assert.Equal(ItpHandoverStatus.NotRequired, (await UseAsync<ItpHandoverService, ItpHandoverItem?>(s => s.GetByIdAsync(waived.Id)))!.Status);
    }
}
