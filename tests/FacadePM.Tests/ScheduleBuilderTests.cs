/*
 * Drives the ScheduleBuilder page through bunit on the factory's real services and database, and
 * also calls the outline service, timescale, column definitions, Gantt visual model and
 * execution-state resolver directly. Each test seeds its own project with a distinct project
 * number, so tests sharing the class fixture's database never read each other's rows. Open builds
 * a new bunit context, registers a BrowserJs as IJSRuntime, navigates and renders; passing the
 * same BrowserJs to a later Open lets that render read what the earlier one stored. Rows, Row and
 * Summary turn the rendered grid into strings for assertions, and database checks go through Db()
 * so they read what the page actually saved.
 */
using System.Globalization;
using System.Text.Json;
using AngleSharp.Dom;
using Bunit;
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using FacadePM.Web.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace FacadePM.Tests;

/// <summary>
/// The schedule builder's jobs through the page (bunit on the program's services). The browser is
/// a fake IJSRuntime holding localStorage in memory, so stored layouts survive a second render.
/// </summary>
public class ScheduleBuilderTests(FacadePmFactory factory) : IClassFixture<FacadePmFactory>
{
    /// <summary>
    /// Seeded entities: Root is the top WBS node and Child sits under it; A is under Root, B and C
    /// are under Child, and Loose has no WBS node. Their Ids are only valid once SeedAsync has
    /// saved them.
    /// </summary>
    private sealed record Seed(Project Project, ProjectWbsNode Root, ProjectWbsNode Child, FacadeActivity A, FacadeActivity B, FacadeActivity C, FacadeActivity Loose);

    /// <summary>localStorage for the facadePm*.get/save/clear calls; confirm answers Confirm.</summary>
    private sealed class BrowserJs : IJSRuntime
    {
        /// <summary>
        /// Web defaults give camelCase property names and case-insensitive reading, which is why
        /// preset JSON such as visibleColumns deserializes on a later get.
        /// </summary>
        private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
        /// <summary>
        /// Keyed by the identifier's suffix after its get, save or clear prefix, so an identifier
        /// ending in saveSelectedProjectId stores under SelectedProjectId. Values are JSON text.
        /// </summary>
        public Dictionary<string, string> Storage { get; } = [];
        /// <summary>
        /// Every identifier is recorded in call order, including calls that only fall through to
        /// the default result, so tests can check that a script function was invoked.
        /// </summary>
        public List<string> Calls { get; } = [];
        /// <summary>
        /// Answer returned for each "confirm" call; the archive test flips it between two clicks.
        /// </summary>
        public bool Confirm { get; set; } = true;

        /// <summary>
        /// Forwards with CancellationToken.None so a single body handles both overloads.
        /// </summary>
        public ValueTask<T> InvokeAsync<T>(string identifier, object?[]? args) => InvokeAsync<T>(identifier, CancellationToken.None, args);

        /// <summary>
        /// Records the call, then dispatches on the identifier's last segment. Order matters: save
        /// is checked before clear, clear before get, and the confirm and positionContextMenu cases
        /// are only reached when none of the prefixed branches returned.
        /// </summary>
        public ValueTask<T> InvokeAsync<T>(string identifier, CancellationToken cancellationToken, object?[]? args)
        {
            Calls.Add(identifier);
            // With no dot, LastIndexOf gives -1, so the slice starts at 0 and the whole identifier
            // is kept; this is how "confirm" survives unchanged.
            var name = identifier[(identifier.LastIndexOf('.') + 1)..];
            // The slice offsets 3, 4 and 5 are the lengths of "get", "save" and "clear". A name
            // with none of these prefixes keeps its full text as the key, but that key is never
            // used.
            var key = name.StartsWith("get") ? name[3..] : name.StartsWith("save") ? name[4..] : name.StartsWith("clear") ? name[5..] : name;
            // Only the first argument is stored. A get on a missing key does not return here; it
            // falls through the rest of the chain to the default result.
            if (name.StartsWith("save")) Storage[key] = JsonSerializer.Serialize(args![0], Web);
            else if (name.StartsWith("clear")) Storage.Remove(key);
            else if (name.StartsWith("get") && Storage.TryGetValue(key, out var json)) return new(JsonSerializer.Deserialize<T>(json, Web)!);
            else if (identifier == "confirm") return new((T)(object)Confirm);
            else if (name == "positionContextMenu") return new(JsonSerializer.Deserialize<T>($"{{\"x\":{args![0]},\"y\":{args[1]}}}", Web)!);
            // Every other call, and any get with nothing stored, yields default(T): null for
            // reference types, zero or false for value types.
            return new(default(T)!);
        }
    }

    /// <summary>
    /// Builds a project that starts Monday 5 Jan 2026 with a two-level WBS and four activities,
    /// then one finish-to-start link from A to B. Act makes finish dates inclusive: finish = start
    /// + day + days - 1, so A10 runs 5–9 Jan, A20 10–14 Jan, A30 17–19 Jan and A40 is the single
    /// day of 15 Jan.
    /// </summary>
    private async Task<Seed> SeedAsync(string number)
    {
        // The scoped DbContext is disposed with the scope, so later reads use Db() rather than
        // these tracked entities.
        await using var scope = factory.Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
        var start = new DateOnly(2026, 1, 5);
        var project = new Project { Name = "Tower " + number, ProjectNumber = number, ClientName = "C", Location = "L", PlannedStartDate = start, PlannedFinishDate = new(2026, 6, 1), ScheduleDataDate = start };
        var root = new ProjectWbsNode { Project = project, Code = "01", Name = "Facade", SortOrder = 1 };
        var child = new ProjectWbsNode { Project = project, Parent = root, Code = "01.1", Name = "Glazing", SortOrder = 1 };
        FacadeActivity Act(string code, string name, ProjectWbsNode? node, int day, int days) => new()
        {
            Project = project, WbsNode = node, ActivityCode = code, Name = name, UnitOfMeasure = "m2", ResponsibleParty = "Site",
            PlannedStartDate = start.AddDays(day), PlannedFinishDate = start.AddDays(day + days - 1), PlannedDurationDays = days,
            DurationSource = ScheduleDurationSource.Manual, DurationBasis = ScheduleDurationBasis.CalendarDays, ActivityType = ActivityType.Task
        };
        // A30 starts two days after A20 finishes and has no links, so it is the one activity the
        // engine can move freely; A40 has no node and lands in the unassigned group.
        var (a, b, c, loose) = (Act("A10", "Brackets", root, 0, 5), Act("A20", "Panels", child, 5, 5), Act("A30", "Sealant", child, 12, 3), Act("A40", "Handover", null, 10, 1));
        // Adding the activities also adds the project and both WBS nodes through their navigation
        // properties.
        db.AddRange(a, b, c, loose);
        // The first save is needed to generate a.Id and b.Id before the relationship row can refer
        // to them.
        await db.SaveChangesAsync();
        // This single A10 → A20 link is what gives A20 a predecessor count of 1, A10 a successor
        // count of 1, and the one critical connector in the Gantt test.
        db.FacadeActivityRelationships.Add(new FacadeActivityRelationship { ProjectId = project.Id, PredecessorActivityId = a.Id, SuccessorActivityId = b.Id, RelationshipType = ActivityRelationshipType.FinishToStart, CreatedUtc = DateTime.UtcNow });
        await db.SaveChangesAsync();
        return new(project, root, child, a, b, c, loose);
    }

