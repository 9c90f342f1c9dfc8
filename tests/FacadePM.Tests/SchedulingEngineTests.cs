/*
 * Calls ScheduleCalculationEngine.Calculate directly on in-memory activities and relationships,
 * with no database, and checks WorkingDayService variance. Act and Rel build entities with fixed
 * ids, Calc wraps them in an input whose project start is Mon and whose data date defaults to Mon,
 * and Rows indexes the results by activity id. Mon and D are internal because
 * ScheduleAnalysisTests imports them with `using static`.
 */
using FacadePM.Application.Scheduling;
using FacadePM.Application.Scheduling.Engine;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;

namespace FacadePM.Tests;

/// <summary>Rules of the scheduling engine on in-memory activities; Monday 3 March 2025 is day 0.</summary>
public class SchedulingEngineTests
{
    internal static readonly DateOnly Mon = new(2025, 3, 3);

    /// <summary>
    /// Converts a calendar-day offset to a date. For example, D(9) is Wednesday 12 March and D(16)
    /// is Wednesday 19 March.
    /// </summary>
    internal static DateOnly D(int offset) => Mon.AddDays(offset);

    /// <summary>
    /// Planned start and finish are both Mon and the duration source is manual, so the engine has
    /// to work dates out from PlannedDurationDays and the links. constraintDay is a D offset, and
    /// without it no constraint date is set.
    /// </summary>
    private static FacadeActivity Act(int id, int days, ScheduleConstraintType constraint = ScheduleConstraintType.None, int? constraintDay = null) => new()
    {
        Id = id, ActivityCode = $"A{id}", Name = $"A{id}", PlannedStartDate = Mon, PlannedFinishDate = Mon,
        PlannedDurationDays = days, DurationSource = ScheduleDurationSource.Manual,
        ConstraintType = constraint, ConstraintDate = constraintDay is { } day ? D(day) : null
    };

    /// <summary>
    /// Defaults to a finish-to-start link with zero lag counted in working days.
    /// </summary>
    private static FacadeActivityRelationship Rel(int id, int pred, int succ, ActivityRelationshipType type = ActivityRelationshipType.FinishToStart, int lag = 0, ScheduleLagBasis basis = ScheduleLagBasis.WorkingDays) =>
        new() { Id = id, PredecessorActivityId = pred, SuccessorActivityId = succ, RelationshipType = type, LagDays = lag, LagBasis = basis };

    private static Dictionary<int, SchedulingActivityResult> Rows(SchedulingCalculationResult result) => result.Activities.ToDictionary(row => row.ActivityId);

    /// <summary>
    /// mode is passed straight through as RemainingDurationMode. The tests use the values 0, 1 and
    /// 2.
    /// </summary>
    private static SchedulingCalculationResult Calc(FacadeActivity[] activities, FacadeActivityRelationship[] relationships, DateOnly? mustFinish = null, DateOnly? dataDate = null, int mode = 0) =>
        ScheduleCalculationEngine.Calculate(new ScheduleCalculationInput
        {
            Activities = activities, Relationships = relationships, ProjectStartDate = Mon,
            DataDate = dataDate ?? Mon, MustFinishDate = mustFinish, RemainingDurationMode = mode
        });

    [Fact]
    public void Relationship_types_with_positive_and_negative_working_day_lag()
    {
        // X Mon 3 - Fri 7, A Mon 10 - Fri 14; each B (3 days) hangs on A by one relationship.
        var types = new (ActivityRelationshipType Type, int Lag, int Start, int Finish)[]
        {
            (ActivityRelationshipType.FinishToStart, 2, 16, 18), (ActivityRelationshipType.FinishToStart, -2, 10, 14),
            (ActivityRelationshipType.StartToStart, 2, 9, 11), (ActivityRelationshipType.StartToStart, -2, 3, 7),
            (ActivityRelationshipType.FinishToFinish, 2, 11, 15), (ActivityRelationshipType.FinishToFinish, -2, 7, 9),
            (ActivityRelationshipType.StartToFinish, 2, 4, 8), (ActivityRelationshipType.StartToFinish, -2, 0, 2)
        };
        // Activity 1 is X, 5 days from Mon 3. Activity 2 is A, which follows X and so runs Mon 10
        // to Fri 14.
        var activities = new List<FacadeActivity> { Act(1, 5), Act(2, 5) };
        var relationships = new List<FacadeActivityRelationship> { Rel(1, 1, 2) };
        for (var index = 0; index < types.Length; index++)
        {
            activities.Add(Act(10 + index, 3));
            relationships.Add(Rel(10 + index, 2, 10 + index, types[index].Type, types[index].Lag));
        }

        // Example: FS -2 puts B's start two working days before the Mon 17 day after A's finish,
        // so B starts Thu 13 (D10) and finishes Mon 17 (D14).
        var rows = Rows(Calc([.. activities], [.. relationships]));
        Assert.Equal((D(7), D(11)), (rows[2].EarlyStart, rows[2].EarlyFinish));
        for (var index = 0; index < types.Length; index++)
        {
            var row = rows[10 + index];
            Assert.Equal((types[index].Type, types[index].Lag, D(types[index].Start), D(types[index].Finish)), (types[index].Type, types[index].Lag, row.EarlyStart!.Value, row.EarlyFinish!.Value));
            Assert.Equal([10 + index], row.DrivingRelationshipIds);
        }
    }

