/*
 * Runs the schedule services and the critical-path page against one small project that SeedAsync
 * saves. Each service test builds its own database with TestDatabase.CreateServicesAsync, seeds it
 * through ProjectAsync, and keeps that scope open until the test ends. Day offsets come from
 * SchedulingEngineTests.D through `using static`, so D(0) is Monday 3 March 2025 and D(9) is the
 * Wednesday 12 March holiday. A99 is archived, and the reports still expect five activities and
 * five dependencies, so neither A99 nor its link into A40 is counted.
 */
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static FacadePM.Tests.SchedulingEngineTests;

namespace FacadePM.Tests;

/// <summary>
/// Calendars and the schedule report services on a small saved project: A10 then A20 and A30 in
/// parallel, A30 to A35 with a 1 working-day lag, both into A40 (finish no later than Wed 19);
/// the project calendar has Wed 12 March as a holiday.
/// </summary>
public class ScheduleAnalysisTests(FacadePmFactory factory) : IClassFixture<FacadePmFactory>
{
    [Fact]
    public async Task CriticalPathPageRunsOnLoadFromTheQueryAndReportsAnUnknownProject()
    {
        // Uses the shared class fixture, so the project is saved into the web host's own database
        // and the page reads it from there.
        var browser = await factory.SignInAsAdminAsync();
        int projectId;
        // The scope exists only for seeding and is disposed before any page is requested.
        await using (var scope = factory.Services.CreateAsyncScope())
            projectId = await SeedAsync(scope.ServiceProvider);

        // The page HTML-encodes the arrows between codes, so the expected text uses &gt;.
        Assert.Contains("A10 -&gt; A20 -&gt; A40", await browser.GetStringAsync($"/critical-path?projectId={projectId}"));
        // 999999 is an id the seed never reaches, which exercises the page's not-found message.
        Assert.Contains("Project was not found.", await browser.GetStringAsync("/critical-path?projectId=999999"));
    }

    /// <summary>
    /// Saves a project with a "Site 5-day" calendar whose only exception is the holiday on D(9),
    /// Wed 12 March, and returns the new id. The projectNumber parameter lets a caller seed a
    /// second project under another number.
    /// </summary>
    internal static async Task<int> SeedAsync(IServiceProvider services, string projectNumber = "P-7")
    {
        var db = services.GetRequiredService<FacadePmDbContext>();
        var project = new Project
        {
            Name = "Tower", ProjectNumber = projectNumber, ClientName = "Client", Location = "Site", PlannedStartDate = Mon, PlannedFinishDate = D(30), ScheduleDataDate = Mon,
            ProjectCalendar = new ProjectCalendar { Name = "Site 5-day", Exceptions = { new ProjectCalendarException { Date = D(9), Name = "Holiday" } } }
        };
        // Adds a manually timed activity and returns the tracked entity so relationships can point
        // at it. EF Core assigns the ids only when SaveChangesAsync runs.
        FacadeActivity Add(string code, int start, int finish, int days) =>
            db.FacadeActivities.Add(new FacadeActivity { Project = project, ActivityCode = code, Name = code + " work", PlannedStartDate = D(start), PlannedFinishDate = D(finish), PlannedDurationDays = days, DurationSource = ScheduleDurationSource.Manual }).Entity;
        // Planned dates match the calendar. For example, A20 runs Thu 6 (D3) to Thu 13 (D10) as 5
        // working days: Thu, Fri, Mon, Tue, then Thu, with the Wed 12 holiday skipped.
        var (a10, a20, a30, a35, a40, a99) = (Add("A10", 0, 2, 3), Add("A20", 3, 10, 5), Add("A30", 3, 4, 2), Add("A35", 8, 8, 1), Add("A40", 11, 14, 2), Add("A99", 0, 0, 1));
        (a40.ConstraintType, a40.ConstraintDate, a99.IsArchived) = (ScheduleConstraintType.FinishNoLaterThan, D(16), true);
        // A30 finishes Fri 7, and the 1 working-day lag uses Mon 10, so A35 can start Tue 11 (D8).
        foreach (var (pred, succ, lag) in new[] { (a10, a20, 0), (a10, a30, 0), (a30, a35, 1), (a20, a40, 0), (a35, a40, 0), (a99, a40, 0) })
            db.FacadeActivityRelationships.Add(new FacadeActivityRelationship { Project = project, PredecessorActivity = pred, SuccessorActivity = succ, LagDays = lag, LagBasis = ScheduleLagBasis.WorkingDays, CreatedUtc = DateTime.UtcNow });
        await db.SaveChangesAsync();
        return project.Id;
    }

