/*
 * Runs resource levelling end to end against one shared class-fixture database. Each test seeds
 * its own project under a distinct tag. It then either drives the ResourceLevelling page or the
 * schedule resource panel through bunit, or calls ResourceLevellingService directly, and reads the
 * results back with a fresh scope. SeedAsync builds a fixed set of conflicts and returns their ids
 * in a World. UseAsync gives each step its own scope, and ApprovedAsync moves a scenario from
 * Draft through Submitted to Approved. The tests then check conflict detection, status
 * transitions, apply with its skips, and reversal of what the apply changed.
 */
using System.Net;
using Bunit;
using FacadePM.Application.Resources;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using FacadePM.Web.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Conflict = FacadePM.Domain.Enums.ResourceLevellingConflictType;
using Status = FacadePM.Domain.Enums.ResourceLevellingScenarioStatus;

namespace FacadePM.Tests;

/// <summary>
/// The resource levelling page (preview, scenario flow, apply, reversal) and the schedule
/// resource panel through the program, then the levelling rules.
/// </summary>
public class LevellingTests(FacadePmFactory factory) : IClassFixture<FacadePmFactory>
{
    /// <summary>
    /// Every seeded activity and demand spans these five days, and most conflict queries use Monday
    /// to Friday as their window. Friday is Monday plus four days.
    /// </summary>
    private static readonly DateOnly Monday = new(2025, 6, 2);
    private static readonly DateOnly Friday = Monday.AddDays(4);

    /// <summary>Ids of a seeded project; units carry the tag so no other seed's resource is compatible.</summary>
    private sealed record World(int ProjectId, int A1, Dictionary<string, int> Resources, Dictionary<string, int> Allocations, int UnfilledDemand);