    /// <summary>
    /// Returns the context along with the page so the caller can dispose it. Only when a projectId
    /// is given does it wait for the table; with none, the page may first show the selector or
    /// restore a stored project, and callers wait for that themselves.
    /// </summary>
    private (BunitContext Context, IRenderedComponent<ScheduleBuilder> Page) Open(int? projectId, BrowserJs? js = null)
    {
        var context = factory.CreatePageContext();
        // Registered before Render so the page receives this instance; sharing one BrowserJs
        // across contexts shares its Storage.
        context.Services.AddSingleton<IJSRuntime>(js ?? new BrowserJs());
        // The page reads its project from this URL, so the ?projectId= form is how a link
        // overrides a stored selection.
        context.Services.GetRequiredService<NavigationManager>().NavigateTo(projectId is null ? "schedule-builder" : $"schedule-builder?projectId={projectId}");
        var page = context.Render<ScheduleBuilder>();
        if (projectId is not null)
            page.WaitForAssertion(() => page.Find(".schedule-builder-table"));
        return (context, page);
    }

    /// <summary>
    /// Each call opens a new scope and a new context from IDbContextFactory, so reads see the saved
    /// database state rather than entities tracked elsewhere.
    /// </summary>
    private FacadePmDbContext Db() => factory.Services.CreateScope().ServiceProvider.GetRequiredService<IDbContextFactory<FacadePmDbContext>>().CreateDbContext();

    /// <summary>
    /// Summary rows produce their trimmed label, where code and name run together (for example
    /// "01Facade"). Activity rows produce their ID text, and a row with neither produces "draft",
    /// which is how the inline new-activity row shows up. Feedback rows are skipped so validation
    /// messages do not shift the order.
    /// </summary>
    private static string[] Rows(IRenderedComponent<ScheduleBuilder> page) =>
        page.FindAll("#schedule-builder-table-grid tbody tr:not(.schedule-edit-feedback-row)")
            .Select(row => row.ClassList.Contains("schedule-summary-row") ? row.QuerySelector(".schedule-summary-label")!.TextContent.Trim() : row.QuerySelector(".schedule-activity-id-text")?.TextContent ?? "draft")
            .ToArray();

    /// <summary>
    /// Single throws on zero or several matches, so every lookup also asserts that the code appears
    /// exactly once.
    /// </summary>
    private static IElement Row(IRenderedComponent<ScheduleBuilder> page, string code) =>
        page.FindAll("tr.schedule-activity-row").Single(row => row.QuerySelector(".schedule-activity-id-text")?.TextContent == code);

    /// <summary>
    /// Matching is by Contains, so "Unassigned" finds "Unassigned activities", but the label must
    /// still be unique among summary rows.
    /// </summary>
    private static IElement Summary(IRenderedComponent<ScheduleBuilder> page, string label) =>
        page.FindAll("tr.schedule-summary-row").Single(row => row.QuerySelector(".schedule-summary-label")!.TextContent.Contains(label));

    /// <summary>
    /// Find throws when no button carries this exact title, which makes a missing or renamed
    /// toolbar button fail the test.
    /// </summary>
    private static IElement Button(IRenderedComponent<ScheduleBuilder> page, string title) => page.Find($"button[title='{title}']");

    /// <summary>
    /// Sends keydown to the Gantt layout container; the Escape, Enter, Ctrl+X and Ctrl+V shortcuts
    /// exercised below are all raised there.
    /// </summary>
    private static void Key(IRenderedComponent<ScheduleBuilder> page, string key, bool ctrl = false) =>
        page.Find("#schedule-builder-gantt-layout").KeyDown(new KeyboardEventArgs { Key = key, CtrlKey = ctrl });

    /// <summary>
    /// Starts with no project, picks one in the selector, and checks the outline, default columns,
    /// link counts, engine dates and the stored selection. It then reopens twice with the same
    /// storage to check restore and query-string precedence.
    /// </summary>
    [Fact]
    public async Task PickingAProjectLoadsOutlineRelationshipsColumnsAndCalculation()
    {
        var seed = await SeedAsync("SB-PICK");
        var js = new BrowserJs();
        var (context, page) = Open(null, js);
        using var _ = context;
        page.Find("#schedule-project-selector select").Change(seed.Project.Id.ToString());
        // Depth-first order: each WBS node is followed by its own activities and then its child
        // nodes, and the unassigned group with A40 comes last.
        page.WaitForAssertion(() => Assert.Equal(["01Facade", "A10", "01.1Glazing", "A20", "A30", "Unassigned activities", "A40"], Rows(page)));
        Assert.Equal(["Activity ID", "Activity Name", "Type", "Status", "Start", "Finish", "Original Duration", "% Complete", "Responsible Party"],
            page.FindAll("#schedule-builder-table-grid th .schedule-column-header-label").Select(th => th.TextContent));
        Assert.Contains("P 1", Row(page, "A20").TextContent);
        Assert.Contains("S 1", Row(page, "A10").TextContent);
        // The engine moves A20 after A10's finish (9 Jan) and leaves saved dates as they are.
        Assert.Contains("10-Jan-2026", Row(page, "A20").TextContent);
        // After loading, the first WBS summary row is the selected one.
        Assert.Contains("schedule-summary-selected", Summary(page, "Facade").ClassName);
        // Comparing with Id.ToString() means the stored JSON is a bare number, not a quoted
        // string.
        Assert.Equal(seed.Project.Id.ToString(), js.Storage["SelectedProjectId"]);

        // A stored project comes back on the next visit; ?projectId= wins over it.
        var other = await SeedAsync("SB-PICK2");
        // A new context on the same BrowserJs with no projectId should restore the project saved
        // above.
        var (again, reopened) = Open(null, js);
        using var __ = again;
        reopened.WaitForAssertion(() => Assert.Contains("A40", Rows(reopened)));
        Assert.Equal(seed.Project.Id.ToString(), reopened.Find("#schedule-project-selector select").GetAttribute("value"));
        // The link names the second project, which must win over the stored first one.
        var (linked, fromLink) = Open(other.Project.Id, js);
        using var ___ = linked;
        Assert.Equal(other.Project.Id.ToString(), fromLink.Find("#schedule-project-selector select").GetAttribute("value"));
    }