    /// <summary>
    /// Returns the scope undisposed together with the project id. The caller owns the scope and
    /// must dispose it, which each test does with `await using var _ = scope`.
    /// </summary>
    private static async Task<(AsyncServiceScope Scope, int ProjectId)> ProjectAsync(ServiceProvider provider)
    {
        var scope = provider.CreateAsyncScope();
        return (scope, await SeedAsync(scope.ServiceProvider));
    }

    [Fact]
    public async Task Project_calendars_keep_one_default_upsert_exceptions_and_feed_working_day_options()
    {
        await using var provider = await TestDatabase.CreateServicesAsync();
        var (scope, projectId) = await ProjectAsync(provider);
        await using var _ = scope;
        var service = scope.ServiceProvider.GetRequiredService<ProjectCalendarService>();
        // Both calendars ask to be the default. The later request wins, and the service leaves
        // only one default.
        var standard = await service.CreateAsync(new ProjectCalendarRequest { Name = "Standard", IsDefault = true });
        var sixDay = await service.CreateAsync(new ProjectCalendarRequest { Name = "Six day", IsDefault = true, WorkingDaysMask = ProjectCalendarService.MaskFromDays([DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday]) });
        // 126 is the mask for Monday to Saturday, and the Sunday bit stays clear.
        Assert.Equal(126, sixDay.WorkingDaysMask);
        Assert.Equal(["Six day"], (await service.ListAsync(new ProjectCalendarFilter())).Where(item => item.IsDefault).Select(item => item.Name));
        Assert.Equal([DayOfWeek.Monday, DayOfWeek.Friday], ProjectCalendarService.DaysFromMask(WeekdayMask.Monday | WeekdayMask.Friday));

        // The second call uses the same date, so it updates the first exception and does not add
        // another one. Its name and IsWorkingDay therefore replace the earlier values.
        await service.AddOrUpdateExceptionAsync(sixDay.Id, new ProjectCalendarExceptionRequest { Date = D(1), Name = "Strike", IsWorkingDay = true });
        await service.AddOrUpdateExceptionAsync(sixDay.Id, new ProjectCalendarExceptionRequest { Date = D(1), Name = "Strike day" });
        await service.AssignCalendarToProjectAsync(projectId, sixDay.Id);
        var summary = (await service.GetSummaryAsync(sixDay.Id))!;
        Assert.Equal((1, "Strike day", false), (summary.ActiveProjectCount, summary.Exceptions.Single().Name, summary.Exceptions.Single().IsWorkingDay));
        var options = await service.GetWorkingDayOptionsForProjectAsync(projectId);
        // D(5) is Saturday 8 March, a working day on the six-day calendar. D(1) is Tuesday 4
        // March, made non-working by the exception.
        Assert.Equal(("Six day", true, false), (options.CalendarName, options.IsWorkingDay(D(5)), options.IsWorkingDay(D(1))));

        // The exception belongs to the six-day calendar, so removing it through the standard
        // calendar's id is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RemoveExceptionAsync(standard.Id, summary.Exceptions.Single().Id));
        await service.RemoveExceptionAsync(sixDay.Id, summary.Exceptions.Single().Id);
        Assert.Empty((await service.GetSummaryAsync(sixDay.Id))!.Exceptions);
        // A name that is only whitespace is rejected.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.UpdateAsync(sixDay.Id, new ProjectCalendarRequest { Name = " " }));

        await service.ArchiveAsync(sixDay.Id);
        options = await service.GetWorkingDayOptionsForProjectAsync(projectId);
        // Once the assigned calendar is archived, the project falls back to the default options,
        // where Saturday D(5) is not a working day.
        Assert.Equal((WorkingDayOptions.DefaultCalendarName, false, false), (options.CalendarName, options.UsesProjectCalendar, options.IsWorkingDay(D(5))));
        // An archived calendar can no longer be assigned.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.AssignCalendarToProjectAsync(projectId, sixDay.Id));
        await service.ClearProjectCalendarAssignmentAsync(projectId);
        Assert.Null((await scope.ServiceProvider.GetRequiredService<FacadePmDbContext>().Projects.AsNoTracking().SingleAsync(item => item.Id == projectId)).ProjectCalendarId);
        // The search is case-insensitive and IncludeArchived brings the archived six-day calendar
        // back into the list.
        Assert.Single(await service.ListAsync(new ProjectCalendarFilter { SearchText = "SIX", IncludeArchived = true }));
    }