    [Fact]
    public void Calendar_day_lag_and_duration_run_through_weekends_working_day_lag_does_not()
    {
        // Counts the duration in calendar days, so the weekend is part of it.
        var calendarDays = Act(5, 5);
        calendarDays.DurationBasis = ScheduleDurationBasis.CalendarDays;
        var rows = Rows(Calc([Act(1, 5), Act(2, 3), Act(3, 3), Act(4, 3), calendarDays],
        [
            Rel(1, 1, 2, lag: 2, basis: ScheduleLagBasis.CalendarDays), Rel(2, 1, 3, lag: 2), Rel(3, 1, 4, lag: -3, basis: ScheduleLagBasis.CalendarDays), Rel(4, 1, 5)
        ]));
        Assert.Equal(D(7), rows[2].EarlyStart);   // Fri + 2 calendar days (Sat, Sun) = Mon
        Assert.Equal(D(9), rows[3].EarlyStart);   // Fri + 2 working days (Mon, Tue) = Wed
        Assert.Equal(D(2), rows[4].EarlyStart);   // 3 calendar days of overlap
        Assert.Equal((D(5), D(9)), (rows[5].EarlyStart, rows[5].EarlyFinish)); // 5 calendar days from Saturday
    }

    [Fact]
    public void Each_constraint_kind_moves_early_or_late_dates_and_bad_ones_are_diagnosed()
    {
        // Activity 1 runs 20 working days, Mon 3 to Fri 28 (D25), and sets the project end for the
        // late pass. Activity 9 must start Wed 5 (D2), but its predecessor 8 only finishes Fri 7.
        var result = Calc(
        [
            Act(1, 20), Act(2, 3, ScheduleConstraintType.StartNoEarlierThan, 2), Act(3, 3, ScheduleConstraintType.StartNoLaterThan, 8),
            Act(4, 3, ScheduleConstraintType.FinishNoEarlierThan, 9), Act(5, 3, ScheduleConstraintType.FinishNoLaterThan, 4),
            Act(6, 3, ScheduleConstraintType.MustStartOn, 7), Act(7, 3, ScheduleConstraintType.MustFinishOn, 11),
            Act(8, 5), Act(9, 1, ScheduleConstraintType.MustStartOn, 2), Act(10, 3, ScheduleConstraintType.StartNoEarlierThan)
        ], [Rel(1, 8, 9)]);
        var rows = Rows(result);
        Assert.Equal((D(2), D(4)), (rows[2].EarlyStart, rows[2].EarlyFinish));
        // Start no later than Tue 11 (D8) caps the late start. The gap from Mon 3 to Tue 11 is 6
        // working days.
        Assert.Equal((D(8), 6), (rows[3].LateStart!.Value, rows[3].TotalFloatDays!.Value));
        Assert.Equal((D(7), D(9)), (rows[4].EarlyStart, rows[4].EarlyFinish));
        // Finish no later than Fri 7 (D4) caps the late finish. Its early finish of Wed 5 leaves 2
        // working days of float.
        Assert.Equal((D(4), 2), (rows[5].LateFinish!.Value, rows[5].TotalFloatDays!.Value));
        Assert.Equal((D(7), D(7), 0, true), (rows[6].EarlyStart!.Value, rows[6].LateStart!.Value, rows[6].TotalFloatDays!.Value, rows[6].IsCritical));
        Assert.Equal((D(9), D(11), D(11)), (rows[7].EarlyStart!.Value, rows[7].EarlyFinish!.Value, rows[7].LateFinish!.Value));
        // The must-start-on date holds even though activity 8 finishes later. The conflict is
        // reported but does not stop the calculation.
        Assert.Equal(D(2), rows[9].EarlyStart);
        Assert.Contains(rows[9].Diagnostics, diagnostic => diagnostic.Code == "ConstraintConflict" && !diagnostic.BlocksCalculation);
        // Start no earlier than without a date is a blocking error, so the activity gets no dates.
        Assert.False(rows[10].IsCalculated);
        Assert.Null(rows[10].EarlyStart);
        Assert.Equal("ConstraintDateMissing", rows[10].Diagnostics.Single(diagnostic => diagnostic.BlocksCalculation).Code);

        // The must-finish date sets the late end; being late makes the project float negative.
        var late = Calc([Act(1, 20)], [], mustFinish: D(23));
        Assert.Equal((-2, -2, true), (late.ProjectTotalFloatDays!.Value, late.Activities[0].TotalFloatDays!.Value, late.Activities[0].IsCritical));
        Assert.Contains(late.Diagnostics, diagnostic => diagnostic.Code == "MustFinishExceeded");
        // A must-finish date of Tue 1 April (D29) leaves Mon 31 and Tue 1 spare. Only the 20-day
        // activity sets the finish, so only it is critical.
        var early = Calc([Act(1, 20), Act(2, 17)], [], mustFinish: D(29));
        Assert.Equal((2, true, false), (early.ProjectTotalFloatDays!.Value, early.Activities[0].IsCritical, early.Activities[1].IsCritical));
    }

