/*
 * Tests the resource module against a test database. Each test builds a small set of projects,
 * activities and resources, plus the allocations, bookings, exceptions or requirements it needs,
 * and saves them through the DbContext. It then resolves one service from the same scope and
 * checks exact codes, totals, labels and warnings. The services covered are resource management,
 * demand, capacity planning, assignment, operations and the resource-aware planning review, and
 * one test also renders the demand page with bUnit. The fixed Monday keeps week and month labels
 * predictable, while Today drives the checks that compare against the current date.
 */
using System.Globalization;
using Bunit;
using FacadePM.Application.Resources;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using FacadePM.Web.Components.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace FacadePM.Tests;

/// <summary>
/// Each test opens its own database through TestDatabase, so no data is shared between tests.
/// </summary>
public class ResourcesTests
{
    /// <summary>
    /// 2 June 2025 is a Monday, so weekly periods that start on a Monday begin exactly here; labels
    /// such as "Week of 2025-06-02" depend on this.
    /// </summary>
    private static readonly DateOnly Monday = new(2025, 6, 2);
    /// <summary>
    /// Taken from the clock, so expiry and due-date checks stay relative to the day the tests run
    /// instead of going stale.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Fills every field the project needs, with a 30-day planned window that starts on Monday and
    /// a schedule data date of Monday.
    /// </summary>
    private static Project NewProject(string number) => new()
    {
        Name = "Tower " + number, ProjectNumber = number, ClientName = "C", Location = "L",
        PlannedStartDate = Monday, PlannedFinishDate = Monday.AddDays(30), ScheduleDataDate = Monday
    };

    /// <summary>
    /// Builds an unsaved activity that holds a reference to its project, so saving the activity
    /// also inserts the project.
    /// </summary>
    private static FacadeActivity NewActivity(Project project, string code, DateOnly start, DateOnly finish) => new()
    {
        Project = project, ActivityCode = code, Name = "Work " + code, UnitOfMeasure = "m2", ResponsibleParty = "Site",
        PlannedStartDate = start, PlannedFinishDate = finish
    };

    /// <summary>
    /// Capacity tracking is switched on only when a capacity is passed, which keeps the flag and
    /// StandardCapacityPerDay consistent; the default unit is hours.
    /// </summary>
    private static Resource NewResource(string code, ResourceType type, ResourceKind kind, string unit = "h", decimal? capacity = null) => new()
    {
        ResourceCode = code, Name = code + " name", ResourceType = type, ResourceKind = kind, UnitOfMeasure = unit, CostRateUnit = "per " + unit,
        IsCapacityTracked = capacity.HasValue, StandardCapacityPerDay = capacity
    };

    /// <summary>
    /// Builds an allocation that links an activity and a resource through navigation properties.
    /// Adding only the allocation to the context therefore inserts the whole graph, as EF Core does
    /// for new entities it can reach.
    /// </summary>
    private static ResourceAllocation Allocate(FacadeActivity activity, Resource resource, decimal quantity, DateOnly start, DateOnly finish) => new()
    {
        FacadeActivity = activity, Resource = resource, PlannedQuantity = quantity, PlannedStartDate = start, PlannedFinishDate = finish
    };

    /// <summary>
    /// Returns the provider and the scope so the caller can dispose them. The callers declare the
    /// provider first, so the scope is disposed before the provider that created it.
    /// </summary>
    private static async Task<(ServiceProvider Provider, AsyncServiceScope Scope, FacadePmDbContext Db)> OpenAsync()
    {
        var provider = await TestDatabase.CreateServicesAsync();
        var scope = provider.CreateAsyncScope();
        return (provider, scope, scope.ServiceProvider.GetRequiredService<FacadePmDbContext>());
    }

