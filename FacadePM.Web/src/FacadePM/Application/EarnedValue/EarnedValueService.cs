/*
 * Reads, saves and captures a project's earned-value state, opening one context per call. The
 * workspace, the settings save and the capture first require a live (unarchived) project.
 * GetWorkspaceAsync and CaptureMeasurementAsync both go through EvaluateAsync. It picks the newest
 * Project-type baseline assignment, builds one row per live activity from that activity's control
 * and planned dates, and totals the rows with EvmCalculator. The two save methods upsert the
 * settings row and the per-activity controls that EvaluateAsync reads later. The capture stores
 * the evaluated totals and rows as a new run.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Application.Evm;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.EarnedValue;

public sealed record EvmProjectSettingsRequest(int ProjectId, DateOnly DataDate, EvmRuleOfCredit DefaultRuleOfCredit, string? Notes);

/// <summary>ManualEarnedPercent is kept only under the Manual rule.</summary>
public sealed record EvmActivityControlRequest(int ProjectId, int FacadeActivityId, decimal BudgetAtCompletion, decimal ActualCost,
    EvmRuleOfCredit RuleOfCredit, decimal? ManualEarnedPercent, string? Notes);

/// <summary>DataDate is the page's date, which need not be saved in the settings.</summary>
public sealed record EvmCaptureRequest(int ProjectId, DateOnly DataDate, string CapturedBy, string? Notes);

/// <summary>
/// Earned value of a project against its project-level baseline: the workspace, the saved
/// settings and activity controls, and captured measurements. Unsaved projects settings default
/// to today's data date and the PercentComplete rule. Refusals are InvalidOperationException
/// (ValidationException for out-of-range values); the page shows their message.
/// </summary>
public sealed class EarnedValueService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>
    /// Shared result of EvaluateAsync; Baseline is null when none is assigned, or when the assigned
    /// one is archived or belongs to another project.
    /// </summary>
    private sealed record Evaluation(ScheduleBaseline? Baseline, List<EvmActivityRow> Rows, List<string> Warnings, EvmMetrics Metrics);

    public async Task<EvmWorkspace> GetWorkspaceAsync(int projectId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var project = await LiveProjectAsync(db, projectId);
        // With no saved row this builds an unsaved default using the PercentComplete rule, so the
        // workspace opens before any settings are saved.
        var settings = await db.EvmProjectSettings.AsNoTracking().FirstOrDefaultAsync(x => x.ProjectId == projectId)
            ?? new EvmProjectSettings { ProjectId = projectId, DefaultRuleOfCredit = EvmRuleOfCredit.PercentComplete };
        // The workspace evaluates at the saved data date, whereas a capture uses the date in its
        // request.
        var result = await EvaluateAsync(db, projectId, settings.DataDate, settings.DefaultRuleOfCredit);
        var baselineLabel = result.Baseline is { } b
            ? $"Baseline {b.BaselineNumber} ({b.CapturedAt:dd/MM/yyyy})"
            : "No project baseline assigned";
        return new EvmWorkspace($"{project.ProjectNumber} - {project.Name}", baselineLabel, result.Warnings, settings.DataDate,
            settings.DefaultRuleOfCredit, settings.Notes, result.Rows, result.Metrics);
    }

    /// <summary>The project's measurement runs, newest capture first.</summary>
    public async Task<IReadOnlyList<EvmMeasurementRun>> ListRunsAsync(int projectId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Id breaks ties when two runs share a capture time.
        return await db.EvmMeasurementRuns.AsNoTracking().Where(x => x.ProjectId == projectId)
            .OrderByDescending(x => x.CapturedAtUtc).ThenByDescending(x => x.Id).ToListAsync();
    }

    /// <summary>Creates or updates the project's one settings row.</summary>
    public async Task SaveProjectSettingsAsync(EvmProjectSettingsRequest request)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // The result is discarded; the call only throws when the project is missing or archived.
        await LiveProjectAsync(db, request.ProjectId);
        // Tracked query, so the property changes below are written by SaveChangesAsync.
        var settings = await db.EvmProjectSettings.FirstOrDefaultAsync(x => x.ProjectId == request.ProjectId);
        if (settings is null)
            db.EvmProjectSettings.Add(settings = new EvmProjectSettings { ProjectId = request.ProjectId });
        settings.DataDate = request.DataDate;
        settings.DefaultRuleOfCredit = request.DefaultRuleOfCredit;
        settings.Notes = NullIfBlank(request.Notes);
        settings.UpdatedAtUtc = DateTime.UtcNow;
        // Checks every annotated property and throws ValidationException before anything is
        // written.
        Validator.ValidateObject(settings, new ValidationContext(settings), true);
        await db.SaveChangesAsync();
    }

    /// <summary>Creates or updates the control of one activity of the project; each call saves on its own.</summary>
    public async Task SaveActivityControlAsync(EvmActivityControlRequest request)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // This ownership check takes the place of the live-project check used by the other save
        // paths.
        if (!await db.FacadeActivities.AnyAsync(x => x.Id == request.FacadeActivityId && x.ProjectId == request.ProjectId))
            throw new InvalidOperationException("The activity does not belong to the selected project.");
        var control = await db.EvmActivityControls.FirstOrDefaultAsync(x => x.ProjectId == request.ProjectId && x.FacadeActivityId == request.FacadeActivityId);
        if (control is null)
            db.EvmActivityControls.Add(control = new EvmActivityControl { ProjectId = request.ProjectId, FacadeActivityId = request.FacadeActivityId });
        control.BudgetAtCompletion = request.BudgetAtCompletion;
        control.ActualCost = request.ActualCost;
        control.RuleOfCredit = request.RuleOfCredit;
        // Any rule other than Manual clears the stored percentage, so switching away from Manual
        // and back needs it entered again.
        control.ManualEarnedPercent = request.RuleOfCredit == EvmRuleOfCredit.Manual ? request.ManualEarnedPercent : null;
        control.Notes = NullIfBlank(request.Notes);
        control.UpdatedAtUtc = DateTime.UtcNow;
        Validator.ValidateObject(control, new ValidationContext(control), true);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Stores a run at the request's data date against the assigned project baseline, with its
    /// totals and one row per activity, and returns the run's Id.
    /// </summary>
    public async Task<int> CaptureMeasurementAsync(EvmCaptureRequest request)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        await LiveProjectAsync(db, request.ProjectId);
        // The nullable cast makes a missing settings row yield null, which falls back to
        // PercentComplete instead of the enum's zero value.
        var defaultRule = await db.EvmProjectSettings.Where(x => x.ProjectId == request.ProjectId)
            .Select(x => (EvmRuleOfCredit?)x.DefaultRuleOfCredit).FirstOrDefaultAsync() ?? EvmRuleOfCredit.PercentComplete;
        var result = await EvaluateAsync(db, request.ProjectId, request.DataDate, defaultRule);
        // The evaluation still runs without a baseline, but a run needs ScheduleBaselineId, so
        // capture is refused here.
        if (result.Baseline is null)
            throw new InvalidOperationException("Assign a project baseline before capturing an EVM measurement.");
        var run = new EvmMeasurementRun
        {
            ProjectId = request.ProjectId, ScheduleBaselineId = result.Baseline.Id, DataDate = request.DataDate,
            CapturedBy = string.IsNullOrWhiteSpace(request.CapturedBy) ? "Unknown user" : request.CapturedBy.Trim(),
            CapturedAtUtc = DateTime.UtcNow, Notes = NullIfBlank(request.Notes),
            BudgetAtCompletion = result.Metrics.BudgetAtCompletion, PlannedValue = result.Metrics.PlannedValue,
            EarnedValue = result.Metrics.EarnedValue, ActualCost = result.Metrics.ActualCost,
            Rows = result.Rows.Select(row => new EvmMeasurementRow
            {
                ProjectId = request.ProjectId, FacadeActivityId = row.ActivityId, ActivityCode = row.ActivityCode, ActivityName = row.ActivityName,
                RuleOfCredit = row.RuleOfCredit, BudgetAtCompletion = row.BudgetAtCompletion, PlannedPercent = row.PlannedPercent,
                EarnedPercent = row.EarnedPercent, PlannedValue = row.PlannedValue, EarnedValue = row.EarnedValue, ActualCost = row.ActualCost
            }).ToList()
        };
        // Validation happens before Add, so a run that fails it is never tracked or saved.
        Validator.ValidateObject(run, new ValidationContext(run), true);
        db.EvmMeasurementRuns.Add(run);
        await db.SaveChangesAsync();
        // SaveChangesAsync fills Id on the added run.
        return run.Id;
    }

    private static async Task<Project> LiveProjectAsync(FacadePmDbContext db, int projectId) =>
        await db.Projects.AsNoTracking().FirstOrDefaultAsync(x => x.Id == projectId && !x.IsArchived)
        ?? throw new InvalidOperationException("The selected project was not found or is archived.");

    /// <summary>
    /// Blank or whitespace-only text becomes null; any other text is trimmed.
    /// </summary>
    private static string? NullIfBlank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Rows for the project's live activities at the data date. Planned dates come from the latest
    /// Project-slot baseline's snapshots; activities without a snapshot (or with no baseline) use
    /// their live planned dates, with a warning.
    /// </summary>
    private static async Task<Evaluation> EvaluateAsync(FacadePmDbContext db, int projectId, DateOnly dataDate, EvmRuleOfCredit defaultRule)
    {
        var warnings = new List<string>();
        // Newest assignment by AssignedAt, then by Id; the int? cast makes "no assignment" come
        // back as null rather than 0.
        var baselineId = await db.ProjectScheduleBaselineAssignments.AsNoTracking()
            .Where(x => x.ProjectId == projectId && x.AssignmentType == ScheduleBaselineAssignmentType.Project)
            .OrderByDescending(x => x.AssignedAt).ThenByDescending(x => x.Id).Select(x => (int?)x.ScheduleBaselineId).FirstOrDefaultAsync();
        // An assigned baseline that is archived or belongs to another project is treated as
        // absent, which leads to the no-baseline warning.
        var baseline = baselineId is null ? null : await db.ScheduleBaselines.AsNoTracking().Include(x => x.ActivitySnapshots)
            .FirstOrDefaultAsync(x => x.Id == baselineId && x.ProjectId == projectId && !x.IsArchived);
        // GroupBy with First keeps one snapshot per activity, so ToDictionary cannot throw on a
        // duplicate. Without a baseline this is an empty dictionary.
        var snapshots = baseline?.ActivitySnapshots.GroupBy(x => x.ActivityId).ToDictionary(g => g.Key, g => g.First()) ?? [];
        if (baseline is null)
            warnings.Add("No project baseline is assigned; PV uses live planned dates and measurements cannot be captured.");

        var activities = await db.FacadeActivities.AsNoTracking().Where(x => x.ProjectId == projectId && !x.IsArchived)
            .OrderBy(x => x.ActivityCode).ToListAsync();
        // Keyed by activity, so two controls for one activity would make this throw;
        // SaveActivityControlAsync keeps one per project and activity.
        var controls = await db.EvmActivityControls.AsNoTracking().Where(x => x.ProjectId == projectId)
            .ToDictionaryAsync(x => x.FacadeActivityId);
        var rows = new List<EvmActivityRow>();
        int notInBaseline = 0, manualWithout = 0;
        foreach (var activity in activities)
        {
            controls.TryGetValue(activity.Id, out var control);
            // An activity with no control takes the project's default rule, and zero BAC and AC.
            var rule = control?.RuleOfCredit ?? defaultRule;
            var manual = control?.ManualEarnedPercent;
            var (start, finish) = (activity.PlannedStartDate, activity.PlannedFinishDate);
            // Snapshot dates replace the live ones; a missing snapshot is counted only when a
            // baseline exists.
            if (snapshots.TryGetValue(activity.Id, out var snapshot))
                (start, finish) = (snapshot.PlannedStart, snapshot.PlannedFinish);
            else if (baseline is not null)
                notInBaseline++;
            if (rule == EvmRuleOfCredit.Manual && manual is null)
                manualWithout++;
            // Any one sign counts. PercentComplete 100 with a non-complete status is still
            // complete, so ZeroHundred earns 100.
            var complete = activity.Status == ActivityStatus.Complete || activity.ActualFinishDate.HasValue || activity.PercentComplete >= 100m;
            var started = complete || activity.ActualStartDate.HasValue || activity.PercentComplete > 0 || activity.Status == ActivityStatus.InProgress;
            // With BAC 0 both PV and EV are 0 whatever the percentages.
            var bac = control?.BudgetAtCompletion ?? 0m;
            // Example: baseline dates 1–11 Jan at data date 6 Jan give 50%; with BAC 2,000 that is
            // PV 1,000.
            var planned = EvmCalculator.PlannedPercent(start, finish, dataDate);
            var earned = EvmCalculator.EarnedPercent(rule, activity.PercentComplete, started, complete, manual);
            rows.Add(new EvmActivityRow(activity.Id, activity.ActivityCode, activity.Name, start, finish, activity.PercentComplete,
                bac, control?.ActualCost ?? 0m, rule, manual, control?.Notes, planned, earned,
                EvmCalculator.Value(bac, planned), EvmCalculator.Value(bac, earned)));
        }

        if (notInBaseline > 0)
            warnings.Add($"{notInBaseline} activities are not in baseline {baseline!.BaselineNumber}; their live planned dates are used.");
        if (manualWithout > 0)
            warnings.Add($"{manualWithout} activities use the Manual rule without a manual percentage; they earn 0%.");
        // Totals are sums over the rows. A project with no live activities gives all zeros, so
        // CPI, SPI and EAC come back null.
        var metrics = EvmCalculator.Metrics(rows.Sum(x => x.BudgetAtCompletion), rows.Sum(x => x.PlannedValue),
            rows.Sum(x => x.EarnedValue), rows.Sum(x => x.ActualCost));
        return new Evaluation(baseline, rows, warnings, metrics);
    }
}