    /// <summary>
    /// A1-A3 run Monday to Friday. GLZ1 (8 h/day) is allocated 40 h to A1 and to A2 (overload);
    /// GLZ2 (8 h/day) has 12 h against an 8 h ROLE demand on A2 (over-assignment); A1 has a 20 h
    /// ROLE demand with nothing assigned (unfilled); FIX (untracked person, expired competency) is on
    /// A1 Mon-Tue and A2 Tue-Wed (double booked); SUB (day, unavailable Wednesday) fills A3's ROLE
    /// demand (incompatible units); MISS is tracked without capacity; the out-of-service crane is
    /// allocated to A3 and booked for A3 and A1 (booking conflict).
    /// </summary>
    private async Task<World> SeedAsync(string tag)
    {
        // The scope and its context are disposed on return, so the entities are saved and their
        // ids read before that happens.
        await using var scope = factory.Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
        var project = new Project
        {
            ProjectNumber = "LV-" + tag, Name = "Levelling " + tag, ClientName = "Client", Location = "City",
            PlannedStartDate = Monday, PlannedFinishDate = Monday.AddDays(30), ScheduleDataDate = Monday
        };
        // All activities share one Project instance, so saving inserts a single project.
        FacadeActivity Activity(string code) => new()
        {
            Project = project, ActivityCode = code, Name = "Work " + code, UnitOfMeasure = "m2", ResponsibleParty = "Site", PlannedStartDate = Monday, PlannedFinishDate = Friday
        };
        // The code and the unit of measure both carry the tag, so codes show as e.g. "PVGLZ2" and
        // units as "hPV". A null capacity leaves the resource untracked. MISS passes 0, so it is
        // tracked but has no capacity.
        Resource Res(string code, ResourceType type, ResourceKind kind, string unit, decimal? capacity = null) => new()
        {
            ResourceCode = tag + code, Name = code, ResourceType = type, ResourceKind = kind, UnitOfMeasure = unit + tag, CostRateUnit = "per " + unit,
            CostRate = 50, IsCapacityTracked = capacity.HasValue, StandardCapacityPerDay = capacity
        };
        var (a1, a2, a3) = (Activity("A1"), Activity("A2"), Activity("A3"));
        var resources = new Dictionary<string, Resource>
        {
            ["GLZ1"] = Res("GLZ1", ResourceType.Labour, ResourceKind.Person, "h", 8), ["GLZ2"] = Res("GLZ2", ResourceType.Labour, ResourceKind.Person, "h", 8),
            ["ROLE"] = Res("ROLE", ResourceType.Labour, ResourceKind.Role, "h"), ["FIX"] = Res("FIX", ResourceType.Labour, ResourceKind.Person, "h"),
            ["MISS"] = Res("MISS", ResourceType.Labour, ResourceKind.Generic, "h", 0), ["SUB"] = Res("SUB", ResourceType.Subcontractor, ResourceKind.Subcontractor, "day"),
            ["CRN"] = Res("CRN", ResourceType.Equipment, ResourceKind.EquipmentAsset, "day")
        };
        // The out-of-service profile produces the "Equipment is out of service." readiness row,
        // which the conflicts test expects to be Blocking.
        resources["CRN"].EquipmentProfile = new ResourceEquipmentProfile { OperationalStatus = ResourceEquipmentOperationalStatus.OutOfService };
        // The competency expired ten days before Monday. FIX works on both A1 and A2, and two rows
        // starting "Working at height expires" are expected.
        resources["FIX"].Competencies.Add(new ResourceCompetency { Name = "Working at height", CompetencyType = "Licence", ExpiryDate = Monday.AddDays(-10) });
        // Each demand is against the ROLE resource and is spread over the five days. UnitsPerDay
        // is quantity / 5, so 20 gives 4 per day.
        ActivityResourceRequirement Demand(FacadeActivity activity, decimal quantity) => new()
        {
            Project = project, FacadeActivity = activity, Resource = resources["ROLE"], RequiredQuantity = quantity, UnitsPerDay = quantity / 5, PlannedStartDate = Monday, PlannedFinishDate = Friday
        };
        // A1 gets 20 h that no allocation serves. A2 gets 8 h, which the 12 h "split" allocation
        // exceeds by 4. A3 gets 5 units filled by SUB, whose "day" unit differs from ROLE's "h"
        // unit.
        var (unfilled, over, units) = (Demand(a1, 20), Demand(a2, 8), Demand(a3, 5));
        // first and last are day offsets from Monday. The remaining quantity starts equal to the
        // planned quantity.
        ResourceAllocation Allocate(FacadeActivity activity, string resource, decimal quantity, int first, int last, ActivityResourceRequirement? demand = null) => new()
        {
            FacadeActivity = activity, Resource = resources[resource], ActivityResourceRequirement = demand, PlannedQuantity = quantity, RemainingQuantity = quantity,
            PlannedStartDate = Monday.AddDays(first), PlannedFinishDate = Monday.AddDays(last)
        };
        // overA and overB put 80 h on GLZ1 against 8 × 5 = 40 h of capacity. fixA (Mon–Tue) and
        // fixB (Tue–Wed) overlap on Tuesday. split gives GLZ2 12 h against the 8 h demand.
        var allocations = new Dictionary<string, ResourceAllocation>
        {
            ["overA"] = Allocate(a1, "GLZ1", 40, 0, 4), ["overB"] = Allocate(a2, "GLZ1", 40, 0, 4), ["fixA"] = Allocate(a1, "FIX", 10, 0, 1), ["fixB"] = Allocate(a2, "FIX", 10, 1, 2),
            ["crane"] = Allocate(a3, "CRN", 5, 0, 4), ["sub"] = Allocate(a3, "SUB", 5, 0, 4, units), ["miss"] = Allocate(a3, "MISS", 10, 0, 4), ["split"] = Allocate(a2, "GLZ2", 12, 0, 4, over)
        };
        // Adding the allocations brings in the activities, project, resources and linked demands
        // through their navigations. The unfilled demand has no allocation, so it is added
        // explicitly below.
        db.AddRange(allocations.Values);
        // SUB is unavailable only on Wednesday (start = finish = Monday + 2). The crane has a
        // confirmed A3 booking for the whole week and an overlapping tentative A1 booking on
        // Wednesday–Thursday.
        db.AddRange(unfilled,
            new ResourceAvailabilityException { Resource = resources["SUB"], ExceptionType = ResourceAvailabilityExceptionType.Unavailable, StartDate = Monday.AddDays(2), FinishDate = Monday.AddDays(2) },
            new ResourceOperationalBooking { Project = project, FacadeActivity = a3, Resource = resources["CRN"], BookingStatus = ResourceBookingStatus.Confirmed, BookingStartDate = Monday, BookingFinishDate = Friday },
            new ResourceOperationalBooking { Project = project, FacadeActivity = a1, Resource = resources["CRN"], BookingStatus = ResourceBookingStatus.Tentative, BookingStartDate = Monday.AddDays(2), BookingFinishDate = Monday.AddDays(3) });
        await db.SaveChangesAsync();
        // The ids exist only after SaveChangesAsync, so World is built from the saved entities.
        return new World(project.Id, a1.Id, resources.ToDictionary(pair => pair.Key, pair => pair.Value.Id), allocations.ToDictionary(pair => pair.Key, pair => pair.Value.Id), unfilled.Id);
    }

    /// <summary>
    /// Each call resolves the service and the context from a new scope. Later reads therefore see
    /// what earlier calls saved, not entities still tracked by an old context.
    /// </summary>
    private async Task<T> UseAsync<T>(Func<ResourceLevellingService, FacadePmDbContext, Task<T>> action)
    {
        await using var scope = factory.Services.CreateAsyncScope();
        return await action(scope.ServiceProvider.GetRequiredService<ResourceLevellingService>(), scope.ServiceProvider.GetRequiredService<FacadePmDbContext>());
    }

    private Task<List<ResourceLevellingConflictRow>> ConflictsAsync(World world) =>
        UseAsync(async (service, _) => (await service.GetConflictsAsync(new() { ProjectId = world.ProjectId, DateFrom = Monday, DateTo = Friday })).Conflicts);

    /// <summary>Saves, submits and approves a scenario with only the chosen rows ticked; returns its id.</summary>
    private Task<int> ApprovedAsync(World world, params Func<ResourceLevellingConflictRow, bool>[] picks) => UseAsync(async (service, _) =>
    {
        // The conflicts are recomputed in this scope. Single makes each pick match exactly one
        // row, so an ambiguous pick throws instead of ticking the wrong row.
        var rows = (await service.GetConflictsAsync(new() { ProjectId = world.ProjectId, DateFrom = Monday, DateTo = Friday })).Conflicts;
        var selected = picks.Select(pick => rows.Single(pick).SourceFingerprint).ToList();
        // Only the picked fingerprints are sent as selected. The save is expected to succeed, so
        // the missing-id case is not handled.
        var id = (await service.SaveScenarioAsync(new(world.ProjectId, Monday, Friday, "Plan", "Planner", selected, ""))).ScenarioId!.Value;
        Assert.True((await service.SubmitAsync(new(world.ProjectId, id, "Planner", ""))).Succeeded);
        Assert.True((await service.ApproveAsync(new(world.ProjectId, id, "Manager", "OK"))).Succeeded);
        return id;
    });

