/*
 * Reads a recovery scenario report and turns the rows whose dates would change into proposed
 * planned-date changes, each with working-day movements, risk notes and a driving or non-driving
 * label. ScheduleChangeApprovalService.CreateAsync copies this report into an approval record. The
 * project's working-day options are fetched once per call and used for every movement. The
 * report's counts are computed from Rows and Warnings each time they are read rather than stored.
 */
namespace FacadePM.Application.Scheduling;

/// <summary>The recovery assumptions the proposal is computed from.</summary>
public class ScheduleChangeProposalRequest : ScheduleRecoveryScenarioRequest;

public sealed class ScheduleChangeProposalRow
{
    public int ActivityId { get; init; }
    public string ActivityCode { get; init; } = string.Empty;
    public string ActivityName { get; init; } = string.Empty;
    public DateOnly CurrentPlannedStart { get; init; }
    public DateOnly CurrentPlannedFinish { get; init; }
    /// <summary>
    /// Nullable in the type, but GetReportAsync only builds rows where both scenario dates have
    /// values, so rows from it always have both proposed dates.
    /// </summary>
    public DateOnly? ProposedStart { get; init; }
    public DateOnly? ProposedFinish { get; init; }
    /// <summary>Working days from the planned to the proposed date; "+" = later.</summary>
    public int? ProposedStartMovementWorkingDays { get; init; }
    /// <summary>
    /// Same sign rule as the start movement; a positive finish movement is also written as a risk
    /// note.
    /// </summary>
    public int? ProposedFinishMovementWorkingDays { get; init; }
    public bool IsCritical { get; init; }
    public bool IsNearCritical { get; init; }
    public int? CurrentFloatWorkingDays { get; init; }
    public int? ScenarioFloatWorkingDays { get; init; }
    /// <summary><see cref="ScheduleChangeProposalService.FinishImprovement"/> or <see cref="ScheduleChangeProposalService.NoFinishImpact"/>.</summary>
    public string ProposalClassificationLabel { get; init; } = string.Empty;
    public string RecoveryPriorityLabel { get; init; } = string.Empty;
    /// <summary>
    /// True only when the whole scenario finishes earlier and the scenario row reports that it
    /// improves the driving path.
    /// </summary>
    public bool IsDrivingScenarioFinishImprovement { get; init; }
    public string Reason { get; init; } = string.Empty;
    public IReadOnlyList<string> RiskNotes { get; init; } = [];
}

public sealed class ScheduleChangeProposalReport
{
    public int ProjectId { get; init; }
    public DateOnly ReportDate { get; init; }
    public string ReviewOnlyNote { get; init; } = string.Empty;
    public DateOnly? CurrentCalculatedProjectFinish { get; init; }
    public DateOnly? ProposedScenarioFinish { get; init; }
    public int? WorkingDayImprovement { get; init; }
    /// <summary>
    /// Rows.Count, kept as its own name for the approval record.
    /// </summary>
    public int ProposedActivityChangeCount => Rows.Count;
    public int DrivingChangeCount => Rows.Count(row => row.IsDrivingScenarioFinishImprovement);
    /// <summary>
    /// For example, 8 rows of which 3 are driving gives 5 non-driving changes.
    /// </summary>
    public int NonDrivingChangeCount => Rows.Count - DrivingChangeCount;
    public int CriticalActivityAffectedCount => Rows.Count(row => row.IsCritical);
    public int NearCriticalActivityAffectedCount => Rows.Count(row => row.IsNearCritical);
    public int WarningCount => Warnings.Count;
    public IReadOnlyList<ScheduleWarning> Warnings { get; init; } = [];
    public IReadOnlyList<ScheduleWarningSummary> WarningSummaries { get; init; } = [];
    public IReadOnlyList<ScheduleChangeProposalRow> Rows { get; init; } = [];
}

/// <summary>
/// The recovery scenario turned into planned-date changes: for each activity the scenario touches
/// (recovery applied or calculated dates moved), the proposed dates are its scenario dates; a row
/// exists only where they differ from the saved planned dates. A row on the current critical path
/// whose finish comes in, in a scenario that finishes the project earlier, is a "Finish
/// Improvement"; the others have "No Finish Impact". Reads only.
/// </summary>
public sealed class ScheduleChangeProposalService(ScheduleRecoveryScenarioService recoveryService, ProjectCalendarService calendars, WorkingDayService workingDays)
{
    public const string FinishImprovement = "Finish Improvement";
    public const string NoFinishImpact = "No Finish Impact";