    /// <summary>
    /// Covers validation on create, automatic code assignment, ordering of the register, and the
    /// rule that a failed update leaves the stored row unchanged.
    /// </summary>
    [Fact]
    public async Task CreateGivesAutomaticCodesListsErrorsAndEditSaves()
    {
        await using var provider = await TestDatabase.CreateServicesAsync();
        await using var scope = provider.CreateAsyncScope();
        var service = scope.ServiceProvider.GetRequiredService<ResourceManagementService>();

        // Has no Name and no capacity, so the two validation rules can be tripped one at a time:
        // first the missing name alone, then the missing capacity once a name is set.
        var resource = new Resource { UnitOfMeasure = "h", CostRateUnit = "per h", IsCapacityTracked = true };
        var failed = await service.CreateResourceAsync(resource);
        Assert.False(failed.Succeeded);
        Assert.Contains("Name", Assert.Single(failed.Errors));
        resource.Name = "Glazier";
        Assert.Equal(["Standard capacity/day is required when capacity tracking is enabled."], (await service.CreateResourceAsync(resource)).Errors);

        resource.StandardCapacityPerDay = 8;
        var first = await service.CreateResourceAsync(resource);
        // Sets no ResourceType or code. The expected LAB-0002 shows the service numbers it in the
        // same LAB sequence as the Glazier.
        var second = await service.CreateResourceAsync(new Resource { Name = "Fixer", UnitOfMeasure = "h", CostRateUnit = "per h" });
        // The surrounding spaces in " CR-1 " are trimmed, and a code the caller supplies is kept
        // rather than replaced by an automatic one.
        var crane = await service.CreateResourceAsync(new Resource { ResourceCode = " CR-1 ", Name = "Crane", ResourceType = ResourceType.Equipment, UnitOfMeasure = "day", CostRateUnit = "per day" });
        Assert.True(first.Succeeded && second.Succeeded && crane.Succeeded);
        // A default search lists rows by code, so "CR-1" sorts ahead of the LAB codes.
        Assert.Equal(["CR-1", "LAB-0001", "LAB-0002"], (await service.SearchAsync(new())).Select(row => row.ResourceCode));

        var edited = (await service.GetResourceAsync(second.ResourceId))!;
        // Blanking the code makes the update assign a new automatic code. The expected LAB-0003
        // shows the sequence moves on instead of giving back LAB-0002.
        edited.ResourceCode = "";
        edited.Name = "Fixer two";
        Assert.True((await service.UpdateResourceAsync(edited)).Succeeded);
        edited.IsCapacityTracked = true;
        Assert.False((await service.UpdateResourceAsync(edited)).Succeeded);
        var saved = (await service.GetResourceAsync(second.ResourceId))!;
        Assert.Equal(("LAB-0003", "Fixer two", false), (saved.ResourceCode, saved.Name, saved.IsCapacityTracked));
    }

    [Fact]
    public async Task RegisterFiltersCompliancePillsAndArchive()
    {
        // Local discards are used so the tuple members are disposed in reverse order: the scope
        // first, then the provider.
        var (provider, scope, db) = await OpenAsync();
        await using var _ = provider;
        await using var __ = scope;
        var glazier = NewResource("GLZ", ResourceType.Labour, ResourceKind.Person, capacity: 8);
        // Competency dates test the compliance windows: one expired yesterday, one expires in 30
        // days and counts as expiring, one expires in 31 days and does not count.
        glazier.Competencies.Add(new ResourceCompetency { Name = "Height", CompetencyType = "Ticket", ExpiryDate = Today.AddDays(-1) });
        glazier.Competencies.Add(new ResourceCompetency { Name = "First aid", CompetencyType = "Ticket", ExpiryDate = Today.AddDays(30) });
        glazier.Competencies.Add(new ResourceCompetency { Name = "Induction", CompetencyType = "Ticket", ExpiryDate = Today.AddDays(31) });
        var crane = NewResource("CRN", ResourceType.Equipment, ResourceKind.EquipmentAsset, "day");
        crane.EquipmentProfile = new ResourceEquipmentProfile { OperationalStatus = ResourceEquipmentOperationalStatus.OutOfService };
        var hoist = NewResource("HST", ResourceType.Equipment, ResourceKind.EquipmentAsset, "day");
        hoist.EquipmentProfile = new ResourceEquipmentProfile { NextServiceDate = Today.AddDays(1), NextInspectionDate = Today };
        var lift = NewResource("LFT", ResourceType.Equipment, ResourceKind.EquipmentAsset, "day");
        lift.EquipmentProfile = new ResourceEquipmentProfile { NextServiceDate = Today.AddDays(1) };
        var idle = NewResource("IDL", ResourceType.Labour, ResourceKind.Person);
        idle.IsActive = false;
        var old = NewResource("OLD", ResourceType.Labour, ResourceKind.Person);
        old.IsArchived = true;
        db.AddRange(glazier, crane, hoist, lift, idle, old);
        await db.SaveChangesAsync();
        var service = scope.ServiceProvider.GetRequiredService<ResourceManagementService>();
        // Joins the returned codes into one string, so each assertion checks both which rows are
        // included and the order they come back in.
        async Task<string> Codes(ResourceManagementFilter filter) => string.Join(",", (await service.SearchAsync(filter)).Select(row => row.ResourceCode));

        // The default filter hides the archived OLD row but keeps the inactive IDL row.
        Assert.Equal("CRN,GLZ,HST,IDL,LFT", await Codes(new()));
        Assert.Equal("CRN,GLZ,HST,IDL,LFT,OLD", await Codes(new() { ShowArchived = true }));
        // Three resources carry warnings: CRN is out of service, GLZ has an expired competency,
        // and HST is due for inspection. LFT, with nothing due until tomorrow, is not listed.
        Assert.Equal("CRN,GLZ,HST", await Codes(new() { ComplianceWarningsOnly = true }));
        Assert.Equal("CRN,HST,LFT", await Codes(new() { ResourceType = ResourceType.Equipment }));
        Assert.Equal("GLZ,IDL", await Codes(new() { ResourceKind = ResourceKind.Person }));
        Assert.Equal("CRN,GLZ,HST,LFT", await Codes(new() { ActiveOnly = true }));
        Assert.Equal("GLZ", await Codes(new() { CapacityTrackedOnly = true }));
        // Every name ends in " name", so only the "crn" part narrows the result; the match ignores
        // case.
        Assert.Equal("CRN", await Codes(new() { SearchText = "crn NAME" }));

        var rows = (await service.SearchAsync(new())).ToDictionary(row => row.ResourceCode);
        // Of GLZ's three competencies, one counts as expired and one as expiring; the 31-day one
        // is outside the window.
        Assert.Equal((1, 1), (rows["GLZ"].ExpiredCompetencyCount, rows["GLZ"].ExpiringCompetencyCount));
        Assert.True(rows["CRN"].HasOutOfServiceEquipment && !rows["CRN"].HasEquipmentDue);
        Assert.True(rows["HST"].HasEquipmentDue && !rows["LFT"].HasEquipmentDue);

        // Archiving GLZ removes it from the default list, the same way OLD is hidden.
        await service.ArchiveAsync(glazier.Id);
        Assert.Equal("CRN,HST,IDL,LFT", await Codes(new()));
    }

