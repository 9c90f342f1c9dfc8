using System.Collections.Concurrent;
using System.Globalization;

namespace FacadePM.Application.Scheduling;

public enum ScheduleBuilderTimescaleMode
{
    Day,
    Week,
    Month,
    Fit,
    Custom
}

/// <summary>One labelled band of the Gantt header, in pixels from the range start.</summary>
public sealed record ScheduleBuilderTimescaleSegment(string Label, int Left, int Width, bool IsMajor, DateOnly Start, DateOnly EndExclusive);

public sealed record ScheduleBuilderTimescaleGridLine(int Left, bool IsMajor);

/// <summary>
/// Header label lanes of the Today and Data date markers: both lane 0 unless they share a date or
/// sit closer than <see cref="ScheduleBuilderTimescale.MarkerCollisionPixels"/>, then Data moves
/// to lane 1.
/// </summary>
public sealed record ScheduleBuilderTimescaleMarkers(int TodayLane, int DataDateLane, bool SharesDate, bool IsNearCollision);

/// <summary>
/// The Gantt header of a date range: upper bands (months, or years at month scale), lower bands
/// (days, Monday weeks or months) and a grid line at each lower band.
/// </summary>
public sealed record ScheduleBuilderTimescaleLayout(
    int TimelineWidth,
    IReadOnlyList<ScheduleBuilderTimescaleSegment> UpperSegments,
    IReadOnlyList<ScheduleBuilderTimescaleSegment> LowerSegments,
    IReadOnlyList<ScheduleBuilderTimescaleGridLine> GridLines);

/// <summary>
/// Gantt scale geometry: every x is (date - range start) in days x pixels per day, the finish of a
/// day at +1 day.
/// </summary>
public static class ScheduleBuilderTimescale
{
    public const int MinPixelsPerDay = 1;
    public const int MaxPixelsPerDay = 64;
    public const int MarkerCollisionPixels = 56;
    private static readonly ConcurrentDictionary<(DateOnly, DateOnly, ScheduleBuilderTimescaleMode, int, int), ScheduleBuilderTimescaleLayout> Layouts = new();

    /// <summary>Day 28, Week 12, Month 4, Fit 2 px per day; Custom the given density, else Week.</summary>
    public static int PixelsForMode(ScheduleBuilderTimescaleMode mode, int? customPixelsPerDay) => mode switch
    {
        ScheduleBuilderTimescaleMode.Day => 28,
        ScheduleBuilderTimescaleMode.Month => 4,
        ScheduleBuilderTimescaleMode.Fit => 2,
        ScheduleBuilderTimescaleMode.Custom when SanitizeCustomPixelsPerDay(customPixelsPerDay) is { } custom => custom,
        _ => 12
    };

    public static int ClampPixelsPerDay(int pixelsPerDay) => Math.Clamp(pixelsPerDay, MinPixelsPerDay, MaxPixelsPerDay);

    /// <summary>Null for a missing or non-positive density, else the density held to 1..64.</summary>
    public static int? SanitizeCustomPixelsPerDay(int? pixelsPerDay) => pixelsPerDay is > 0 ? ClampPixelsPerDay(pixelsPerDay.Value) : null;

    /// <summary>
    /// The layout of start..finish (inclusive). Bands are clipped to the range; the width is the
    /// range's days x density, at least minimumWidth. Results are reused for equal arguments.
    /// </summary>
    public static ScheduleBuilderTimescaleLayout Create(DateOnly start, DateOnly finish, ScheduleBuilderTimescaleMode mode, int pixelsPerDay, int minimumWidth)
    {
        if (finish < start)
            finish = start;
        var key = (start, finish, mode, pixelsPerDay, minimumWidth);
        if (Layouts.TryGetValue(key, out var cached))
            return cached;
        if (Layouts.Count > 512)
            Layouts.Clear();

        var ppd = ClampPixelsPerDay(pixelsPerDay);
        var end = finish.AddDays(1);
        var lowerUnit = mode switch
        {
            ScheduleBuilderTimescaleMode.Day => 'd',
            ScheduleBuilderTimescaleMode.Week => 'w',
            ScheduleBuilderTimescaleMode.Month or ScheduleBuilderTimescaleMode.Fit => 'm',
            _ => ppd >= 20 ? 'd' : ppd >= 6 ? 'w' : 'm'
        };
        var upper = Bands(start, end, ppd, lowerUnit == 'm' ? 'y' : 'm');
        var lower = Bands(start, end, ppd, lowerUnit);
        var layout = new ScheduleBuilderTimescaleLayout(
            Math.Max(minimumWidth, (end.DayNumber - start.DayNumber) * ppd),
            upper,
            lower,
            lower.Select(segment => new ScheduleBuilderTimescaleGridLine(segment.Left, segment.IsMajor)).ToList());
        Layouts[key] = layout;
        return layout;
    }

    /// <summary>Lane 0 for Today; Data goes to lane 1 when the two labels would overlap.</summary>
    public static ScheduleBuilderTimescaleMarkers MarkerLayout(DateOnly today, DateOnly? dataDate, DateOnly rangeStart, int pixelsPerDay)
    {
        if (dataDate is not { } data)
            return new(0, 0, false, false);
        var shares = data == today;
        var near = !shares && Math.Abs(data.DayNumber - today.DayNumber) * pixelsPerDay < MarkerCollisionPixels;
        return new(0, shares || near ? 1 : 0, shares, near);
    }

    private static List<ScheduleBuilderTimescaleSegment> Bands(DateOnly start, DateOnly end, int ppd, char unit)
    {
        var segments = new List<ScheduleBuilderTimescaleSegment>();
        var period = unit switch
        {
            'y' => new DateOnly(start.Year, 1, 1),
            'm' => new DateOnly(start.Year, start.Month, 1),
            'w' => start.AddDays(-(((int)start.DayOfWeek + 6) % 7)),
            _ => start
        };
        while (period < end)
        {
            var next = unit switch { 'y' => period.AddYears(1), 'm' => period.AddMonths(1), 'w' => period.AddDays(7), _ => period.AddDays(1) };
            var from = period < start ? start : period;
            var to = next > end ? end : next;
            var (label, major) = unit switch
            {
                'y' => (period.Year.ToString(CultureInfo.InvariantCulture), true),
                'm' => (period.ToString(ppd * 30 >= 90 ? "MMM yyyy" : "MMM", CultureInfo.InvariantCulture), period.Month == 1),
                'w' => (period.ToString("dd MMM", CultureInfo.InvariantCulture), period.Day <= 7),
                _ => (period.Day.ToString(CultureInfo.InvariantCulture), period.DayOfWeek == DayOfWeek.Monday)
            };
            segments.Add(new ScheduleBuilderTimescaleSegment(
                label,
                Math.Max(0, (from.DayNumber - start.DayNumber) * ppd),
                Math.Max(1, (to.DayNumber - from.DayNumber) * ppd),
                major,
                from,
                to));
            period = next;
        }

        return segments;
    }
}