    /// <summary>
    /// Checks that search keeps matching activities inside their WBS ancestors, that sorting only
    /// reorders rows within a group, and that collapsing a group hides only its descendants.
    /// </summary>
    [Fact]
    public async Task SearchSortAndCollapseKeepWbsGroups()
    {
        var seed = await SeedAsync("SB-SEARCH");
        var (context, page) = Open(seed.Project.Id);
        using var _ = context;
        page.Find(".schedule-topbar-search-field input").Change("panel");
        // "panel" matches "Panels" regardless of case. Glazing's ancestor Facade stays for
        // context, while A10, A30 and the unassigned group, which has no match, drop out.
        page.WaitForAssertion(() => Assert.Equal(["01Facade", "01.1Glazing", "A20"], Rows(page)));
        page.Find(".schedule-topbar-search-field input").Change("");
        page.WaitForAssertion(() => Assert.Equal(7, Rows(page).Length));

        // Choosing ActivityName and then the second direction button reverses name order within
        // Glazing (Sealant before Panels), while the groups themselves stay in WBS order.
        page.Find(".schedule-topbar-sort-field select").Change("ActivityName");
        page.FindAll(".schedule-sort-direction-button")[1].Click();
        Assert.Equal(["01Facade", "A10", "01.1Glazing", "A30", "A20", "Unassigned activities", "A40"], Rows(page));
        // Reset goes back to the unsorted order; A20 before A30 matches their planned starts of 10
        // and 17 Jan.
        page.Find(".schedule-sort-reset").Click();
        Assert.Equal(["01Facade", "A10", "01.1Glazing", "A20", "A30", "Unassigned activities", "A40"], Rows(page));

        // A collapsed group hides only its own rows, nested groups included.
        Summary(page, "Glazing").QuerySelector(".schedule-summary-toggle")!.Click();
        // Collapsing Glazing hides A20 and A30 but keeps its own summary row.
        Assert.Equal(["01Facade", "A10", "01.1Glazing", "Unassigned activities", "A40"], Rows(page));
        Summary(page, "Facade").QuerySelector(".schedule-summary-toggle")!.Click();
        // Collapsing Facade hides A10 and the whole Glazing group, including its summary row,
        // while the unassigned group stays visible.
        Assert.Equal(["01Facade", "Unassigned activities", "A40"], Rows(page));
        Summary(page, "Facade").QuerySelector(".schedule-summary-toggle")!.Click();
        Summary(page, "Glazing").QuerySelector(".schedule-summary-toggle")!.Click();
        Assert.Equal(7, Rows(page).Length);
    }

    /// <summary>
    /// Adds an activity inline under the selected WBS node. The draft's cancel and commit methods
    /// are called directly, with the same arguments the browser-side draft row would pass.
    /// </summary>
    [Fact]
    public async Task InlineAddSavesOnEnterAndEscCancels()
    {
        var seed = await SeedAsync("SB-ADD");
        var js = new BrowserJs();
        var (context, page) = Open(seed.Project.Id, js);
        using var _ = context;
        // The selected summary row decides which WBS node the draft belongs to.
        Summary(page, "Glazing").Click();
        Button(page, "Add activity").Click();
        page.WaitForAssertion(() => Assert.Contains("draft", Rows(page)));
        // F0010 is the code proposed for the project's first new activity, not derived from the
        // seeded A codes.
        Assert.Equal("F0010", page.Find("#schedule-new-activity-code").GetAttribute("value"));
        Assert.Contains("facadePmScheduleBuilder.activateNewActivityDraft", js.Calls);
        // Cancelling removes the draft row without saving anything.
        await page.InvokeAsync(() => page.Instance.CancelNewActivityDraftFromJsAsync());
        Assert.DoesNotContain("draft", Rows(page));

        Button(page, "Add activity").Click();
        page.WaitForAssertion(() => Assert.Contains("draft", Rows(page)));
        // Arguments run: code, name, type, status, start, finish, duration, quantity, unit,
        // responsible party, and a final null. A whitespace-only name is rejected with a message
        // and leaves the draft open.
        await page.InvokeAsync(() => page.Instance.CommitNewActivityDraftFromJsAsync("F0010", " ", "Task", "NotStarted", "2026-02-02", "2026-02-04", "3", "12.5", "m2", "Site", null));
        Assert.Contains("Enter an activity name.", page.Markup);
        // 2–4 Feb is three inclusive days, which agrees with the duration of 3 given as text.
        await page.InvokeAsync(() => page.Instance.CommitNewActivityDraftFromJsAsync("F0010", "Mullions", "Task", "NotStarted", "2026-02-02", "2026-02-04", "3", "12.5", "m2", "Site", null));
        // F0010 lands in Glazing after A30, which matches its later start of 2 Feb.
        page.WaitForAssertion(() => Assert.Equal(["01Facade", "A10", "01.1Glazing", "A20", "A30", "F0010", "Unassigned activities", "A40"], Rows(page)));
        var created = await Db().FacadeActivities.SingleAsync(activity => activity.ProjectId == seed.Project.Id && activity.ActivityCode == "F0010");
        // The saved row keeps Glazing as its node, the decimal quantity 12.5, the typed duration
        // and a Manual duration source.
        Assert.Equal((seed.Child.Id, 12.5m, 3, ScheduleDurationSource.Manual), (created.WbsNodeId!.Value, created.PlannedQuantity, created.PlannedDurationDays!.Value, created.DurationSource));
    }