    /// <summary>
    /// Checks that demand is spread evenly across the days of each allocation, then bucketed by
    /// day, week or month.
    /// </summary>
    [Fact]
    public async Task DemandSpreadsEachAllocationEvenlyOverItsDates()
    {
        var (provider, scope, db) = await OpenAsync();
        await using var _ = provider;
        await using var __ = scope;
        var project = NewProject("P1");
        var wall = NewActivity(project, "A1", Monday, Monday.AddDays(4));
        var roof = NewActivity(project, "A2", Monday, Monday.AddDays(4));
        var glazier = NewResource("GLZ", ResourceType.Labour, ResourceKind.Person);
        var crane = NewResource("CRN", ResourceType.Equipment, ResourceKind.EquipmentAsset, "day");
        // This cancelled 50-unit crane allocation is in the data to show that cancelled rows add
        // nothing to demand or to the allocation counts.
        var cancelled = Allocate(wall, crane, 50, Monday, Monday);
        cancelled.AssignmentStatus = ResourceAssignmentStatus.Cancelled;
        db.AddRange(Allocate(wall, glazier, 10, Monday, Monday.AddDays(4)), Allocate(wall, crane, 1, Monday.AddDays(1), Monday.AddDays(1)), cancelled, roof);
        await db.SaveChangesAsync();
        var service = scope.ServiceProvider.GetRequiredService<ResourceDemandService>();

        // Ten glazier hours over five days gives 2 per day. The crane's single unit falls on
        // Tuesday, so the three-day window gives labour 2,2,2 and equipment 0,1,0.
        var daily = await service.GetSummaryAsync(new() { ProjectId = project.Id, DateFrom = Monday, DateTo = Monday.AddDays(2), PeriodType = ResourceDemandPeriodType.Daily });
        Assert.Equal([2m, 2m, 2m], daily.Periods.Select(row => row.LabourDemand));
        Assert.Equal([0m, 1m, 0m], daily.Periods.Select(row => row.EquipmentDemand));
        // The total of 7 is 2+2+2 of labour plus 1 of equipment inside the window. The count of 2
        // leaves out the cancelled allocation.
        Assert.Equal((7m, 2, 1, 1), (daily.TotalPlannedDemand, daily.TotalAllocationCount, daily.LabourAllocationCount, daily.EquipmentAllocationCount));
        // All three days tie at 2, and the first day, Monday, is reported as the peak.
        Assert.Equal(("2025-06-02", 2m), (daily.PeakLabourDemandPeriod, daily.PeakLabourDemandValue));
        // The wall activity has allocations and the roof has none, which gives one of each.
        Assert.Equal((1, 1), (daily.ActivitiesWithResourceAllocations, daily.ActivitiesWithoutResourceAllocations));
        Assert.Equal(2, daily.Rows.Count);

        // No PeriodType is set and the labels come out weekly. A Sunday start rolls back to the
        // Monday of that week, 26 May, and the range reaches the week of 9 June; no ProjectId is
        // set, so every project is included.
        var weekly = await service.GetSummaryAsync(new() { DateFrom = Monday.AddDays(-1), DateTo = Monday.AddDays(8), ResourceType = ResourceType.Labour });
        Assert.Equal(["Week of 2025-05-26", "Week of 2025-06-02", "Week of 2025-06-09"], weekly.Periods.Select(row => row.PeriodLabel));
        Assert.Equal([0m, 10m, 0m], weekly.Periods.Select(row => row.LabourDemand));
        // The window runs 40 days from 2 June, so it crosses into July and gives two month labels.
        // The search "crn" keeps only the crane's row.
        var monthly = await service.GetSummaryAsync(new() { DateFrom = Monday, DateTo = Monday.AddDays(40), PeriodType = ResourceDemandPeriodType.Monthly, Search = "crn" });
        Assert.Equal(["Jun 2025", "Jul 2025"], monthly.Periods.Select(row => row.PeriodLabel));
        Assert.Equal("CRN name", Assert.Single(monthly.Rows).ResourceName);

        // A range whose end comes before its start is rejected with InvalidOperationException, not
        // answered with an empty summary.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GetSummaryAsync(new() { DateFrom = Monday, DateTo = Monday.AddDays(-1) }));

        // The page's weekly histogram (from today): 2 against a peak of 3 is a 66.67% bar, valid CSS under a comma decimal separator.
        db.AddRange(Allocate(roof, glazier, 3, Today, Today), Allocate(roof, glazier, 2, Today.AddDays(14), Today.AddDays(14)));
        await db.SaveChangesAsync();
        // Under de-DE the decimal separator is a comma. The bar width must still be written with a
        // dot to be valid CSS.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        using var context = new BunitContext();
        // Services that bUnit does not register itself are resolved from the test scope, so the
        // page reads the same database the test just filled.
        context.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        var page = context.Render<ResourceDemand>();
        // WaitForAssertion retries the check until it passes, giving the page time to finish
        // loading its data before the bars are inspected.
        page.WaitForAssertion(() => Assert.Contains("width:66.67%", page.FindAll(".histogram-bar").Select(bar => bar.GetAttribute("style"))));
    }

