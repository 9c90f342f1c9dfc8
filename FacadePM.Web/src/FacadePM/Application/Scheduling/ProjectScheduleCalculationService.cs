using FacadePM.Application.Scheduling.Engine;
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Scheduling;

/// <summary>
/// One calculation of a project: the engine result with the project values it used.
/// Input holds the loaded activities and relationships, for reports that need more columns.
/// </summary>
public sealed class ProjectScheduleCalculationReport
{
    public int ProjectId { get; init; }
    public Project Project { get; init; } = null!;
    public SchedulingCalculationResult Calculation { get; init; } = new();
    public ScheduleCalculationInput Input { get; init; } = new();
    public int ActiveActivityCount { get; init; }
    public int RelationshipCount { get; init; }
    public string SourceNote { get; init; } = string.Empty;
    public string CalendarName { get; init; } = WorkingDayOptions.DefaultCalendarName;
    public DateOnly? ProjectStartDate { get; init; }
    public DateOnly DataDate { get; init; }
}

/// <summary>
/// Runs the scheduling engine (<see cref="ScheduleCalculationEngine"/>) on a project's saved
/// active activities, its relationships, its calendar (else Monday-Friday), its start and its
/// data date (ScheduleDataDate, else today). Reads only.
/// </summary>
public sealed class ProjectScheduleCalculationService(IDbContextFactory<FacadePmDbContext> dbFactory, ProjectCalendarService calendars)
{
    /// <summary>
    /// Loads the engine input. Throws <see cref="InvalidOperationException"/> for an unknown or
    /// archived project. dataDate overrides the project's data date (as-of reports).
    /// </summary>
    public async Task<(Project Project, ScheduleCalculationInput Input)> LoadInputAsync(int projectId, DateOnly? dataDate = null, int nearCriticalThresholdDays = 2, int remainingDurationMode = 0, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var project = await db.Projects.AsNoTracking().FirstOrDefaultAsync(item => item.Id == projectId, ct)
            ?? throw new InvalidOperationException("Project was not found.");
        if (project.IsArchived)
        {
            throw new InvalidOperationException($"Project {project.ProjectNumber} is archived; schedule calculations cover active projects only.");
        }

        var activities = await db.FacadeActivities.AsNoTracking().Where(activity => activity.ProjectId == projectId && !activity.IsArchived)
            .OrderBy(activity => activity.ActivityCode).ThenBy(activity => activity.Id).ToListAsync(ct);
        var relationships = await db.FacadeActivityRelationships.AsNoTracking().Where(relationship => relationship.ProjectId == projectId && !relationship.IsArchived).ToListAsync(ct);
        var input = new ScheduleCalculationInput
        {
            Activities = activities,
            Relationships = relationships,
            WorkingDays = await calendars.GetWorkingDayOptionsForProjectAsync(projectId, ct),
            ProjectStartDate = project.PlannedStartDate == default ? null : project.PlannedStartDate,
            MustFinishDate = project.MustFinishDate,
            DataDate = dataDate ?? project.ScheduleDataDate ?? DateOnly.FromDateTime(DateTime.Today),
            NearCriticalThresholdDays = nearCriticalThresholdDays,
            RemainingDurationMode = remainingDurationMode
        };
        return (project, input);
    }

    /// <summary>
    /// Calculates the project. previewUndatedRemainingDurationMode chooses the remaining duration
    /// of in-progress work: 0 from percent complete, 1 the full duration, 2 up to the saved
    /// planned finish (see <see cref="ScheduleCalculationEngine"/>).
    /// </summary>
    public async Task<ProjectScheduleCalculationReport> CalculateAsync(int projectId, int previewUndatedRemainingDurationMode = 0, int nearCriticalThresholdDays = 2, DateOnly? dataDate = null, CancellationToken ct = default)
    {
        var (project, input) = await LoadInputAsync(projectId, dataDate, nearCriticalThresholdDays, Math.Clamp(previewUndatedRemainingDurationMode, 0, 2), ct);
        return Report(project, input);
    }

    /// <summary>Runs the engine on an input (for what-if variants of a loaded one).</summary>
    public static ProjectScheduleCalculationReport Report(Project project, ScheduleCalculationInput input)
    {
        var calculation = ScheduleCalculationEngine.Calculate(input);
        return new ProjectScheduleCalculationReport
        {
            ProjectId = project.Id,
            Project = project,
            Calculation = calculation,
            Input = input,
            ActiveActivityCount = input.Activities.Count,
            RelationshipCount = calculation.Relationships.Count,
            SourceNote = $"Calculated at data date {input.DataDate:yyyy-MM-dd} from {input.Activities.Count} saved active activit{(input.Activities.Count == 1 ? "y" : "ies")} and {calculation.Relationships.Count} canonical relationship(s); {calculation.ExcludedActivityCount} excluded. Saved planned dates are unchanged.",
            CalendarName = input.WorkingDays.CalendarName,
            ProjectStartDate = input.ProjectStartDate,
            DataDate = input.DataDate
        };
    }
}