    /// <summary>
    /// Double-clicking the name cell (index 1, after the ID cell) opens an editor. Escape must
    /// discard the typed text without a save, and Enter must save it. The toolbar link then points
    /// at the full editor for the selected activity.
    /// </summary>
    [Fact]
    public async Task InlineEditSavesOnEnterAndFullEditorLinks()
    {
        var seed = await SeedAsync("SB-EDIT");
        var (context, page) = Open(seed.Project.Id);
        using var _ = context;
        Row(page, "A30").QuerySelectorAll("td")[1].DoubleClick();
        page.Find("td.schedule-cell-editing input").Input("Silicone");
        Key(page, "Escape");
        // The database still holds the seeded name, which shows Escape never wrote anything.
        Assert.Equal("Sealant", (await Db().FacadeActivities.FindAsync(seed.C.Id))!.Name);
        Assert.Contains("Sealant", Row(page, "A30").TextContent);

        Row(page, "A30").QuerySelectorAll("td")[1].DoubleClick();
        page.Find("td.schedule-cell-editing input").Input("Silicone");
        Key(page, "Enter");
        page.WaitForAssertion(() => Assert.Contains("Silicone", Row(page, "A30").TextContent));
        Assert.Equal("Silicone", (await Db().FacadeActivities.FindAsync(seed.C.Id))!.Name);
        Assert.Equal($"activities/{seed.C.Id}/edit", page.Find("a[title='Open selected activity']").GetAttribute("href"));
    }

    /// <summary>
    /// Archiving goes through the browser confirm. Declining leaves the activity untouched, and
    /// accepting archives it and removes it from the grid.
    /// </summary>
    [Fact]
    public async Task ArchiveAsksForConfirmation()
    {
        var seed = await SeedAsync("SB-ARCH");
        var js = new BrowserJs { Confirm = false };
        var (context, page) = Open(seed.Project.Id, js);
        using var _ = context;
        Row(page, "A40").Click();
        Button(page, "Archive selected activity").Click();
        Assert.False((await Db().FacadeActivities.FindAsync(seed.Loose.Id))!.IsArchived);
        js.Confirm = true;
        Button(page, "Archive selected activity").Click();
        page.WaitForAssertion(() => Assert.Contains("Activity archived.", page.Markup));
        Assert.DoesNotContain("A40", Rows(page));
        Assert.True((await Db().FacadeActivities.FindAsync(seed.Loose.Id))!.IsArchived);
    }

    /// <summary>
    /// Moves activities by cut and paste, using keyboard shortcuts first and toolbar buttons
    /// second, into a WBS node and then into the unassigned group.
    /// </summary>
    [Fact]
    public async Task CutAndPasteMovesToWbsNodeAndUnassigned()
    {
        var seed = await SeedAsync("SB-MOVE");
        var (context, page) = Open(seed.Project.Id);
        using var _ = context;
        Row(page, "A40").Click();
        Key(page, "x", ctrl: true);
        // Cutting only marks the activity and reports it; nothing moves until paste.
        Assert.Contains("Cut 1 activity (A40)", page.Markup);
        Summary(page, "Glazing").Click();
        Key(page, "v", ctrl: true);
        page.WaitForAssertion(() => Assert.Contains("Moved 1 activity to Glazing.", page.Markup));
        // A40 now sits between A20 and A30, which matches planned starts of 10, 15 and 17 Jan. The
        // unassigned summary row stays even though it is now empty.
        Assert.Equal(["01Facade", "A10", "01.1Glazing", "A20", "A40", "A30", "Unassigned activities"], Rows(page));

        Row(page, "A10").Click();
        Button(page, "Cut selected activities").Click();
        // Pasting onto the unassigned summary row clears the node, so A10's WbsNodeId becomes
        // null.
        Summary(page, "Unassigned").Click();
        Button(page, "Paste cut activities").Click();
        page.WaitForAssertion(() => Assert.Contains("Moved 1 activity to Unassigned activities.", page.Markup));
        await using var db = Db();
        Assert.Equal((seed.Child.Id, (int?)null), ((await db.FacadeActivities.FindAsync(seed.Loose.Id))!.WbsNodeId!.Value, (await db.FacadeActivities.FindAsync(seed.A.Id))!.WbsNodeId));
    }

    /// <summary>
    /// Edits A20's predecessor link to A10: type, lag (with range validation) and lag basis. It
    /// then adds A20 → A30 from the successor panel and finally deletes the original link.
    /// </summary>
    [Fact]
    public async Task RelationshipsOfTheSelectedActivityAreAddedChangedAndRemoved()
    {
        var seed = await SeedAsync("SB-REL");
        var (context, page) = Open(seed.Project.Id);
        using var _ = context;
        Row(page, "A20").Click();
        var link = page.Find(".relationship-bottom-table tbody tr");
        Assert.Contains("A10", link.TextContent);
        link.QuerySelector("select")!.Change("StartToStart");
        page.Find(".relationship-bottom-table input[type=number]").Change("9999");
        // 9999 is outside ±3650, so a message is shown; the later "Relationship updated." shows
        // that only the valid value is saved.
        Assert.Contains("Lag must be a whole number between -3650 and 3650 days.", page.Markup);
        page.Find(".relationship-bottom-table input[type=number]").Change("2");
        page.FindAll(".relationship-bottom-table select")[1].Change("WorkingDays");
        page.WaitForAssertion(() => Assert.Contains("Relationship updated.", page.Markup));
        // Single works here because the project holds only the seeded relationship at this point.
        var saved = await Db().FacadeActivityRelationships.SingleAsync(item => item.ProjectId == seed.Project.Id);
        Assert.Equal((ActivityRelationshipType.StartToStart, 2, ScheduleLagBasis.WorkingDays), (saved.RelationshipType, saved.LagDays, saved.LagBasis));

        Button(page, "Show successor panel").Click();
        // Double-clicking A30 in the panel's outline adds the selected activity A20 as predecessor
        // and A30 as successor.
        page.FindAll(".relationship-outline-activity").Single(row => row.TextContent.Contains("A30")).DoubleClick();
        page.WaitForAssertion(() => Assert.Contains("Relationship added.", page.Markup));
        Assert.True(await Db().FacadeActivityRelationships.AnyAsync(item => item.PredecessorActivityId == seed.B.Id && item.SuccessorActivityId == seed.C.Id));

        page.FindAll(".relationship-bottom-tabs button").Single(button => button.TextContent == "Predecessors").Click();
        // The only predecessor row left is the link from A10; its button deletes it.
        page.Find(".relationship-bottom-table button").Click();
        page.WaitForAssertion(() => Assert.Contains("No predecessor relationships.", page.Markup));
        Assert.False(await Db().FacadeActivityRelationships.AnyAsync(item => item.Id == saved.Id));
    }