    /// <summary>
    /// Checks daily capacity against availability exceptions for a capacity-tracked resource, and
    /// shows how an untracked resource is handled.
    /// </summary>
    [Fact]
    public async Task CapacityFollowsAvailabilityExceptionsDayByDay()
    {
        var (provider, scope, db) = await OpenAsync();
        await using var _ = provider;
        await using var __ = scope;
        var project = NewProject("P1");
        var wall = NewActivity(project, "A1", Monday, Monday.AddDays(4));
        var installer = NewResource("INS", ResourceType.Labour, ResourceKind.Person, capacity: 8);
        var helper = NewResource("HLP", ResourceType.Labour, ResourceKind.Person, "day");
        // The installer's 40 hours over five days is 8 per day, equal to its standard capacity of
        // 8. Any variance then comes only from the exceptions.
        db.AddRange(Allocate(wall, installer, 40, Monday, Monday.AddDays(4)), Allocate(wall, helper, 5, Monday, Monday.AddDays(4)),
            new ResourceAvailabilityException { Resource = installer, ExceptionType = ResourceAvailabilityExceptionType.ReducedCapacity, StartDate = Monday.AddDays(1), FinishDate = Monday.AddDays(1), CapacityPerDay = 4 },
            new ResourceAvailabilityException { Resource = installer, ExceptionType = ResourceAvailabilityExceptionType.Unavailable, StartDate = Monday.AddDays(2), FinishDate = Monday.AddDays(2) },
            new ResourceAvailabilityException { Resource = installer, ExceptionType = ResourceAvailabilityExceptionType.AdditionalCapacity, StartDate = Monday.AddDays(3), FinishDate = Monday.AddDays(3), CapacityPerDay = 2 });
        await db.SaveChangesAsync();
        var service = scope.ServiceProvider.GetRequiredService<ResourcePlanningService>();

        // Capacity by day: Monday 8, Tuesday reduced to 4, Wednesday unavailable so 0, Thursday 8
        // plus 2 extra so 10, Friday 8. Variance is capacity minus the demand of 8: 0, -4, -8, 2,
        // 0.
        var summary = await service.GetSummaryAsync(new() { ProjectId = project.Id, DateFrom = Monday, DateTo = Monday.AddDays(4), PeriodType = ResourceDemandPeriodType.Daily });
        var hours = summary.Periods.Where(row => row.UnitOfMeasure == "h").ToList();
        Assert.Equal([8m, 4m, 0m, 10m, 8m], hours.Select(row => row.AvailableCapacity));
        Assert.Equal([0m, -4m, -8m, 2m, 0m], hours.Select(row => row.Variance));
        // Only the days with negative variance are flagged as overloaded.
        Assert.Equal([false, true, true, false, false], hours.Select(row => row.IsOverloaded));
        // The unavailable Wednesday still has 8 hours booked, which counts as one conflict. The
        // reduced Tuesday counts as an overload, not a conflict.
        Assert.Equal([0, 0, 1, 0, 0], hours.Select(row => row.UnavailableConflictCount));
        // Monday's utilisation is 8 hours of demand over 8 hours of capacity, which is 100.
        Assert.Equal(100m, hours[0].UtilisationPercent);
        var days = summary.Periods.Where(row => row.UnitOfMeasure == "day").ToList();
        // The helper is measured in days and has no tracked capacity. Its 5 days over five days is
        // 1 per day against 0 capacity, yet it is never flagged as overloaded.
        Assert.All(days, row => Assert.Equal((1m, 0m, false), (row.PlannedDemand, row.AvailableCapacity, row.IsOverloaded)));
        Assert.Equal(1, Assert.Single(summary.Activities).WarningCount);
    }

