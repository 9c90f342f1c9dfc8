/*
 * Builds one connected set of demo entities in memory and writes it to the database in a single
 * save. The project, building, elevation, zone, WBS node and activities refer to each other
 * through navigation properties rather than key values. The activities share one local factory
 * that derives their planned dates from a common start date. Two finish-to-start links chain the
 * activities in code order, and the two resources stand alone.
 */
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Infrastructure;

/// <summary>
/// Demo data for development: one project with its site structure, a WBS, a short activity chain
/// and a few resources. Does nothing when any project exists, so it can run on every start.
/// </summary>
public static class DevelopmentSeeder
{
    public static async Task SeedDemoDataAsync(FacadePmDbContext context)
    {
        if (await context.Projects.AnyAsync())
            return;

        // The start date is two weeks before today, so the 14-day design activity ends yesterday
        // and fabrication begins today, matching their Complete and InProgress statuses.
        var start = DateOnly.FromDateTime(DateTime.Today).AddDays(-14);
        var project = new Project
        {
            ProjectNumber = "FPM-DEMO-001",
            Name = "Harbour Tower facade",
            ClientName = "Harbour Developments",
            Location = "Waterfront",
            PlannedStartDate = start,
            PlannedFinishDate = start.AddDays(120),
            Status = ProjectStatus.Active
        };
        var building = new Building { Project = project, Name = "Tower A" };
        var elevation = new Elevation { Building = building, Name = "North elevation", Orientation = "North" };
        var zone = new Zone { Elevation = elevation, Name = "Levels 1-5", LevelFrom = "L1", LevelTo = "L5", GridlineFrom = "A", GridlineTo = "F" };
        var wbs = new ProjectWbsNode { Project = project, Code = "1", Name = "Curtain wall", CreatedUtc = DateTime.UtcNow };

        // Finish dates are inclusive, start + offset + days - 1. For example, design at offset 0
        // for 14 days finishes on start+13, and installation at offset 44 for 40 days finishes on
        // start+83.
        FacadeActivity Activity(string code, string name, ActivityType type, int offset, int days, ActivityStatus status) => new()
        {
            Project = project, Zone = zone, WbsNode = wbs, ActivityCode = code, Name = name, ActivityType = type,
            UnitOfMeasure = "m2", ResponsibleParty = "Facade contractor", PlannedStartDate = start.AddDays(offset),
            PlannedFinishDate = start.AddDays(offset + days - 1), PlannedDurationDays = days, PlannedQuantity = 500, Status = status
        };
        var design = Activity("F0010", "Shop drawings", ActivityType.Design, 0, 14, ActivityStatus.Complete);
        var fabrication = Activity("F0020", "Unit fabrication", ActivityType.Fabrication, 14, 30, ActivityStatus.InProgress);
        var installation = Activity("F0030", "Unit installation", ActivityType.Installation, 44, 40, ActivityStatus.NotStarted);
        // The actual quantity is set to the full 500 m2 before the recalculation, so percent
        // complete is derived from it.
        design.ActualQuantity = 500;
        design.RecalculatePercentComplete();

        // Adding every linked entity to the same context lets EF Core fill in the foreign keys
        // from the navigations.
        context.AddRange(project, building, elevation, zone, wbs, design, fabrication, installation,
            new FacadeActivityRelationship { Project = project, PredecessorActivity = design, SuccessorActivity = fabrication, RelationshipType = ActivityRelationshipType.FinishToStart, CreatedUtc = DateTime.UtcNow },
            new FacadeActivityRelationship { Project = project, PredecessorActivity = fabrication, SuccessorActivity = installation, RelationshipType = ActivityRelationshipType.FinishToStart, CreatedUtc = DateTime.UtcNow },
            new Resource { ResourceCode = "R-001", Name = "Installation crew", ResourceType = ResourceType.Labour, ResourceKind = ResourceKind.Crew, UnitOfMeasure = "day", DefaultAvailabilityPerDay = 1, CostRate = 1800, CostRateUnit = "day" },
            new Resource { ResourceCode = "R-002", Name = "Mobile crane", ResourceType = ResourceType.Equipment, UnitOfMeasure = "day", DefaultAvailabilityPerDay = 1, CostRate = 950, CostRateUnit = "day" });
        // Everything is written in one call.
        await context.SaveChangesAsync();
    }
}