    /// <summary>
    /// A null warning matches any row of the type. Otherwise the warning only has to contain the
    /// given text.
    /// </summary>
    private static bool Is(ResourceLevellingConflictRow row, Conflict type, string? warning = null) => row.ConflictType == type && (warning is null || row.Warning.Contains(warning));

    /// <summary>
    /// The page loads its project list asynchronously, so the method waits for an "LV-" option
    /// before selecting the project. It then sets the from and to dates and previews. The caller
    /// owns and must dispose the returned context.
    /// </summary>
    private (BunitContext Page, IRenderedComponent<ResourceLevelling> Cut) OpenPage(World world)
    {
        var page = factory.CreatePageContext();
        var cut = page.Render<ResourceLevelling>();
        cut.WaitForAssertion(() => Assert.Contains($"LV-", cut.Find("select").InnerHtml));
        cut.Find("select").Change(world.ProjectId.ToString());
        cut.FindAll("input[type=date]")[0].Change(Monday.ToString("yyyy-MM-dd"));
        cut.FindAll("input[type=date]")[1].Change(Friday.ToString("yyyy-MM-dd"));
        Click(cut, "Preview");
        cut.WaitForAssertion(() => Assert.Contains("Conflict preview", cut.Markup));
        return (page, cut);
    }

    /// <summary>
    /// Matches the button by its exact trimmed caption. First throws if no button has that caption.
    /// </summary>
    private static void Click<T>(IRenderedComponent<T> cut, string caption) where T : IComponent =>
        cut.FindAll("button").First(button => button.TextContent.Trim() == caption).Click();

    private static string StatusLine<T>(IRenderedComponent<T> cut) where T : IComponent => cut.Find(".status-message").TextContent;