    /// <summary>
    /// Checks that allocations on different activities add up against one resource's capacity, and
    /// that a requirement with nobody assigned counts as unfilled demand.
    /// </summary>
    [Fact]
    public async Task OverAllocationAcrossActivitiesIsFlaggedAndUnfilledDemandCounted()
    {
        var (provider, scope, db) = await OpenAsync();
        await using var _ = provider;
        await using var __ = scope;
        var project = NewProject("P1");
        var wall = NewActivity(project, "A1", Monday, Monday.AddDays(1));
        var roof = NewActivity(project, "A2", Monday, Monday.AddDays(1));
        var installer = NewResource("INS", ResourceType.Labour, ResourceKind.Person, capacity: 8);
        var role = NewResource("ROLE", ResourceType.Labour, ResourceKind.Role);
        // Two allocations of 16 hours over the same two days give the installer 16 hours a day
        // against a capacity of 8. The role requirement of 6 has no allocation, so all of it is
        // unfilled.
        db.AddRange(Allocate(wall, installer, 16, Monday, Monday.AddDays(1)), Allocate(roof, installer, 16, Monday, Monday.AddDays(1)),
            new ActivityResourceRequirement { Project = project, FacadeActivity = wall, Resource = role, RequiredQuantity = 6, PlannedStartDate = Monday, PlannedFinishDate = Monday.AddDays(1) });
        await db.SaveChangesAsync();
        var service = scope.ServiceProvider.GetRequiredService<ResourcePlanningService>();

        // No PeriodType is set and the window is one Monday-to-Sunday week, so a single period
        // comes back.
        var summary = await service.GetSummaryAsync(new() { ProjectId = project.Id, DateFrom = Monday, DateTo = Monday.AddDays(6) });
        var week = Assert.Single(summary.Periods);
        // Demand of 38 is the 32 allocated hours plus the 6 unfilled. Capacity of 56 is 8 hours on
        // each of 7 days. Utilisation is 32/56 = 57.14, using allocated hours only. The week is
        // still flagged overloaded even though 32 is under 56.
        Assert.Equal((38m, 56m, 6m, 57.14m, true), (week.PlannedDemand, week.AvailableCapacity, week.UnfilledDemand, week.UtilisationPercent, week.IsOverloaded));
        var columns = summary.Activities.ToDictionary(row => row.ActivityId);
        // The wall activity shows the role requirement and the installer assignment as "name
        // quantity unit" strings, and gets two warnings.
        Assert.Equal(("ROLE name 6 h", "INS name 16 h", 6m, 2), (columns[wall.Id].RequiredResources, columns[wall.Id].AssignedResources, columns[wall.Id].UnfilledDemand, columns[wall.Id].WarningCount));
        Assert.Equal(1, columns[roof.Id].WarningCount);

        var panel = (await service.GetActivityPanelAsync(project.Id, wall.Id))!;
        Assert.Equal(2, panel.DailyPeriods.Count);
        var installerRow = panel.Resources.Single(row => row.ResourceCode == "INS");
        // Each of the two days has 16 hours booked across both activities against 8 available,
        // which gives the count of 2 days in the message.
        Assert.Equal((16m, 0m, "Over capacity on 2 day(s)"), (installerRow.PlannedDemand, installerRow.AvailableCapacity, installerRow.WarningSummary));
        Assert.Equal("Unfilled demand", panel.Resources.Single(row => row.ResourceCode == "ROLE").WarningSummary);
        // An activity looked up under the wrong project returns null rather than throwing.
        Assert.Null(await service.GetActivityPanelAsync(project.Id + 1, wall.Id));
    }