    [Fact]
    public void Cycles_and_missing_dates_exclude_with_a_reason_and_successors_still_calculate()
    {
        var undated = Act(5, 1);
        // A duration taken from planned dates cannot be worked out once the start is the default
        // date, which gives MissingDates.
        undated.DurationSource = ScheduleDurationSource.DerivedFromPlannedDates;
        undated.PlannedStartDate = default;
        // Activities 1→2→3→1 form a cycle. Activity 3 also leads to 4, and Rel 5 links activity 1
        // to itself.
        var result = Calc([Act(1, 2), Act(2, 2), Act(3, 2), Act(4, 2), undated], [Rel(1, 1, 2), Rel(2, 2, 3), Rel(3, 3, 1), Rel(4, 3, 4), Rel(5, 1, 1)]);
        var rows = Rows(result);
        // Only A4 is calculated. A1–A3 are held by the cycle and A5 has no dates.
        Assert.Equal((1, 4), (result.CalculatedActivityCount, result.ExcludedActivityCount));
        Assert.Contains("A1 -> A2 -> A3 -> A1", rows[1].Diagnostics.Single(diagnostic => diagnostic.Code == "Cycle").Message);
        Assert.All([rows[1], rows[2], rows[3]], row => Assert.Equal((false, true, null), (row.IsCalculated, row.HasBlockingDiagnostics, row.TotalFloatDays)));
        Assert.Equal("MissingDates", rows[5].Diagnostics.Single().Code);
        // A4 still gets dates even though its predecessor in the cycle has none, and it carries a
        // PredecessorNotCalculated diagnostic.
        Assert.True(rows[4].IsCalculated);
        Assert.Contains(rows[4].Diagnostics, diagnostic => diagnostic.Code == "PredecessorNotCalculated");
        Assert.Contains(rows[1].Diagnostics, diagnostic => diagnostic.Code == "InvalidRelationship");
    }

    [Fact]
    public void Progress_schedules_remaining_work_from_the_data_date_by_mode()
    {
        var running = Act(1, 10);
        (running.ActualStartDate, running.PercentComplete, running.PlannedFinishDate) = (Mon, 50m, D(11));
        var done = Act(2, 3);
        (done.ActualStartDate, done.ActualFinishDate) = (Mon, D(2));
        FacadeActivity[] Build() => [running, done, Act(3, 1)];
        // The data date is Mon 10 (D7), which leaves 5 working days, Mon 3 to Fri 7, as actual
        // duration.
        var rows = Rows(Calc(Build(), [Rel(1, 2, 3)], dataDate: D(7)));
        // In mode 0, the 50% progress leaves 5 remaining days from Mon 10, which gives a finish of
        // Fri 14 (D11).
        Assert.Equal((Mon, D(11), 5, 5, 10), (rows[1].EarlyStart!.Value, rows[1].EarlyFinish!.Value, rows[1].ActualDurationDays!.Value, rows[1].RemainingDurationDays!.Value, rows[1].AtCompletionDurationDays!.Value));
        Assert.Equal((true, null, D(2)), (rows[2].IsComplete, rows[2].TotalFloatDays, rows[2].EarlyFinish!.Value));
        // The successor of the finished activity cannot start before the data date, even though
        // its predecessor finished Wed 5.
        Assert.Equal(D(7), rows[3].EarlyStart);
        // In mode 1, the finish is Fri 21 (D18), ten working days from the data date.
        Assert.Equal(D(18), Rows(Calc(Build(), [], dataDate: D(7), mode: 1))[1].EarlyFinish);
        Assert.Equal(5, Rows(Calc(Build(), [], dataDate: D(7), mode: 2))[1].RemainingDurationDays);
    }

    [Fact]
    public void Working_day_variance_counts_calendar_exceptions()
    {
        // Tue 4 (D1) is made non-working and Sat 8 (D5) is made working.
        var options = new WorkingDayOptions { Exceptions = new Dictionary<DateOnly, bool> { [D(1)] = false, [D(5)] = true } };
        var service = new WorkingDayService();
        // The expected values match counting the working days after the first date up to and
        // including the second. Mon to Sat gives Wed, Thu, Fri and Sat, so 4. Reversed dates give
        // a negative count. Fri 7 to Sun 9 on the default options gives 0.
        Assert.Equal((4, -4, 0), (service.GetWorkingDayVariance(Mon, D(5), options), service.GetWorkingDayVariance(D(5), Mon, options), service.GetWorkingDayVariance(D(4), D(6), new WorkingDayOptions())));
    }
}
