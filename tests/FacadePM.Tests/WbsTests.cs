/*
 * Tests for the WBS page, its service and programme import and export. Blazor pages are rendered
 * with bUnit on the shared class fixture, and every outcome is then checked through a database
 * context from a new scope. Each test seeds its own project with a distinct number, so tests that
 * share the fixture's database don't see one another's rows. The schedule seeding helper feeds the
 * CSV round-trip tests. The XER test builds its file inline.
 */
using System.Globalization;
using AngleSharp.Dom;
using Bunit;
using FacadePM.Application.Activities;
using FacadePM.Application.DataExchange;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using FacadePM.Web.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FacadePM.Tests;

/// <summary>The WBS page and its service, programme import and export.</summary>
public class WbsTests(FacadePmFactory factory) : IClassFixture<FacadePmFactory>
{
    /// <summary>
    /// Each call resolves from a new scope, so the context starts with an empty change tracker and
    /// reads only what earlier saves committed.
    /// </summary>
    private FacadePmDbContext Db() => factory.Services.CreateScope().ServiceProvider.GetRequiredService<FacadePmDbContext>();

    /// <summary>
    /// Resolving from a new scope keeps scoped dependencies from leaking between services fetched
    /// in separate calls.
    /// </summary>
    private T Service<T>() where T : notnull => factory.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// The saved project's Id is filled in by SaveChangesAsync, and later helpers attach this
    /// instance to other contexts by that Id.
    /// </summary>
    private async Task<Project> SeedProjectAsync(string number)
    {
        await using var db = Db();
        var project = new Project { ProjectNumber = number, Name = "Tower " + number, ClientName = "C", Location = "L", PlannedStartDate = new(2026, 1, 5), PlannedFinishDate = new(2026, 6, 30) };
        db.Add(project);
        await db.SaveChangesAsync();
        return project;
    }

    /// <summary>
    /// Planned dates run from 2 February plus the day offset to four days later. For example,
    /// startDay 9 gives 9 to 13 February. Because February 2026 has 28 days, startDay above 24
    /// makes the DateOnly constructor throw.
    /// </summary>
    private static FacadeActivity Activity(Project project, string code, ProjectWbsNode? node, int startDay = 2) => new()
    {
        Project = project, WbsNode = node, ActivityCode = code, Name = "Activity " + code, UnitOfMeasure = "m2", ResponsibleParty = "Site",
        PlannedStartDate = new(2026, 2, startDay), PlannedFinishDate = new(2026, 2, startDay + 4), PlannedQuantity = 40, Status = ActivityStatus.InProgress, PercentComplete = 25
    };

    /// <summary>
    /// First throws when no row matches yet, which is why callers that race a render wrap this in
    /// WaitForAssertion.
    /// </summary>
    private static IElement Row<T>(IRenderedComponent<T> cut, string text) where T : IComponent =>
        cut.FindAll(".fpm-wbs-left-row").First(row => row.TextContent.Contains(text));

    /// <summary>
    /// The title goes inside a single-quoted attribute selector, so titles passed here must not
    /// contain a single quote.
    /// </summary>
    private static void Command<T>(IRenderedComponent<T> cut, string title) where T : IComponent => cut.Find($"button[title='{title}']").Click();

