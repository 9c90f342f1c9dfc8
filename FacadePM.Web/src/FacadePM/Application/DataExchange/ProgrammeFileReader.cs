/*
 * Turns the text of an uploaded programme file into a ProgrammeImportPreview without touching
 * storage. Read chooses the CSV or XER path from the file extension. The CSV path splits the text
 * into quoted-aware records with SplitCsv, then maps each header name to its column index. The XER
 * path first gathers every %T table into rows of field-name to value pairs. It then keeps one
 * project and derives dotted WBS codes, activities and relationships from those rows. The shared
 * parse helpers return null or a fallback on bad input and append a message only when given an
 * error list.
 */
using System.Globalization;
using System.Text;
using FacadePM.Domain.Enums;

namespace FacadePM.Application.DataExchange;

/// <summary>
/// Reads a programme file into preview rows: the app's CSV template (one row per record, the
/// RecordType column saying Project, WBS, Activity or Relationship) or a Primavera XER text file
/// (tab-separated %T table / %F fields / %R rows; PROJECT, PROJWBS, TASK and TASKPRED are read).
/// Values that do not parse become row errors; checks across rows are the service's.
/// </summary>
internal static class ProgrammeFileReader
{
    /// <summary>
    /// This is the only format named in date error messages; DateFormats also accepts values
    /// carrying a time.
    /// </summary>
    public const string DateFormat = "yyyy-MM-dd";

    /// <summary>
    /// ReadCsv finds columns by header name, so a file's columns may come in any order and need not
    /// match this list.
    /// </summary>
    public static readonly string[] CsvColumns =
    [
        "RecordType", "Code", "Name", "ParentCode", "WbsCode", "PlannedStart", "PlannedFinish", "ActualStart", "ActualFinish",
        "DurationDays", "Status", "ProgressPercent", "ActivityType", "UnitOfMeasure", "PlannedQuantity", "ResponsibleParty",
        "Predecessor", "Successor", "RelationshipType", "LagDays"
    ];

    /// <summary>
    /// Any time part is parsed but then dropped by DateOnly.FromDateTime in ParseDate.
    /// </summary>
    private static readonly string[] DateFormats = [DateFormat, "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss"];

    public static ProgrammeImportPreview Read(string fileName, string content)
    {
        // A null file name counts as having no extension, and lower-casing lets ".XER" or ".Csv"
        // match.
        string extension = Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant();
        // Other extensions are shown upper-cased without the dot, e.g. "plan.txt" gives "TXT", and
        // no extension gives an empty format.
        ProgrammeImportPreview preview = new() { Format = extension == ".xer" ? "XER" : extension == ".csv" ? "CSV" : extension.TrimStart('.').ToUpperInvariant() };
        // Leading byte-order marks are removed before the emptiness test, so a file holding only a
        // BOM is reported as empty.
        content = (content ?? string.Empty).TrimStart('\uFEFF');
        if (extension is not (".csv" or ".xer"))
            preview.GeneralErrors.Add("Unsupported file type. Import a .csv file in the FacadePM template or a Primavera .xer file.");
        else if (string.IsNullOrWhiteSpace(content))
            preview.GeneralErrors.Add("The file is empty.");
        else if (extension == ".csv")
            ReadCsv(content, preview);
        else
            ReadXer(content, preview);
        return preview;
    }