    /// <summary>
    /// Covers the rules for creating demands and assignments, and the totals on the assignment
    /// panel.
    /// </summary>
    [Fact]
    public async Task DemandsAndAssignmentsAreCheckedAndTotalledOnThePanel()
    {
        var (provider, scope, db) = await OpenAsync();
        await using var _ = provider;
        await using var __ = scope;
        var project = NewProject("P1");
        var wall = NewActivity(project, "A1", Monday, Monday.AddDays(4));
        var role = NewResource("ROLE", ResourceType.Labour, ResourceKind.Role);
        var ann = NewResource("ANN", ResourceType.Labour, ResourceKind.Person);
        var bob = NewResource("BOB", ResourceType.Labour, ResourceKind.Person, "day");
        var gone = NewResource("GONE", ResourceType.Labour, ResourceKind.Person);
        gone.IsActive = false;
        db.AddRange(wall, role, ann, bob, gone);
        await db.SaveChangesAsync();
        var service = scope.ServiceProvider.GetRequiredService<ActivityResourceAssignmentService>();

        // Only the Role resource is offered when raising a labour demand; the Person resources are
        // not listed.
        Assert.Equal(["ROLE - ROLE name"], (await service.SearchRequirementResourcesAsync(null, ResourceType.Labour, null)).Select(row => row.Label));
        // Three of the four resources come back. GONE is inactive and is left out.
        Assert.Equal(3, (await service.SearchResourcesAsync(null)).Count);
        ActivityResourceRequirement Demand(Resource resource, int projectId) => new()
        {
            ProjectId = projectId, FacadeActivityId = wall.Id, ResourceId = resource.Id, RequiredQuantity = 16, UnitsPerDay = 4, PlannedStartDate = Monday, PlannedFinishDate = Monday.AddDays(3)
        };
        // A demand raised against a Person resource is rejected.
        Assert.False((await service.CreateRequirementAsync(Demand(ann, project.Id))).Succeeded);
        // The activity must belong to the given project, so the same demand under project.Id + 1
        // fails with this message.
        Assert.Equal(["The activity was not found in the selected project."], (await service.CreateRequirementAsync(Demand(role, project.Id + 1))).Errors);
        var demandId = (await service.CreateRequirementAsync(Demand(role, project.Id))).Id!.Value;
        // BOB is left out, and the only difference between BOB and ANN is BOB's unit of days. GONE
        // is inactive, and the role itself is not offered to fill its own demand.
        Assert.Equal(["ANN - ANN name"], (await service.SearchAssignmentResourcesAsync(demandId, null)).Select(row => row.Label));

        ResourceAllocation Assignment(Resource resource, int? requirementId, decimal planned, decimal actual = 0) => new()
        {
            FacadeActivityId = wall.Id, ResourceId = resource.Id, ActivityResourceRequirementId = requirementId, PlannedQuantity = planned, ActualQuantity = actual,
            PlannedStartDate = Monday, PlannedFinishDate = Monday.AddDays(1)
        };
        // BOB's unit of days differs from the hours of the role demand, so linking BOB to that
        // demand fails with a single error.
        Assert.Contains("match the demand", Assert.Single((await service.AssignResourceAsync(Assignment(bob, demandId, 8))).Errors));
        Assert.Equal(["Select an active resource."], (await service.AssignResourceAsync(Assignment(gone, null, 8))).Errors);
        var noActivity = Assignment(ann, null, 1);
        noActivity.FacadeActivityId = 0;
        Assert.Equal(["Select an activity."], (await service.AssignResourceAsync(noActivity)).Errors);
        Assert.True((await service.AssignResourceAsync(Assignment(ann, demandId, 10))).Succeeded);
        var overrun = Assignment(ann, null, 3, 5);
        // Actual use of 5 is above the planned 3. The remaining quantity is held at 0 rather than
        // going negative.
        Assert.True((await service.AssignResourceAsync(overrun)).Succeeded);
        Assert.Equal(0m, overrun.RemainingQuantity);

        var panel = (await service.GetPanelAsync(project.Id, wall.Id))!;
        // Required 16 minus the 10 linked to the demand leaves 6. The overrun assignment has no
        // demand link, so its 3 is not counted as assigned, although both assignments are listed.
        Assert.Equal((16m, 10m, 6m, 2), (panel.RequiredQuantity, panel.AssignedQuantity, panel.RemainingQuantity, panel.Assignments.Count));
        Assert.Single(Assert.Single(panel.Requirements).Assignments);

        // Archiving the demand removes it from the panel and clears the demand link on its
        // assignments. The assignments themselves stay on the panel.
        await service.ArchiveRequirementAsync(demandId);
        panel = (await service.GetPanelAsync(project.Id, wall.Id))!;
        Assert.Empty(panel.Requirements);
        Assert.All(panel.Assignments, row => Assert.Null(row.ActivityResourceRequirementId));
    }