    [Fact]
    public async Task WbsPageEditsTheTreeSavesAutomaticAndManualCodesAndPostsNotes()
    {
        // Fetching the route over HTTP checks that the page is served to a signed-in admin, apart
        // from the bUnit rendering below.
        var browser = await factory.SignInAsAdminAsync();
        Assert.Contains("Project WBS", await browser.GetStringAsync("/project-wbs"));
        // An archived node already holding code 01 forces the first new root onto code 02, as
        // asserted below.
        var project = await SeedProjectAsync("WBS-1");
        await using (var db = Db())
        {
            db.Add(new ProjectWbsNode { ProjectId = project.Id, Code = "01", Name = "Old scope", IsArchived = true });
            await db.SaveChangesAsync();
        }

        using var page = factory.CreatePageContext();
        // The timeline's fractional positions stay valid CSS under a comma decimal separator.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        var cut = page.Render<ProjectWbs>();
        cut.Find("select").Change(project.Id.ToString());
        // Only the archived node exists and archived rows are hidden by default, so the tree
        // starts out empty.
        cut.WaitForAssertion(() => Assert.Contains("No WBS items are available", cut.Markup));
        // With archived rows shown, new rows come after the archived one: the parent index must skip it.
        cut.Find(".fpm-wbs-project-strip input[type=checkbox]").Change(true);
        cut.WaitForAssertion(() => Assert.Contains("Old scope", cut.Markup));
        void AddAndName(string command, string name)
        {
            Command(cut, command);
            cut.Find(".fpm-wbs-name-cell input").Input(name);
        }

        // Facade becomes a root, Design its child, and Install a sibling of Design. Indenting
        // Install puts it under Design as 02.01.01. Outdenting it and then moving it up leaves
        // Install before Design, giving 02.01 and 02.02.
        AddAndName("Add root WBS", "Facade");
        AddAndName("Add child WBS", "Design");
        AddAndName("Add sibling WBS", "Install");
        Command(cut, "Indent selected branch");
        Assert.Contains("02.01.01", cut.Markup);
        Command(cut, "Outdent selected branch");
        Command(cut, "Move selected branch up");
        // Selecting Facade makes the collapse apply to its whole branch, so its child row Design
        // disappears from the left panel.
        Row(cut, "Facade").Click();
        Command(cut, "Collapse selected branch");
        Assert.DoesNotContain(cut.FindAll(".fpm-wbs-left-row"), row => row.TextContent.Contains("Design"));
        Command(cut, "Expand selected branch");
        // The tree is expanded again before saving, so the save covers the same visible rows the
        // assertions below read back.
        Command(cut, "Save all WBS changes");
        cut.WaitForAssertion(() => Assert.Contains("WBS hierarchy saved.", cut.Markup));
        Assert.DoesNotContain(cut.FindAll(".fpm-wbs-timeline-canvas [style]"), element => element.GetAttribute("style")!.Contains(','));

        // Archived rows are filtered out so that the dictionary keyed by name holds only the three
        // new nodes, whose names are unique.
        var nodes = await Db().ProjectWbsNodes.AsNoTracking().Where(node => node.ProjectId == project.Id && !node.IsArchived).ToDictionaryAsync(node => node.Name);
        Assert.Equal(new object?[] { "02", null, "02.01", nodes["Facade"].Id, "02.02", nodes["Facade"].Id },
            new object?[] { nodes["Facade"].Code, nodes["Facade"].ParentId, nodes["Install"].Code, nodes["Install"].ParentId, nodes["Design"].Code, nodes["Design"].ParentId });
        // Codes produced by add, indent, outdent and move are automatic, so no node is flagged as
        // manually coded.
        Assert.All(nodes.Values, node => Assert.False(node.ManualCode));

        Row(cut, "Design").Click();
        Command(cut, "Edit selected WBS");
        // Typing a code in the edit cell is what flips ManualCode, as the check after the second
        // save shows.
        cut.Find(".fpm-wbs-code-input").Input("D-MAN");
        Command(cut, "Save all WBS changes");
        cut.WaitForAssertion(() => Assert.Contains("WBS hierarchy saved.", cut.Markup));
        var design = await Db().ProjectWbsNodes.AsNoTracking().SingleAsync(node => node.Id == nodes["Design"].Id);
        Assert.True(design is { Code: "D-MAN", ManualCode: true });

        Row(cut, "Design").Click();
        // The note composer is scoped to the selected node, so the posted note is stored as an
        // activity log entry carrying Design's node Id.
        cut.Find(".scoped-notes-composer textarea").Input("Check bracket spacing");
        cut.Find(".scoped-notes-composer button").Click();
        cut.WaitForAssertion(() => Assert.Contains("Check bracket spacing", cut.Find(".scoped-note-entry").TextContent));
        Assert.True(await Db().ActivityLogEntries.AnyAsync(entry => entry.WbsNodeId == design.Id && entry.Body == "Check bracket spacing"));
    }

