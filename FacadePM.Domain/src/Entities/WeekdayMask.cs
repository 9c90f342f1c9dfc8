namespace FacadePM.Domain.Entities;

/// <summary>
/// Bit flags for the days of the week a CalendarPeriod applies to. Sunday = 1, Monday = 2,
/// Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64; Monday-to-Friday
/// is therefore 62 (2+4+8+16+32). Values combine with bitwise OR (value & WeekdayMask.Monday != 0).
/// </summary>
public static class WeekdayMask
{
    /// <summary>
    /// Sunday is bit 0, the same order as DayOfWeek (Sunday = 0), so a day's flag is 1 &lt;&lt;
    /// (int)dayOfWeek. Saturday is 1 &lt;&lt; 6 = 64.
    /// </summary>
    public const int Sunday = 1;
    public const int Monday = 2;
    public const int Tuesday = 4;
    public const int Wednesday = 8;
    public const int Thursday = 16;
    public const int Friday = 32;
    public const int Saturday = 64;
    /// <summary>
    /// 2+4+8+16+32 = 62. Adding Saturday gives 126, and all seven days give 127.
    /// </summary>
    public const int MondayToFriday = Monday | Tuesday | Wednesday | Thursday | Friday;
}