    /// <summary>
    /// Checks that the preview reports counts and critical flags and that running the schedule
    /// changes displayed dates but not saved planned dates. Changing the status date saves it on
    /// the project and recalculates.
    /// </summary>
    [Fact]
    public async Task PreviewAndRunScheduleShowEngineResultsWithoutWritingAndStoreTheStatusDate()
    {
        var seed = await SeedAsync("SB-CALC");
        var (context, page) = Open(seed.Project.Id);
        using var _ = context;
        Button(page, "CP - show calculation preview and assumptions").Click();
        var card = page.Find(".schedule-preview-card").TextContent;
        Assert.Contains("saved planned dates have not been changed", card);
        Assert.Contains("Activities 4", card);
        Assert.Contains("Relationships 1", card);
        // A10 → A20 is the only chain, so both are critical in the preview; A30 has no links and
        // is not.
        Assert.Contains("schedule-row-preview-critical", Row(page, "A20").ClassName);
        Assert.Contains("Preview critical", Row(page, "A10").TextContent);
        Assert.DoesNotContain("schedule-row-preview-critical", Row(page, "A30").ClassName);
        Row(page, "A30").Click();
        Assert.Contains("working-day total float", page.Find(".schedule-preview-selected").TextContent);

        page.Find(".schedule-gantt-run-button").Click();
        Assert.Contains("Schedule recalculated at data date 2026-01-05.", page.Markup);
        // Unlinked A30 is now shown starting on the data date of 5 Jan, while its saved start
        // stays 17 Jan (5 Jan plus 12 days).
        Assert.Contains("05-Jan-2026", Row(page, "A30").TextContent);
        Assert.Equal(new DateOnly(2026, 1, 17), (await Db().FacadeActivities.FindAsync(seed.C.Id))!.PlannedStartDate);

        page.Find(".schedule-gantt-data-date-field input[type=date]").Change("2026-01-12");
        page.WaitForAssertion(() => Assert.Contains("Schedule status date set to 2026-01-12 and schedule recalculated.", page.Markup));
        Assert.Equal(new DateOnly(2026, 1, 12), (await Db().Projects.FindAsync(seed.Project.Id))!.ScheduleDataDate);
        // Moving the status date to 12 Jan also moves A30's displayed start to 12 Jan.
        Assert.Contains("12-Jan-2026", Row(page, "A30").TextContent);
        page.Find(".schedule-gantt-data-date-field input[type=date]").Change("");
        // An empty date is rejected with a message instead of being saved.
        Assert.Contains("Enter a valid project schedule status date.", page.Markup);
    }

    /// <summary>
    /// Reseeds A40 as a milestone and A10 as started on 5 Jan at 40% with a data date of 7 Jan. It
    /// then counts each Gantt element, steps through the four zoom modes, and re-renders under a
    /// comma-decimal culture.
    /// </summary>
    [Fact]
    public async Task GanttDrawsBarsMilestonesRollupsActualsMarkersAndConnectorsAndZooms()
    {
        var seed = await SeedAsync("SB-GANTT");
        await using (var db = Db())
        {
            var milestone = await db.FacadeActivities.FindAsync(seed.Loose.Id);
            milestone!.ActivityType = ActivityType.Milestone;
            var started = await db.FacadeActivities.FindAsync(seed.A.Id);
            (started!.ActualStartDate, started.PercentComplete, started.Status) = (new DateOnly(2026, 1, 5), 40, ActivityStatus.InProgress);
            (await db.Projects.FindAsync(seed.Project.Id))!.ScheduleDataDate = new DateOnly(2026, 1, 7);
            await db.SaveChangesAsync();
        }

        var (context, page) = Open(seed.Project.Id);
        using var _ = context;
        // A10, A20 and A30 draw as bars and A40 as the single milestone; only A10 has an actual
        // start, so there is one actual span.
        Assert.Equal(3, page.FindAll(".schedule-gantt-bar:not(.schedule-gantt-milestone)").Count);
        Assert.Single(page.FindAll(".schedule-gantt-milestone"));
        Assert.Single(page.FindAll(".schedule-gantt-actual-span"));
        // Only A10 has progress, so 24 is the one non-zero progress width.
        Assert.Equal(["24"], page.FindAll(".schedule-gantt-bar[data-progress-width]").Select(bar => bar.GetAttribute("data-progress-width")).Where(width => width != "0"));
        // The finish of 14 Jan rather than A30's saved 19 Jan matches rollup dates that place
        // unlinked A30 from the 7 Jan data date. 13% matches the plain mean of 40, 0 and 0,
        // rounded down.
        Assert.Contains("Facade: 2026-01-05 to 2026-01-14; 3 activities; 13% complete.", page.FindAll(".schedule-gantt-summary-bar").Select(bar => bar.GetAttribute("title")));
        Assert.Single(page.FindAll(".schedule-gantt-data-date-line"));
        // Only the A10 → A20 link exists, and it is drawn as critical.
        Assert.Single(page.FindAll(".schedule-gantt-relationships path.schedule-gantt-relationship-critical"));

        var widths = new List<string>();
        foreach (var zoom in new[] { "Day", "Week", "Month", "Fit" })
        {
            page.FindAll(".schedule-gantt-zoom-buttons button").Single(button => button.TextContent == zoom).Click();
            widths.Add(page.Find(".schedule-gantt-canvas").GetAttribute("style")!);
        }

        // Each zoom must produce a different canvas style, so no two modes share a width.
        Assert.Equal(4, widths.Distinct().Count());
        Assert.Contains("Jan", page.Find(".schedule-gantt-tick-row").TextContent);
        Assert.Contains("2026", page.Find(".schedule-gantt-month-row").TextContent);

        // The progress line's half-pixel row centres stay valid SVG points under a comma decimal separator.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        // Re-rendering is needed so the markup is produced again under the new culture.
        page.Render();
        Assert.Matches(@"^\d+,[\d.]+( \d+,[\d.]+)+$", page.Find(".schedule-gantt-progress-line-path").GetAttribute("points"));
    }

