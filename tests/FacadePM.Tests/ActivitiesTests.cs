/*
 * Integration tests for the activity services. Each test builds its own provider through
 * TestDatabase, opens one async scope, seeds two projects with SeedAsync and resolves every
 * service from that scope. Request supplies a valid activity that each case varies with a `with`
 * expression. The cases cover automatic codes and project boundaries, all-or-none batch creation,
 * relationship checks with date warnings, and dependency archiving.
 */
using FacadePM.Application.Activities;
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FacadePM.Tests;

public class ActivitiesTests
{
    /// <summary>Two projects, each with a zone and a WBS node; returns their ids.</summary>
    internal static async Task<(Project A, Project B, Zone ZoneA, Zone ZoneB, ProjectWbsNode WbsA)> SeedAsync(IServiceProvider services)
    {
        // Resolved from the caller's scope, so this is the same scoped context instance the tests
        // later resolve.
        var db = services.GetRequiredService<FacadePmDbContext>();
        Project NewProject(string number) => new() { Name = "Tower " + number, ProjectNumber = number, ClientName = "C", Location = "L", PlannedStartDate = new(2026, 1, 5), PlannedFinishDate = new(2026, 6, 1) };
        // Each zone hangs from an elevation and a building that point at the project, so adding
        // the zones inserts the whole graph, projects included. Only project A gets a WBS node,
        // which the cross-project cases rely on.
        Zone NewZone(Project project) => new() { Name = "Z " + project.ProjectNumber, LevelFrom = "1", LevelTo = "2", GridlineFrom = "A", GridlineTo = "B", Elevation = new Elevation { Name = "North", Orientation = "N", Building = new Building { Name = "A", Project = project } } };
        var (a, b) = (NewProject("P-1"), NewProject("P-2"));
        var (zoneA, zoneB) = (NewZone(a), NewZone(b));
        var wbs = new ProjectWbsNode { Project = a, Code = "01", Name = "Glazing" };
        db.AddRange(zoneA, zoneB, wbs);
        await db.SaveChangesAsync();
        return (a, b, zoneA, zoneB, wbs);
    }

    /// <summary>
    /// Planned quantity 40 with actual 10 gives the 25 percent a new activity reports (10 / 40 =
    /// 0.25). A null code asks for an automatic one. Every activity runs 2 to 6 February 2026,
    /// which the date checks depend on.
    /// </summary>
    internal static FacadeActivityRequest Request(int projectId, string name, string? code = null) => new()
    {
        ProjectId = projectId, ActivityCode = code, Name = name, UnitOfMeasure = "m2", ResponsibleParty = "Site",
        PlannedStartDate = new(2026, 2, 2), PlannedFinishDate = new(2026, 2, 6), PlannedQuantity = 40, ActualQuantity = 10
    };

    [Fact]
    public async Task CreateGivesAutomaticCodesInStepsOfTenAndEnforcesProjectRules()
    {
        await using var provider = await TestDatabase.CreateServicesAsync();
        await using var scope = provider.CreateAsyncScope();
        var (a, b, zoneA, zoneB, wbs) = await SeedAsync(scope.ServiceProvider);
        var service = scope.ServiceProvider.GetRequiredService<FacadeActivityService>();

        // Project 0 means none is selected, so the preview is the placeholder "Auto". A project
        // with no activities starts at F0010.
        Assert.Equal("Auto", await service.PreviewNextActivityIdAsync(0));
        Assert.Equal("F0010", await service.PreviewNextActivityIdAsync(a.Id));
        var first = await service.CreateAsync(Request(a.Id, "Brackets") with { ZoneId = zoneA.Id, WbsNodeId = wbs.Id });
        Assert.Equal(("F0010", 25m), (first.ActivityCode, first.PercentComplete));
        await service.CreateAsync(Request(a.Id, "Manual", "F0047"));
        await service.ArchiveManyAsync([first.Id]);
        // The manual F0047 moves the next automatic code to F0050, the next step of ten above 47,
        // even with F0010 archived. Codes are per project, so B still starts at F0010.
        Assert.Equal("F0050", await service.PreviewNextActivityIdAsync(a.Id));
        Assert.Equal("F0010", await service.PreviewNextActivityIdAsync(b.Id));

        async Task Refused(FacadeActivityRequest request, string message)
            => Assert.Contains(message, (await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateAsync(request))).Message);
        // Each refusal throws InvalidOperationException whose message contains the given text.
        // None of them saves a row, as the count of 2 below shows.
        await Refused(Request(a.Id, "Clash", "F0047"), "Activity ID must be unique within the selected project.");
        await Refused(Request(a.Id, "Other zone") with { ZoneId = zoneB.Id }, "zone does not belong");
        await Refused(Request(b.Id, "Other WBS") with { WbsNodeId = wbs.Id }, "WBS node does not belong");
        await Refused(Request(a.Id, "Dates") with { PlannedFinishDate = new(2026, 1, 1) }, "Planned finish date must be on or after planned start date.");
        await Refused(Request(a.Id, " "), "The Name field is required.");

