using System.Globalization;
using System.Text;

namespace FacadePM.Application.Reporting;

/// <summary>A warning or note of a report pack; the packs list them under "Warnings / notes".</summary>
public sealed record ReportPackWarning(string Code, string Message);

/// <summary>
/// Text formats shared by the report packs: RFC 4180 CSV, Markdown tables, ISO dates and
/// invariant money, so copied outputs read the same on every machine.
/// </summary>
internal static class ReportPackText
{
    public static string Csv(IEnumerable<string> headers, IEnumerable<IEnumerable<string>> rows)
    {
        var text = new StringBuilder().AppendLine(string.Join(",", headers.Select(Quote)));
        foreach (var row in rows) text.AppendLine(string.Join(",", row.Select(Quote)));
        return text.ToString();
    }

    /// <summary>RFC 4180: a cell with a comma, quote or line break is quoted, its quotes doubled.</summary>
    public static string Quote(string value) =>
        value.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? $"\"{value.Replace("\"", "\"\"")}\"" : value;

    /// <summary>A header line, a separator and one line per row; pipes and line breaks in cells are flattened.</summary>
    public static void AppendTable(StringBuilder text, IReadOnlyList<string> headers, IEnumerable<IEnumerable<string>> rows)
    {
        static string Cell(string value) => value.Replace("|", "/").ReplaceLineEndings(" ");
        text.AppendLine($"| {string.Join(" | ", headers)} |").AppendLine($"|{string.Concat(headers.Select(_ => "---|"))}");
        foreach (var row in rows) text.AppendLine($"| {string.Join(" | ", row.Select(Cell))} |");
    }

    public static string Date(DateOnly? date) => date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";

    public static string Money(decimal value) => value.ToString("#,0.00", CultureInfo.InvariantCulture);

    public static string Percent(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture) + "%";
}
