/*
 * Exercises the project-structure pages and services against a migrated temporary database,
 * outside the web host. Each test starts a Host, which builds the services, opens one scope that
 * bunit and direct service calls share, and fakes sign-in for a seeded local user whose id is put
 * in the NameIdentifier claim. Host.SeedAsync adds two live projects, each with a building,
 * elevation and zone, plus an archived project. Tests add what else they need through short-lived
 * contexts from Db, drive pages by label through Field, and check both markup and stored rows.
 * Disposing the Host releases the bunit context, the scope and the provider, in that order.
 */
using System.Globalization;
using System.Security.Claims;
using AngleSharp.Dom;
using Bunit;
using FacadePM.Application.Dashboard;
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using FacadePM.Web.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FacadePM.Tests;

/// <summary>
/// Project register, project pages, buildings, elevations, zones, notes and activity log,
/// portfolio. Pages are rendered by bunit with the services of a migrated temporary database.
/// </summary>
public class ProjectsTests
{
    /// <summary>
    /// Holds the service provider, the one scope all pages and services share, and the bunit
    /// context. It must be built through StartAsync, which sets provider and scope.
    /// </summary>
    private sealed class Host : IAsyncDisposable
    {
        /// <summary>
        /// Assigned in StartAsync.
        /// </summary>
        private ServiceProvider provider = null!;
        private AsyncServiceScope scope;
        public BunitContext Ctx { get; } = new();
        /// <summary>
        /// Id of the seeded admin user. It is passed to service calls as the poster and put in the
        /// NameIdentifier claim.
        /// </summary>
        public int UserId { get; private set; }

        public static async Task<Host> StartAsync()
        {
            // TestDatabase.CreateServicesAsync supplies the provider over the migrated temporary
            // database.
            var host = new Host { provider = await TestDatabase.CreateServicesAsync() };
            host.scope = host.provider.CreateAsyncScope();
            // bunit resolves page services from this scope, so pages and Service<T> get the same
            // scoped instances.
            host.Ctx.Services.AddFallbackServiceProvider(host.scope.ServiceProvider);
            // Loose mode makes JS interop calls that no test set up return default values instead
            // of failing.
            host.Ctx.JSInterop.Mode = JSRuntimeMode.Loose;
            await using var db = host.Db();
            // The display name Site Admin is what log entries and notes show as their author.
            var user = new LocalUser { UserName = "admin", DisplayName = "Site Admin", PasswordHash = "x" };
            db.LocalUsers.Add(user);
            await db.SaveChangesAsync();
            host.UserId = user.Id;
            // The claim carries the saved user's id, and the pages that post as the signed-in user
            // show Site Admin as the author.
            host.Ctx.AddAuthorization().SetAuthorized("admin").SetClaims(new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()));
            return host;
        }

        /// <summary>
        /// Resolves from the shared scope, so scoped services are the same instances the pages use.
        /// </summary>
        public T Service<T>() where T : notnull => scope.ServiceProvider.GetRequiredService<T>();
        /// <summary>
        /// Each call creates a new context from the factory, which the caller disposes; a fresh
        /// context sees what the pages saved.
        /// </summary>
        public FacadePmDbContext Db() => Service<IDbContextFactory<FacadePmDbContext>>().CreateDbContext();
        public string Uri => Ctx.Services.GetRequiredService<NavigationManager>().Uri;

        /// <summary>Two live projects with one building, elevation and zone each, and an archived project.</summary>
        public async Task<(Project P1, Project P2, Zone Z1, Zone Z2)> SeedAsync()
        {
            await using var db = Db();
            // Builds a zone with a new elevation and building under project p, named Z, E and B
            // plus the suffix. Adding the zone saves the whole chain up to the project.
            Zone Tree(Project p, string n) => new() { Name = "Z" + n, LevelFrom = "L1", LevelTo = "L2", GridlineFrom = "A", GridlineTo = "B",
                Elevation = new Elevation { Name = "E" + n, Orientation = "North", Building = new Building { Name = "B" + n, Project = p } } };
            // P-9 is archived, so the register and the portfolio leave it out.
            var p1 = NewProject("P-1"); var p2 = NewProject("P-2"); var archived = NewProject("P-9");
            archived.IsArchived = true;
            var z1 = Tree(p1, "1"); var z2 = Tree(p2, "2");
            // The live projects are saved through their zones' graphs; only the archived project
            // is added directly.
            db.AddRange(z1, z2, archived);
            await db.SaveChangesAsync();
            return (p1, p2, z1, z2);
        }

