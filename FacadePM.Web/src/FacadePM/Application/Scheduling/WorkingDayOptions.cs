namespace FacadePM.Application.Scheduling;

/// <summary>
/// The working days scheduling counts with: weekdays from a mask (bit 1 &lt;&lt; (int)DayOfWeek,
/// 62 = Monday to Friday) and dated exceptions that force a date to working (true) or
/// non-working (false). A new instance is the Monday-Friday default with no exceptions.
/// </summary>
public sealed class WorkingDayOptions
{
    public const string DefaultCalendarName = "Monday-Friday default";

    public int WorkingDaysMask { get; init; } = 62;

    public IReadOnlyDictionary<DateOnly, bool> Exceptions { get; init; } = new Dictionary<DateOnly, bool>();

    /// <summary>The project calendar these options come from; null for the default.</summary>
    public int? ProjectCalendarId { get; init; }

    public string CalendarName { get; init; } = DefaultCalendarName;

    public bool UsesProjectCalendar => ProjectCalendarId.HasValue;

    /// <summary>A calendar with no working weekday; scheduling falls back to the default for it.</summary>
    public bool HasNoWorkingWeekday => (WorkingDaysMask & 127) == 0;

    public bool IsWorkingDay(DateOnly date) =>
        Exceptions.TryGetValue(date, out var working) ? working : (WorkingDaysMask & (1 << (int)date.DayOfWeek)) != 0;

    /// <summary>Every day works: the calendar of activities whose duration is in calendar days.</summary>
    public static WorkingDayOptions AllDays { get; } = new() { WorkingDaysMask = 127, CalendarName = "Calendar days" };
}