    [Fact]
    public async Task Critical_path_report_uses_the_project_calendar_floats_and_path_order()
    {
        await using var provider = await TestDatabase.CreateServicesAsync();
        var (scope, projectId) = await ProjectAsync(provider);
        await using var _ = scope;
        // Critical path: A10 Mon 3–Wed 5, A20 Thu 6–Thu 13, then A40 Fri 14–Mon 17 (D14). A40's
        // Wed 19 limit falls later, so it does not set the late dates.
        var report = await scope.ServiceProvider.GetRequiredService<CriticalPathService>().GetReportAsync(projectId, 2);
        var rows = report.Activities.ToDictionary(row => row.ActivityCode);
        Assert.Equal("A10 -> A20 -> A40", string.Join(" -> ", report.CriticalActivities.Select(row => row.ActivityCode)));
        // With 2 as the second argument, the float-1 activities A30 and A35 count as near
        // critical, which makes 2. The five dependencies leave out the archived A99 link.
        Assert.Equal((5, 5, 3, 2, 0, 0, "Site 5-day", D(14)), (report.ActivityCount, report.DependencyCount, report.CriticalActivityCount, report.NearCriticalActivityCount, report.WarningCount, report.NotCalculatedActivityCount, report.CalendarName, report.ProjectEarliestFinish!.Value));
        Assert.Equal(D(10), rows["A20"].EarliestFinish);    // 5 working days skip the Wed 12 holiday
        // A30's free float is 0 because A35 starts exactly one lag day after it. Its total float
        // of 1 comes through A35.
        Assert.Equal((1, 0, "Near critical"), (rows["A30"].TotalFloatWorkingDays!.Value, rows["A30"].FreeFloatWorkingDays!.Value, rows["A30"].FloatStatusLabel));
        // A35 finishes Tue 11 and must finish by Thu 13 for A40 to start Fri 14. Only Thu 13 lies
        // between, because Wed 12 is the holiday, so A35 has 1 working day of total and free
        // float.
        Assert.Equal((D(8), 1, 1), (rows["A35"].EarliestStart!.Value, rows["A35"].TotalFloatWorkingDays!.Value, rows["A35"].FreeFloatWorkingDays!.Value));
        Assert.Equal(["A20", "A35"], rows["A40"].PredecessorCodes);
        // A20 finishes Thu 13, which drives A40's Fri 14 start. A35 finishes Tue 11, so it is
        // listed as a predecessor but does not drive A40.
        Assert.Equal(["A20"], rows["A40"].DrivingPredecessorCodes);
        Assert.StartsWith("Critical", rows["A20"].Explanation);

        var status = scope.ServiceProvider.GetRequiredService<ProjectScheduleStatusDateService>();
        // Moves the status date to D(7), Mon 10 March, and the call returns that date.
        Assert.Equal(D(7), await status.UpdateAsync(projectId, D(7)));
        var moved = await scope.ServiceProvider.GetRequiredService<ProjectScheduleCalculationService>().CalculateAsync(projectId);
        // A10 now starts on the data date: Mon 10, Tue 11, Thu 13. A20 then runs Fri 14 to Thu 20,
        // and A40 runs Fri 21 to Mon 24 (D21).
        Assert.Equal((D(7), D(21)), (moved.Calculation.Activities.Single(row => row.ActivityCode == "A10").EarlyStart!.Value, moved.Calculation.ProjectEarlyFinish!.Value));
        // A40's finish-no-later-than date is Wed 19. Finishing Mon 24 overruns it by Thu 20, Fri
        // 21 and Mon 24, which gives -3 working days.
        Assert.Equal(-3, moved.Calculation.Activities.Single(row => row.ActivityCode == "A40").TotalFloatDays);
        Assert.Equal("ConstraintConflict", moved.Calculation.Diagnostics.Single().Code);
        // projectId + 50 names no project, so the report throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => scope.ServiceProvider.GetRequiredService<CriticalPathService>().GetReportAsync(projectId + 50, 2));
    }

