namespace FacadePM.Application.Scheduling;

/// <summary>
/// Working-day arithmetic over <see cref="WorkingDayOptions"/>.
/// </summary>
public sealed class WorkingDayService
{
    /// <summary>
    /// Signed working days from baseline to current; positive when current is later. Counts the
    /// working days after the earlier date up to and including the later one, so Friday to the
    /// next Monday is +1 and Friday to Saturday is 0 on Monday-Friday.
    /// </summary>
    public int GetWorkingDayVariance(DateOnly baseline, DateOnly current, WorkingDayOptions options)
    {
        if (current == baseline)
        {
            return 0;
        }

        var (from, to, sign) = current > baseline ? (baseline, current, 1) : (current, baseline, -1);
        return sign * CountWorkingDays(from.AddDays(1), to, options);
    }

    /// <summary>Working days from start to finish, both included; 0 when finish is before start.</summary>
    public int CountWorkingDays(DateOnly start, DateOnly finish, WorkingDayOptions options)
    {
        var count = 0;
        for (var day = start; day <= finish; day = day.AddDays(1))
        {
            if (options.IsWorkingDay(day)) count++;
        }

        return count;
    }
}