        // A blank code on update keeps the existing F0010 rather than issuing a new one. The
        // explicit PercentComplete of 60 is stored in place of the 25 the quantities would give.
        await service.UpdateAsync(Request(a.Id, "Renamed", "") with { Id = first.Id, PercentComplete = 60 });
        var stored = await scope.ServiceProvider.GetRequiredService<FacadePmDbContext>().FacadeActivities.AsNoTracking().SingleAsync(item => item.Id == first.Id);
        Assert.Equal(("F0010", "Renamed", 60m), (stored.ActivityCode, stored.Name, stored.PercentComplete));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.UpdateAsync(Request(a.Id, "Clash", "F0047") with { Id = first.Id }));
        var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
        // The two rows are the archived first activity and F0047. Archived rows are still counted,
        // and the refused creates and the failed update added nothing.
        Assert.Equal(2, await db.FacadeActivities.CountAsync());

        var other = await service.CreateAsync(Request(b.Id, "Elsewhere"));
        var manual = await db.FacadeActivities.AsNoTracking().SingleAsync(item => item.ActivityCode == "F0047");
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.MoveActivitiesToWbsAsync(b.Id, [other.Id], wbs.Id));
        var moved = await service.MoveActivitiesToWbsAsync(a.Id, [manual.Id, first.Id, other.Id], wbs.Id);
        // With project A passed, only the manual activity is moved and returned. First (archived
        // and already in that node) and other (from project B) are skipped without an error.
        Assert.Equal([manual.Id], moved.Select(item => item.Id));
        // Clearing the node of the archived first activity moves nothing.
        Assert.Empty(await service.MoveActivitiesToWbsAsync(a.Id, [first.Id], null));
        Assert.Equal(wbs.Id, (await db.FacadeActivities.AsNoTracking().SingleAsync(item => item.Id == manual.Id)).WbsNodeId);
    }

    [Fact]
    public async Task QuickAddSavesAllRowsOrNoneWithCodesInRowOrder()
    {
        await using var provider = await TestDatabase.CreateServicesAsync();
        await using var scope = provider.CreateAsyncScope();
        var (a, _, _, zoneB, _) = await SeedAsync(scope.ServiceProvider);
        var service = scope.ServiceProvider.GetRequiredService<FacadeActivityService>();
        await service.CreateAsync(Request(a.Id, "Existing", "F0120"));

        // One bad row fails the whole batch: either a zone from project B, or the code X1 twice.
        // The preview staying at F0130, next after F0120, shows neither batch saved a row.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateManyAsync([Request(a.Id, "One"), Request(a.Id, "Two") with { ZoneId = zoneB.Id }]));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateManyAsync([Request(a.Id, "One", "X1"), Request(a.Id, "Two", "X1")]));
        Assert.Equal("F0130", await service.PreviewNextActivityIdAsync(a.Id));

        var created = await service.CreateManyAsync([Request(a.Id, "One"), Request(a.Id, "Two"), Request(a.Id, "Three")]);
        // Codes are handed out in row order, ten apart. The count of 4 is the existing activity
        // plus the three new rows.
        Assert.Equal(["F0130", "F0140", "F0150"], created.Select(activity => activity.ActivityCode));
        Assert.Equal(4, await scope.ServiceProvider.GetRequiredService<FacadePmDbContext>().FacadeActivities.CountAsync());
    }

    [Fact]
    public async Task RelationshipsRefuseBadLinksAndSummariseDateChecks()
    {
        await using var provider = await TestDatabase.CreateServicesAsync();
        await using var scope = provider.CreateAsyncScope();
        var (a, b, _, _, _) = await SeedAsync(scope.ServiceProvider);
        var activities = scope.ServiceProvider.GetRequiredService<FacadeActivityService>();
        var service = scope.ServiceProvider.GetRequiredService<FacadeActivityRelationshipService>();
        var first = await activities.CreateAsync(Request(a.Id, "Brackets"));
        var second = await activities.CreateAsync(Request(a.Id, "Panels"));
        var archived = await activities.CreateAsync(Request(a.Id, "Old"));
        var other = await activities.CreateAsync(Request(b.Id, "Elsewhere"));
        await activities.ArchiveManyAsync([archived.Id]);

        ActivityRelationshipRequest Link(int predecessor, int successor, int lag = 0) => new() { ProjectId = a.Id, PredecessorActivityId = predecessor, SuccessorActivityId = successor, LagDays = lag };
        async Task Refused(ActivityRelationshipRequest request, string message)
            => Assert.Equal(message, (await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateAsync(request))).Message);
        // Messages are compared exactly: a zero predecessor id, a self-link, a successor in
        // project B, an archived successor, and a lag one day past the 3650 limit.
        await Refused(Link(0, second.Id), "Select a predecessor activity.");
        await Refused(Link(first.Id, first.Id), "An activity cannot be linked to itself.");
        await Refused(Link(first.Id, other.Id), "Both activities must belong to the same project.");
        await Refused(Link(first.Id, archived.Id), "Archived activities cannot be linked.");
        await Refused(Link(first.Id, second.Id, 3651), "Lag must be between -3650 and 3650 days.");

        // Both activities run 2 to 6 February, so FS+1 needs the successor to start on 8 February.
        await service.CreateAsync(Link(first.Id, second.Id, 1));
        var link = Assert.Single(await service.ListPredecessorsAsync(second.Id));
        // The second activity received F0020. Passing true labels the predecessor side with its
        // code, name, type and lag.
        Assert.Equal("F0010 - Brackets (FS+1d)", FacadeActivityRelationshipService.FormatRelationshipLabel(link, true));
        var summaries = await service.GetVisualSummariesAsync(a.Id);
        var check = Assert.Single(summaries[second.Id].Predecessors).DateCheck!;
        Assert.Equal((ActivityRelationshipDateCheckSeverity.Warning, new DateOnly(2026, 2, 8)), (check.Severity, check.RequiredDate));
        Assert.Equal((1, 1, "F0020"), (summaries[first.Id].SuccessorCount, summaries[first.Id].DateWarningCount, summaries[first.Id].Successors[0].ActivityCode));

        // As start-to-start with lag -5, a successor that starts on the same day as its
        // predecessor no longer breaks the link.
        await service.UpdateAsync(Link(first.Id, second.Id, -5) with { Id = link.Id, RelationshipType = ActivityRelationshipType.StartToStart });
        Assert.False((await service.GetVisualSummariesAsync(a.Id))[second.Id].HasDateCheckIssues);
        await service.DeleteAsync(link.Id);
        Assert.Empty(await service.ListAsync(a.Id));
    }

    [Fact]
    public async Task DependenciesStayWithinOneProjectAndArchive()
    {
        await using var provider = await TestDatabase.CreateServicesAsync();
        await using var scope = provider.CreateAsyncScope();
        var (a, b, _, _, _) = await SeedAsync(scope.ServiceProvider);
        var activities = scope.ServiceProvider.GetRequiredService<FacadeActivityService>();
        var service = scope.ServiceProvider.GetRequiredService<ActivityDependencyService>();
        var first = await activities.CreateAsync(Request(a.Id, "Brackets"));
        var second = await activities.CreateAsync(Request(a.Id, "Panels"));
        var other = await activities.CreateAsync(Request(b.Id, "Elsewhere"));
        // No project selected gives no options. Project A lists only its own two activities.
        Assert.Empty(await service.GetActivityOptionsByProjectAsync(0));
        Assert.Equal(2, (await service.GetActivityOptionsByProjectAsync(a.Id)).Count());

        ActivityDependency Dependency(int predecessor, int successor) => new() { ProjectId = a.Id, PredecessorActivityId = predecessor, SuccessorActivityId = successor, LagDays = 2, Notes = "crane" };
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateAsync(Dependency(first.Id, first.Id)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateAsync(Dependency(first.Id, other.Id)));
        await service.CreateAsync(Dependency(first.Id, second.Id));
        // "Panels" matches the successor's name, and the result carries its loaded Project
        // navigation.
        var stored = Assert.Single(await service.ListAsync(new ActivityDependencyFilter { ProjectId = a.Id, SearchText = "Panels" }));
        Assert.Equal("P-1", stored.Project!.ProjectNumber);

        // This update reverses the direction and sets start-to-start. It is checked only through
        // the archived list below.
        await service.UpdateAsync(new ActivityDependency { Id = stored.Id, ProjectId = a.Id, PredecessorActivityId = second.Id, SuccessorActivityId = first.Id, DependencyType = ActivityDependencyType.StartToStart });
        await service.ArchiveAsync(stored.Id);
        Assert.Empty(await service.ListAsync(new ActivityDependencyFilter()));
        // IncludeArchived brings the dependency back, and the type filter together with the
        // swapped predecessor proves the update was saved.
        var archived = Assert.Single(await service.ListAsync(new ActivityDependencyFilter { IncludeArchived = true, DependencyType = ActivityDependencyType.StartToStart }));
        Assert.Equal((second.Id, true), (archived.PredecessorActivityId, archived.IsArchived));
        // Even with a dependency between its activities, project A lists no relationships.
        Assert.Empty(await scope.ServiceProvider.GetRequiredService<FacadeActivityRelationshipService>().ListAsync(a.Id));
        // Archiving an id that does not exist throws instead of doing nothing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ArchiveAsync(999));
    }
}