    /// <summary>
    /// Changes the column set through the dialog, then resizes a column and two panes from the
    /// script callbacks. A new render on the same storage must show the same headers and sizes.
    /// </summary>
    [Fact]
    public async Task ColumnsAndPanesAreStoredAndRestored()
    {
        var seed = await SeedAsync("SB-COLS");
        var js = new BrowserJs();
        var (context, page) = Open(seed.Project.Id, js);
        using var _ = context;
        Button(page, "Columns").Click();
        page.FindAll(".schedule-context-menu-item").Single(item => item.TextContent == "Columns...").Click();
        // Notes is added to the end of the selected list and then moved up one place, ahead of
        // Responsible Party; Type is removed.
        page.FindAll("[aria-label='Available columns'] button").Single(button => button.TextContent == "Notes").Click();
        Button(page, "Add selected column").Click();
        Button(page, "Move selected column up").Click();
        page.FindAll("[aria-label='Selected columns in display order'] button").Single(button => button.TextContent == "Type").Click();
        Button(page, "Remove selected column").Click();
        page.FindAll(".schedule-column-dialog-footer button").Single(button => button.TextContent == "Apply").Click();
        string[] Headers(IRenderedComponent<ScheduleBuilder> cut) => cut.FindAll("#schedule-builder-table-grid th .schedule-column-header-label").Select(th => th.TextContent).ToArray();
        Assert.Equal(["Activity ID", "Activity Name", "Status", "Start", "Finish", "Original Duration", "% Complete", "Notes", "Responsible Party"], Headers(page));

        // These calls stand where the browser's drag handlers would report sizes.
        await page.InvokeAsync(() => page.Instance.SetColumnWidthFromJs("name", 900));
        await page.InvokeAsync(() => page.Instance.SetSchedulePaneWidthFromJs("Top", 900));
        await page.InvokeAsync(() => page.Instance.SetSchedulePaneWidthFromJs("BottomHeight", 200));

        var (again, reopened) = Open(seed.Project.Id, js);
        using var __ = again;
        reopened.WaitForAssertion(() => Assert.Equal(Headers(page), Headers(reopened)));
        // The name column was asked for at 900 px but comes back at 520 px, so its width is
        // capped, while the pane sizes of 900 and 200 come back as given.
        Assert.Contains("width: 520px", reopened.Find("col[data-column-key=name]").GetAttribute("style"));
        Assert.Contains("--schedule-top-left-pane-width: 900px", reopened.Find("#schedule-builder-gantt-layout").GetAttribute("style"));
        Assert.Contains("--schedule-bottom-panel-height: 200px", reopened.Find(".schedule-builder-workspace").GetAttribute("style"));
    }

    /// <summary>
    /// Captures baseline BL-1, assigns it at project level, then moves A20 a week later and adds
    /// A50 after the capture. Baseline columns are preset in storage so the grid shows them on
    /// first render.
    /// </summary>
    [Fact]
    public async Task BaselineComparisonShowsBarsDatesAndVarianceOfTheAssignedSlot()
    {
        var seed = await SeedAsync("SB-BASE");
        await using (var scope = factory.Services.CreateAsyncScope())
        {
            var baseline = await scope.ServiceProvider.GetRequiredService<ScheduleBaselineService>()
                .CaptureAsync(new ScheduleBaselineCaptureRequest { ProjectId = seed.Project.Id, BaselineNumber = "BL-1", CapturedBy = "admin" });
            await scope.ServiceProvider.GetRequiredService<ScheduleBaselineAssignmentService>().AssignAsync(
                new(seed.Project.Id, ScheduleBaselineAssignmentType.Project, baseline.Id, null, new(1, "admin", ["Administrator"])));
            var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
            var moved = await db.FacadeActivities.FindAsync(seed.B.Id);
            (moved!.PlannedStartDate, moved.PlannedFinishDate) = (moved.PlannedStartDate.AddDays(7), moved.PlannedFinishDate.AddDays(7));
            // A50 has no WBS node and is not in BL-1, so it falls in the unassigned group and
            // reads "Not baselined".
            db.FacadeActivities.Add(new FacadeActivity { ProjectId = seed.Project.Id, ActivityCode = "A50", Name = "Late add", UnitOfMeasure = "m2", ResponsibleParty = "Site", PlannedStartDate = new(2026, 2, 2), PlannedFinishDate = new(2026, 2, 3) });
            await db.SaveChangesAsync();
        }

        var js = new BrowserJs();
        js.Storage["ColumnLayoutPreferences"] = """{"visibleColumns":["baseline-start","baseline-finish","start-variance","finish-variance"]}""";
        var (context, page) = Open(seed.Project.Id, js);
        using var _ = context;
        Assert.Contains("Baseline Start", page.Find("#schedule-builder-table-grid thead").TextContent);
        Assert.Contains("2026-01-10", Row(page, "A20").TextContent);
        Assert.Equal(2, Row(page, "A20").QuerySelectorAll("td").Count(cell => cell.TextContent == "+5 wd default"));
        Assert.Contains("Not baselined", Row(page, "A50").TextContent);
        Assert.Contains("Project Baseline - BL-1", page.Find(".schedule-gantt-baseline-field").TextContent);

        Button(page, "Show selected comparison baseline bars").Click();
        // Four bars, for the four activities captured in BL-1, while A50 gets none. Only A20
        // moved, so there is one variance marker.
        page.WaitForAssertion(() => Assert.Equal(4, page.FindAll(".schedule-gantt-baseline-bar").Count));
        Assert.Single(page.FindAll(".schedule-gantt-baseline-variance"));
        // Switching to the Primary slot, which has no baseline assigned, removes every bar and
        // explains why.
        page.Find(".schedule-gantt-baseline-field select").Change("Primary");
        page.WaitForAssertion(() => Assert.Contains("Primary Baseline is unassigned. No baseline bars are shown.", page.Markup));
        Assert.Empty(page.FindAll(".schedule-gantt-baseline-bar"));
    }

