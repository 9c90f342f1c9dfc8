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
        var db = services.GetRequiredService<FacadePmDbContext>();
        Project NewProject(string number) => new() { Name = "Tower " + number, ProjectNumber = number, ClientName = "C", Location = "L", PlannedStartDate = new(2026, 1, 5), PlannedFinishDate = new(2026, 6, 1) };
        Zone NewZone(Project project) => new() { Name = "Z " + project.ProjectNumber, LevelFrom = "1", LevelTo = "2", GridlineFrom = "A", GridlineTo = "B", Elevation = new Elevation { Name = "North", Orientation = "N", Building = new Building { Name = "A", Project = project } } };
        var (a, b) = (NewProject("P-1"), NewProject("P-2"));
        var (zoneA, zoneB) = (NewZone(a), NewZone(b));
        var wbs = new ProjectWbsNode { Project = a, Code = "01", Name = "Glazing" };
        db.AddRange(zoneA, zoneB, wbs);
        await db.SaveChangesAsync();
        return (a, b, zoneA, zoneB, wbs);
    }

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

        Assert.Equal("Auto", await service.PreviewNextActivityIdAsync(0));
        Assert.Equal("F0010", await service.PreviewNextActivityIdAsync(a.Id));
        var first = await service.CreateAsync(Request(a.Id, "Brackets") with { ZoneId = zoneA.Id, WbsNodeId = wbs.Id });
        Assert.Equal(("F0010", 25m), (first.ActivityCode, first.PercentComplete));
        await service.CreateAsync(Request(a.Id, "Manual", "F0047"));
        await service.ArchiveManyAsync([first.Id]);
        Assert.Equal("F0050", await service.PreviewNextActivityIdAsync(a.Id));
        Assert.Equal("F0010", await service.PreviewNextActivityIdAsync(b.Id));

        async Task Refused(FacadeActivityRequest request, string message)
            => Assert.Contains(message, (await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateAsync(request))).Message);
        await Refused(Request(a.Id, "Clash", "F0047"), "Activity ID must be unique within the selected project.");
        await Refused(Request(a.Id, "Other zone") with { ZoneId = zoneB.Id }, "zone does not belong");
        await Refused(Request(b.Id, "Other WBS") with { WbsNodeId = wbs.Id }, "WBS node does not belong");
        await Refused(Request(a.Id, "Dates") with { PlannedFinishDate = new(2026, 1, 1) }, "Planned finish date must be on or after planned start date.");
        await Refused(Request(a.Id, " "), "The Name field is required.");

        await service.UpdateAsync(Request(a.Id, "Renamed", "") with { Id = first.Id, PercentComplete = 60 });
        var stored = await scope.ServiceProvider.GetRequiredService<FacadePmDbContext>().FacadeActivities.AsNoTracking().SingleAsync(item => item.Id == first.Id);
        Assert.Equal(("F0010", "Renamed", 60m), (stored.ActivityCode, stored.Name, stored.PercentComplete));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.UpdateAsync(Request(a.Id, "Clash", "F0047") with { Id = first.Id }));
        var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
        Assert.Equal(2, await db.FacadeActivities.CountAsync());
    }
}