    [Fact]
    public async Task RemovingABranchIsRefusedWhileProgrammeLinesUseItThenUnassignsActivitiesAndAuditsEachNode()
    {
        // The programme line hangs off the child, so removing the root must find it by walking the
        // branch, not just the selected node.
        var project = await SeedProjectAsync("WBS-2");
        ProjectWbsNode root = new() { ProjectId = project.Id, Code = "01", Name = "Envelope" };
        ProjectWbsNode child = new() { ProjectId = project.Id, Code = "01.01", Name = "Curtain wall", Parent = root };
        ProgrammeLine line = new() { WbsNode = child };
        await using (var db = Db())
        {
            db.Attach(project);
            // Ids of root, child and line are set by this save and reused below after the
            // in-memory objects have left this context.
            db.AddRange(root, child, line, Activity(project, "A1", root), Activity(project, "A2", child));
            await db.SaveChangesAsync();
        }

        using var page = factory.CreatePageContext();
        var cut = page.Render<ProjectWbs>();
        cut.Find("select").Change(project.Id.ToString());
        // Selecting the root targets the whole two-node branch. WaitForAssertion retries until the
        // rows appear after the project change, and the danger button confirms the removal.
        void Remove()
        {
            cut.WaitForAssertion(() => Row(cut, "Envelope").Click());
            Command(cut, "Remove selected WBS branch");
            cut.Find(".fpm-wbs-danger-button").Click();
        }

        // The first attempt is refused because of the linked programme line. Both activities keep
        // their WBS links, which shows that the refusal changed nothing.
        Remove();
        cut.WaitForAssertion(() => Assert.Contains("Remove or reassign the 1 programme line(s) linked to this branch before removing it.", cut.Markup));
        Assert.Equal(2, await Db().FacadeActivities.CountAsync(activity => activity.ProjectId == project.Id && activity.WbsNodeId != null));

        await using (var db = Db())
        {
            // The blocking line is deleted in a separate context, outside the page, so the page's
            // next attempt has to re-check the database.
            db.ProgrammeLines.Remove(await db.ProgrammeLines.SingleAsync(item => item.Id == line.Id));
            await db.SaveChangesAsync();
        }

        Remove();
        // Nodes are archived rather than deleted, so the count of 2 covers root and child, and
        // each gets its own BranchArchived audit entry.
        cut.WaitForAssertion(() => Assert.Contains("Removed 2 WBS items. Activities were retained and moved to Unassigned.", cut.Markup));
        await using var check = Db();
        Assert.False(await check.FacadeActivities.AnyAsync(activity => activity.ProjectId == project.Id && activity.WbsNodeId != null));
        Assert.True(await check.ProjectWbsNodes.Where(node => node.ProjectId == project.Id).AllAsync(node => node.IsArchived));
        var audited = await check.AuditLogEntries.Where(entry => entry.Action == "BranchArchived" && entry.EntityType == nameof(ProjectWbsNode)).Select(entry => entry.EntityId).ToListAsync();
        Assert.Contains(root.Id, audited);
        Assert.Contains(child.Id, audited);
    }

    [Fact]
    public async Task AFailedTableSaveLeavesNothingForTheNextSave()
    {
        // The same service instance is used for both saves. A row left tracked by the failed call
        // would therefore show up in the second save.
        var project = await SeedProjectAsync("WBS-3");
        var service = Service<ProjectWbsService>();
        ProjectWbsTableRowRequest Request(string code, string name) => new() { ProjectId = project.Id, Code = code, Name = name, SortOrder = 10 };
        // The whitespace-only name in the second row makes the whole save throw, and the valid
        // first row must not be written either.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SaveTableAsync([Request("01", "Kept out"), Request("02", " ")]));
        await service.SaveTableAsync([Request("03", "Saved")]);
        // Only 03 exists afterwards, which proves that 01 from the failed batch was neither
        // committed then nor carried into this save.
        Assert.Equal(new[] { "03" }, await Db().ProjectWbsNodes.Where(node => node.ProjectId == project.Id).Select(node => node.Code).ToListAsync());
    }