    [Fact]
    public async Task Dashboard_and_lookahead_filter_the_window_and_show_dependency_blockers()
    {
        await using var provider = await TestDatabase.CreateServicesAsync();
        var (scope, projectId) = await ProjectAsync(provider);
        await using var _ = scope;
        var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
        var a10 = await db.FacadeActivities.SingleAsync(activity => activity.ActivityCode == "A10");
        (a10.ActualStartDate, a10.Status) = (D(1), ActivityStatus.InProgress);
        await db.SaveChangesAsync();
        var dashboard = scope.ServiceProvider.GetRequiredService<ScheduleDashboardService>();
        var summary = await dashboard.GetSummaryAsync(new ScheduleDashboardFilter { ProjectId = projectId, StartDate = D(-14), FinishDate = D(42) });
        var rows = summary.Rows.ToDictionary(row => row.ActivityCode);
        // A10's actual start on Tue 4 gives 1 calendar day and 1 working day of start variance.
        // Every not-started activity counts as blocked, and A20 is blocked by the unfinished A10.
        Assert.Equal((5, 1, 4, 4, 5), (summary.TotalActiveActivities, summary.InProgressCount, summary.NotStartedCount, summary.BlockedCount, summary.OverdueCount));
        Assert.Equal((1, 1), (rows["A10"].StartVarianceDays!.Value, rows["A10"].StartWorkingDayVariance!.Value));
        Assert.Equal(("Blocked", "A10"), (rows["A20"].HealthLabel, rows["A20"].BlockingDependencies.Single().PredecessorActivity!.ActivityCode));
        Assert.StartsWith("Behind schedule", summary.OverallSchedulePosition);
        // No ProjectId is given, so the search covers every project. "a3" matches A30 and A35
        // regardless of case.
        Assert.Equal(["A30", "A35"], (await dashboard.GetSummaryAsync(new ScheduleDashboardFilter { SearchText = "a3", StartDate = D(-14), FinishDate = D(42) })).Rows.Select(row => row.ActivityCode));
        // Every seeded activity finishes by D(14), so a D(20)–D(30) window is empty.
        Assert.Empty((await dashboard.GetSummaryAsync(new ScheduleDashboardFilter { StartDate = D(20), FinishDate = D(30) })).Rows);
        // A finish date before the start date is rejected.
        await Assert.ThrowsAsync<InvalidOperationException>(() => dashboard.GetSummaryAsync(new ScheduleDashboardFilter { StartDate = D(5), FinishDate = D(1) }));

        var a30 = await db.FacadeActivities.SingleAsync(activity => activity.ActivityCode == "A30");
        (a30.ActualStartDate, a30.ActualFinishDate, a30.Status) = (D(3), D(4), ActivityStatus.Complete);
        await db.SaveChangesAsync();
        var lookahead = scope.ServiceProvider.GetRequiredService<LookaheadPlanningService>();
        var ahead = (await lookahead.GetLookaheadAsync(new LookaheadPlanningFilter { ProjectId = projectId, StartDate = Mon, FinishDate = D(28) })).ToDictionary(row => row.Activity.ActivityCode);
        // Complete A30 and archived A99 are left out of the default lookahead.
        Assert.Equal(["A10", "A20", "A35", "A40"], ahead.Keys);
        // A35's only predecessor, A30, is complete, so A35 is Ready. A20 still waits on A10.
        Assert.Equal(("No dependencies", "Blocked", "Ready", true), (ahead["A10"].Indicator, ahead["A20"].Indicator, ahead["A35"].Indicator, ahead["A35"].PredecessorDependencies.Count == 1));
        Assert.Equal("P-7", ahead["A20"].Activity.Project!.ProjectNumber);
        // With only a status filter, the lookahead returns just the completed A30.
        Assert.Equal(["A30"], (await lookahead.GetLookaheadAsync(new LookaheadPlanningFilter { Status = ActivityStatus.Complete, StartDate = Mon, FinishDate = D(28) })).Select(row => row.Activity.ActivityCode));
    }

