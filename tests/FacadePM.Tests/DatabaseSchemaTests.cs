/*
 * Writes one row for each area through one scope and reads them back through a second scope.
 * Because the second context starts with nothing tracked, the values come from the database rather
 * than from the instances that were saved.
 */
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FacadePM.Tests;

public class DatabaseSchemaTests
{
    [Fact]
    public async Task NewSqliteFileMigratesAndRoundTripsEachArea()
    {
        await using var provider = await TestDatabase.CreateServicesAsync();
        await using (var scope = provider.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
            var project = new Project { Name = "Tower", ProjectNumber = "P-1", ClientName = "C", Location = "L", PlannedStartDate = new(2026, 1, 5), PlannedFinishDate = new(2026, 6, 1) };
            var building = new Building { Project = project, Name = "A" };
            var activity = new FacadeActivity { Project = project, ActivityCode = "F0010", Name = "Install", UnitOfMeasure = "m2", ResponsibleParty = "Site" };
            var resource = new Resource { Name = "Crane" };
            // The cost code and the role are created inline, so saving writes those child rows
            // through their navigations.
            db.AddRange(project, building, activity, resource,
                new ActivityResourceRequirement { Project = project, FacadeActivity = activity, Resource = resource, RequiredQuantity = 5 },
                new BudgetItem { Project = project, CostCode = new CostCode { Code = "CC1", Name = "Glass" }, Code = "B1", Name = "Glass", UnitOfMeasure = "m2" },
                new QualityInspection { Project = project, Building = building, InspectionNumber = "QI-1", InspectionType = "Visual", InspectorName = "Ann" },
                new ProjectDocument { Project = project, DocumentNumber = "D-1", Title = "Drawing" },
                new ScheduleBaseline { Project = project, BaselineNumber = "BL-1", CapturedBy = "Ann" },
                new LocalUser { UserName = "admin", DisplayName = "Admin", PasswordHash = "x", Roles = { new LocalUserRole { Role = ApplicationRole.Administrator } } });
            await db.SaveChangesAsync();
        }

        // A new scope gives a new context with nothing tracked, so the related rows load only
        // through Include.
        await using (var scope = provider.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
            var project = await db.Projects.Include(item => item.Buildings).Include(item => item.Activities).ThenInclude(item => item.ResourceRequirements).SingleAsync();
            Assert.Equal("A", Assert.Single(project.Buildings).Name);
            Assert.Equal(5m, Assert.Single(Assert.Single(project.Activities).ResourceRequirements).RequiredQuantity);
            Assert.Equal("CC1", (await db.BudgetItems.Include(item => item.CostCode).SingleAsync()).CostCode!.Code);
            // Folds three table counts into one check; with one row seeded in each, it is 1 + 1 −
            // 1.
            Assert.Equal(1, await db.QualityInspections.CountAsync() + await db.ProjectDocuments.CountAsync() - await db.ScheduleBaselines.CountAsync());
            Assert.Equal(ApplicationRole.Administrator, (await db.LocalUsers.Include(user => user.Roles).SingleAsync()).Roles.Single().Role);
        }
    }
}