    /// <summary>A project with WBS 01 > 01.01, three activities and two links.</summary>
    private async Task<Project> SeedScheduleAsync(string number)
    {
        // The root's name holds a comma and double quotes to exercise CSV quoting. Activities a, b
        // and c fall on 2–6, 9–13 and 16–20 February, and c has no WBS node.
        var project = await SeedProjectAsync(number);
        await using var db = Db();
        // Attaching marks the project from the other context as existing, so AddRange links to it
        // instead of inserting it again.
        db.Attach(project);
        ProjectWbsNode root = new() { Project = project, Code = "01", Name = "Facade, \"north\"", SortOrder = 10 };
        ProjectWbsNode child = new() { Project = project, Code = "01.01", Name = "Install", Parent = root, SortOrder = 10 };
        FacadeActivity a = Activity(project, "F0010", root), b = Activity(project, "F0020", child, 9), c = Activity(project, "F0030", null, 16);
        db.AddRange(root, child, a, b, c,
            new FacadeActivityRelationship { Project = project, PredecessorActivity = a, SuccessorActivity = b, LagDays = 2, CreatedUtc = DateTime.UtcNow },
            new FacadeActivityRelationship { Project = project, PredecessorActivity = b, SuccessorActivity = c, RelationshipType = ActivityRelationshipType.StartToStart, CreatedUtc = DateTime.UtcNow });
        await db.SaveChangesAsync();
        return project;
    }

    [Fact]
    public async Task ImportPageExportsPreviewsAndAppliesIntoANewProjectAndRefusesAFileWithErrors()
    {
        // The source project's number EXP-1 is the one the later new-project import must collide
        // with.
        var source = await SeedScheduleAsync("EXP-1");
        using var page = factory.CreatePageContext();
        var cut = page.Render<ProgrammeImportExport>();
        // Choosing the existing-project mode shows the second select, which picks the project
        // whose schedule is exported.
        cut.Find("select").Change("ImportIntoExistingProject");
        cut.FindAll("select")[1].Change(source.Id.ToString());
        cut.Find("button:contains('Prepare current schedule CSV')").Click();
        cut.WaitForAssertion(() => Assert.Contains("Schedule CSV prepared.", cut.Markup));
        string exported = cut.Find("textarea.copyable-output").TextContent;
        // The b→c link exports as start-to-start with zero lag, with the columns before the codes
        // left empty for relationship rows.
        Assert.Contains("Relationship,,,,,,,,,,,,,,,,F0020,F0030,SS,0", exported);
        cut.Find("#template").Click();
        Assert.NotNull(cut.Find("a[download='facadepm-programme-import-template.csv']"));

        // Switching to new-project mode reuses the exported text as the uploaded file, so the
        // preview runs on a real round trip.
        cut.Find("select").Change("CreateNewProject");
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText(exported, "schedule.csv"));
        cut.WaitForAssertion(() => Assert.Contains("Loaded schedule.csv", cut.Markup));
        cut.Find("button:contains('Preview import')").Click();
        cut.WaitForAssertion(() => Assert.Contains("Project number EXP-1 is already used; the new project will be numbered EXP-1-2.", cut.Markup));
        cut.Find(".data-exchange-confirm-row input").Change(true);
        cut.Find("button:contains('Import validated rows')").Click();
        // A successful apply navigates to the schedule builder. The imported project is then
        // looked up by its suffixed number.
        cut.WaitForAssertion(() => Assert.EndsWith("/schedule-builder", page.Services.GetRequiredService<NavigationManager>().Uri));
        var created = await Db().Projects.AsNoTracking().SingleAsync(project => project.ProjectNumber == "EXP-1-2");
        Assert.Equal(3, await Db().FacadeActivities.CountAsync(activity => activity.ProjectId == created.Id && activity.DurationSource == ScheduleDurationSource.Imported));

