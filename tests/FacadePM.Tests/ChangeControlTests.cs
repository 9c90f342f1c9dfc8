/*
 * Tests the schedule change-control workflow end to end: baseline capture and slot assignment,
 * change proposals, approval records, controlled apply, reversal, and the governance and guardrail
 * reports. Each test seeds its own project under a unique number because the FacadePmFactory
 * fixture and its database are shared by every test in the class. A test then either calls the
 * services directly or renders the pages, over HTTP as a signed-in admin or interactively through
 * bunit. Each helper opens its own scope, so no DbContext is shared between steps and every check
 * rereads the database. MoveAsync writes straight to the database to simulate an edit made after a
 * proposal or apply, which is what the skip and guardrail rules react to.
 */
using System.Net;
using Bunit;
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using FacadePM.Web.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static FacadePM.Tests.SchedulingEngineTests;

namespace FacadePM.Tests;

/// <summary>
/// Baselines, change proposals, approvals, controlled apply, reversal and governance.
/// Each project: A10 (3 days) then A20 (5 days, critical) and A30 (1 day, 4 days of float), data
/// date Mon 3 March 2025. Recovering one day on the critical A10 and A20 moves A10 to Mon-Tue,
/// A20 to Wed 5 - Mon 10 (Finish Improvement) and A30 to Wed 5 (No Finish Impact).
/// </summary>
public class ChangeControlTests(FacadePmFactory factory) : IClassFixture<FacadePmFactory>
{
    /// <summary>
    /// Builds the three-activity network and returns the generated project id. A20 and A30 both
    /// hang off A10, so only A10 and the critical A20 can shorten the project finish.
    /// </summary>
    private async Task<int> SeedAsync(string number)
    {
        await using var scope = factory.Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
        var project = new Project { ProjectNumber = number, Name = "Tower " + number, ClientName = "Client", Location = "Site", PlannedStartDate = Mon, PlannedFinishDate = D(30), ScheduleDataDate = Mon };
        // The local function returns the tracked entity, so relationships can point at activities
        // before any keys exist; EF fills in the keys on save.
        FacadeActivity Add(string code, int start, int finish, int days) => db.FacadeActivities.Add(new FacadeActivity
        {
            Project = project, ActivityCode = code, Name = code + " work", UnitOfMeasure = "m2", ResponsibleParty = "Crew",
            PlannedStartDate = D(start), PlannedFinishDate = D(finish), PlannedDurationDays = days, DurationSource = ScheduleDurationSource.Manual
        }).Entity;
        // Each call passes the code, the start and finish offsets handed to D, and the planned
        // duration in days, for example A20 from D(3) to D(9) over 5 days.
        var (a10, a20, a30) = (Add("A10", 0, 2, 3), Add("A20", 3, 9, 5), Add("A30", 3, 3, 1));
        foreach (var successor in new[] { a20, a30 })
            db.FacadeActivityRelationships.Add(new FacadeActivityRelationship { Project = project, PredecessorActivity = a10, SuccessorActivity = successor, CreatedUtc = DateTime.UtcNow });
        // A single save inserts the project, the activities and the links together, and project.Id
        // is populated only after it.
        await db.SaveChangesAsync();
        return project.Id;
    }