    [Fact]
    public async Task Delay_impact_recovery_scenario_and_reporting_pack_read_the_schedule_as_of_a_date()
    {
        await using var provider = await TestDatabase.CreateServicesAsync();
        var (scope, projectId) = await ProjectAsync(provider);
        await using var _ = scope;
        var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
        var baseline = db.ScheduleBaselines.Add(new ScheduleBaseline { ProjectId = projectId, BaselineNumber = "BL-1", CapturedBy = "Planner" }).Entity;
        // The baseline must be saved first so that its generated Id exists for the snapshot and
        // the assignment.
        await db.SaveChangesAsync();
        // Only A40 is snapshotted, so the baseline finish is A40's planned finish, D(14).
        db.ScheduleBaselineActivitySnapshots.Add(new ScheduleBaselineActivitySnapshot { ScheduleBaselineId = baseline.Id, ProjectId = projectId, ActivityId = 1, ActivityCode = "A40", ActivityName = "A40", PlannedStart = D(11), PlannedFinish = D(14) });
        db.ProjectScheduleBaselineAssignments.Add(new ProjectScheduleBaselineAssignment { ProjectId = projectId, ScheduleBaselineId = baseline.Id });
        await db.SaveChangesAsync();

        var delay = await scope.ServiceProvider.GetRequiredService<ScheduleDelayImpactService>().GetReportAsync(projectId, D(2), 2);
        var rows = delay.Rows.ToDictionary(row => row.ActivityCode);
        // As of D(2), A10 has not started. Pushing it two working days moves the calculated finish
        // to D(16), Wed 19, which is 2 working days past the baseline's Mon 17 (Tue 18, Wed 19).
        Assert.Equal((5, 3, 3, 2, D(16), D(14), 2), (delay.DelayedActivityCount, delay.HighPriorityRecoveryCount, delay.CriticalDelayedActivityCount, delay.NearCriticalDelayedActivityCount, delay.CalculatedProjectFinish!.Value, delay.BaselineFinish!.Value, delay.BaselineFinishVarianceWorkingDays!.Value));
        Assert.Equal((2, "High", "Medium"), (rows["A10"].DelayVarianceWorkingDays!.Value, rows["A10"].RecoveryPriorityLabel, rows["A30"].RecoveryPriorityLabel));
        Assert.Equal(["A10"], rows["A20"].DelayedDrivingPredecessorCodes);
        // A10 is the predecessor of both A20 and A30, so it drives both of them.
        Assert.Equal(["A20", "A30"], rows["A10"].DrivenSuccessorCodes);

        var recovery = scope.ServiceProvider.GetRequiredService<ScheduleRecoveryScenarioService>();
        var scenario = await recovery.GetReportAsync(new ScheduleRecoveryScenarioRequest { ProjectId = projectId, ReportDate = D(2), IncludeBaselineWarning = true });
        var changes = scenario.Rows.ToDictionary(row => row.ActivityCode);
        // The scenario finish is D(11), Fri 14, against the current D(16), Wed 19. The working
        // days in between are Mon 17, Tue 18 and Wed 19, an improvement of 3.
        Assert.Equal((D(16), D(11), 3, 5, 0), (scenario.CurrentCalculatedProjectFinish!.Value, scenario.ScenarioCalculatedProjectFinish!.Value, scenario.WorkingDayImprovement!.Value, scenario.Rows.Count, scenario.WarningCount));
        Assert.Equal((true, true, false), (changes["A10"].RecoveryApplied, changes["A10"].ImprovesDrivingPath, changes["A30"].RecoveryApplied));
        // The scenario writes nothing back: A10 keeps its planned finish of D(2).
        Assert.Equal(D(2), (await db.FacadeActivities.AsNoTracking().SingleAsync(activity => activity.ActivityCode == "A10")).PlannedFinishDate);
        // A recovery of zero working days is rejected.
        await Assert.ThrowsAsync<InvalidOperationException>(() => recovery.GetReportAsync(new ScheduleRecoveryScenarioRequest { ProjectId = projectId, RecoveryWorkingDays = 0 }));

        var pack = scope.ServiceProvider.GetRequiredService<ScheduleReportingPackService>();
        var criticalPack = await pack.GenerateAsync(new ScheduleReportingPackRequest { ProjectId = projectId, ReportType = ScheduleReportingPackReportType.CriticalPath });
        // The CSV has 6 lines, a header plus one line for each of the 5 rows. TrimEnd stops a
        // trailing newline from adding an empty line.
        Assert.Equal(("Critical Path", 5, 6), (criticalPack.ReportTypeLabel, criticalPack.Rows.Count, criticalPack.CsvText.TrimEnd().Split('\n').Length));
        Assert.Contains("Critical sequence: A10 -> A20 -> A40", criticalPack.SummaryText);
        Assert.StartsWith("ActivityCode,ActivityName,Status", criticalPack.CsvText);
        var delayPack = await pack.GenerateAsync(new ScheduleReportingPackRequest { ProjectId = projectId, ReportType = ScheduleReportingPackReportType.DelayImpact, ReportDate = D(2) });
        var recoveryPack = await pack.GenerateAsync(new ScheduleReportingPackRequest { ProjectId = projectId, ReportType = ScheduleReportingPackReportType.RecoveryScenario, ReportDate = D(2) });
        Assert.Equal(("Delay Impact", 5, "Recovery Scenario", 5), (delayPack.ReportTypeLabel, delayPack.Rows.Count, recoveryPack.ReportTypeLabel, recoveryPack.Rows.Count));
        // 9 is not a defined report type, so generation throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pack.GenerateAsync(new ScheduleReportingPackRequest { ProjectId = projectId, ReportType = (ScheduleReportingPackReportType)9 }));
    }
}