    [Fact]
    public async Task PagePreviewsConflictsWithEveryRowTickedAndRowsCanBeUnticked()
    {
        // Checks through the real HTTP pipeline, as the signed-in administrator, that the page
        // answers and shows its prompt before any project is chosen.
        var admin = await factory.SignInAsAdminAsync();
        var response = await admin.GetAsync("/resource-levelling");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Select a project and preview resource levelling conflicts.", await response.Content.ReadAsStringAsync());

        var world = await SeedAsync("PV");
        var (page, cut) = OpenPage(world);
        using var _ = page;
        var metrics = cut.FindAll(".metric").ToDictionary(item => item.QuerySelector("span")!.TextContent, item => item.QuerySelector("strong")!.TextContent);
        // Overload units of 40 equal GLZ1's 80 h demand minus its 40 h capacity. Unfilled demand
        // of 20 is A1's 20 h ROLE demand.
        Assert.Equal(("11", "9", "2", "40", "20"), (metrics["Conflicts"], metrics["Critical / blocking"], metrics["Unresolved"], metrics["Overload units"], metrics["Unfilled demand"]));
        var ticks = cut.FindAll("tbody input[type=checkbox]");
        // Every previewed row starts ticked. Unticking the first row leaves 10 ticked.
        Assert.Equal(11, ticks.Count(item => item.HasAttribute("checked")));
        ticks[0].Change(false);
        Assert.Equal(10, cut.FindAll("tbody input[type=checkbox]").Count(item => item.HasAttribute("checked")));

        // The select at index 3 filters the preview by conflict type, so previewing again leaves
        // only the unfilled-demand row.
        cut.FindAll("select")[3].Change(nameof(Conflict.UnfilledDemand));
        Click(cut, "Preview");
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll("tbody input[type=checkbox]")));
        // The text reads "20 hPV" because the seed appends the tag to the unit of measure.
        Assert.Contains("Assign PVGLZ2 - GLZ2 for the remaining 20 hPV.", cut.Markup);
    }

    [Fact]
    public async Task PageSavesDraftFromTickedRowsAndMovesItOnlyAsTheStatusAllows()
    {
        var world = await SeedAsync("SC");
        var (page, cut) = OpenPage(world);
        using var _ = page;
        // The crane row is Blocking. Unticking it before saving keeps it out of the selection that
        // approval checks, so Approve can succeed later. The draft still stores all 11 rows, with
        // 10 selected.
        var craneRow = cut.FindAll("tbody tr").First(row => row.TextContent.Contains("Equipment is out of service."));
        craneRow.QuerySelector("input[type=checkbox]")!.Change(false);
        Click(cut, "Save Draft");
        cut.WaitForAssertion(() => Assert.Equal("Draft scenario 'Resource levelling " + DateTime.Today.ToString("yyyy-MM-dd") + "' saved with 11 row(s), 10 selected.", StatusLine(cut)));

        // Approve is refused while the scenario is Draft. After Submit and Approve, Reject is
        // refused on an Approved scenario, but Supersede is allowed.
        Click(cut, "Approve");
        cut.WaitForAssertion(() => Assert.Equal("Scenario action failed.", StatusLine(cut)));
        Assert.Contains("only a Submitted scenario can be approved", cut.Find(".validation-summary").TextContent);
        Click(cut, "Submit");
        cut.WaitForAssertion(() => Assert.EndsWith("submitted.", StatusLine(cut)));
        Click(cut, "Approve");
        cut.WaitForAssertion(() => Assert.EndsWith("approved.", StatusLine(cut)));
        Click(cut, "Reject");
        cut.WaitForAssertion(() => Assert.Equal("Scenario action failed.", StatusLine(cut)));
        Click(cut, "Supersede");
        cut.WaitForAssertion(() => Assert.EndsWith("superseded.", StatusLine(cut)));

        var scenario = await UseAsync((_, db) => db.ResourceLevellingScenarios.Include(item => item.Rows).SingleAsync(item => item.ProjectId == world.ProjectId));
        // Every page action records the acting user as "Resource Planner". The saved scenario
        // keeps 10 selected rows.
        Assert.Equal((Status.Superseded, "Resource Planner", "Resource Planner", 10), (scenario.Status, scenario.SubmittedBy, scenario.ReviewedBy, scenario.Rows.Count(row => row.IsUserSelected)));
        Assert.Contains("attention-row", cut.FindAll("tbody tr").First(row => row.TextContent.Contains("Superseded")).GetAttribute("class"));
    }

    [Fact]
    public async Task PageAppliesSelectedRowsOfAnApprovedScenarioAfterConfirmation()
    {
        var world = await SeedAsync("AP");
        // The select at index 4 picks the scenario. Apply selected stays disabled until the first
        // confirmation checkbox is ticked.
        var id = await ApprovedAsync(world, row => Is(row, Conflict.CapacityOverload), row => Is(row, Conflict.OverAssignment));
        var (page, cut) = OpenPage(world);
        using var _ = page;
        cut.FindAll("select")[4].Change(id.ToString());
        Assert.True(cut.FindAll("button").First(button => button.TextContent == "Apply selected").HasAttribute("disabled"));
        cut.FindAll("label.checkbox-label input")[0].Change(true);
        Click(cut, "Apply selected");
        cut.WaitForAssertion(() => Assert.Equal("Applied 2 row(s); skipped 0.", StatusLine(cut)));

        var (audit, split) = await UseAsync(async (_, db) => (
            await db.ResourceLevellingApplyAudits.Include(item => item.Rows).SingleAsync(item => item.ResourceLevellingScenarioId == id),
            await db.ResourceAllocations.SingleAsync(item => item.Id == world.Allocations["split"])));
        Assert.Equal((2, 0, "Resource Planner", 2), (audit.RowsApplied, audit.RowsSkipped, audit.AppliedBy, audit.Rows.Count(row => row.Applied)));
        // Applying the over-assignment row cut the split allocation from 12 to the demand's 8, for
        // both planned and remaining quantity.
        Assert.Equal((8m, 8m), (split.PlannedQuantity, split.RemainingQuantity));
    }

    [Fact]
    public async Task PageReversesAnAppliedScenarioAfterConfirmation()
    {
        var world = await SeedAsync("RV");
        // The scenario is applied through the service with confirmation. The page then reverses it
        // after the second confirmation checkbox is ticked.
        var id = await ApprovedAsync(world, row => Is(row, Conflict.UnfilledDemand), row => Is(row, Conflict.CapacityOverload));
        await UseAsync((service, _) => service.ApplyAsync(new(world.ProjectId, id, "Planner", true, null, "")));
        var (page, cut) = OpenPage(world);
        using var _ = page;
        cut.FindAll("select")[4].Change(id.ToString());
        cut.FindAll("label.checkbox-label input")[1].Change(true);
        Click(cut, "Reverse");
        cut.WaitForAssertion(() => Assert.Equal("Reversed 2 row(s); skipped 0.", StatusLine(cut)));

        var (audit, added) = await UseAsync(async (_, db) => (
            await db.ResourceLevellingReversalAudits.Include(item => item.Rows).SingleAsync(item => item.ResourceLevellingScenarioId == id),
            await db.ResourceAllocations.CountAsync(item => item.ActivityResourceRequirementId == world.UnfilledDemand)));
        // After reversal, no allocation is linked to the unfilled demand, so the allocation added
        // by applying that row is removed.
        Assert.Equal((2, 0, 2, 0), (audit.RowsReversed, audit.RowsSkipped, audit.Rows.Count(row => row.Reversed), added));
    }

    /// <summary>The schedule builder's embedding: loads the four panel models and reloads them on RefreshRequested.</summary>
    private sealed class PanelHost : ComponentBase
    {
        /// <summary>
        /// These are resolved from the program's services through the context's fallback provider.
        /// </summary>
        [Inject] private ActivityResourceAssignmentService Assignments { get; set; } = default!;
        [Inject] private ResourcePlanningService Planning { get; set; } = default!;
        [Inject] private ResourceOperationsService Operations { get; set; } = default!;
        [Inject] private ResourceLevellingService Levelling { get; set; } = default!;
        [Parameter] public int ProjectId { get; set; }
        [Parameter] public int ActivityId { get; set; }
        /// <summary>
        /// The four models are loaded before the first render and stay null until LoadAsync
        /// finishes.
        /// </summary>
        private ActivityResourcePanelModel? panel;
        private ActivityResourcePlanningPanelModel? planning;
        private ActivityResourceOperationsPanelModel? operations;
        private ActivityResourceLevellingPanelModel? levelling;

        /// <summary>
        /// Loading on every parameter set means a change of project or activity reloads all four
        /// models.
        /// </summary>
        protected override Task OnParametersSetAsync() => LoadAsync();

        /// <summary>
        /// LoadAsync is also passed as RefreshRequested, so each change the panel makes reloads the
        /// models it displays.
        /// </summary>
        private async Task LoadAsync()
        {
            panel = await Assignments.GetPanelAsync(ProjectId, ActivityId);
            planning = await Planning.GetActivityPanelAsync(ProjectId, ActivityId);
            operations = await Operations.GetActivityPanelAsync(ProjectId, ActivityId);
            levelling = await Levelling.GetActivityPanelAsync(ProjectId, ActivityId);
        }

        /// <summary>
        /// Fixed sequence numbers keep Blazor's diff stable across renders. CanManageResources and
        /// CanViewLevelling are both true, so the editing and levelling views are available.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ScheduleResourcePanel>(0);
            builder.AddComponentParameter(1, nameof(ScheduleResourcePanel.ProjectId), ProjectId);
            builder.AddComponentParameter(2, nameof(ScheduleResourcePanel.ActivityId), ActivityId);
            builder.AddComponentParameter(3, nameof(ScheduleResourcePanel.PlannedStart), Monday);
            builder.AddComponentParameter(4, nameof(ScheduleResourcePanel.PlannedFinish), Friday);
            builder.AddComponentParameter(5, nameof(ScheduleResourcePanel.Panel), panel);
            builder.AddComponentParameter(6, nameof(ScheduleResourcePanel.Planning), planning);
            builder.AddComponentParameter(7, nameof(ScheduleResourcePanel.Operations), operations);
            builder.AddComponentParameter(8, nameof(ScheduleResourcePanel.Levelling), levelling);
            builder.AddComponentParameter(9, nameof(ScheduleResourcePanel.CanManageResources), true);
            builder.AddComponentParameter(10, nameof(ScheduleResourcePanel.CanViewLevelling), true);
            builder.AddComponentParameter(11, nameof(ScheduleResourcePanel.RefreshRequested), EventCallback.Factory.Create(this, LoadAsync));
            builder.CloseComponent();
        }
    }

    [Fact]
    public async Task PanelShowsTotalsAddsADemandThenAssignsRemovesAndSwitchesViews()
    {
        var world = await SeedAsync("PN");
        using var page = factory.CreatePageContext();
        var cut = page.Render<PanelHost>(parameters => parameters.Add(host => host.ProjectId, world.ProjectId).Add(host => host.ActivityId, world.A1));
        string Totals() => string.Join(" ", cut.FindAll(".resource-workspace-metrics strong").Select(item => item.TextContent));
        // The three metric values read as demand, assigned, unfilled. At the start, A1 has a 20 h
        // demand with nothing assigned against it.
        cut.WaitForAssertion(() => Assert.Equal("20 0 20", Totals()));
        // overA and fixA are on A1 without a demand link, so they show as two unlinked
        // assignments.
        Assert.Equal(["Requirement", "Unlinked assignment", "Unlinked assignment"], cut.FindAll("tbody tr td:nth-child(2)").Select(cell => cell.TextContent));

        // Opening the editor calls the JS drawer function. Save stays disabled without a resource,
        // with a quantity of 0, or with a finish date before the start date.
        Click(cut, "+ Resource Demand");
        cut.WaitForAssertion(() => cut.Find("dialog#schedule-resource-editor"));
        Assert.Contains(page.JSInterop.Invocations, call => call.Identifier == "facadePmScheduleBottomPanel.showResourceDrawer");
        var save = () => cut.Find("button.resource-editor-primary-save");
        Assert.True(save().HasAttribute("disabled"));
        cut.Find("dialog form select").Change(world.Resources["ROLE"].ToString());
        Assert.False(save().HasAttribute("disabled"));
        cut.FindAll("dialog form input[type=number]")[0].Change("0");
        Assert.True(save().HasAttribute("disabled"));
        cut.FindAll("dialog form input[type=number]")[0].Change("6");
        cut.FindAll("dialog form input[type=date]")[1].Change(Monday.AddDays(-1).ToString("yyyy-MM-dd"));
        Assert.True(save().HasAttribute("disabled"));
        cut.FindAll("dialog form input[type=date]")[1].Change(Friday.ToString("yyyy-MM-dd"));
        // With save-and-next ticked, submitting keeps the dialog open and moves it to assigning a
        // named resource. The demand rises to 26.
        cut.Find("label.resource-save-next input").Change(true);
        cut.Find("dialog form").Submit();
        cut.WaitForAssertion(() => Assert.Equal("Assign named resource", cut.Find("dialog h2").TextContent));
        Assert.Equal("Resource demand saved.", cut.Find(".resource-panel-notice").TextContent);
        Assert.Equal("26 0 26", Totals());

        var named = cut.FindAll("dialog form select")[1];
        // GLZ2 shares ROLE's tagged "h" unit and is offered. SUB's "day" unit is not offered.
        Assert.Contains("PNGLZ2 - GLZ2", named.TextContent);
        Assert.DoesNotContain("SUB", named.TextContent);
        named.Change(world.Resources["GLZ2"].ToString());
        cut.FindAll("dialog form input[type=number]")[0].Change("6");
        cut.Find("dialog form").Submit();
        cut.WaitForAssertion(() => Assert.Equal("Named resource assigned.", cut.Find(".resource-panel-notice").TextContent));
        // Assigning 6 h of GLZ2 to the new demand gives 26 6 20, and the drawer is closed through
        // JS.
        Assert.Equal("26 6 20", Totals());
        Assert.Contains(page.JSInterop.Invocations, call => call.Identifier == "facadePmScheduleBottomPanel.closeResourceDrawer");

        // Removing the unfilled 20 h demand leaves only the 6 h demand, which is fully assigned: 6
        // 6 0.
        var first = cut.FindAll("tr.resource-requirement-row").First(row => row.TextContent.Contains("Unfilled"));
        first.QuerySelector("button.resource-row-remove")!.Click();
        cut.WaitForAssertion(() => Assert.Equal("6 6 0", Totals()));
        Assert.Equal("Resource demand removed.", cut.Find(".resource-panel-notice").TextContent);

        // Views switch inside the rendered panel. Bookings shows the crane's tentative A1 booking,
        // and Levelling lists the double booking of FIX.
        Click(cut, "Daily Demand");
        Assert.Equal(5, cut.FindAll("tbody tr").Count(row => row.TextContent.Contains("Labour")));
        Click(cut, "Operations");
        Click(cut, "Bookings");
        Assert.Contains("Tentative", cut.Find(".resource-operations-grid").TextContent);
        Click(cut, "Levelling");
        Assert.Contains("DoubleBookedResource", cut.Markup);
    }

    [Fact]
    public async Task ConflictsCoverEveryTypeWithSeverityAndFingerprintsStableAcrossFiltersButNotData()
    {
        var world = await SeedAsync("CF");
        var rows = await ConflictsAsync(world);
        // The seed yields every conflict type at least once. Each row's fingerprint is unique and
        // 1 to 300 characters long.
        Assert.Equal(Enum.GetValues<Conflict>().Order(), rows.Select(row => row.ConflictType).Distinct().Order());
        Assert.Equal(rows.Count, rows.Select(row => row.SourceFingerprint).Distinct().Count());
        Assert.All(rows, row => Assert.InRange(row.SourceFingerprint.Length, 1, 300));
        var byType = rows.ToLookup(row => row.ConflictType);
        var overload = byType[Conflict.CapacityOverload].Single();
        // Demand 80 is the two 40 h allocations. Capacity 40 is 8 h × 5 days. Variance is 40 − 80
        // = −40.
        Assert.Equal((ResourceLevellingConflictSeverity.Critical, 80m, 40m, -40m, ResourceLevellingActionType.AddTemporaryCapacityOrOvertime),
            (overload.Severity, overload.Demand, overload.Capacity, overload.Variance, overload.ProposedActionType));
        Assert.Equal((ResourceLevellingConflictSeverity.Blocking, ResourceLevellingActionType.LeaveUnresolved),
            (byType[Conflict.CompetencyOrReadiness].Single(row => row.Warning == "Equipment is out of service.").Severity, byType[Conflict.CompetencyOrReadiness].Single(row => row.Warning == "Equipment is out of service.").ProposedActionType));
        Assert.Equal((ResourceLevellingConflictSeverity.Blocking, "CFGLZ2 - GLZ2"), (byType[Conflict.IncompatibleUnits].Single().Severity, byType[Conflict.IncompatibleUnits].Single().ProposedResourceLabel));
        // The double booking begins on Tuesday, the first day fixA and fixB share. The Wednesday
        // outage delays A3 by one day.
        Assert.Equal((Monday.AddDays(1), ResourceLevellingActionType.ReassignNamedResource), (byType[Conflict.DoubleBookedResource].Single().PeriodStart, byType[Conflict.DoubleBookedResource].Single().ProposedActionType));
        Assert.Equal((ResourceLevellingActionType.DelayActivity, 1), (byType[Conflict.UnavailableResource].Single().ProposedActionType, byType[Conflict.UnavailableResource].Single().ScheduleImpactDays));
        Assert.Equal((ResourceLevellingConflictSeverity.Warning, ResourceLevellingActionType.SplitRequirementOrAssignment), (byType[Conflict.OverAssignment].Single().Severity, byType[Conflict.OverAssignment].Single().ProposedActionType));
        Assert.Equal(2, byType[Conflict.CompetencyOrReadiness].Count(row => row.Warning.StartsWith("Working at height expires")));

        var monthlyCritical = await UseAsync(async (service, _) => await service.GetConflictsAsync(new()
        {
            ProjectId = world.ProjectId, DateFrom = Monday, DateTo = Friday, PeriodType = ResourceDemandPeriodType.Monthly, Severity = ResourceLevellingConflictSeverity.Critical
        }));
        // A monthly period with a Critical severity filter returns 7 rows. Their fingerprints are
        // a subset of the weekly ones, so the period type and the filters do not affect
        // fingerprints. Repeating the query gives the same fingerprints in the same order.
        Assert.Equal(7, monthlyCritical.ConflictCount);
        Assert.Subset(rows.Select(row => row.SourceFingerprint).ToHashSet(), monthlyCritical.Conflicts.Select(row => row.SourceFingerprint).ToHashSet());
        Assert.Equal(rows.Select(row => row.SourceFingerprint), (await ConflictsAsync(world)).Select(row => row.SourceFingerprint));

        // Changing split from 12 to 11 changes only the over-assignment fingerprint, so a
        // fingerprint follows its row's source data. Readiness rows are keyed by warning plus
        // activity because several rows share that type. Every other type is expected once, or
        // ToDictionary throws.
        await UseAsync((_, db) => db.ResourceAllocations.Where(item => item.Id == world.Allocations["split"]).ExecuteUpdateAsync(set => set.SetProperty(item => item.PlannedQuantity, 11m)));
        var moved = (await ConflictsAsync(world)).ToDictionary(row => row.ConflictType == Conflict.CompetencyOrReadiness ? row.Warning + row.ActivityCode : row.ConflictType.ToString());
        Assert.DoesNotContain(byType[Conflict.OverAssignment].Single().SourceFingerprint, moved.Values.Select(row => row.SourceFingerprint));
        Assert.Equal(overload.SourceFingerprint, moved[nameof(Conflict.CapacityOverload)].SourceFingerprint);
        // Without a project id, no conflicts are returned.
        Assert.Empty((await UseAsync((service, _) => service.GetConflictsAsync(new() { DateFrom = Monday, DateTo = Friday }))).Conflicts);
    }

    [Fact]
    public async Task ScenarioTransitionsFollowTheStatusAndBlockingRowsStopApproval()
    {
        var world = await SeedAsync("TR");
        await UseAsync(async (service, _) =>
        {
            var rows = (await service.GetConflictsAsync(new() { ProjectId = world.ProjectId, DateFrom = Monday, DateTo = Friday })).Conflicts;
            // A project of 0 means the seeded project. Passing −1 gives an invalid project, and
            // days of −1 puts the finish before the start. Every row's fingerprint is selected,
            // including the Blocking ones.
            ResourceLevellingScenarioRequest Save(string name, int project = 0, int days = 4) =>
                new(project == 0 ? world.ProjectId : project, Monday, Monday.AddDays(days), name, " ", rows.Select(row => row.SourceFingerprint).ToList(), "Note");
            Assert.Equal(["Select a project."], (await service.SaveScenarioAsync(Save("X", project: -1))).Messages);
            Assert.Equal(["The finish date must be on or after the start date."], (await service.SaveScenarioAsync(Save("X", days: -1))).Messages);
            Assert.False((await service.SaveScenarioAsync(Save(" "))).Succeeded);

            var saved = await service.SaveScenarioAsync(Save("All rows"));
            var id = saved.ScenarioId!.Value;
            ResourceLevellingReviewRequest Review(int project = 0) => new(project == 0 ? world.ProjectId : project, id, "Reviewer", "Looked");
            Assert.Equal("Scenario 'All rows' is Draft; only a Submitted scenario can be approved.", Assert.Single((await service.ApproveAsync(Review())).Messages));
            Assert.False((await service.RejectAsync(Review())).Succeeded);
            // Passing a project id that does not own the scenario makes Submit fail.
            Assert.False((await service.SubmitAsync(Review(project: world.ProjectId + 1000))).Succeeded);
            Assert.True((await service.SubmitAsync(Review())).Succeeded);
            Assert.False((await service.SubmitAsync(Review())).Succeeded);
            // Submitted with Blocking rows selected, the scenario cannot be approved. It can still
            // be rejected, and a Rejected scenario can be superseded, but only once.
            Assert.StartsWith("Blocking row(s)", Assert.Single((await service.ApproveAsync(Review())).Messages));
            Assert.True((await service.RejectAsync(Review())).Succeeded);
            Assert.True((await service.SupersedeAsync(Review())).Succeeded);
            Assert.Equal("Scenario 'All rows' is Superseded; only a Draft or Submitted or Approved or Rejected scenario can be superseded.", Assert.Single((await service.SupersedeAsync(Review())).Messages));
            return 0;
        });
        var scenario = await UseAsync((_, db) => db.ResourceLevellingScenarios.SingleAsync(item => item.ProjectId == world.ProjectId));
        // The blank fifth argument ends with CreatedBy "System/User". The reviewer and the comment
        // of the last successful review are kept.
        Assert.Equal((Status.Superseded, "System/User", "Reviewer", "Looked"), (scenario.Status, scenario.CreatedBy, scenario.ReviewedBy, scenario.ReviewComments));
        Assert.StartsWith("SHA256:", scenario.SourceFingerprint);
    }

    [Fact]
    public async Task ApplyNeedsConfirmationAndSkipsRowsWhoseDataMovedOrThatAreAdvisory()
    {
        var world = await SeedAsync("MV");
        // The selected rows are the overload, the over-assignment, and SUB's unavailability.
        var id = await ApprovedAsync(world, row => Is(row, Conflict.CapacityOverload), row => Is(row, Conflict.OverAssignment), row => Is(row, Conflict.UnavailableResource));
        await UseAsync(async (service, db) =>
        {
            // Applying without confirmation leaves the scenario unapplied. The split change below
            // then makes the over-assignment row differ from its preview.
            Assert.False((await service.ApplyAsync(new(world.ProjectId, id, "Planner", false, null, ""))).Applied);
            await db.ResourceAllocations.Where(item => item.Id == world.Allocations["split"]).ExecuteUpdateAsync(set => set.SetProperty(item => item.PlannedQuantity, 11m));
            var result = await service.ApplyAsync(new(world.ProjectId, id, "Planner", true, null, "Go"));
            // Only the overload applies. One row is skipped because its data moved, and the
            // unavailability row is skipped as advisory only.
            Assert.Equal((true, 1, 2), (result.Applied, result.RowsApplied, result.RowsSkipped));
            Assert.Contains(result.Messages, message => message.Contains("changed since the preview"));
            Assert.Contains(result.Messages, message => message.Contains("advisory only"));
            Assert.Equal("Scenario 'Plan' is Applied; only an Approved scenario can be applied.", Assert.Single((await service.ApplyAsync(new(world.ProjectId, id, "Planner", true, null, ""))).Messages));
            return 0;
        });
        var (scenario, added, split) = await UseAsync(async (_, db) => (
            await db.ResourceLevellingScenarios.Include(item => item.Rows).Include(item => item.ResourceLevellingApplyAudit!).ThenInclude(audit => audit.Rows).SingleAsync(item => item.Id == id),
            await db.ResourceAvailabilityExceptions.SingleAsync(item => item.ResourceId == world.Resources["GLZ1"]),
            await db.ResourceAllocations.SingleAsync(item => item.Id == world.Allocations["split"])));
        // Every selected row gets an audit row, but only one scenario row is marked applied.
        Assert.Equal((Status.Applied, "Planner", 3, 1), (scenario.Status, scenario.AppliedBy, scenario.ResourceLevellingApplyAudit!.Rows.Count, scenario.Rows.Count(row => row.IsApplied)));
        Assert.All(scenario.Rows.Where(row => row.IsUserSelected), row => Assert.NotNull(row.ResourceLevellingApplyAuditRowId));
        // The overload was met by an AdditionalCapacity exception on GLZ1 of 8 per day. The
        // skipped split keeps its 11.
        Assert.Equal((ResourceAvailabilityExceptionType.AdditionalCapacity, 8m, 11m), (added.ExceptionType, added.CapacityPerDay, split.PlannedQuantity));
        Assert.Equal(added.Id, scenario.ResourceLevellingApplyAudit.Rows.Single(row => row.Applied).ResourceAvailabilityExceptionId);
    }

    [Fact]
    public async Task ReversalRestoresWhatTheApplyChangedOnce()
    {
        var world = await SeedAsync("RO");
        // The selected rows are A1's expired-competency row, the overload and the unfilled demand.
        // The Single pick needs the activity code because A2 has the same warning.
        var id = await ApprovedAsync(world, row => Is(row, Conflict.CompetencyOrReadiness, "Working at height") && row.ActivityCode == "A1",
            row => Is(row, Conflict.CapacityOverload), row => Is(row, Conflict.UnfilledDemand));
        await UseAsync(async (service, db) =>
        {
            var applied = await service.ApplyAsync(new(world.ProjectId, id, "Planner", true, null, ""));
            Assert.Equal((3, 0), (applied.RowsApplied, applied.RowsSkipped));
            // Applying the competency row moved fixA from FIX to GLZ2.
            Assert.Equal(world.Resources["GLZ2"], (await db.ResourceAllocations.AsNoTracking().SingleAsync(item => item.Id == world.Allocations["fixA"])).ResourceId);
            // Reversing needs confirmation, and a second reversal is refused once the status is
            // Reversed.
            Assert.False((await service.ReverseAsync(new(world.ProjectId, id, "Planner", false, ""))).Reversed);
            var reversed = await service.ReverseAsync(new(world.ProjectId, id, "Undoer", true, "Back"));
            Assert.Equal((true, 3, 0), (reversed.Reversed, reversed.RowsReversed, reversed.RowsSkipped));
            Assert.Equal("Scenario 'Plan' is Reversed; only an Applied scenario can be reversed.", Assert.Single((await service.ReverseAsync(new(world.ProjectId, id, "Undoer", true, ""))).Messages));
            return 0;
        });
        var (scenario, fix, exceptions, fills) = await UseAsync(async (_, db) => (
            await db.ResourceLevellingScenarios.Include(item => item.Rows).Include(item => item.ResourceLevellingReversalAudit!).ThenInclude(audit => audit.Rows).SingleAsync(item => item.Id == id),
            await db.ResourceAllocations.SingleAsync(item => item.Id == world.Allocations["fixA"]),
            await db.ResourceAvailabilityExceptions.CountAsync(item => item.ResourceId == world.Resources["GLZ1"]),
            await db.ResourceAllocations.CountAsync(item => item.ActivityResourceRequirementId == world.UnfilledDemand)));
        // Reversal restores fixA to FIX, removes GLZ1's added exception and removes the allocation
        // added for the unfilled demand.
        Assert.Equal((Status.Reversed, "Undoer", world.Resources["FIX"], 0, 0), (scenario.Status, scenario.ReversedBy, fix.ResourceId, exceptions, fills));
        var audit = scenario.ResourceLevellingReversalAudit!;
        Assert.Equal((3, 3, "Back"), (audit.RowsReversed + audit.RowsSkipped, audit.Rows.Count, audit.Notes));
        // The audit stores the values before and after reversal as serialized text. The check
        // matches the compact "ResourceId":id form.
        Assert.Contains(audit.Rows, row => row.BeforeReversalValues.Contains($"\"ResourceId\":{world.Resources["GLZ2"]}") && row.RestoreValues.Contains($"\"ResourceId\":{world.Resources["FIX"]}"));
        Assert.Equal(3, scenario.Rows.Count(row => row.IsReversed && row.ResourceLevellingReversalAuditRowId != null));
    }
}