    /// <summary>
    /// Covers booking warnings, the cost forecast, expansion of crew members into component demand,
    /// and recorded usage on the operations board.
    /// </summary>
    [Fact]
    public async Task OperationsBoardShowsWarningsForecastCrewAndUsage()
    {
        var (provider, scope, db) = await OpenAsync();
        await using var _ = provider;
        await using var __ = scope;
        var project = NewProject("P1");
        var wall = NewActivity(project, "A1", Monday, Monday.AddDays(4));
        var roof = NewActivity(project, "A2", Monday, Monday.AddDays(4));
        var crane = NewResource("CRN", ResourceType.Equipment, ResourceKind.EquipmentAsset, "day");
        crane.CostRate = 100;
        crane.EquipmentProfile = new ResourceEquipmentProfile { OperationalStatus = ResourceEquipmentOperationalStatus.OutOfService };
        // A rate row effective from 2020 sets a current rate of 120, which replaces the flat
        // CostRate of 100 in the forecast.
        crane.Rates.Add(new ResourceRate { EffectiveFrom = new(2020, 1, 1), Rate = 120 });
        var rigger = NewResource("RIG", ResourceType.Labour, ResourceKind.Person);
        rigger.Competencies.Add(new ResourceCompetency { Name = "Rigging", CompetencyType = "Ticket", ExpiryDate = Monday.AddDays(1) });
        var crew = NewResource("CRW", ResourceType.Labour, ResourceKind.Crew, "day");
        var glazier = NewResource("GLZ", ResourceType.Labour, ResourceKind.Person, "day");
        ResourceOperationalBooking Booking(FacadeActivity activity, Resource resource, ResourceBookingStatus status, int from, int to) => new()
        {
            Project = project, FacadeActivity = activity, Resource = resource, BookingStatus = status, BookingStartDate = Monday.AddDays(from), BookingFinishDate = Monday.AddDays(to)
        };
        // The crane's confirmed booking runs Monday to Wednesday and its tentative booking runs
        // Wednesday to Friday, so the two overlap on Wednesday. The rigger's booking is only
        // requested.
        db.AddRange(Booking(wall, crane, ResourceBookingStatus.Confirmed, 0, 2), Booking(roof, crane, ResourceBookingStatus.Tentative, 2, 4),
            Booking(wall, rigger, ResourceBookingStatus.Requested, 0, 4),
            Allocate(wall, crane, 3, Monday, Monday.AddDays(2)), Allocate(wall, crew, 5, Monday, Monday.AddDays(4)),
            new ResourceCrewMember { CrewResource = crew, ComponentResource = glazier, Quantity = 2, EffectiveFrom = Monday, Responsibility = "Glazing" },
            new ResourceActualUsage { FacadeActivity = wall, Resource = crane, UsageDate = Monday, ActualQuantity = 2, IdleQuantity = 1 });
        await db.SaveChangesAsync();
        var service = scope.ServiceProvider.GetRequiredService<ResourceOperationsService>();

        var board = await service.GetBoardAsync(new() { ProjectId = project.Id, DateFrom = Monday, DateTo = Monday.AddDays(4) });
        // The tentative and the requested bookings count as unconfirmed; the confirmed one does
        // not.
        Assert.Equal((3, 2), (board.Bookings.Count, board.UnconfirmedBookingCount));
        var craneWarnings = board.Bookings.First(row => row.ResourceLabel == "CRN - CRN name").Warnings;
        Assert.Contains("Equipment is out of service.", craneWarnings);
        // Monday plus 2 days is 4 June and plus 4 days is 6 June, the dates of the overlapping
        // roof booking.
        Assert.Contains("Also booked for A2 from 2025-06-04 to 2025-06-06.", craneWarnings);
        // The rigging ticket expires on Tuesday, 3 June, which falls inside the rigger's
        // Monday-to-Friday booking.
        Assert.Contains("Rigging expires 2025-06-03.", board.Bookings.Single(row => row.ResourceLabel == "RIG - RIG name").Warnings);
        Assert.Equal(board.Bookings.Sum(row => row.WarningCount), board.WarningCount);
        Assert.Equal("Out of service", board.Readiness.Single(row => row.ResourceLabel == "CRN - CRN name").OperationalStatus);
        var forecast = board.Forecasts.Single(row => row.ResourceLabel == "CRN - CRN name");
        // 3 planned units minus 2 used leaves 1 remaining. The final cost is (2 used + 1
        // remaining) × 120 = 360, and the actual cost is 2 × 120 = 240.
        Assert.Equal((3m, 2m, 1m, 120m, 360m, 240m), (forecast.PlannedUnits, forecast.ActualUnits, forecast.RemainingUnits, forecast.CurrentEffectiveRate, forecast.ForecastFinalCost, forecast.ActualCost));
        var member = Assert.Single(board.CrewComponentDemand);
        // The crew is allocated 5 days and has 2 glaziers per crew unit, so the expanded glazier
        // demand is 5 × 2 = 10.
        Assert.Equal(("GLZ - GLZ name", 2m, 10m), (member.ComponentLabel, member.ComponentQuantity, member.ExpandedRequiredQuantity));
        Assert.Equal(1m, Assert.Single(board.ActualUsage).IdleQuantity);

        // With the plant/access focus and unconfirmed only, just the tentative crane booking is
        // left: the rigger's booking is labour and the first crane booking is confirmed. No crew
        // component demand comes back under this focus.
        var unconfirmed = await service.GetBoardAsync(new() { ProjectId = project.Id, DateFrom = Monday, DateTo = Monday.AddDays(4), UnconfirmedOnly = true, RoleFocus = "Plant/access equipment" });
        Assert.Equal((1, 1), (unconfirmed.Bookings.Count, unconfirmed.UnconfirmedBookingCount));
        Assert.Empty(unconfirmed.CrewComponentDemand);
        // The wall activity has two bookings, the confirmed crane and the rigger; the tentative
        // crane booking belongs to the roof.
        Assert.Equal(2, (await service.GetActivityPanelAsync(project.Id, wall.Id))!.Bookings.Count);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GetBoardAsync(new() { DateFrom = Monday, DateTo = Monday }));
    }

    /// <summary>
    /// Covers the planning review: float, predecessor blocking, activities with no resources,
    /// demand peaks, and the CSV and Markdown exports.
    /// </summary>
    [Fact]
    public async Task PlanningReviewFlagsUnallocatedCriticalAndBlockedWork()
    {
        var (provider, scope, db) = await OpenAsync();
        await using var _ = provider;
        await using var __ = scope;
        var project = NewProject("P1");
        var frame = NewActivity(project, "A1", Monday, Monday.AddDays(4));
        var glass = NewActivity(project, "A2", Monday.AddDays(7), Monday.AddDays(11));
        var seal = NewActivity(project, "A3", Monday, Monday.AddDays(1));
        var fixer = NewResource("FIX", ResourceType.Labour, ResourceKind.Person, capacity: 8);
        // The seal activity is added directly because nothing else points to it. The frame is
        // saved through its allocation and the glass through the relationship. The 50 hours over
        // five days is 10 per day against a capacity of 8.
        db.AddRange(seal, Allocate(frame, fixer, 50, Monday, Monday.AddDays(4)),
            new FacadeActivityRelationship { Project = project, PredecessorActivity = frame, SuccessorActivity = glass });
        await db.SaveChangesAsync();
        var service = scope.ServiceProvider.GetRequiredService<ResourceAwarePlanningReviewService>();

        var report = await service.GenerateAsync(new() { ProjectId = project.Id, DateTo = Monday.AddDays(13) });
        // No DateFrom is given and it comes back as Monday, which is both the project's planned
        // start and its data date.
        Assert.Equal((Monday, Monday.AddDays(13)), (report.DateFrom, report.DateTo));
        var summary = report.Summary;
        Assert.Equal((3, 1, 2, 1, 1, 1), (summary.ActivePlannedActivitiesReviewed, summary.ActivitiesWithAllocations, summary.ActivitiesWithoutAllocations,
            summary.CriticalOrNearCriticalActivitiesWithoutAllocations, summary.ActivitiesBlockedByIncompletePredecessors, summary.HighDemandPeriods));
        var rows = report.Activities.ToDictionary(row => row.ActivityCode);
        // The frame finishes on Friday 6 June and the glass starts on Monday 9 June, with no
        // working day between them. The glass therefore has zero float, and it is blocked because
        // the frame is unfinished.
        Assert.Equal(("Critical", 0, true), (rows["A2"].FloatStatusLabel, rows["A2"].TotalFloatWorkingDays, rows["A2"].IsBlockedByIncompletePredecessor));
        // 8 matches the working days from the seal's finish on Tuesday 3 June to the glass finish
        // on Friday 13 June.
        Assert.Equal(("Non-critical", 8), (rows["A3"].FloatStatusLabel, rows["A3"].TotalFloatWorkingDays));
        Assert.Equal("FIX name 50 h", rows["A1"].AllocatedResourceSummary);
        Assert.Equal(["CRITICAL_UNALLOCATED", "UNALLOCATED", "OVERLOADED", "BLOCKED"], report.Warnings.Select(warning => warning.Code));
        // The first week is overloaded by the fixer's 50 hours. The second week holds only the
        // critical glass activity, which has no resources allocated.
        Assert.Equal(["Overloaded", "Critical work unallocated"], report.Periods.Select(row => row.ReviewLabel));
        Assert.StartsWith("Period,Start,End,Total,Labour", report.PeriodCsvText);
        // The first week's row runs 2 to 8 June and shows a total of 50, all of it labour.
        Assert.Contains("Week of 2025-06-02,2025-06-02,2025-06-08,50,50,", report.PeriodCsvText);
        Assert.Contains("## Warnings", report.MarkdownSummaryText);
        // One header line plus one line for each of the three reviewed activities gives 4 lines.
        Assert.Equal(4, report.ActivityCsvText.Trim().Split('\n').Length);
        // As with the demand summary, an end date before the start date is rejected with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GenerateAsync(new() { ProjectId = project.Id, DateFrom = Monday, DateTo = Monday.AddDays(-1) }));
    }
}