        /// <summary>
        /// Disposes in reverse order of creation: the rendered pages first, then the scope their
        /// services come from, then the provider.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Ctx.DisposeAsync();
            await scope.DisposeAsync();
            await provider.DisposeAsync();
        }
    }

    /// <summary>
    /// The name is "Tower " plus the number, which the portfolio test looks for as Tower P-1.
    /// </summary>
    private static Project NewProject(string number) => new()
    {
        ProjectNumber = number, Name = "Tower " + number, ClientName = "Client", Location = "City",
        PlannedStartDate = new DateOnly(2026, 1, 1), PlannedFinishDate = new DateOnly(2026, 6, 30)
    };

    /// <summary>The input, select or textarea inside the label whose text starts with the given words.</summary>
    private static IElement Field<T>(IRenderedComponent<T> cut, string label) where T : IComponent =>
        cut.FindAll("label").First(l => l.TextContent.Trim().StartsWith(label)).QuerySelector("input, select, textarea")!;

    /// <summary>
    /// Renders T through a fragment, so parameters can be given as name and value pairs, each set
    /// by name.
    /// </summary>
    private static IRenderedComponent<T> Render<T>(Host host, params (string Name, object? Value)[] parameters) where T : IComponent =>
        host.Ctx.Render<T>(b =>
        {
            b.OpenComponent<T>(0);
            foreach (var (name, value) in parameters) b.AddComponentParameter(1, name, value);
            b.CloseComponent();
        });

    [Fact]
    public async Task ActivityLogPostsListsAndRefusesBadEntries()
    {
        await using var host = await Host.StartAsync();
        var (p1, _, z1, _) = await host.SeedAsync();
        await using (var db = host.Db())
        {
            // One activity in zone z1 and one WBS node give the log and the WBS notes something to
            // attach to.
            db.FacadeActivities.Add(new FacadeActivity { ProjectId = p1.Id, ActivityCode = "F0010", Name = "Install", UnitOfMeasure = "m2", ResponsibleParty = "Crew", ZoneId = z1.Id });
            db.ProjectWbsNodes.Add(new ProjectWbsNode { ProjectId = p1.Id, Code = "01", Name = "Podium" });
            await db.SaveChangesAsync();
        }
        await using var read = host.Db();
        // Ids are read through a separate context after the save.
        var activityId = read.FacadeActivities.Single().Id;
        var nodeId = read.ProjectWbsNodes.Single().Id;
        var log = host.Service<ActivityLogService>();

        // The surrounding spaces are trimmed before storing.
        await log.PostAsync(activityId, ActivityLogEntryType.Feedback, "  Panels delivered  ", host.UserId);
        await log.PostAsync(activityId, ActivityLogEntryType.Discussion, "Crane booked", host.UserId);
        await log.PostProjectNoteAsync(p1.Id, "Project kick-off", host.UserId);
        await log.PostWbsNoteAsync(nodeId, "Podium note", host.UserId);

        var all = await log.ListAsync(activityId, null);
        // Only the activity's own two posts are listed, not the project or WBS notes, with the
        // later post first. The author is the seeded user's display name.
        Assert.Equal(["Crane booked", "Panels delivered"], all.Select(e => e.Body));
        Assert.All(all, e => Assert.Equal("Site Admin", e.CreatedByDisplayName));
        // Filtering by type leaves only the Feedback entry.
        Assert.Equal("Panels delivered", Assert.Single(await log.ListAsync(activityId, ActivityLogEntryType.Feedback)).Body);
        Assert.Equal("Project kick-off", Assert.Single(await log.ListProjectNotesAsync(p1.Id)).Body);
        Assert.Equal("Podium note", Assert.Single(await log.ListWbsNotesAsync(nodeId)).Body);

        // Returns the message of the InvalidOperationException that the post must throw.
        async Task<string> Refused(Func<Task> post) => (await Assert.ThrowsAsync<InvalidOperationException>(post)).Message;
        Assert.Equal("Enter activity log text before posting.", await Refused(() => log.PostAsync(activityId, ActivityLogEntryType.Feedback, "   ", host.UserId)));
        // 4001 characters are refused and exactly 4000 accepted, so the limit includes 4000.
        Assert.Contains("4000", await Refused(() => log.PostAsync(activityId, ActivityLogEntryType.Feedback, new string('x', 4001), host.UserId)));
        await log.PostAsync(activityId, ActivityLogEntryType.Information, new string('x', 4000), host.UserId);
        // The Imported type is refused through PostAsync.
        await Refused(() => log.PostAsync(activityId, ActivityLogEntryType.Imported, "From file", host.UserId));
        // Unknown activity, project and WBS ids are each refused.
        await Refused(() => log.PostAsync(999, ActivityLogEntryType.Feedback, "Lost", host.UserId));
        await Refused(() => log.PostProjectNoteAsync(999, "Lost", host.UserId));
        await Refused(() => log.PostWbsNoteAsync(999, "Lost", host.UserId));
        // A user id with no LocalUser row is refused with this message.
        Assert.Equal("Your signed-in user identity could not be verified.", await Refused(() => log.PostProjectNoteAsync(p1.Id, "Who?", 999)));

        // The panel shows the history and posts as the signed-in user.
        var panel = Render<ActivityLogPanel>(host, ("ActivityId", activityId));
        Assert.Equal(3, panel.FindAll("article.activity-log-entry").Count);
        panel.Find("textarea").Input("Façade check done");
        panel.Find("button.activity-log-post-button").Click();
        // The new entry is the first article in the panel.
        panel.WaitForAssertion(() => Assert.Contains("Façade check done", panel.Find("article.activity-log-entry").TextContent));
    }

    [Fact]
    public async Task PortfolioSumsLiveProjects()
    {
        await using var host = await Host.StartAsync();
        var (p1, p2, _, _) = await host.SeedAsync();
        await using (var db = host.Db())
        {
            // A4 is archived, so it counts nowhere.
            FacadeActivity Activity(Project p, string code, ActivityStatus status, bool archived = false) =>
                new() { ProjectId = p.Id, ActivityCode = code, Name = code, UnitOfMeasure = "m2", ResponsibleParty = "Crew", Status = status, IsArchived = archived };
            // Live activities: P-1 has A1 complete, A2 delayed and A3 in progress, and P-2 has B1
            // complete. That makes 4 activities, 2 complete, 1 delayed and 50 % overall, with 1 of
            // 3 (33.33 %) for P-1.
            db.FacadeActivities.AddRange(Activity(p1, "A1", ActivityStatus.Complete), Activity(p1, "A2", ActivityStatus.Delayed),
                Activity(p1, "A3", ActivityStatus.InProgress), Activity(p1, "A4", ActivityStatus.Complete, archived: true), Activity(p2, "B1", ActivityStatus.Complete));
            // Original 1000.10 + 500 = 1500.10; revised 1200.10 + 450 = 1650.10.
            db.BudgetItems.AddRange(
                new BudgetItem { ProjectId = p1.Id, Code = "B1", Name = "Glass", UnitOfMeasure = "m2", OriginalAmount = 1000.10m, RevisedAmount = 1200.10m },
                new BudgetItem { ProjectId = p2.Id, Code = "B2", Name = "Frames", UnitOfMeasure = "m2", OriginalAmount = 500m, RevisedAmount = 450m });
            // The void claim C2 is left out, so 300 is claimed and 100 paid.
            db.ProgressClaims.AddRange(
                new ProgressClaim { ProjectId = p1.Id, ClaimNumber = "C1", GrossClaimAmount = 300m, PaidAmount = 100m, Status = ClaimStatus.Certified },
                new ProgressClaim { ProjectId = p1.Id, ClaimNumber = "C2", GrossClaimAmount = 999m, Status = ClaimStatus.Void });
            // Revenue 800 − cost 300 gives a net 500 overall. P-2 has only the cost, so its net is
            // −300.
            db.CashFlowForecasts.AddRange(
                new CashFlowForecast { ProjectId = p1.Id, CashFlowType = CashFlowType.Revenue, ForecastAmount = 800m },
                new CashFlowForecast { ProjectId = p2.Id, CashFlowType = CashFlowType.Cost, ForecastAmount = 300m });
            await db.SaveChangesAsync();
        }

        var summary = await host.Service<PortfolioDashboardService>().GetSummaryAsync();
        // The active projects are P-1 and P-2; the archived P-9 is not counted.
        Assert.Equal((2, 4, 2, 1), (summary.ActiveProjectCount, summary.ActivityCount, summary.CompletedActivityCount, summary.DelayedActivityCount));
        Assert.Equal(50m, summary.ActivityCompletionPercentage);
        Assert.Equal((1500.10m, 1650.10m, 300m, 100m), (summary.OriginalBudgetTotal, summary.RevisedBudgetTotal, summary.ClaimedAmount, summary.PaidAmount));
        Assert.Equal((800m, 300m, 500m), (summary.ForecastRevenue, summary.ForecastCost, summary.ForecastNetCashFlow));
        Assert.Equal(["P-1", "P-2"], summary.Projects.Select(p => p.ProjectNumber));
        // P-1's completion is 1/3, shown rounded to 33.33.
        Assert.Equal((3, 33.33m, -300m), (summary.Projects[0].ActivityCount, summary.Projects[0].ActivityCompletionPercentage, summary.Projects[1].ForecastNetCashFlow));

        var page = Render<PortfolioDashboard>(host);
        // One table row for each live project.
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("tbody tr").Count));
        Assert.Contains("Tower P-1", page.Markup);
    }

    [Fact]
    public async Task ProjectsRegisterCreatesEditsArchivesAndTakesNotes()
    {
        await using var host = await Host.StartAsync();
        var (p1, _, _, _) = await host.SeedAsync();
        // A comma decimal separator must not reach the timeline's and context menu's CSS.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        var page = Render<Projects>(host);
        // Only P-1 and P-2 appear; the archived P-9 is hidden.
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("td.projects-number-cell").Count));
        // Every inline style in the timeline is checked for a comma.
        Assert.DoesNotContain(page.FindAll(".projects-timeline-canvas [style]"), element => element.GetAttribute("style")!.Contains(','));

        // Fills the create form by label. The start is always 1 Mar 2026, so the finish decides
        // the date check.
        void Fill(string number, string finish)
        {
            Field(page, "Project number").Change(number);
            Field(page, "Project name").Change("Harbour " + number);
            Field(page, "Client").Change("Port");
            Field(page, "Location").Change("Quay");
            Field(page, "Planned start").Change("2026-03-01");
            Field(page, "Planned finish").Change(finish);
        }
        // The header button opens an empty create form, and submitting it reports the required
        // project number.
        page.Find("header button").Click();
        page.Find("form").Submit();
        Assert.Contains("The ProjectNumber field is required.", page.Find(".validation-summary").TextContent);
        // A finish on 1 Feb falls before the 1 Mar start.
        Fill("P-3", "2026-02-01");
        page.Find("form").Submit();
        Assert.Equal("Planned finish must be on or after planned start.", page.Find(".error-state").TextContent);

        page.Find("header button").Click();
        // P-1 already exists, so the save fails on the number.
        Fill("P-1", "2026-09-01");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Equal("Project could not be saved. Check that the project number is unique.", page.Find(".error-state").TextContent));

        page.Find("header button").Click();
        // A valid P-3 saves and appears as the third row.
        Fill("P-3", "2026-09-01");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Equal(3, page.FindAll("td.projects-number-cell").Count));
        await using (var db = host.Db())
            Assert.Equal(new DateOnly(2026, 9, 1), db.Projects.Single(p => p.ProjectNumber == "P-3").PlannedFinishDate);

        // The new project is selected: its notes panel posts a note as the signed-in user.
        page.Find(".scoped-notes-composer textarea").Input("Kick-off held");
        page.Find(".scoped-notes-composer button").Click();
        page.WaitForAssertion(() => Assert.Contains("Site Admin", page.Find(".scoped-note-entry").TextContent));

        // Right-clicking P-1's row at fractional coordinates opens the context menu there. Under
        // de-DE the position must still be written with dots.
        page.FindAll("td.projects-number-cell").First(td => td.TextContent == "P-1").ParentElement!.ContextMenu(new MouseEventArgs { ClientX = 10.5, ClientY = 20.25 });
        Assert.Equal("left:10.5px;top:20.25px", page.Find(".projects-context-menu").GetAttribute("style"));
        // Archiving removes P-1 from the register and sets IsArchived.
        page.FindAll(".projects-context-menu button").First(b => b.TextContent == "Archive project").Click();
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("td.projects-number-cell").Count));
        await using (var db = host.Db())
            Assert.True(db.Projects.Single(p => p.Id == p1.Id).IsArchived);
    }

    [Fact]
    public async Task ProjectPagesCreateEditAndShowDetails()
    {
        await using var host = await Host.StartAsync();
        var (p1, _, _, _) = await host.SeedAsync();

        // An empty submit reports the required name. P-1 then clashes with the seeded number, and
        // P-4 saves and returns to /projects.
        var create = Render<CreateProject>(host);
        create.Find("form").Submit();
        Assert.Contains("The Name field is required.", create.Find(".validation-summary").TextContent);
        foreach (var (label, value) in new[] { ("Project number", "P-1"), ("Name", "Annex"), ("Client", "Port"), ("Location", "Quay") })
            Field(create, label).Change(value);
        create.Find("form").Submit();
        create.WaitForAssertion(() => Assert.Equal("Project could not be saved. Check that the project number is unique.", create.Find(".error-state").TextContent));
        Field(create, "Project number").Change("P-4");
        create.Find("form").Submit();
        create.WaitForAssertion(() => Assert.EndsWith("/projects", host.Uri));
        // No planned finish was entered, and the stored finish is six months from today.
        await using (var db = host.Db())
            Assert.Equal(DateOnly.FromDateTime(DateTime.Today.AddMonths(6)), db.Projects.Single(p => p.ProjectNumber == "P-4").PlannedFinishDate);

        var edit = Render<EditProject>(host, ("Id", p1.Id));
        // Retries until the edit form has loaded the project and its Name field exists.
        edit.WaitForAssertion(() => Field(edit, "Name").Change("Renamed tower"));
        edit.Find("form").Submit();
        edit.WaitForAssertion(() => Assert.EndsWith("/projects", host.Uri));
        await using (var db = host.Db())
            Assert.Equal("Renamed tower", db.Projects.Single(p => p.Id == p1.Id).Name);

        var details = Render<ProjectDetails>(host, ("Id", p1.Id));
        details.WaitForAssertion(() => Assert.Contains("Renamed tower", details.Markup));
        // The first three metrics match the one building, elevation and zone seeded for P-1; the
        // fourth is 0.
        Assert.Equal(["1", "1", "1", "0"], details.FindAll(".metric strong").Select(s => s.TextContent));
        // The structure tree lists elevation E1.
        Assert.Contains("E1", details.Find(".tree-list").TextContent);
    }

    [Fact]
    public async Task BuildingsCreateEditListAndArchive()
    {
        await using var host = await Host.StartAsync();
        var (p1, p2, _, _) = await host.SeedAsync();

        // Without a project, the form refuses with Select a project.
        var create = Render<CreateBuilding>(host);
        Field(create, "Name").Change("Podium");
        create.Find("form").Submit();
        Assert.Contains("Select a project.", create.Find(".validation-summary").TextContent);
        Field(create, "Project").Change(p1.Id.ToString());
        create.Find("form").Submit();
        create.WaitForAssertion(() => Assert.EndsWith("/buildings", host.Uri));

        // This context stays open for the rest of the test.
        await using var db = host.Db();
        var podium = db.Buildings.Single(b => b.Name == "Podium");
        var edit = Render<EditBuilding>(host, ("Id", podium.Id));
        // Clearing the name once the form has loaded gives the required-name error.
        edit.WaitForAssertion(() => Field(edit, "Name").Change(""));
        edit.Find("form").Submit();
        Assert.Contains("The Name field is required.", edit.Find(".validation-summary").TextContent);
        Field(edit, "Name").Change("Podium east");
        // Moves the building to P-2.
        Field(edit, "Project").Change(p2.Id.ToString());
        edit.Find("form").Submit();
        edit.WaitForAssertion(() => Assert.EndsWith("/buildings", host.Uri));
        // podium is already tracked by this context, so a tracked query would return its old
        // values; AsNoTracking reads what the page saved.
        var saved = db.Buildings.AsNoTracking().Single(b => b.Id == podium.Id);
        Assert.Equal(("Podium east", p2.Id), (saved.Name, saved.ProjectId));

        var list = Render<Buildings>(host);
        // B1, B2 and Podium east.
        list.WaitForAssertion(() => Assert.Equal(3, list.FindAll("tbody tr").Count));
        Field(list, "Project").Change(p2.Id.ToString());
        list.FindAll("button").First(b => b.TextContent == "Apply").Click();
        // The P-2 filter leaves B2 and Podium east.
        list.WaitForAssertion(() => Assert.Equal(2, list.FindAll("tbody tr").Count));
        // Archiving Podium east leaves only B2.
        list.FindAll("tbody tr").First(r => r.TextContent.Contains("Podium east")).QuerySelector("button")!.Click();
        list.WaitForAssertion(() => Assert.Single(list.FindAll("tbody tr")));
        Assert.True(db.Buildings.AsNoTracking().Single(b => b.Id == podium.Id).IsArchived);
    }

    [Fact]
    public async Task ElevationsCreateEditListAndArchive()
    {
        await using var host = await Host.StartAsync();
        var (_, _, z1, z2) = await host.SeedAsync();
        await using var db = host.Db();
        // B2 is the building seeded under P-2.
        var b2 = db.Buildings.Single(b => b.Name == "B2");

        var create = Render<CreateElevation>(host);
        Field(create, "Name").Change("South face");
        Field(create, "Orientation").Change("South");
        create.Find("form").Submit();
        // Without a building, the form refuses.
        Assert.Contains("Select a building.", create.Find(".validation-summary").TextContent);
        Field(create, "Building").Change(b2.Id.ToString());
        create.Find("form").Submit();
        create.WaitForAssertion(() => Assert.EndsWith("/elevations", host.Uri));
        Assert.Equal(b2.Id, db.Elevations.Single(e => e.Name == "South face").BuildingId);

        // Moves z1's elevation E1 from B1 to B2 and sets its orientation to West.
        var edit = Render<EditElevation>(host, ("Id", z1.ElevationId));
        edit.WaitForAssertion(() => Field(edit, "Building").Change(b2.Id.ToString()));
        Field(edit, "Orientation").Change("West");
        edit.Find("form").Submit();
        edit.WaitForAssertion(() => Assert.EndsWith("/elevations", host.Uri));
        var moved = db.Elevations.AsNoTracking().Single(e => e.Id == z1.ElevationId);
        Assert.Equal((b2.Id, "West"), (moved.BuildingId, moved.Orientation));

        var list = Render<Elevations>(host);
        // E1, E2 and South face.
        list.WaitForAssertion(() => Assert.Equal(3, list.FindAll("tbody tr").Count));
        Field(list, "Search").Change("South");
        list.FindAll("button").First(b => b.TextContent == "Apply").Click();
        // Only South face matches the search.
        list.WaitForAssertion(() => Assert.Single(list.FindAll("tbody tr")));
        list.Find("tbody tr button").Click();
        // The archived South face drops out, leaving the filtered list empty.
        list.WaitForAssertion(() => Assert.Empty(list.FindAll("tbody tr")));
        Assert.True(db.Elevations.AsNoTracking().Single(e => e.Name == "South face").IsArchived);
    }

    [Fact]
    public async Task ZonesCreateEditListAndArchive()
    {
        await using var host = await Host.StartAsync();
        var (_, _, z1, z2) = await host.SeedAsync();
        await using var db = host.Db();

        // Z3 gets every field but the elevation, which the first submit reports as missing.
        var create = Render<CreateZone>(host);
        foreach (var (label, value) in new[] { ("Name", "Z3"), ("Level from", "L3"), ("Level to", "L4"), ("Gridline from", "C"), ("Gridline to", "D") })
            Field(create, label).Change(value);
        create.Find("form").Submit();
        Assert.Contains("Select an elevation.", create.Find(".validation-summary").TextContent);
        Field(create, "Elevation").Change(z2.ElevationId.ToString());
        create.Find("form").Submit();
        create.WaitForAssertion(() => Assert.EndsWith("/zones", host.Uri));
        // Z3 is stored under E2.
        Assert.Equal(z2.ElevationId, db.Zones.Single(z => z.Name == "Z3").ElevationId);

        // Moves z1 to E2 and changes its upper level.
        var edit = Render<EditZone>(host, ("Id", z1.Id));
        edit.WaitForAssertion(() => Field(edit, "Elevation").Change(z2.ElevationId.ToString()));
        Field(edit, "Level to").Change("L9");
        edit.Find("form").Submit();
        edit.WaitForAssertion(() => Assert.EndsWith("/zones", host.Uri));
        var moved = db.Zones.AsNoTracking().Single(z => z.Id == z1.Id);
        Assert.Equal((z2.ElevationId, "L9"), (moved.ElevationId, moved.LevelTo));

        var list = Render<Zones>(host);
        // Z1, Z2 and Z3.
        list.WaitForAssertion(() => Assert.Equal(3, list.FindAll("tbody tr").Count));
        Field(list, "Search").Change("Z3");
        list.FindAll("button").First(b => b.TextContent == "Apply").Click();
        // The search matches only Z3.
        list.WaitForAssertion(() => Assert.Single(list.FindAll("tbody tr")));
        list.Find("tbody tr button").Click();
        // The archived Z3 leaves the filtered list empty.
        list.WaitForAssertion(() => Assert.Empty(list.FindAll("tbody tr")));
        Assert.True(db.Zones.AsNoTracking().Single(z => z.Name == "Z3").IsArchived);
    }
}
