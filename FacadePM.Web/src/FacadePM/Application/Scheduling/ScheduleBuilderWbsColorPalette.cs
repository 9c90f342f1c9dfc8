namespace FacadePM.Application.Scheduling;

/// <summary>CSS colours of one WBS depth: rail strip, row tint, summary band and text.</summary>
public sealed record ScheduleBuilderWbsColor(string Strip, string Tint, string Band, string Text);

/// <summary>
/// WBS depth colours and indents of the schedule builder. Depths past the last colour reuse it,
/// so very deep outlines stay readable.
/// </summary>
public static class ScheduleBuilderWbsColorPalette
{
    public const int MaxVisualDepth = 5;
    private const int RailStepPixels = 12;

    private static readonly ScheduleBuilderWbsColor[] Levels =
    [
        new("#1d4ed8", "#eff6ff", "#dbeafe", "#1e3a8a"),
        new("#0f766e", "#f0fdfa", "#ccfbf1", "#134e4a"),
        new("#7c3aed", "#f5f3ff", "#ede9fe", "#4c1d95"),
        new("#b45309", "#fffbeb", "#fef3c7", "#78350f"),
        new("#be185d", "#fdf2f8", "#fce7f3", "#831843"),
        new("#4d7c0f", "#f7fee7", "#ecfccb", "#365314")
    ];

    public static ScheduleBuilderWbsColor Unassigned { get; } = new("#64748b", "#f8fafc", "#e2e8f0", "#334155");

    public static int ClampVisualDepth(int level) => Math.Clamp(level, 0, MaxVisualDepth);

    /// <summary>Where the coloured rail of a row at this level ends, in pixels from the cell edge.</summary>
    public static int RailOffsetPixels(int level) => 4 + ClampVisualDepth(level) * RailStepPixels;

    /// <summary>Left offset of a summary row's text: past the rail plus a small gap.</summary>
    public static int SummaryContentOffsetPixels(int level) => RailOffsetPixels(level) + 6;

    public static ScheduleBuilderWbsColor ForLevel(int level) => Levels[ClampVisualDepth(level)];

    public static string SummaryBackground(int level, bool unassigned) => (unassigned ? Unassigned : ForLevel(level)).Band;

    /// <summary>A rail in the row's colour up to its indent, then the plain row colour.</summary>
    public static string ActivityRailBackground(int level, bool unassigned)
    {
        var color = unassigned ? Unassigned : ForLevel(Math.Max(0, level - 1));
        var rail = RailOffsetPixels(level);
        return $"linear-gradient(90deg, {color.Tint} 0 {rail}px, #ffffff {rail}px)";
    }
}