    /// <summary>
    /// Gives A20 a labour requirement of 16 with no assignment and a log entry. It then checks the
    /// resource columns, the Resources tab and the log as the selection moves from A20 to A10.
    /// </summary>
    [Fact]
    public async Task ResourcesTabResourceColumnsAndActivityLogFollowTheSelectedActivity()
    {
        var seed = await SeedAsync("SB-RES");
        await using (var scope = factory.Services.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
            var crew = new Resource { ResourceCode = "SB-CREW", Name = "Glazing crew", ResourceType = ResourceType.Labour, UnitOfMeasure = "h", CostRateUnit = "h" };
            db.Add(new ActivityResourceRequirement { ProjectId = seed.Project.Id, FacadeActivityId = seed.B.Id, Resource = crew, RequiredQuantity = 16, UnitsPerDay = 8, PlannedStartDate = seed.B.PlannedStartDate, PlannedFinishDate = seed.B.PlannedFinishDate, IsActive = true });
            await db.SaveChangesAsync();
            await scope.ServiceProvider.GetRequiredService<ActivityLogService>().PostAsync(seed.B.Id, ActivityLogEntryType.Information, "Panels arrive Tuesday", 1);
        }

        var js = new BrowserJs();
        js.Storage["ColumnLayoutPreferences"] = """{"visibleColumns":["required-resources","unfilled-demand"]}""";
        var (context, page) = Open(seed.Project.Id, js);
        using var _ = context;
        page.WaitForAssertion(() => Assert.Contains("Glazing crew", Row(page, "A20").TextContent));
        // The last visible column is unfilled demand, which equals the whole 16 because nothing is
        // assigned.
        Assert.Contains("16", Row(page, "A20").QuerySelectorAll("td").Last().TextContent);

        Row(page, "A20").Click();
        page.WaitForAssertion(() => Assert.Contains("Panels arrive Tuesday", page.Markup));
        page.FindAll(".relationship-bottom-tabs button").Single(button => button.TextContent == "Resources").Click();
        page.WaitForAssertion(() => Assert.Contains("Glazing crew", page.Find(".schedule-resource-workspace").TextContent));
        Row(page, "A10").Click();
        page.WaitForAssertion(() => Assert.Contains("No resource requirements or assignments.", page.Find(".schedule-resource-workspace").TextContent));
        // Selecting A10 replaces A20's log entry as well as its resources.
        Assert.DoesNotContain("Panels arrive Tuesday", page.Markup);
    }

    /// <summary>
    /// Calls ScheduleOutlineService directly after archiving a WBS node that has a live child node
    /// and archiving the loose activity, then checks keys, levels, counts and search filtering.
    /// </summary>
    [Fact]
    public async Task OutlineServiceKeepsDepthFirstOrderCountsAndSendsOrphansToUnassigned()
    {
        var seed = await SeedAsync("SB-OUTLINE");
        await using (var db = Db())
        {
            var archived = new ProjectWbsNode { ProjectId = seed.Project.Id, Code = "02", Name = "Old", IsArchived = true };
            // Orphan itself is not archived, but its parent is, so neither node appears and A30,
            // moved onto Orphan, falls into the unassigned group.
            var orphan = new ProjectWbsNode { ProjectId = seed.Project.Id, Parent = archived, Code = "02.1", Name = "Orphan" };
            db.Add(orphan);
            await db.SaveChangesAsync();
            var c = await db.FacadeActivities.FindAsync(seed.C.Id);
            c!.WbsNodeId = orphan.Id;
            (await db.FacadeActivities.FindAsync(seed.Loose.Id))!.IsArchived = true;
            await db.SaveChangesAsync();
        }

        var service = factory.Services.CreateScope().ServiceProvider.GetRequiredService<ScheduleOutlineService>();
        var rows = await service.GetRowsAsync(seed.Project.Id, null);
        Assert.Equal(["wbs:" + seed.Root.Id, "activity:" + seed.A.Id, "wbs:" + seed.Child.Id, "activity:" + seed.B.Id, "unassigned", "activity:" + seed.C.Id], rows.Select(row => row.Key));
        // Levels follow depth: top nodes and the unassigned group at 0, their children at 1, and B
        // under Glazing at 2.
        Assert.Equal([0, 1, 1, 2, 0, 1], rows.Select(row => row.Level));
        // Root's count of 2 includes B from its child node, so counts roll up through descendants;
        // archived A40 is counted nowhere.
        Assert.Equal((2, 1, 1), (rows[0].ActivityCount, rows[2].ActivityCount, rows[4].ActivityCount));
        Assert.True(rows[4].IsSummary && !rows[5].IsSummary);

        // "GLAZ" matches the Glazing node's name regardless of case and brings its activity B
        // along with the Facade ancestor. A10, though under Facade, is left out.
        Assert.Equal(["wbs:" + seed.Root.Id, "wbs:" + seed.Child.Id, "activity:" + seed.B.Id], (await service.GetRowsAsync(seed.Project.Id, "GLAZ")).Select(row => row.Key));
        Assert.Equal(["unassigned", "activity:" + seed.C.Id], (await service.GetRowsAsync(seed.Project.Id, "sealant")).Select(row => row.Key));
        Assert.Empty(await service.GetRowsAsync(seed.Project.Id, "nothing"));
        // Project 0 has no rows, so the result is empty rather than just an unassigned group.
        Assert.Empty(await service.GetRowsAsync(0, null));
    }