    private static void ReadCsv(string content, ProgrammeImportPreview preview)
    {
        // SplitCsv always returns at least one record, so records[0] exists even when every line
        // is blank.
        List<(int Line, string[] Fields)> records = SplitCsv(content);
        // Header names are trimmed and matched without case; when a name repeats, the first column
        // with that name wins.
        Dictionary<string, int> columns = records[0].Fields
            .Select((name, index) => (Name: name.Trim(), index))
            .GroupBy(column => column.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().index, StringComparer.OrdinalIgnoreCase);
        if (!columns.ContainsKey("RecordType"))
        {
            preview.GeneralErrors.Add("The CSV header has no RecordType column. Start from the FacadePM import template.");
            return;
        }

        // The line is where the record starts in the file, so a quoted field spanning lines does
        // not shift later row numbers.
        foreach ((int line, string[] fields) in records.Skip(1))
        {
            // A missing column, or a row shorter than the header, reads as an empty string.
            string Get(string column) => columns.TryGetValue(column, out int index) && index < fields.Length ? fields[index].Trim() : string.Empty;
            // A blank RecordType reaches the default branch and is reported as an unknown type ''.
            switch (Get("RecordType").ToLowerInvariant())
            {
                // A later Project row overwrites an earlier one; bad project dates become null
                // with no message because no error list is passed.
                case "project":
                    preview.SuggestedProjectNumber = Get("Code");
                    preview.SuggestedProjectName = Get("Name");
                    preview.SuggestedPlannedStartDate = ParseDate(Get("PlannedStart"), "Planned start", null);
                    preview.SuggestedPlannedFinishDate = ParseDate(Get("PlannedFinish"), "Planned finish", null);
                    break;
                case "wbs":
                    preview.WbsRows.Add(new ProgrammeImportWbsRow { RowNumber = line, Code = Get("Code"), Name = Get("Name"), ParentCode = NullIfBlank(Get("ParentCode")) });
                    break;
                case "activity":
                    ProgrammeImportActivityRow activity = new() { RowNumber = line, ActivityCode = Get("Code"), ActivityName = Get("Name"), WbsCode = NullIfBlank(Get("WbsCode")) };
                    activity.PlannedStartDate = ParseDate(Get("PlannedStart"), "Planned start", activity.Errors);
                    activity.PlannedFinishDate = ParseDate(Get("PlannedFinish"), "Planned finish", activity.Errors);
                    activity.ActualStartDate = ParseDate(Get("ActualStart"), "Actual start", activity.Errors);
                    activity.ActualFinishDate = ParseDate(Get("ActualFinish"), "Actual finish", activity.Errors);
                    // The cast truncates toward zero, so "2.7" gives 2, and a value outside int
                    // range throws OverflowException.
                    activity.DurationDays = (int?)ParseNumber(Get("DurationDays"), "Duration days", activity.Errors);
                    // Progress must be parsed before Status, whose fallback is derived from it;
                    // "75%" is accepted because ParseNumber strips a trailing percent sign.
                    activity.ProgressPercent = ParseNumber(Get("ProgressPercent"), "Progress %", activity.Errors) ?? 0m;
                    activity.PlannedQuantity = ParseNumber(Get("PlannedQuantity"), "Planned quantity", activity.Errors) ?? 0m;
                    activity.Status = ParseEnum(Get("Status"), StatusFromProgress(activity.ProgressPercent), "Status", activity.Errors);
                    activity.ActivityType = ParseEnum(Get("ActivityType"), ActivityType.Other, "Activity type", activity.Errors);
                    // Unit and responsible party are set only when given, so a blank cell leaves
                    // the row's own default in place.
                    if (Get("UnitOfMeasure") is { Length: > 0 } unit) activity.UnitOfMeasure = unit;
                    if (Get("ResponsibleParty") is { Length: > 0 } responsible) activity.ResponsibleParty = responsible;
                    preview.ActivityRows.Add(activity);
                    break;
                case "relationship":
                    ProgrammeImportRelationshipRow relationship = new() { RowNumber = line, PredecessorActivityCode = Get("Predecessor"), SuccessorActivityCode = Get("Successor") };
                    relationship.RelationshipType = ParseRelationshipType(Get("RelationshipType"), relationship.Errors);
                    // A blank lag means zero days; fractional days are truncated, e.g. "1.9" gives
                    // 1.
                    relationship.LagDays = (int)(ParseNumber(Get("LagDays"), "Lag days", relationship.Errors) ?? 0m);
                    preview.RelationshipRows.Add(relationship);
                    break;
                default:
                    // Unknown record types are general errors, because no preview row exists to
                    // carry them.
                    preview.GeneralErrors.Add($"Row {line}: unknown record type '{Get("RecordType")}'. Use Project, WBS, Activity or Relationship.");
                    break;
            }
        }
    }

