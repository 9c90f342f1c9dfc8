/*
 * Builds the schedule dashboard for the activities a filter selects. One context loads the
 * activities and their dependencies through ScheduleActivityQuery, and working-day options are
 * fetched once per distinct project. BuildRow turns each activity into a row with calendar and
 * working-day variances, a health label and its blocking links. GetSummaryAsync then counts over
 * those rows and the raw activities against a single today, and ranks the overall position as
 * behind, at risk or on track.
 */
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Scheduling;

/// <summary>
/// One row per activity; the variance fields stay null when BuildRow has no date to compare with
/// the plan.
/// </summary>
public sealed class ScheduleDashboardActivityRow
{
    public int ActivityId { get; init; }
    public int ProjectId { get; init; }
    public string ActivityCode { get; init; } = string.Empty;
    public string ActivityName { get; init; } = string.Empty;
    public string ProjectNumber { get; init; } = string.Empty;
    public string ProjectName { get; init; } = string.Empty;
    public string? BuildingName { get; init; }
    public string? ElevationName { get; init; }
    public string? ZoneName { get; init; }
    public DateOnly PlannedStartDate { get; init; }
    public DateOnly PlannedFinishDate { get; init; }
    public DateOnly? ActualStartDate { get; init; }
    public DateOnly? ActualFinishDate { get; init; }
    public decimal PercentComplete { get; init; }
    public ActivityStatus Status { get; init; }
    public int? StartVarianceDays { get; init; }
    public int? FinishVarianceDays { get; init; }
    public int? StartWorkingDayVariance { get; init; }
    public int? FinishWorkingDayVariance { get; init; }
    public string HealthLabel { get; init; } = string.Empty;
    /// <summary>
    /// Derived from BlockingDependencies, which BuildRow leaves empty for a done activity, so a
    /// done activity is never blocked.
    /// </summary>
    public bool IsBlocked => BlockingDependencies.Count > 0;
    public IReadOnlyList<ActivityDependency> PredecessorDependencies { get; init; } = [];
    public IReadOnlyList<ActivityDependency> BlockingDependencies { get; init; } = [];
}

public sealed class ScheduleDashboardSummary
{
    public int TotalActiveActivities { get; init; }
    public int NotStartedCount { get; init; }
    public int InProgressCount { get; init; }
    public int CompletedCount { get; init; }
    public int OverdueCount { get; init; }
    public int DelayedStartCount { get; init; }
    public int DelayedFinishCount { get; init; }
    public int BlockedCount { get; init; }
    public int DueToStartSoonCount { get; init; }
    public int DueToFinishSoonCount { get; init; }
    public decimal AverageProgressPercentage { get; init; }
    public string OverallSchedulePosition { get; init; } = string.Empty;
    public IReadOnlyList<ScheduleDashboardActivityRow> Rows { get; init; } = [];
}

/// <summary>
/// Planned against actual position of the activities in the window. Variances are actual minus
/// planned (positive = late), in calendar and in project working days; an activity not yet
/// started (finished) past its planned start (finish) compares with today. Overdue: not done and
/// planned finish before today. Soon: within the next 7 days. Blockers: activity links
/// whose predecessor is not done.
/// </summary>
public sealed class ScheduleDashboardService(IDbContextFactory<FacadePmDbContext> dbFactory, ProjectCalendarService calendars, WorkingDayService workingDays)
{
    /// <summary>
    /// InSoonWindow includes both today and today plus this value, so the window spans eight
    /// calendar dates.
    /// </summary>
    public const int SoonDays = 7;

    public async Task<ScheduleDashboardSummary> GetSummaryAsync(ScheduleDashboardFilter filter, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var activities = await ScheduleActivityQuery.LoadAsync(db, filter, ct);
        var dependencies = await ScheduleActivityQuery.LoadDependenciesAsync(db, activities.Select(activity => activity.Id).ToList(), ct);
        var options = new Dictionary<int, WorkingDayOptions>();
        // Options are loaded one awaited call at a time per distinct project, and every project of
        // the activities gets a key, so the options[activity.ProjectId] lookup in the row step
        // cannot miss.
        foreach (var projectId in activities.Select(activity => activity.ProjectId).Distinct())
        {
            options[projectId] = await calendars.GetWorkingDayOptionsForProjectAsync(projectId, ct);
        }

        // Local server date, read once so every row, count and label in the summary is measured
        // against the same day.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var rows = activities.Select(activity => BuildRow(activity, dependencies[activity.Id].ToList(), options[activity.ProjectId], today)).ToList();
        // Uses the same test as the Overdue health label, but a blocked activity is still counted
        // here even though its label reads Blocked.
        var overdue = activities.Count(activity => !ScheduleActivityQuery.IsDone(activity) && activity.PlannedFinishDate < today);
        // A null variance compares as false, so activities with no compare date are counted
        // neither here nor in the delayed-start count.
        var delayedFinish = rows.Count(row => row.FinishVarianceDays > 0);
        var delayedStart = rows.Count(row => row.StartVarianceDays > 0);
        var blocked = rows.Count(row => row.IsBlocked);
        // OverallSchedulePosition is picked in order: empty, behind, at risk, on track. An overdue
        // activity without an actual finish also gets a positive finish variance, so the two
        // counts overlap and Max is shown instead of their sum: 3 overdue and 4 finishing late
        // reads (4 finishing late). AverageProgressPercentage is 0 for no rows and otherwise
        // rounded to two decimals.
        return new ScheduleDashboardSummary
        {
            TotalActiveActivities = rows.Count,
            NotStartedCount = rows.Count(row => row.Status == ActivityStatus.NotStarted),
            InProgressCount = rows.Count(row => row.Status == ActivityStatus.InProgress),
            CompletedCount = rows.Count(row => row.Status == ActivityStatus.Complete),
            OverdueCount = overdue,
            DelayedStartCount = delayedStart,
            DelayedFinishCount = delayedFinish,
            BlockedCount = blocked,
            DueToStartSoonCount = activities.Count(activity => activity.ActualStartDate is null && !ScheduleActivityQuery.IsDone(activity) && InSoonWindow(activity.PlannedStartDate, today)),
            DueToFinishSoonCount = activities.Count(activity => !ScheduleActivityQuery.IsDone(activity) && InSoonWindow(activity.PlannedFinishDate, today)),
            AverageProgressPercentage = rows.Count == 0 ? 0m : Math.Round(rows.Average(row => row.PercentComplete), 2),
            OverallSchedulePosition = rows.Count == 0 ? "No activities in the window"
                : overdue + delayedFinish > 0 ? $"Behind schedule ({Math.Max(overdue, delayedFinish)} finishing late)"
                : delayedStart + blocked > 0 ? "At risk (late starts or blockers)"
                : "On track",
            Rows = rows
        };
    }