    public async Task<ScheduleChangeProposalReport> GetReportAsync(ScheduleChangeProposalRequest request, CancellationToken ct = default)
    {
        var scenario = await recoveryService.GetReportAsync(request, ct);
        var options = await calendars.GetWorkingDayOptionsForProjectAsync(scenario.ProjectId, ct);
        // A null WorkingDayImprovement compares as false, so when the improvement is null, zero or
        // negative no row is marked driving.
        var projectImproves = scenario.WorkingDayImprovement > 0;
        // A row needs both scenario dates and must differ from the saved plan in start or finish;
        // a row whose start is unchanged but whose finish moves is still kept.
        var rows = scenario.Rows
            .Where(row => row.ScenarioStart is { } start && row.ScenarioFinish is { } finish && (start != row.CurrentPlannedStart || finish != row.CurrentPlannedFinish))
            .Select(row =>
            {
                // The null-forgiving operators depend on the filter above, which has already
                // required both scenario dates.
                var startMove = workingDays.GetWorkingDayVariance(row.CurrentPlannedStart, row.ScenarioStart!.Value, options);
                var finishMove = workingDays.GetWorkingDayVariance(row.CurrentPlannedFinish, row.ScenarioFinish!.Value, options);
                var driving = projectImproves && row.ImprovesDrivingPath;
                var risks = new List<string>();
                if (finishMove > 0) risks.Add($"Planned finish moves {finishMove} working day(s) later.");
                // No note when the current float is null, because comparing with null is false.
                // For example, current float 5 and scenario float 2 gives "Float falls to 2
                // working day(s)."
                if (row.ScenarioFloatWorkingDays is { } scenarioFloat && scenarioFloat < row.CurrentFloatWorkingDays) risks.Add($"Float falls to {scenarioFloat} working day(s).");
                // Rows where recovery shortened the duration get a resourcing note whether or not
                // their dates moved far.
                if (row.RecoveryApplied) risks.Add("Needs the recovered duration to be resourced.");
                return new ScheduleChangeProposalRow
                {
                    ActivityId = row.ActivityId,
                    ActivityCode = row.ActivityCode,
                    ActivityName = row.ActivityName,
                    CurrentPlannedStart = row.CurrentPlannedStart,
                    CurrentPlannedFinish = row.CurrentPlannedFinish,
                    ProposedStart = row.ScenarioStart,
                    ProposedFinish = row.ScenarioFinish,
                    ProposedStartMovementWorkingDays = startMove,
                    ProposedFinishMovementWorkingDays = finishMove,
                    IsCritical = row.IsCurrentlyCritical,
                    IsNearCritical = row.IsCurrentlyNearCritical,
                    CurrentFloatWorkingDays = row.CurrentFloatWorkingDays,
                    ScenarioFloatWorkingDays = row.ScenarioFloatWorkingDays,
                    ProposalClassificationLabel = driving ? FinishImprovement : NoFinishImpact,
                    RecoveryPriorityLabel = row.CurrentRecoveryPriorityLabel,
                    IsDrivingScenarioFinishImprovement = driving,
                    Reason = row.Explanation,
                    RiskNotes = risks
                };
            }).OrderBy(row => row.ActivityCode).ToList();
        // The finish dates, improvement and warnings are passed through from the scenario
        // unchanged; only the rows and the note are built here.
        return new ScheduleChangeProposalReport
        {
            ProjectId = scenario.ProjectId,
            ReportDate = scenario.ReportDate,
            ReviewOnlyNote = $"Review only: {rows.Count} proposed planned-date change(s) from the recovery scenario as of {scenario.ReportDate:yyyy-MM-dd}. Nothing is saved; create an approval record to review, approve and apply them.",
            CurrentCalculatedProjectFinish = scenario.CurrentCalculatedProjectFinish,
            ProposedScenarioFinish = scenario.ScenarioCalculatedProjectFinish,
            WorkingDayImprovement = scenario.WorkingDayImprovement,
            Warnings = scenario.Warnings,
            WarningSummaries = scenario.WarningSummaries,
            Rows = rows
        };
    }
}