    /// <summary>RFC 4180 records: quoted fields may hold commas, doubled quotes and line breaks. Blank lines are dropped.</summary>
    private static List<(int Line, string[] Fields)> SplitCsv(string content)
    {
        List<(int, string[])> records = [];
        List<string> fields = [];
        StringBuilder field = new();
        bool quoted = false;
        // line counts the newlines read so far, while recordLine holds the line where the record
        // being built began.
        int line = 1, recordLine = 1;
        void EndRecord()
        {
            fields.Add(field.ToString());
            field.Clear();
            // A line that is one blank field is dropped, but ",," is kept as three empty fields.
            if (fields.Count > 1 || fields[0].Trim().Length > 0) records.Add((recordLine, fields.ToArray()));
            fields.Clear();
        }

        for (int index = 0; index < content.Length; index++)
        {
            char c = content[index];
            // The counter advances even inside quotes, so line numbers stay true after multi-line
            // fields.
            if (c == '\n') line++;
            if (quoted)
            {
                // Inside quotes a doubled quote becomes one literal quote and the extra character
                // is skipped.
                if (c == '"' && index + 1 < content.Length && content[index + 1] == '"') { field.Append('"'); index++; }
                else if (c == '"') quoted = false;
                else field.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { fields.Add(field.ToString()); field.Clear(); }
            else if (c == '\n') { EndRecord(); recordLine = line; }
            else if (c != '\r') field.Append(c);
        }

        // Closes the last record when the text lacks a final newline; after a trailing newline the
        // extra record is blank and is dropped.
        EndRecord();
        return records.Count == 0 ? [(1, [string.Empty])] : records;
    }

    private static void ReadXer(string content, ProgrammeImportPreview preview)
    {
        // Each table name maps to its rows, each a 1-based line number plus field values looked up
        // without case.
        Dictionary<string, List<(int Line, Dictionary<string, string> Values)>> tables = new(StringComparer.OrdinalIgnoreCase);
        List<(int, Dictionary<string, string>)>? current = null;
        string[] fieldNames = [];
        string[] lines = content.Split('\n');
        for (int index = 0; index < lines.Length; index++)
        {
            string[] parts = lines[index].TrimEnd('\r').Split('\t');
            switch (parts[0])
            {
                // A %T with no name is ignored, and a repeated table name replaces the earlier
                // table's rows.
                case "%T" when parts.Length > 1:
                    tables[parts[1].Trim()] = current = [];
                    // Clearing the names means %R lines before this table's %F give empty rows.
                    fieldNames = [];
                    break;
                case "%F":
                    fieldNames = parts.Skip(1).Select(name => name.Trim()).ToArray();
                    break;
                // %R lines before any %T are skipped.
                case "%R" when current is not null:
                    Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
                    for (int field = 0; field < fieldNames.Length; field++)
                        values[fieldNames[field]] = field + 1 < parts.Length ? parts[field + 1].Trim() : string.Empty;
                    current.Add((index + 1, values));
                    break;
            }
        }

        if (!tables.TryGetValue("TASK", out var tasks))
        {
            preview.GeneralErrors.Add(tables.Count == 0 ? "The file is not an XER export: no %T tables were found." : "The XER file has no TASK table.");
            return;
        }

        var projectRows = tables.GetValueOrDefault("PROJECT") ?? [];
        // Picks the project whose proj_id has the most TASK rows; on a tie the first in file order
        // wins. With no PROJECT rows projectId is null, and InProject then accepts every row.
        string? projectId = projectRows.Select(row => row.Values.GetValueOrDefault("proj_id"))
            .OrderByDescending(id => tasks.Count(task => task.Values.GetValueOrDefault("proj_id") == id)).FirstOrDefault();
        if (projectRows.Count > 1)
            preview.GeneralWarnings.Add($"The file holds {projectRows.Count} projects; only the one with the most activities is imported.");
        bool InProject(Dictionary<string, string> values) => projectId is null || values.GetValueOrDefault("proj_id") == projectId;
        // With no matching PROJECT row the default tuple has null Values, so this block is
        // skipped.
        if (projectRows.FirstOrDefault(row => row.Values.GetValueOrDefault("proj_id") == projectId).Values is { } project)
        {
            preview.SuggestedProjectNumber = project.GetValueOrDefault("proj_short_name") ?? string.Empty;
            preview.SuggestedPlannedStartDate = ParseDate(project.GetValueOrDefault("plan_start_date"), "Planned start", null);
            // scd_end_date is used only when plan_end_date is blank or does not parse.
            preview.SuggestedPlannedFinishDate = ParseDate(project.GetValueOrDefault("plan_end_date"), "Planned finish", null)
                ?? ParseDate(project.GetValueOrDefault("scd_end_date"), "Planned finish", null);
        }

        // WBS codes are the path of short names below the project node, joined with dots.
        var wbsRows = (tables.GetValueOrDefault("PROJWBS") ?? []).Where(row => InProject(row.Values)).ToList();
        // Rows sharing a wbs_id keep the first; a row with no id is stored under the empty string.
        var wbsById = wbsRows.GroupBy(row => row.Values.GetValueOrDefault("wbs_id") ?? string.Empty).ToDictionary(group => group.Key, group => group.First().Values);
        string? projectNodeName = wbsRows.FirstOrDefault(row => row.Values.GetValueOrDefault("proj_node_flag") == "Y").Values?.GetValueOrDefault("wbs_name");
        if (!string.IsNullOrWhiteSpace(projectNodeName)) preview.SuggestedProjectName = projectNodeName;
        // Walks parent links up to the project node, stopping at an unknown id or a repeat, so a
        // cycle cannot loop. With project P, child A ("1") and grandchild B ("2"), B gives "1.2".
        // The project node itself or an unknown id gives null.
        string? CodeOf(string? wbsId)
        {
            List<string> path = [];
            HashSet<string> seen = [];
            while (wbsId is not null && seen.Add(wbsId) && wbsById.TryGetValue(wbsId, out var node) && node.GetValueOrDefault("proj_node_flag") != "Y")
            {
                // A node with no short name contributes its id to the path.
                path.Insert(0, node.GetValueOrDefault("wbs_short_name") ?? wbsId);
                wbsId = node.GetValueOrDefault("parent_wbs_id");
            }

            return path.Count == 0 ? null : string.Join(".", path);
        }

        // The project node is not imported; its direct children get a null ParentCode because
        // CodeOf returns null for it.
        foreach (var (line, values) in wbsRows.Where(row => row.Values.GetValueOrDefault("proj_node_flag") != "Y"))
        {
            string code = CodeOf(values.GetValueOrDefault("wbs_id")) ?? string.Empty;
            preview.WbsRows.Add(new ProgrammeImportWbsRow { RowNumber = line, Code = code, Name = values.GetValueOrDefault("wbs_name") ?? string.Empty, ParentCode = CodeOf(values.GetValueOrDefault("parent_wbs_id")) });
        }

        // Built from all tasks, not just the chosen project, so links into other projects still
        // resolve to activity codes.
        Dictionary<string, string> taskCodes = tasks.GroupBy(task => task.Values.GetValueOrDefault("task_id") ?? string.Empty)
            .ToDictionary(group => group.Key, group => group.First().Values.GetValueOrDefault("task_code") ?? string.Empty);
        foreach (var (line, values) in tasks.Where(task => InProject(task.Values)))
        {
            string? Value(string name) => NullIfBlank(values.GetValueOrDefault(name) ?? string.Empty);
            ProgrammeImportActivityRow activity = new() { RowNumber = line, ActivityCode = Value("task_code") ?? string.Empty, ActivityName = Value("task_name") ?? string.Empty, WbsCode = CodeOf(Value("wbs_id")) };
            // Planned dates fall back from target to early to actual, taking the first that is not
            // blank.
            activity.PlannedStartDate = ParseDate(Value("target_start_date") ?? Value("early_start_date") ?? Value("act_start_date"), "Planned start", activity.Errors);
            activity.PlannedFinishDate = ParseDate(Value("target_end_date") ?? Value("early_end_date") ?? Value("act_end_date"), "Planned finish", activity.Errors);
            activity.ActualStartDate = ParseDate(Value("act_start_date"), "Actual start", activity.Errors);
            activity.ActualFinishDate = ParseDate(Value("act_end_date"), "Actual finish", activity.Errors);
            activity.ProgressPercent = ParseNumber(Value("phys_complete_pct") ?? string.Empty, "Progress %", activity.Errors) ?? 0m;
            // Missing or unknown status codes fall back to a status derived from progress.
            activity.Status = Value("status_code") switch
            {
                "TK_Complete" => ActivityStatus.Complete,
                "TK_Active" => ActivityStatus.InProgress,
                "TK_NotStart" => ActivityStatus.NotStarted,
                _ => StatusFromProgress(activity.ProgressPercent)
            };
            // Every other task type is imported as a plain task.
            activity.ActivityType = Value("task_type") is "TT_Mile" or "TT_FinMile" ? ActivityType.Milestone : ActivityType.Task;
            // XER durations and lags are in hours; a working day is taken as 8 hours.
            if (ParseNumber(Value("target_drtn_hr_cnt") ?? string.Empty, "Duration", activity.Errors) is decimal hours)
                activity.DurationDays = (int)Math.Round(hours / 8m, MidpointRounding.AwayFromZero);
            preview.ActivityRows.Add(activity);
        }

        foreach (var (line, values) in (tables.GetValueOrDefault("TASKPRED") ?? []).Where(row => InProject(row.Values)))
        {
            // An id that is not in TASK becomes "#" plus the id, e.g. "#123"; a missing field
            // gives "#".
            string CodeFor(string field) => values.GetValueOrDefault(field) is { } id && taskCodes.TryGetValue(id, out string? code) ? code : "#" + values.GetValueOrDefault(field);
            ProgrammeImportRelationshipRow relationship = new() { RowNumber = line, PredecessorActivityCode = CodeFor("pred_task_id"), SuccessorActivityCode = CodeFor("task_id") };
            // Removing the prefix turns "PR_FS" into "FS" for ParseRelationshipType.
            relationship.RelationshipType = ParseRelationshipType((values.GetValueOrDefault("pred_type") ?? string.Empty).Replace("PR_", string.Empty), relationship.Errors);
            // Lag hours are rounded to days away from zero, e.g. 12 gives 2 and -4 gives -1; a
            // blank lag gives 0.
            relationship.LagDays = (int)Math.Round((ParseNumber(values.GetValueOrDefault("lag_hr_cnt") ?? string.Empty, "Lag", relationship.Errors) ?? 0m) / 8m, MidpointRounding.AwayFromZero);
            preview.RelationshipRows.Add(relationship);
        }
    }

    /// <summary>
    /// 100 or more is Complete, anything above zero is InProgress, and zero or a negative value is
    /// NotStarted.
    /// </summary>
    public static ActivityStatus StatusFromProgress(decimal progress) =>
        progress >= 100m ? ActivityStatus.Complete : progress > 0m ? ActivityStatus.InProgress : ActivityStatus.NotStarted;

    private static string? NullIfBlank(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Passing a null error list makes a bad value quietly return null, as for project dates.
    /// </summary>
    private static DateOnly? ParseDate(string? value, string label, List<string>? errors)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Only the listed exact patterns in the invariant culture match, after the surrounding
        // whitespace is trimmed.
        if (DateTime.TryParseExact(value.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
            return DateOnly.FromDateTime(parsed);
        errors?.Add($"{label} '{value}' is not a date in {DateFormat} format.");
        return null;
    }

    private static decimal? ParseNumber(string value, string label, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Trailing percent signs are stripped, and the Number style accepts a sign and thousands
        // separators, e.g. "1,234.5".
        if (decimal.TryParse(value.Trim().TrimEnd('%'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal parsed)) return parsed;
        errors.Add($"{label} '{value}' is not a number.");
        return null;
    }

    /// <summary>Enum names match without case, spaces or hyphens ("In Progress" = InProgress); blank gives the fallback.</summary>
    private static T ParseEnum<T>(string value, T fallback, string label, List<string> errors) where T : struct, Enum
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        // After Enum.TryParse, IsDefined rejects a numeric string unless it equals a member's
        // value.
        if (Enum.TryParse(value.Replace(" ", string.Empty).Replace("-", string.Empty), true, out T parsed) && Enum.IsDefined(parsed)) return parsed;
        // The message lists every member name so the user can see the accepted spellings.
        errors.Add($"{label} '{value}' is not one of {string.Join(", ", Enum.GetNames<T>())}.");
        return fallback;
    }

    /// <summary>FS, SS, FF, SF or the full names; blank is finish-to-start.</summary>
    private static ActivityRelationshipType ParseRelationshipType(string value, List<string> errors) => value.Trim().ToUpperInvariant() switch
    {
        "" or "FS" => ActivityRelationshipType.FinishToStart,
        "SS" => ActivityRelationshipType.StartToStart,
        "FF" => ActivityRelationshipType.FinishToFinish,
        "SF" => ActivityRelationshipType.StartToFinish,
        _ => ParseEnum(value, ActivityRelationshipType.FinishToStart, "Relationship type", errors)
    };
}