    /// <summary>
    /// Inclusive at both ends: with today as day number 100, planned dates from day 100 to day 107
    /// count as soon, and a date already past does not.
    /// </summary>
    private static bool InSoonWindow(DateOnly date, DateOnly today) => date >= today && date <= today.AddDays(SoonDays);

    private ScheduleDashboardActivityRow BuildRow(FacadeActivity activity, List<ActivityDependency> predecessors, WorkingDayOptions options, DateOnly today)
    {
        var done = ScheduleActivityQuery.IsDone(activity);
        // A recorded actual date wins; otherwise an unfinished activity past its planned date is
        // measured against today, and everything else gets null. A planned start five days ago
        // with no actual start gives today and a start variance of +5, the DayNumber difference in
        // calendar days.
        var startCompare = activity.ActualStartDate ?? (!done && activity.PlannedStartDate < today ? today : null);
        var finishCompare = activity.ActualFinishDate ?? (!done && activity.PlannedFinishDate < today ? today : null);
        // Only an unfinished activity keeps predecessor links, and only those that
        // ScheduleActivityQuery.Blocks accepts.
        var blocking = done ? [] : predecessors.Where(ScheduleActivityQuery.Blocks).ToList();
        var startVariance = startCompare?.DayNumber - activity.PlannedStartDate.DayNumber;
        // Checked top down, so Blocked outranks Overdue, which outranks On hold and Delayed; a
        // null start variance counts as not late. A done activity reads Cancelled only when its
        // status is Cancelled, otherwise Complete.
        var health = done ? (activity.Status == ActivityStatus.Cancelled ? "Cancelled" : "Complete")
            : blocking.Count > 0 ? "Blocked"
            : activity.PlannedFinishDate < today ? "Overdue"
            : activity.Status == ActivityStatus.OnHold ? "On hold"
            : startVariance > 0 || activity.Status == ActivityStatus.Delayed ? "Delayed"
            : "On track";
        // Any link of the zone path may be missing, and each name becomes null from the first
        // missing link on.
        var zone = activity.Zone;
        // Working-day variances use the project's calendar options and exist only where a calendar
        // compare date exists.
        return new ScheduleDashboardActivityRow
        {
            ActivityId = activity.Id,
            ProjectId = activity.ProjectId,
            ActivityCode = activity.ActivityCode,
            ActivityName = activity.Name,
            ProjectNumber = activity.Project?.ProjectNumber ?? string.Empty,
            ProjectName = activity.Project?.Name ?? string.Empty,
            BuildingName = zone?.Elevation?.Building?.Name,
            ElevationName = zone?.Elevation?.Name,
            ZoneName = zone?.Name,
            PlannedStartDate = activity.PlannedStartDate,
            PlannedFinishDate = activity.PlannedFinishDate,
            ActualStartDate = activity.ActualStartDate,
            ActualFinishDate = activity.ActualFinishDate,
            PercentComplete = activity.PercentComplete,
            Status = activity.Status,
            StartVarianceDays = startVariance,
            FinishVarianceDays = finishCompare?.DayNumber - activity.PlannedFinishDate.DayNumber,
            StartWorkingDayVariance = startCompare is { } start ? workingDays.GetWorkingDayVariance(activity.PlannedStartDate, start, options) : null,
            FinishWorkingDayVariance = finishCompare is { } finish ? workingDays.GetWorkingDayVariance(activity.PlannedFinishDate, finish, options) : null,
            HealthLabel = health,
            PredecessorDependencies = predecessors,
            BlockingDependencies = blocking
        };
    }
}