    [Fact]
    public void TimescaleColumnsAndGanttVisualsFollowTheirRules()
    {
        // Week mode at 12 px per day over 28 Jan–10 Feb (14 days, 168 px). The result of 720 shows
        // the last argument acts as a minimum width. January's upper segment is 4 days × 12 = 48
        // px. The week starting Monday 2 Feb sits 5 days × 12 = 60 px in, giving three lower
        // segments: 28 Jan–1 Feb, 2–8 Feb and 9–10 Feb.
        var layout = ScheduleBuilderTimescale.Create(new(2026, 1, 28), new(2026, 2, 10), ScheduleBuilderTimescaleMode.Week, 12, 720);
        Assert.Equal((720, 2, 3), (layout.TimelineWidth, layout.UpperSegments.Count, layout.LowerSegments.Count));
        Assert.Equal(("Jan 2026", 0, 48), (layout.UpperSegments[0].Label, layout.UpperSegments[0].Left, layout.UpperSegments[0].Width));
        Assert.Equal((new DateOnly(2026, 2, 2), 60), (layout.LowerSegments[1].Start, layout.LowerSegments[1].Left));
        // Day mode at 28 px over the same 14 days is 392 px, above the 100 minimum, so it is not
        // padded.
        Assert.Equal(14 * 28, ScheduleBuilderTimescale.Create(new(2026, 1, 28), new(2026, 2, 10), ScheduleBuilderTimescaleMode.Day, 28, 100).TimelineWidth);
        // A custom value of 0 sanitizes to null, 500 is clamped to 64, and Custom with a valid
        // value uses it as given.
        Assert.Equal((null, 64, 5), (ScheduleBuilderTimescale.SanitizeCustomPixelsPerDay(0), ScheduleBuilderTimescale.ClampPixelsPerDay(500), ScheduleBuilderTimescale.PixelsForMode(ScheduleBuilderTimescaleMode.Custom, 5)));
        // Custom with no value falls back to 12 px per day.
        Assert.Equal(12, ScheduleBuilderTimescale.PixelsForMode(ScheduleBuilderTimescaleMode.Custom, null));
        // When the first two dates are equal, the markers share a date and go to lanes 0 and 1 so
        // they do not overlap. When the dates differ, both use lane 0.
        Assert.Equal((0, 1, true), ScheduleBuilderTimescale.MarkerLayout(new(2026, 1, 5), new(2026, 1, 5), new(2026, 1, 1), 12) is var same ? (same.TodayLane, same.DataDateLane, same.SharesDate) : default);
        Assert.Equal(0, ScheduleBuilderTimescale.MarkerLayout(new(2026, 1, 5), new(2026, 3, 5), new(2026, 1, 1), 12).DataDateLane);

        // Keys match regardless of case and duplicates collapse; unknown and "__selection" keys
        // are dropped, and activity-id and name are always added. Sorting first means only the set
        // is checked, not its order.
        Assert.Equal(["activity-id", "name", "notes"], ScheduleBuilderColumnDefinition.NormalizeVisibleKeys(["NOTES", "bogus", "__selection", "notes"]).Order(StringComparer.Ordinal));

        var dataDate = new DateOnly(2026, 1, 10);
        var late = new FacadeActivity { ActivityCode = "X", PlannedStartDate = new(2026, 1, 2), PlannedFinishDate = new(2026, 1, 4) };
        var calculated = new Application.Scheduling.Engine.SchedulingActivityResult { ActivityId = 1, IsCalculated = true, IsCritical = true, EarlyStart = dataDate, EarlyFinish = dataDate.AddDays(2) };
        // Planned 2–4 Jan lies before the 10 Jan data date with no actuals, so the bar is drawn at
        // the calculated 10–12 Jan and flagged as shifted and critical, with no progress segment.
        var shifted = ScheduleBuilderGanttVisualModel.BuildActivity(late, dataDate, calculated);
        Assert.Equal((dataDate, dataDate.AddDays(2), true, true, false), (shifted.BarStart, shifted.BarFinish, shifted.WasShiftedAfterDataDate, shifted.IsCritical, shifted.HasProgressSegment));
        // A finish before the start gives a zero-length bar at the 8 Jan start plus a date
        // warning; no engine result is passed.
        var broken = ScheduleBuilderGanttVisualModel.BuildActivity(new FacadeActivity { PlannedStartDate = new(2026, 1, 8), PlannedFinishDate = new(2026, 1, 1) }, dataDate, null);
        Assert.Equal((new DateOnly(2026, 1, 8), new DateOnly(2026, 1, 8), true), (broken.BarStart, broken.BarFinish, broken.HasDateWarning));
        var complete = new FacadeActivity { PlannedStartDate = new(2026, 1, 2), PlannedFinishDate = new(2026, 1, 4), ActualStartDate = new(2026, 1, 3), ActualFinishDate = new(2026, 1, 6), PercentComplete = 70 };
        // With actuals, the bar starts at the actual 3 Jan and progress ends at the actual finish
        // of 6 Jan. The calculated result does not mark it as shifted.
        var visual = ScheduleBuilderGanttVisualModel.BuildActivity(complete, dataDate, calculated);
        Assert.Equal((new DateOnly(2026, 1, 3), new DateOnly(2026, 1, 6), true, false), (visual.BarStart, visual.ProgressFinish!.Value, visual.IsComplete, visual.WasShiftedAfterDataDate));
        // An actual finish on or before the data date makes it Complete and normalizes the stated
        // 70% to 100.
        Assert.Equal((ScheduleActivityExecutionState.Complete, 100m), (ScheduleActivityExecutionStateResolver.Resolve(complete, dataDate) is var c ? (c.ExecutionState, c.NormalizedPercentComplete) : default));
        // At a data date of 4 Jan, after the actual start of 3 Jan but before the actual finish of
        // 6 Jan, it is InProgress.
        Assert.Equal(ScheduleActivityExecutionState.InProgress, ScheduleActivityExecutionStateResolver.Resolve(complete, new DateOnly(2026, 1, 4)).ExecutionState);
        // No actual dates means NotStarted, even though its planned dates lie before the data
        // date.
        Assert.Equal(ScheduleActivityExecutionState.NotStarted, ScheduleActivityExecutionStateResolver.Resolve(late, dataDate).ExecutionState);
    }
}