        // 31 February is not a real date, so this row fails validation in the service call and in
        // the page preview alike.
        const string badCsv = "RecordType,Code,Name,PlannedStart,PlannedFinish\r\nActivity,X1,Bad,2026-02-31,2026-03-01";
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service<ProgrammeDataExchangeService>().ApplyImportToNewProjectAsync("bad.csv", badCsv, true));
        var bad = page.Render<ProgrammeImportExport>();
        bad.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText(badCsv, "bad.csv"));
        bad.WaitForAssertion(() => Assert.Contains("Loaded bad.csv", bad.Markup));
        bad.Find("button:contains('Preview import')").Click();
        bad.WaitForAssertion(() => Assert.Contains("Planned start '2026-02-31' is not a date in yyyy-MM-dd format.", bad.Markup));
        bad.Find(".data-exchange-confirm-row input").Change(true);
        // Ticking the confirmation does not enable import while the preview holds errors.
        Assert.True(bad.Find("button:contains('Import validated rows')").HasAttribute("disabled"));

        // A file over the 50 MiB upload limit is reported on the page instead of failing the handler.
        bad.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(new byte[52_428_801], "big.csv"));
        // 52428800 is 50 × 1024 × 1024, and the uploaded buffer is one byte larger.
        bad.WaitForAssertion(() => Assert.Contains("exceeds the maximum of 52428800 bytes", bad.Markup));
    }

    [Fact]
    public async Task AnExportedScheduleImportsAgainAndReusesWbsAndSkipsExistingRowsInItsOwnProject()
    {
        var source = await SeedScheduleAsync("EXP-2");
        var service = Service<ProgrammeDataExchangeService>();
        string exported = await service.ExportScheduleCsvAsync(source.Id);

        var preview = await service.PreviewNewProjectImportAsync("programme.csv", exported);
        // The preview counts two WBS rows, three activities and two relationships, with no errors.
        Assert.Equal((0, 2, 3, 2), (preview.ErrorCount, preview.ValidWbsCount, preview.ValidActivityCount, preview.ValidRelationshipCount));
        var result = await service.ApplyImportToNewProjectAsync("programme.csv", exported, confirmed: true);
        Assert.True(result is { CreatedProject: true, ProjectNumber: "EXP-2-2", CreatedWbsCount: 2, CreatedActivityCount: 3, CreatedRelationshipCount: 2 });
        string again = await service.ExportScheduleCsvAsync(result.ProjectId);
        // From the third line on, the copy's export must match the source's exactly, so the import
        // reproduced every row the export wrote.
        Assert.Equal(exported.Split("\r\n").Skip(2), again.Split("\r\n").Skip(2));

        // Importing back into the source project reuses both WBS nodes and skips all three
        // activities and both links, because they already exist and updates are off.
        var intoOwn = await service.ApplyImportAsync(source.Id, "programme.csv", exported, updateExistingActivities: false, confirmed: true);
        Assert.Equal((2, 0, 3, 0, 2), (intoOwn.ReusedWbsCount, intoOwn.CreatedActivityCount, intoOwn.SkippedActivityCount, intoOwn.CreatedRelationshipCount, intoOwn.SkippedRelationshipCount));
        // Only F0030's name changes, yet with updates on all three matched activities are counted
        // as updated.
        var updated = await service.ApplyImportAsync(source.Id, "programme.csv", exported.Replace("Activity F0030", "Renamed F0030"), true, true);
        Assert.Equal(3, updated.UpdatedActivityCount);
        Assert.Equal("Renamed F0030", (await Db().FacadeActivities.SingleAsync(activity => activity.ProjectId == source.Id && activity.ActivityCode == "F0030")).Name);

        var template = service.BuildImportTemplateCsv();
        // The generated template must preview with no errors, so it stays valid input for the
        // importer.
        Assert.Equal(0, (await service.PreviewNewProjectImportAsync("template.csv", template)).ErrorCount);
    }

    [Fact]
    public async Task XerImportReadsProjectWbsTasksAndRelationships()
    {
        // PROJWBS lists node 102 before its parent 101, so parents must resolve regardless of row
        // order. The third TASKPRED row names predecessor 99, which no task has.
        string xer = string.Join("\r\n",
            "ERMHDR\t19.12\t2026-01-10\tProject\tadmin",
            "%T\tPROJECT", "%F\tproj_id\tproj_short_name\tplan_start_date\tplan_end_date",
            "%R\t7\tXER-1\t2026-03-02 08:00\t2026-06-30 17:00",
            "%T\tPROJWBS", "%F\twbs_id\tproj_id\tparent_wbs_id\twbs_short_name\twbs_name\tproj_node_flag",
            "%R\t100\t7\t\tXER-1\tRiverside Tower\tY", "%R\t102\t7\t101\tCW\tCurtain wall\tN", "%R\t101\t7\t100\tENV\tEnvelope\tN",
            "%T\tTASK", "%F\ttask_id\tproj_id\twbs_id\ttask_code\ttask_name\tstatus_code\ttask_type\ttarget_start_date\ttarget_end_date\tact_start_date\tphys_complete_pct\ttarget_drtn_hr_cnt",
            "%R\t1\t7\t101\tA100\tDesign\tTK_Active\tTT_Task\t2026-03-02 08:00\t2026-03-13 17:00\t2026-03-02 08:00\t40\t80",
            "%R\t2\t7\t102\tA200\tInstall panels\tTK_NotStart\tTT_Task\t2026-03-16 08:00\t2026-04-10 17:00\t\t0\t160",
            "%R\t3\t7\t100\tM900\tHandover\tTK_NotStart\tTT_FinMile\t2026-04-10 17:00\t2026-04-10 17:00\t\t0\t0",
            "%T\tTASKPRED", "%F\ttask_pred_id\ttask_id\tpred_task_id\tproj_id\tpred_type\tlag_hr_cnt",
            "%R\t1\t2\t1\t7\tPR_FS\t16", "%R\t2\t3\t2\t7\tPR_FF\t0", "%R\t3\t3\t99\t7\tPR_FS\t0",
            "%E");
        var service = Service<ProgrammeDataExchangeService>();
        var preview = await service.PreviewNewProjectImportAsync("tower.xer", xer);
        // The project node flagged Y supplies the suggested name and is not counted as a WBS item.
        Assert.Equal(("XER", "XER-1", "Riverside Tower", 0, 1), (preview.Format, preview.SuggestedProjectNumber, preview.SuggestedProjectName, preview.ErrorCount, preview.WarningCount));

        var result = await service.ApplyImportToNewProjectAsync("tower.xer", xer, true);
        // Of the three predecessor rows, the two that name existing tasks are created and the one
        // naming task 99 is skipped.
        Assert.Equal((2, 3, 2, 1), (result.CreatedWbsCount, result.CreatedActivityCount, result.CreatedRelationshipCount, result.SkippedRelationshipCount));
        await using var db = Db();
        var activities = await db.FacadeActivities.AsNoTracking().Include(activity => activity.WbsNode).Where(activity => activity.ProjectId == result.ProjectId).ToDictionaryAsync(activity => activity.ActivityCode);
        // TK_Active maps to InProgress. The 80 target hours become 10 days, which is 8 hours per
        // day, and the actual start keeps only its date.
        Assert.Equal(("ENV", ActivityStatus.InProgress, 40m, 10, new DateOnly(2026, 3, 2)), (activities["A100"].WbsNode!.Code, activities["A100"].Status, activities["A100"].PercentComplete, activities["A100"].PlannedDurationDays!.Value, activities["A100"].ActualStartDate!.Value));
        // Codes chain from parent to child short names as ENV.CW. M900, placed on the project
        // node, ends up with no WBS node.
        Assert.Equal(("ENV.CW", ActivityType.Milestone, (int?)null), (activities["A200"].WbsNode!.Code, activities["M900"].ActivityType, activities["M900"].WbsNodeId));
        var links = await db.FacadeActivityRelationships.AsNoTracking().Where(link => link.ProjectId == result.ProjectId).OrderBy(link => link.Id).ToListAsync();
        // The 16-hour lag becomes 2 days at the same 8 hours per day, and PR_FF maps to
        // finish-to-finish.
        Assert.Equal(new[] { (ActivityRelationshipType.FinishToStart, 2), (ActivityRelationshipType.FinishToFinish, 0) }, links.Select(link => (link.RelationshipType, link.LagDays)));
        // One Imported log entry is written per created activity, giving three.
        Assert.Equal(3, await db.ActivityLogEntries.CountAsync(entry => entry.ProjectId == result.ProjectId && entry.EntryType == ActivityLogEntryType.Imported));
    }
}