    /// <summary>
    /// Resolves from the caller's scope, so several services fetched from one scope share the same
    /// scoped DbContext.
    /// </summary>
    private T Service<T>(AsyncServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Reads from a fresh scope without tracking, so the result shows what the services actually
    /// saved rather than cached entities. The dictionary is keyed by ActivityCode, so a duplicate
    /// code in a project would throw.
    /// </summary>
    private async Task<Dictionary<string, FacadeActivity>> ActivitiesAsync(int projectId)
    {
        await using var scope = factory.Services.CreateAsyncScope();
        return await Service<FacadePmDbContext>(scope).FacadeActivities.AsNoTracking().Where(activity => activity.ProjectId == projectId).ToDictionaryAsync(activity => activity.ActivityCode);
    }

    /// <summary>
    /// ExecuteUpdateAsync issues a set-based UPDATE that bypasses change tracking and leaves
    /// durations and links untouched, so it acts like an outside edit made after a proposal or
    /// apply.
    /// </summary>
    private async Task MoveAsync(int projectId, string code, int start, int finish)
    {
        await using var scope = factory.Services.CreateAsyncScope();
        await Service<FacadePmDbContext>(scope).FacadeActivities.Where(activity => activity.ProjectId == projectId && activity.ActivityCode == code)
            .ExecuteUpdateAsync(update => update.SetProperty(activity => activity.PlannedStartDate, D(start)).SetProperty(activity => activity.PlannedFinishDate, D(finish)));
    }

    /// <summary>
    /// Fixes the report date at Mon and turns off high-priority handling. allowNoFinishImpact
    /// decides whether No Finish Impact rows such as A30 are applied or skipped.
    /// </summary>
    private static ScheduleChangeApprovalRequest Request(int projectId, bool allowNoFinishImpact = false) =>
        new() { ProjectId = projectId, ReportDate = Mon, ApplyToHighPriorityDelayedActivities = false, AllowNoFinishImpactChanges = allowNoFinishImpact, CreatedBy = "Planner" };

    /// <summary>Creates and approves a record; applies it when asked. Returns the record id and audit id.</summary>
    private async Task<(int ApprovalId, int? AuditId)> ApprovedAsync(int projectId, bool apply = false, bool allowNoFinishImpact = false)
    {
        // Create, approve and apply run in one scope and so share one DbContext.
        await using var scope = factory.Services.CreateAsyncScope();
        var approvals = Service<ScheduleChangeApprovalService>(scope);
        var id = (await approvals.CreateAsync(Request(projectId, allowNoFinishImpact))).Approval!.Id;
        // Asserting approval here makes a later failure point at the apply or the test itself, not
        // at setup.
        Assert.True((await approvals.ApproveAsync(projectId, id, "Manager", "ok")).Succeeded);
        if (!apply) return (id, null);
        // ConfirmApply must be true; without it the apply comes back with a ConfirmApplyRequired
        // warning, as the approvals page test shows.
        var result = await approvals.ApplyApprovedAsync(new ScheduleChangeApprovalApplyRequest { ProjectId = projectId, ApprovalRecordId = id, ConfirmApply = true, AppliedBy = "Manager" });
        // The audit id is what the reversal tests later undo.
        return (id, result.ApplyResult!.AuditId);
    }

    /// <summary>
    /// Fetches the server-rendered page as the admin and requires a 200 response. Decoding HTML
    /// entities lets assertions match raw text such as the "&amp;" inside the approvals link.
    /// </summary>
    private async Task<string> GetAsync(string path)
    {
        var admin = await factory.SignInAsAdminAsync();
        var response = await admin.GetAsync(path);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Navigates before rendering so the component sees query parameters such as projectId when it
    /// initializes. The context is returned so the caller can dispose it with using.
    /// </summary>
    private (BunitContext Page, IRenderedComponent<T> Cut) Open<T>(string url) where T : IComponent
    {
        var page = factory.CreatePageContext();
        page.Services.GetRequiredService<NavigationManager>().NavigateTo(url);
        return (page, page.Render<T>());
    }

    /// <summary>
    /// Takes the first button whose trimmed text starts with the given text, so a shorter prefix
    /// can match an earlier button.
    /// </summary>
    private static void Click<T>(IRenderedComponent<T> cut, string text) where T : IComponent =>
        cut.FindAll("button").First(button => button.TextContent.Trim().StartsWith(text)).Click();

    /// <summary>
    /// Ticks the input inside the first label whose text contains the given fragment.
    /// </summary>
    private static void Tick<T>(IRenderedComponent<T> cut, string label) where T : IComponent =>
        cut.FindAll("label").First(item => item.TextContent.Contains(label)).QuerySelector("input")!.Change(true);

    [Fact]
    public async Task Baselines_page_captures_assigns_unassigns_and_archives_with_slot_history()
    {
        var projectId = await SeedAsync("CC-BL");
        // The static HTML is checked first; the same page is then driven interactively.
        var html = await GetAsync($"/schedule-baselines?projectId={projectId}");
        Assert.Contains("Baseline Assignments", html);
        Assert.Contains("Project Baseline", html);

        var (page, cut) = Open<ScheduleBaselines>($"/schedule-baselines?projectId={projectId}");
        using var _ = page;
        // The project must be chosen before submitting. The grid inputs are queried again after
        // the first change because a re-render can replace the earlier element references.
        cut.Find(".schedule-baselines-capture-panel select").Change(projectId.ToString());
        var inputs = cut.FindAll(".schedule-baselines-capture-grid input");
        inputs[0].Change("BL-1");
        cut.FindAll(".schedule-baselines-capture-grid input")[1].Change("Planner");
        cut.Find(".schedule-baselines-capture-panel form").Submit();
        cut.WaitForAssertion(() => Assert.Contains("BL-1 details", cut.Markup));
        Assert.Contains("Schedule baseline captured.", cut.Markup);
        // Nothing has moved since capture, so all three seeded activities show "Matches baseline".
        Assert.Equal(3, cut.FindAll(".schedule-baselines-detail-panel tbody tr").Count(row => row.TextContent.Contains("Matches baseline")));

        int baselineId;
        // The page does not show the baseline id, so it is read from the database; SingleAsync
        // also proves exactly one baseline was captured.
        await using (var scope = factory.Services.CreateAsyncScope())
            baselineId = (await Service<FacadePmDbContext>(scope).ScheduleBaselines.SingleAsync(item => item.ProjectId == projectId)).Id;
        // A function rather than a variable, so every use re-queries the first assignment row
        // after a re-render.
        var slot = () => cut.FindAll(".schedule-baselines-assignment-table tbody tr")[0];
        slot().QuerySelector("select")!.Change(baselineId.ToString());
        slot().QuerySelector("input[placeholder=Reason]")!.Change("Contract programme");
        // The first Assign, without the confirmation checkbox, only shows the confirmation prompt;
        // the second, after ticking, saves.
        Click(cut, "Assign");
        cut.WaitForAssertion(() => Assert.Contains("Confirm the baseline assignment change before saving.", cut.Markup));
        slot().QuerySelector(".baseline-assignment-action input[type=checkbox]")!.Change(true);
        Click(cut, "Assign");
        cut.WaitForAssertion(() => Assert.Contains("Contract programme", cut.Find(".schedule-baselines-history").TextContent));
        Assert.StartsWith("BL-1", slot().Children[1].TextContent.Trim());
        await using (var scope = factory.Services.CreateAsyncScope())
        {
            // Earned value reads the project baseline slot as AssignmentType.Project.
            var assignment = await Service<FacadePmDbContext>(scope).ProjectScheduleBaselineAssignments.SingleAsync(item => item.ProjectId == projectId);
            Assert.Equal((ScheduleBaselineAssignmentType.Project, baselineId, "admin"), (assignment.AssignmentType, assignment.ScheduleBaselineId, assignment.AssignedBy));
        }

        // Checkbox index 1 is the unassign confirmation, separate from the assign confirmation
        // ticked earlier.
        slot().QuerySelectorAll("input[type=checkbox]")[1].Change(true);
        Click(cut, "Unassign");
        // History lists the newest change first.
        cut.WaitForAssertion(() => Assert.Equal(["Unassigned", "Assigned"], cut.FindAll(".schedule-baselines-history tbody tr").Select(row => row.Children[2].TextContent.Trim())));

        // Archiving removes the only baseline from the default list, which leaves the empty-filter
        // message.
        Click(cut, "Archive");
        cut.WaitForAssertion(() => Assert.Contains("No schedule baselines match the current filters.", cut.Markup));
    }

    [Fact]
    public async Task Baseline_slot_rules_and_the_comparison_selection()
    {
        var projectId = await SeedAsync("CC-SLOT");
        // A second project supplies a baseline that belongs to a different project, for the
        // cross-project rejection below.
        var otherId = await SeedAsync("CC-SLOT2");
        await using var scope = factory.Services.CreateAsyncScope();
        var baselines = Service<ScheduleBaselineService>(scope);
        var slots = Service<ScheduleBaselineAssignmentService>(scope);
        // A ProjectManager actor may change slots; the Viewer actor further down is refused.
        var manager = new ScheduleBaselineAssignmentActor(7, "pm", ["ProjectManager"]);
        var bl1 = await baselines.CaptureAsync(new ScheduleBaselineCaptureRequest { ProjectId = projectId, BaselineNumber = "BL-1", CapturedBy = "pm" });
        var bl2 = await baselines.CaptureAsync(new ScheduleBaselineCaptureRequest { ProjectId = projectId, BaselineNumber = "BL-2", CapturedBy = "pm" });
        var foreign = await baselines.CaptureAsync(new ScheduleBaselineCaptureRequest { ProjectId = otherId, BaselineNumber = "X-1", CapturedBy = "pm" });

        await slots.AssignAsync(new(projectId, ScheduleBaselineAssignmentType.Primary, bl1.Id, null, manager));
        // Assigning to the occupied Primary slot records a Reassigned change with BL-1 as the
        // previous baseline. The first assign had a null reason, which is stored as NoReason.
        await slots.AssignAsync(new(projectId, ScheduleBaselineAssignmentType.Primary, bl2.Id, "Re-plan", manager));
        var history = await slots.GetHistoryAsync(projectId, ScheduleBaselineAssignmentType.Primary);
        Assert.Equal([(ScheduleBaselineAssignmentChangeType.Reassigned, "BL-1", "BL-2", "Re-plan"), (ScheduleBaselineAssignmentChangeType.Assigned, null, "BL-1", ScheduleBaselineAssignmentService.NoReason)],
            history.Select(row => (row.ChangeType, row.PreviousBaselineName, row.NewBaselineName, row.Reason)));
        // Four slots come back, and only the second holds a baseline (BL-2); the other three stay
        // empty.
        Assert.Equal(new int?[] { null, bl2.Id, null, null }, (await slots.GetAssignmentsAsync(projectId)).Select(row => row.ScheduleBaselineId));

        // The refusals are, in order: a baseline from another project, an actor without the role,
        // unassigning an empty Tertiary slot, and, after archiving, an archived baseline.
        await Assert.ThrowsAsync<InvalidOperationException>(() => slots.AssignAsync(new(projectId, ScheduleBaselineAssignmentType.Project, foreign.Id, null, manager)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => slots.AssignAsync(new(projectId, ScheduleBaselineAssignmentType.Project, bl1.Id, null, new(8, "viewer", ["Viewer"]))));
        await Assert.ThrowsAsync<InvalidOperationException>(() => slots.UnassignAsync(new(projectId, ScheduleBaselineAssignmentType.Tertiary, null, manager)));
        await baselines.ArchiveAsync(bl1.Id);
        await Assert.ThrowsAsync<InvalidOperationException>(() => slots.AssignAsync(new(projectId, ScheduleBaselineAssignmentType.Project, bl1.Id, null, manager)));
        // The search excludes the archived BL-1.
        Assert.Equal(["BL-2"], (await slots.SearchBaselinesAsync(projectId, null)).Select(row => row.BaselineName));

        // The schedule builder's comparison: the snapshots of the slot's baseline, or a message.
        await MoveAsync(projectId, "A20", 4, 10);
        var selection = await slots.GetComparisonSelectionAsync(projectId, ScheduleBaselineAssignmentType.Primary);
        // The selection carries the snapshot finish D(9), not the live date, for all three
        // activities.
        Assert.Equal((bl2.Id, 3, D(9)), (selection.ScheduleBaselineId, selection.SnapshotsByActivityId.Count, selection.SnapshotsByActivityId.Values.Single(item => item.ActivityCode == "A20").PlannedFinish));
        // An empty slot yields a message instead of snapshots.
        Assert.Equal("Project Baseline is unassigned. No baseline bars are shown.", (await slots.GetComparisonSelectionAsync(projectId, ScheduleBaselineAssignmentType.Project)).Message);
        var a20 = (await baselines.GetSummaryAsync(bl2.Id))!.ActivityRows.Single(row => row.Snapshot.ActivityCode == "A20");
        // Shifting A20 by one offset gives a variance of 1 for calendar finish, working-day finish
        // and working-day start, labelled "Finishing later".
        Assert.Equal(("Finishing later", 1, 1, 1), (a20.ComparisonLabel, a20.PlannedFinishCalendarVariance!.Value, a20.PlannedFinishWorkingDayVariance!.Value, a20.PlannedStartWorkingDayVariance!.Value));
    }

    [Fact]
    public async Task Proposals_page_shows_review_only_moves_and_the_link_to_approvals()
    {
        var projectId = await SeedAsync("CC-PR");
        var html = await GetAsync($"/schedule-change-proposals?projectId={projectId}");
        Assert.Contains("Create governed approval record", html);
        // The link carries projectId and reportDate through to the approvals page.
        Assert.Contains($"schedule-change-approvals?projectId={projectId}&reportDate=", html);

        var (page, cut) = Open<ScheduleChangeProposals>($"/schedule-change-proposals?projectId={projectId}");
        using var _ = page;
        cut.FindAll("label").First(item => item.TextContent.Contains("Report date")).QuerySelector("input")!.Change("2025-03-03");
        // Unticking high-priority makes the link carry applyHighPriority=False.
        cut.FindAll("label").First(item => item.TextContent.Contains("high-priority")).QuerySelector("input")!.Change(false);
        Click(cut, "Generate proposal");
        cut.WaitForAssertion(() => Assert.Equal(3, cut.FindAll("table.data-table tbody tr").Count));
        // Rows are keyed by the activity code in each row's strong element.
        var rows = cut.FindAll("table.data-table tbody tr").ToDictionary(row => row.QuerySelector("strong")!.TextContent, row => row.TextContent);
        Assert.Contains(ScheduleChangeProposalService.FinishImprovement, rows["A20"]);
        Assert.Contains(ScheduleChangeProposalService.NoFinishImpact, rows["A30"]);
        // A20 is proposed two working days earlier; the applied audit later shows its finish going
        // from D(9) to D(7).
        Assert.Contains("Finish -2 working day(s)", rows["A20"]);
        Assert.Contains("applyHighPriority=False", cut.Find("a.secondary-button").GetAttribute("href"));
        // Generating a proposal leaves the live data unchanged.
        Assert.Equal(D(9), (await ActivitiesAsync(projectId))["A20"].PlannedFinishDate);
    }

    [Fact]
    public async Task Approvals_page_creates_approves_and_applies_a_record()
    {
        var projectId = await SeedAsync("CC-AP");
        var url = $"/schedule-change-approvals?projectId={projectId}&reportDate=2025-03-03&applyHighPriority=False";
        var html = await GetAsync(url);
        Assert.Contains("No schedule change approval records found for the selected project.", html);

        var (page, cut) = Open<ScheduleChangeApprovals>(url);
        using var _ = page;
        // Saving creates a record in PendingReview.
        Click(cut, "Generate/save approval record");
        cut.WaitForAssertion(() => Assert.Contains("Selected approval #", cut.Markup));
        Assert.Contains("PendingReview", cut.Markup);
        Click(cut, "Approve");
        cut.WaitForAssertion(() => Assert.Contains("<strong>Approved</strong>", cut.Markup));
        Click(cut, "Apply approved record");
        // Applying without the confirmation tick is refused with ConfirmApplyRequired.
        cut.WaitForAssertion(() => Assert.Contains("ConfirmApplyRequired", cut.Markup));
        Tick(cut, "I understand approved apply");
        Click(cut, "Apply approved record");
        cut.WaitForAssertion(() => Assert.Contains("<strong>Applied</strong>", cut.Markup));
        // The page does not allow No Finish Impact changes, so the A30 row is skipped.
        Assert.Contains("NoFinishImpactSkipped", cut.Markup);

        var live = await ActivitiesAsync(projectId);
        // A10 becomes D(0)-D(1) and A20 becomes D(2)-D(7), while the skipped A30 keeps its D(3)
        // start.
        Assert.Equal((D(0), D(1), D(2), D(7), D(3)), (live["A10"].PlannedStartDate, live["A10"].PlannedFinishDate, live["A20"].PlannedStartDate, live["A20"].PlannedFinishDate, live["A30"].PlannedStartDate));
        await using var scope = factory.Services.CreateAsyncScope();
        var audit = await Service<FacadePmDbContext>(scope).ScheduleChangeApplyAudits.Include(item => item.Rows).SingleAsync(item => item.ProjectId == projectId);
        Assert.Equal((2, 1), (audit.ActivitiesApplied, audit.ActivitiesSkipped));
        // Audit rows exist only for applied activities, each holding its old and new finish for a
        // later reversal.
        Assert.Equal([("A10", D(2), D(1)), ("A20", D(9), D(7))], audit.Rows.OrderBy(row => row.ActivityCode).Select(row => (row.ActivityCode, row.OldPlannedFinish, row.NewPlannedFinish)));
        Assert.Contains($"<strong>{audit.Id}</strong>", cut.Markup);
    }

    [Fact]
    public async Task History_page_previews_and_reverses_an_apply()
    {
        var projectId = await SeedAsync("CC-HI");
        // Applied without No Finish Impact changes, so two activities change; this is the "Applied
        // 2" below.
        var (_, auditId) = await ApprovedAsync(projectId, apply: true);
        var html = await GetAsync($"/schedule-change-history?projectId={projectId}");
        Assert.Contains("Applied 2", html);
        Assert.Contains("Not reversed", html);

        var (page, cut) = Open<ScheduleChangeHistory>($"/schedule-change-history?projectId={projectId}");
        using var _ = page;
        Click(cut, "View rows");
        // One "Can reverse" cell for each of the two applied rows.
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("td").Count(cell => cell.TextContent.StartsWith("Can reverse"))));
        Tick(cut, "I understand this restores");
        Click(cut, "Reverse selected apply operation");
        cut.WaitForAssertion(() => Assert.Contains("<strong>Reversed</strong>", cut.Markup));
        Assert.Contains("<span>Already reversed</span><strong>Yes</strong>", cut.Markup);

        var live = await ActivitiesAsync(projectId);
        // Reversal restores the seeded dates: A10 finishes D(2), and A20 runs D(3)-D(9) again.
        Assert.Equal((D(2), D(3), D(9)), (live["A10"].PlannedFinishDate, live["A20"].PlannedStartDate, live["A20"].PlannedFinishDate));
        await using var scope = factory.Services.CreateAsyncScope();
        var reversal = await Service<FacadePmDbContext>(scope).ScheduleChangeReversalAudits.SingleAsync(item => item.ScheduleChangeApplyAuditId == auditId);
        // With nothing skipped, the warning summary is empty.
        Assert.Equal((2, 0, ""), (reversal.ActivitiesReversed, reversal.ActivitiesSkipped, reversal.WarningSummary));
    }

    [Fact]
    public async Task Governance_page_shows_metrics_stale_approvals_summary_csv_and_events()
    {
        var projectId = await SeedAsync("CC-GV");
        // One record goes through to apply; a second is created and left pending.
        await ApprovedAsync(projectId, apply: true);
        await using (var scope = factory.Services.CreateAsyncScope())
            await Service<ScheduleChangeApprovalService>(scope).CreateAsync(Request(projectId));
        var html = await GetAsync($"/schedule-governance?projectId={projectId}");
        Assert.Contains("Controlled apply", html);
        Assert.Contains("EventType,EventDateUtc,Status", html);
        Assert.Contains("Schedule governance - CC-GV", html);

        await using (var scope = factory.Services.CreateAsyncScope())
        {
            // A threshold of 0 days counts the fresh pending record as stale; the 7-day check
            // below does not.
            var report = await Service<ScheduleGovernanceDashboardService>(scope).GetReportAsync(projectId, null, 0);
            Assert.Equal((1, 1, 1, 1, 0), (report.PendingReviewCount, report.AppliedApprovalCount, report.ControlledApplyAuditCount, report.StalePendingApprovalCount, report.ReversalAuditCount));
            // Events are listed newest first: the second creation, the apply, the review, then the
            // first creation.
            Assert.Equal(["Approval created", "Controlled apply", "Approval reviewed", "Approval created"], report.Rows.Select(row => row.EventType));
            Assert.Equal(0, (await Service<ScheduleGovernanceDashboardService>(scope).GetReportAsync(projectId, null, 7)).StalePendingApprovalCount);
            // The CSV header plus four event rows makes 5 lines; TrimEnd drops a trailing newline
            // so no empty last element is counted.
            Assert.Equal(5, report.CsvText.TrimEnd().Split('\n').Length);
        }
    }

    [Fact]
    public async Task Guardrails_page_counts_info_warning_and_blocking_rows()
    {
        var projectId = await SeedAsync("CC-GR");
        // Approved but not applied, so the guardrails compare the record with the live schedule.
        var (approvalId, _) = await ApprovedAsync(projectId);
        // Moving A20 after approval raises ActivityMoved.
        await MoveAsync(projectId, "A20", 4, 10);
        var html = await GetAsync($"/schedule-governance-guardrails?projectId={projectId}");
        Assert.Contains("ActivityMoved", html);
        Assert.Contains("Schedule governance guardrails for CC-GR", html);

        // A10 now moves too, which leaves no applicable row: A30 was not allowed as a No Finish
        // Impact change.
        await MoveAsync(projectId, "A10", 1, 3);
        await using var scope = factory.Services.CreateAsyncScope();
        var guardrails = Service<ScheduleGovernanceGuardrailService>(scope);
        var report = await guardrails.GetReportAsync(projectId, approvalRecordId: approvalId);
        // The report counts one info row, two warnings and one blocking row, and lists
        // NoApplicableRows first.
        Assert.Equal((1, 2, 1), (report.InfoCount, report.WarningCount, report.BlockingCount));
        Assert.Equal("NoApplicableRows", report.Rows[0].Code);
        var apply = await Service<ScheduleChangeApprovalService>(scope).ApplyApprovedAsync(new ScheduleChangeApprovalApplyRequest { ProjectId = projectId, ApprovalRecordId = approvalId, ConfirmApply = true });
        // Apply refuses with the same code the guardrail report gave.
        Assert.Equal((false, "NoApplicableRows"), (apply.Succeeded, apply.Warnings.Single().Code));
        // Project id 0 is rejected with an exception rather than an empty report.
        await Assert.ThrowsAsync<InvalidOperationException>(() => guardrails.GetReportAsync(0));
    }

    [Fact]
    public async Task Apply_changes_only_activities_that_have_not_moved_since_the_proposal()
    {
        var projectId = await SeedAsync("CC-MOVE");
        // Allowing No Finish Impact makes A30 an apply candidate alongside A10 and A20.
        var (approvalId, _) = await ApprovedAsync(projectId, allowNoFinishImpact: true);
        await MoveAsync(projectId, "A20", 4, 10);
        await using var scope = factory.Services.CreateAsyncScope();
        var result = await Service<ScheduleChangeApprovalService>(scope).ApplyApprovedAsync(new ScheduleChangeApprovalApplyRequest { ProjectId = projectId, ApprovalRecordId = approvalId, ConfirmApply = true });
        // A20 moved after approval and is skipped; A10 and A30 are applied.
        Assert.Equal((true, 2, 1), (result.Succeeded, result.ApplyResult!.AppliedCount, result.ApplyResult.SkippedCount));
        Assert.Equal("ActivityMoved", result.Warnings.Single().Code);
        var live = await ActivitiesAsync(projectId);
        // A20 keeps its moved D(4)-D(10), while A30 takes its proposed D(2) start.
        Assert.Equal((D(1), D(4), D(10), D(2)), (live["A10"].PlannedFinishDate, live["A20"].PlannedStartDate, live["A20"].PlannedFinishDate, live["A30"].PlannedStartDate));
        var audit = await Service<FacadePmDbContext>(scope).ScheduleChangeApplyAudits.Include(item => item.Rows).SingleAsync(item => item.Id == result.ApplyResult.AuditId);
        // The skipped A20 gets no audit row, so a reversal cannot touch it.
        Assert.Equal(["A10", "A30"], audit.Rows.OrderBy(row => row.ActivityCode).Select(row => row.ActivityCode));
    }

    [Fact]
    public async Task A_reversal_skips_moved_activities_and_a_second_reversal_is_refused()
    {
        var projectId = await SeedAsync("CC-REV");
        // All three activities are applied, so the audit has three rows.
        var (_, auditId) = await ApprovedAsync(projectId, apply: true, allowNoFinishImpact: true);
        // A30 is moved after the apply, so the reversal must leave it alone.
        await MoveAsync(projectId, "A30", 5, 5);
        await using var scope = factory.Services.CreateAsyncScope();
        var reversals = Service<ScheduleChangeReversalService>(scope);
        var request = new ScheduleChangeReversalRequest { ProjectId = projectId, ScheduleChangeApplyAuditId = auditId!.Value, ReversedBy = "Manager" };
        // Without ConfirmReversal the call only warns and changes nothing.
        Assert.Equal("ConfirmReversalRequired", (await reversals.ReverseAsync(request)).Warnings.Single().Code);
        // Preview finds the audit only within its own project; another project id returns null.
        Assert.Null(await reversals.PreviewAsync(new ScheduleChangeReversalRequest { ProjectId = projectId + 100, ScheduleChangeApplyAuditId = auditId.Value }));

        request.ConfirmReversal = true;
        var first = await reversals.ReverseAsync(request);
        // A10 and A20 are restored, and A30 is skipped because it no longer matches the applied
        // value.
        Assert.Equal((true, 2, 1), (first.Reversed, first.ReversedCount, first.SkippedCount));
        Assert.Equal("A30", first.SkippedRows.Single().ActivityCode);
        var live = await ActivitiesAsync(projectId);
        // A10 and A20 are back at their seeded finishes, and A30 keeps the D(5) start set by the
        // move.
        Assert.Equal((D(2), D(9), D(5)), (live["A10"].PlannedFinishDate, live["A20"].PlannedFinishDate, live["A30"].PlannedStartDate));

        // Reversing the same audit again is refused. The preview reports who reversed it and no
        // reversible rows, and only one reversal audit exists.
        var second = await reversals.ReverseAsync(request);
        Assert.Equal((false, "AlreadyReversed"), (second.Reversed, second.Warnings.Single().Code));
        var preview = (await reversals.PreviewAsync(request))!;
        Assert.Equal((true, "Manager", 0), (preview.AlreadyReversed, preview.ReversedBy, preview.ReversibleRows.Count));
        Assert.Single(await Service<FacadePmDbContext>(scope).ScheduleChangeReversalAudits.Where(item => item.ScheduleChangeApplyAuditId == auditId).ToListAsync());
    }

    [Fact]
    public async Task Status_transitions_are_allowed_from_open_states_and_refused_from_closed_ones()
    {
        var projectId = await SeedAsync("CC-ST");
        await using var scope = factory.Services.CreateAsyncScope();
        var approvals = Service<ScheduleChangeApprovalService>(scope);
        // Project id 0 is rejected with an exception.
        await Assert.ThrowsAsync<InvalidOperationException>(() => approvals.CreateAsync(Request(0)));
        var created = await approvals.CreateAsync(Request(projectId));
        var a = created.Approval!.Id;
        var b = (await approvals.CreateAsync(Request(projectId))).Approval!.Id;
        Assert.Equal(ScheduleChangeApprovalStatus.PendingReview, created.Approval.Status);
        // The record holds all three seeded activities, including the No Finish Impact A30 that an
        // apply would skip.
        Assert.Equal(3, (await approvals.GetAsync(projectId, a))!.Rows.Count);

        // Adapts Approve, Reject and Supersede, which share one signature, and passes a null
        // comment.
        async Task<(bool, ScheduleChangeApprovalStatus?)> Do(Func<int, string, string?, Task<ScheduleChangeApprovalResult>> action, int id)
        {
            var result = await action(id, "Manager", null);
            return (result.Succeeded, result.Approval?.Status);
        }

        var apply = new ScheduleChangeApprovalApplyRequest { ProjectId = projectId, ApprovalRecordId = a, ConfirmApply = true };
        // A pending record cannot be applied.
        Assert.Equal("NotApproved", (await approvals.ApplyApprovedAsync(apply)).Warnings.Single().Code);
        Assert.Equal((true, ScheduleChangeApprovalStatus.Approved), await Do((id, by, c) => approvals.ApproveAsync(projectId, id, by, c), a));
        // Approving an already approved record fails and leaves the status unchanged.
        Assert.Equal((false, ScheduleChangeApprovalStatus.Approved), await Do((id, by, c) => approvals.ApproveAsync(projectId, id, by, c), a));
        Assert.Equal((true, ScheduleChangeApprovalStatus.Rejected), await Do((id, by, c) => approvals.RejectAsync(projectId, id, by, c), a));
        // Once rejected, the record is closed, so Supersede fails and Apply still reports
        // NotApproved.
        Assert.Equal((false, ScheduleChangeApprovalStatus.Rejected), await Do((id, by, c) => approvals.SupersedeAsync(projectId, id, by, c), a));
        Assert.Equal("NotApproved", (await approvals.ApplyApprovedAsync(apply)).Warnings.Single().Code);
        // The still-pending record b can be superseded.
        Assert.Equal((true, ScheduleChangeApprovalStatus.Superseded), await Do((id, by, c) => approvals.SupersedeAsync(projectId, id, by, c), b));
        // The right id under the wrong project returns no approval at all.
        Assert.Equal((false, null), await Do((id, by, c) => approvals.ApproveAsync(projectId + 100, id, by, c), b));
        var reviewed = (await approvals.GetAsync(projectId, a))!;
        // Approve and Reject both stamp the reviewer and the review time.
        Assert.Equal(("Manager", true), (reviewed.ReviewedBy, reviewed.ReviewedAt.HasValue));
    }
}
