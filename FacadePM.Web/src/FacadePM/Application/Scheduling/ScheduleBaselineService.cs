/*
 * Captures schedule baselines, lists them, compares them with the live plan and archives them.
 * Each method opens its own short-lived context from the factory, so no tracked entities are
 * shared between calls. CaptureAsync reads the project, its active activities, their dependencies
 * and the project's working-day options, then builds one snapshot per activity and saves the
 * baseline with all its snapshots in a single SaveChanges. GetSummaryAsync reloads those
 * snapshots, matches each one by ActivityId to a non-archived live activity and works out
 * calendar-day and working-day variances.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Scheduling;

/// <summary>
/// A null ProjectId lists baselines of every project, and a blank SearchText adds no text filter.
/// </summary>
public sealed class ScheduleBaselineFilter
{
    public int? ProjectId { get; set; }
    public string? SearchText { get; set; }
    public bool IncludeArchived { get; set; }
}

public sealed class ScheduleBaselineCaptureRequest
{
    /// <summary>
    /// The lower bound of 1 rejects the default 0, so a request with no project chosen fails
    /// validation.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    [Required(ErrorMessage = "Enter a baseline name or number."), StringLength(100)]
    public string BaselineNumber { get; set; } = string.Empty;

    [Required(ErrorMessage = "Enter who captured the baseline."), StringLength(150)]
    public string CapturedBy { get; set; } = string.Empty;

    [StringLength(1000)]
    public string? Description { get; set; }
}

/// <summary>One snapshot beside the live activity; Current* are null when the activity is gone.</summary>
public sealed class ScheduleBaselineActivitySnapshotRow
{
    /// <summary>
    /// Always set by GetSummaryAsync; the Current* values and the variances stay null when
    /// ComparisonLabel is "Activity removed".
    /// </summary>
    public ScheduleBaselineActivitySnapshot Snapshot { get; init; } = null!;
    public DateOnly? CurrentPlannedStart { get; init; }
    public DateOnly? CurrentPlannedFinish { get; init; }
    public DateOnly? CurrentActualStart { get; init; }
    public DateOnly? CurrentActualFinish { get; init; }
    public ActivityStatus? CurrentStatus { get; init; }
    public decimal? CurrentProgressPercent { get; init; }
    /// <summary>"Activity removed", "Matches baseline", "Finishing later", "Finishing earlier" or "Dates moved".</summary>
    public string ComparisonLabel { get; init; } = string.Empty;
    /// <summary>Current minus baseline; positive = later.</summary>
    public int? PlannedStartCalendarVariance { get; init; }
    public int? PlannedStartWorkingDayVariance { get; init; }
    public int? PlannedFinishCalendarVariance { get; init; }
    public int? PlannedFinishWorkingDayVariance { get; init; }
}

public sealed class ScheduleBaselineSummary
{
    public ScheduleBaseline Baseline { get; init; } = null!;
    public IReadOnlyList<ScheduleBaselineActivitySnapshotRow> ActivityRows { get; init; } = [];
}

/// <summary>
/// Baseline register: capture copies every active activity of a project into snapshots (never
/// touching live activities or slot assignments); the summary compares them with the live plan.
/// </summary>
public sealed class ScheduleBaselineService(IDbContextFactory<FacadePmDbContext> dbFactory, ProjectCalendarService calendars, WorkingDayService workingDays)
{
    /// <summary>Baselines with project and snapshots, newest first; archived only when asked.</summary>
    public async Task<IReadOnlyList<ScheduleBaseline>> ListAsync(ScheduleBaselineFilter filter, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var query = db.ScheduleBaselines.AsNoTracking().Include(baseline => baseline.Project).Include(baseline => baseline.ActivitySnapshots).AsQueryable();
        // Filters only when ProjectId has a value.
        if (filter.ProjectId is { } projectId) query = query.Where(baseline => baseline.ProjectId == projectId);
        if (!filter.IncludeArchived) query = query.Where(baseline => !baseline.IsArchived);
        if (!string.IsNullOrWhiteSpace(filter.SearchText))
        {
            // Both the search text and the columns are lower-cased inside the query, so matching
            // ignores case. The null check on Description keeps ToLower from running on a missing
            // description.
            var search = filter.SearchText.Trim().ToLower();
            query = query.Where(baseline => baseline.BaselineNumber.ToLower().Contains(search)
                || (baseline.Description != null && baseline.Description.ToLower().Contains(search)) || baseline.CapturedBy.ToLower().Contains(search));
        }

        // Id breaks ties between baselines with the same CapturedAt, so their order is stable.
        return await query.OrderByDescending(baseline => baseline.CapturedAt).ThenByDescending(baseline => baseline.Id).ToListAsync(ct);
    }

    /// <summary>Snapshots the project's active activities. Throws for an unknown or archived project.</summary>
    public async Task<ScheduleBaseline> CaptureAsync(ScheduleBaselineCaptureRequest request, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // The project is read without tracking and used only for its Id, archive flag and number.
        // The new baseline links to it by ProjectId alone.
        var project = await db.Projects.AsNoTracking().FirstOrDefaultAsync(item => item.Id == request.ProjectId, ct)
            ?? throw new InvalidOperationException("Select a project to capture a baseline for.");
        if (project.IsArchived) throw new InvalidOperationException($"Project {project.ProjectNumber} is archived; baselines are captured for active projects only.");
        // Checked again here because the data-annotation attributes only apply when a caller runs
        // validation; whitespace-only values are rejected before any activities are loaded.
        if (string.IsNullOrWhiteSpace(request.BaselineNumber) || string.IsNullOrWhiteSpace(request.CapturedBy))
            throw new InvalidOperationException("Baseline name and captured by are required.");

        // The zone, elevation and building are loaded so each snapshot can store their names as
        // text. Archived activities are left out of the baseline.
        var activities = await db.FacadeActivities.AsNoTracking()
            .Include(activity => activity.Zone).ThenInclude(zone => zone!.Elevation).ThenInclude(elevation => elevation!.Building)
            .Where(activity => activity.ProjectId == project.Id && !activity.IsArchived)
            .OrderBy(activity => activity.ActivityCode).ToListAsync(ct);
        // Dependencies for all captured activities are loaded in one call and then looked up per
        // activity inside the loop.
        var dependencies = await ScheduleActivityQuery.LoadDependenciesAsync(db, activities.Select(activity => activity.Id).ToList(), ct);
        var options = await calendars.GetWorkingDayOptionsForProjectAsync(project.Id, ct);
        // One timestamp is used for CapturedAt and CreatedAt of the baseline and for every
        // snapshot.
        var now = DateTime.UtcNow;
        var baseline = new ScheduleBaseline
        {
            ProjectId = project.Id,
            BaselineNumber = request.BaselineNumber.Trim(),
            CapturedBy = request.CapturedBy.Trim(),
            Description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim(),
            CapturedAt = now,
            CreatedAt = now
        };
        foreach (var activity in activities)
        {
            var predecessors = dependencies[activity.Id].ToList();
            // Produces entries such as "A100 FS; A200 SS +3d". A zero lag is omitted, and the
            // +0;-0 format always prints a sign, so a lag of -2 becomes " -2d". A missing
            // predecessor leaves its code blank.
            var summary = string.Join("; ", predecessors.Select(dependency =>
                $"{dependency.PredecessorActivity?.ActivityCode} {dependency.DependencyType}{(dependency.LagDays == 0 ? "" : $" {dependency.LagDays:+0;-0}d")}"));
            baseline.ActivitySnapshots.Add(new ScheduleBaselineActivitySnapshot
            {
                ProjectId = project.Id,
                ActivityId = activity.Id,
                ActivityCode = activity.ActivityCode,
                ActivityName = activity.Name,
                BuildingName = activity.Zone?.Elevation?.Building?.Name,
                ElevationName = activity.Zone?.Elevation?.Name,
                ZoneName = activity.Zone?.Name,
                PlannedStart = activity.PlannedStartDate,
                PlannedFinish = activity.PlannedFinishDate,
                ActualStart = activity.ActualStartDate,
                ActualFinish = activity.ActualFinishDate,
                Status = activity.Status,
                ProgressPercent = Math.Clamp(activity.PercentComplete, 0m, 100m),
                CalendarDayDuration = Math.Max(0, activity.PlannedFinishDate.DayNumber - activity.PlannedStartDate.DayNumber + 1),
                WorkingDayDuration = workingDays.CountWorkingDays(activity.PlannedStartDate, activity.PlannedFinishDate, options),
                PredecessorSummary = summary.Length == 0 ? null : summary.Length > 2000 ? summary[..2000] : summary,
                IsBlockedAtCapture = !ScheduleActivityQuery.IsDone(activity) && predecessors.Any(ScheduleActivityQuery.Blocks),
                CreatedAt = now
            });
        }

        // Adding the baseline also adds its snapshots through the collection, so a single
        // SaveChanges writes all of them or none. The returned object then carries the keys
        // generated by the database.
        db.ScheduleBaselines.Add(baseline);
        await db.SaveChangesAsync(ct);
        return baseline;
    }

    /// <summary>The baseline with each snapshot beside its live activity; null when not found.</summary>
    public async Task<ScheduleBaselineSummary?> GetSummaryAsync(int id, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var baseline = await db.ScheduleBaselines.AsNoTracking().Include(item => item.Project).Include(item => item.ActivitySnapshots)
            .FirstOrDefaultAsync(item => item.Id == id, ct);
        if (baseline is null) return null;
        var ids = baseline.ActivitySnapshots.Select(snapshot => snapshot.ActivityId).ToList();
        // Archived live activities are excluded, so their snapshots show as "Activity removed",
        // just like deleted ones.
        var live = await db.FacadeActivities.AsNoTracking().Where(activity => ids.Contains(activity.Id) && !activity.IsArchived).ToDictionaryAsync(activity => activity.Id, ct);
        var options = await calendars.GetWorkingDayOptionsForProjectAsync(baseline.ProjectId, ct);
        var rows = baseline.ActivitySnapshots.OrderBy(snapshot => snapshot.ActivityCode).Select(snapshot =>
        {
            var activity = live.GetValueOrDefault(snapshot.ActivityId);
            if (activity is null) return new ScheduleBaselineActivitySnapshotRow { Snapshot = snapshot, ComparisonLabel = "Activity removed" };
            // Current minus baseline in calendar days. For example, a baseline finish on day
            // number 100 and a current finish on day number 103 give +3.
            var finishVariance = activity.PlannedFinishDate.DayNumber - snapshot.PlannedFinish.DayNumber;
            var startVariance = activity.PlannedStartDate.DayNumber - snapshot.PlannedStart.DayNumber;
            return new ScheduleBaselineActivitySnapshotRow
            {
                Snapshot = snapshot,
                CurrentPlannedStart = activity.PlannedStartDate,
                CurrentPlannedFinish = activity.PlannedFinishDate,
                CurrentActualStart = activity.ActualStartDate,
                CurrentActualFinish = activity.ActualFinishDate,
                CurrentStatus = activity.Status,
                CurrentProgressPercent = activity.PercentComplete,
                ComparisonLabel = finishVariance > 0 ? "Finishing later" : finishVariance < 0 ? "Finishing earlier" : startVariance != 0 ? "Dates moved" : "Matches baseline",
                PlannedStartCalendarVariance = startVariance,
                PlannedStartWorkingDayVariance = workingDays.GetWorkingDayVariance(snapshot.PlannedStart, activity.PlannedStartDate, options),
                PlannedFinishCalendarVariance = finishVariance,
                PlannedFinishWorkingDayVariance = workingDays.GetWorkingDayVariance(snapshot.PlannedFinish, activity.PlannedFinishDate, options)
            };
        }).ToList();
        return new ScheduleBaselineSummary { Baseline = baseline, ActivityRows = rows };
    }

    /// <summary>Archives a baseline (its slot assignments stay and show it as archived).</summary>
    public async Task ArchiveAsync(int id, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // Loaded with tracking, because the changes below are saved through this context.
        var baseline = await db.ScheduleBaselines.FirstOrDefaultAsync(item => item.Id == id, ct)
            ?? throw new InvalidOperationException("Schedule baseline was not found.");
        // Archiving again changes nothing, so ArchivedAt keeps the time of the first archive.
        if (baseline.IsArchived) return;
        baseline.IsArchived = true;
        // The chained assignment gives ArchivedAt and UpdatedAt the same instant.
        baseline.ArchivedAt = baseline.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
    }
}
