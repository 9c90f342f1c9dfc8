/*
 * Import and export revolve around ProgrammeFileReader, which turns a file into a
 * ProgrammeImportPreview of WBS, activity and relationship rows. BuildPreviewAsync then adds
 * errors, warnings and skip marks to each row, checking it against the file itself and against the
 * target project. ApplyAsync rebuilds that same preview in its own context and only then writes,
 * in dependency order: project, WBS nodes parents first, activities pointing at those nodes, then
 * relationships between activities. Entities are tied by navigation properties, so keys of new
 * rows are filled in by the single save. Export and the template share AppendRecord and
 * AppendCsvRow, which lay values out by ProgrammeFileReader.CsvColumns.
 */
using System.Globalization;
using System.Text;
using FacadePM.Application.Activities;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.DataExchange;

/// <summary>
/// Programme import (CSV template or XER) into a new or an existing project, and schedule export
/// in the same CSV layout, so an exported schedule imports again. Import is two-step: a preview
/// validates every row; apply parses and validates again and saves WBS, activities and
/// relationships in one SaveChanges (one transaction) only when confirmed and free of errors.
/// </summary>
public sealed class ProgrammeDataExchangeService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>
    /// Written as CreatedByName on the log entry that each created or updated activity receives.
    /// </summary>
    private const string ImportAuthor = "Programme import";
    /// <summary>
    /// ClientName and Location of a project created by import; the import sets both to this text.
    /// </summary>
    private const string NotSpecified = "Not specified";

    /// <summary>
    /// No project is checked here; instead the preview gets a suggested number, name and dates for
    /// the project to be created.
    /// </summary>
    public async Task<ProgrammeImportPreview> PreviewNewProjectImportAsync(string fileName, string content)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await BuildPreviewAsync(db, null, fileName, content);
    }

    public async Task<ProgrammeImportPreview> PreviewImportAsync(int projectId, string fileName, string content)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await BuildPreviewAsync(db, projectId, fileName, content);
    }

    /// <summary>
    /// Passes false for updating existing activities, since a new project has none to update.
    /// </summary>
    public Task<ProgrammeImportApplyResult> ApplyImportToNewProjectAsync(string fileName, string content, bool confirmed)
        => ApplyAsync(null, fileName, content, false, confirmed);

    /// <summary>
    /// Activities whose code exists in the project are updated only with updateExistingActivities,
    /// otherwise skipped; WBS items are reused by code; unknown or duplicate links are skipped.
    /// </summary>
    public Task<ProgrammeImportApplyResult> ApplyImportAsync(int projectId, string fileName, string content, bool updateExistingActivities, bool confirmed)
        => ApplyAsync(projectId, fileName, content, updateExistingActivities, confirmed);

    /// <summary>The project's live WBS (parents first), activities and relationships in the import CSV layout.</summary>
    public async Task<string> ExportScheduleCsvAsync(int projectId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Only an unknown id is refused; the query does not filter on IsArchived, so an archived
        // project still exports.
        var project = await db.Projects.AsNoTracking().FirstOrDefaultAsync(item => item.Id == projectId)
            ?? throw new InvalidOperationException("Select a project to export.");
        var nodes = await db.ProjectWbsNodes.AsNoTracking().Where(node => node.ProjectId == projectId && !node.IsArchived).ToListAsync();
        // Maps each live node's id to its code for the ParentCode and WbsCode columns.
        var codes = nodes.ToDictionary(node => node.Id, node => node.Code);
        var activities = await db.FacadeActivities.AsNoTracking().Where(activity => activity.ProjectId == projectId && !activity.IsArchived)
            .OrderBy(activity => activity.ActivityCode).ToListAsync();
        var activityCodes = activities.ToDictionary(activity => activity.Id, activity => activity.ActivityCode);
        // Kept only when both ends are live activities, sorted by predecessor code then successor
        // code, so repeated exports of unchanged data give the same text.
        var relationships = (await db.FacadeActivityRelationships.AsNoTracking().Where(link => link.ProjectId == projectId && !link.IsArchived).ToListAsync())
            .Where(link => activityCodes.ContainsKey(link.PredecessorActivityId) && activityCodes.ContainsKey(link.SuccessorActivityId))
            .OrderBy(link => activityCodes[link.PredecessorActivityId]).ThenBy(link => activityCodes[link.SuccessorActivityId]);

        StringBuilder csv = new();
        // The header uses the reader's own column list, so the reader can map every exported
        // column back on import.
        AppendCsvRow(csv, ProgrammeFileReader.CsvColumns);
        // Columns that a record does not name are written empty by AppendRecord.
        AppendRecord(csv, ("RecordType", "Project"), ("Code", project.ProjectNumber), ("Name", project.Name),
            ("PlannedStart", FormatDate(project.PlannedStartDate)), ("PlannedFinish", FormatDate(project.PlannedFinishDate)));
        // Depth-first pre-order walk from the roots (ParentId null): each node comes before its
        // subtree, and siblings are ordered by SortOrder then Code. Example: root 01 (sort 10)
        // with child 01.01, and root 02 (sort 20), give 01, 01.01, 02. A node whose parent is not
        // in the live list is not reached from any root and is not written.
        IEnumerable<ProjectWbsNode> TreeOrder(int? parentId) => nodes.Where(node => node.ParentId == parentId)
            .OrderBy(node => node.SortOrder).ThenBy(node => node.Code).SelectMany(node => TreeOrder(node.Id).Prepend(node));
        foreach (var node in TreeOrder(null))
            AppendRecord(csv, ("RecordType", "WBS"), ("Code", node.Code), ("Name", node.Name), ("ParentCode", node.ParentId is int parent ? codes[parent] : null));
        // Dates use the reader's DateFormat and numbers keep up to four decimals; null values
        // become empty fields. WbsCode is empty when the activity's node is not among the live
        // nodes, because GetValueOrDefault then returns null.
        foreach (var activity in activities)
            AppendRecord(csv, ("RecordType", "Activity"), ("Code", activity.ActivityCode), ("Name", activity.Name),
                ("WbsCode", activity.WbsNodeId is int wbs ? codes.GetValueOrDefault(wbs) : null),
                ("PlannedStart", FormatDate(activity.PlannedStartDate)), ("PlannedFinish", FormatDate(activity.PlannedFinishDate)),
                ("ActualStart", FormatDate(activity.ActualStartDate)), ("ActualFinish", FormatDate(activity.ActualFinishDate)),
                ("DurationDays", activity.PlannedDurationDays?.ToString(CultureInfo.InvariantCulture)), ("Status", activity.Status.ToString()),
                ("ProgressPercent", FormatNumber(activity.PercentComplete)), ("ActivityType", activity.ActivityType.ToString()),
                ("UnitOfMeasure", activity.UnitOfMeasure), ("PlannedQuantity", FormatNumber(activity.PlannedQuantity)), ("ResponsibleParty", activity.ResponsibleParty));
        // The type is written as the label from FacadeActivityRelationshipService.LabelFor, and
        // lag is written in invariant culture.
        foreach (var link in relationships)
            AppendRecord(csv, ("RecordType", "Relationship"), ("Predecessor", activityCodes[link.PredecessorActivityId]),
                ("Successor", activityCodes[link.SuccessorActivityId]), ("RelationshipType", FacadeActivityRelationshipService.LabelFor(link.RelationshipType)),
                ("LagDays", link.LagDays.ToString(CultureInfo.InvariantCulture)));
        return csv.ToString();
    }

    /// <summary>The CSV header with one example row of each record type; it imports as it is.</summary>
    public string BuildImportTemplateCsv()
    {
        StringBuilder csv = new();
        AppendCsvRow(csv, ProgrammeFileReader.CsvColumns);
        AppendRecord(csv, ("RecordType", "Project"), ("Code", "PRJ-001"), ("Name", "Example facade project"), ("PlannedStart", "2026-03-02"), ("PlannedFinish", "2026-09-30"));
        AppendRecord(csv, ("RecordType", "WBS"), ("Code", "01"), ("Name", "Facade package"));
        AppendRecord(csv, ("RecordType", "WBS"), ("Code", "01.01"), ("Name", "Installation"), ("ParentCode", "01"));
        // The activity codes F0010 and F0020 match the relationship row below, so the template's
        // link resolves within the file itself.
        AppendRecord(csv, ("RecordType", "Activity"), ("Code", "F0010"), ("Name", "Shop drawings"), ("WbsCode", "01"), ("PlannedStart", "2026-03-02"),
            ("PlannedFinish", "2026-03-27"), ("Status", "NotStarted"), ("ProgressPercent", "0"), ("ActivityType", "Design"), ("UnitOfMeasure", "ea"), ("PlannedQuantity", "1"), ("ResponsibleParty", "Design team"));
        AppendRecord(csv, ("RecordType", "Activity"), ("Code", "F0020"), ("Name", "Install level 1 panels"), ("WbsCode", "01.01"), ("PlannedStart", "2026-04-06"),
            ("PlannedFinish", "2026-05-15"), ("Status", "NotStarted"), ("ProgressPercent", "0"), ("ActivityType", "Installation"), ("UnitOfMeasure", "m2"), ("PlannedQuantity", "850"), ("ResponsibleParty", "Site crew"));
        AppendRecord(csv, ("RecordType", "Relationship"), ("Predecessor", "F0010"), ("Successor", "F0020"), ("RelationshipType", "FS"), ("LagDays", "5"));
        return csv.ToString();
    }

    /// <summary>
    /// Confirmation is checked before any database work. The preview is then built again from the
    /// same content on this context, so its checks hold against the data as it is now rather than
    /// when the preview was shown.
    /// </summary>
    private async Task<ProgrammeImportApplyResult> ApplyAsync(int? projectId, string fileName, string content, bool updateExisting, bool confirmed)
    {
        if (!confirmed)
            throw new InvalidOperationException("Confirm that you have reviewed the preview before importing.");
        await using var db = await dbFactory.CreateDbContextAsync();
        var preview = await BuildPreviewAsync(db, projectId, fileName, content);
        // Any error stops the import before anything is added, so a partly valid file writes
        // nothing.
        if (preview.ErrorCount > 0)
            throw new InvalidOperationException($"The file has {preview.ErrorCount} error(s). Fix them and preview the import again.");

        // One timestamp is shared by every row this import creates.
        DateTime now = DateTime.UtcNow;
        // The null-forgiving dates rely on SuggestNewProjectAsync, which sets both dates whenever
        // there is no project id. A newly added project keeps Id 0 until the save.
        Project project = projectId is int id
            ? await db.Projects.FirstAsync(item => item.Id == id)
            : db.Projects.Add(new Project
            {
                ProjectNumber = preview.SuggestedProjectNumber, Name = preview.SuggestedProjectName, ClientName = NotSpecified, Location = NotSpecified,
                PlannedStartDate = preview.SuggestedPlannedStartDate!.Value, PlannedFinishDate = preview.SuggestedPlannedFinishDate!.Value,
                Notes = $"Created by programme import of {fileName}."
            }).Entity;

        // WBS: parents before children; a code already live in the project is reused. New items
        // follow their siblings in steps of 10.
        var wbs = (await db.ProjectWbsNodes.Where(node => node.ProjectId == project.Id && !node.IsArchived).ToListAsync())
            .GroupBy(node => node.Code, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Decides which nodes in the dictionary are siblings under a parent. A loaded node is tied
        // to its parent by ParentId, while a node added in this loop is tied by its Parent
        // reference. A parent that is still new has Id 0 and can be matched only by that
        // reference.
        static bool ChildOf(ProjectWbsNode node, ProjectWbsNode? parent) => parent is null
            ? node.ParentId is null && node.Parent is null
            : node.Parent == parent || parent.Id != 0 && node.ParentId == parent.Id;
        // Counts for the result: nodes added, and rows whose code already existed.
        int createdWbs = 0, reusedWbs = 0;
        var pending = preview.WbsRows.ToList();
        List<ProgrammeImportWbsRow> ready;
        // Each pass takes the rows whose parent is now known, meaning no parent, or a parent code
        // already live or created in an earlier pass. File order therefore does not matter.
        // Example: 01.01 (parent 01) listed before 01 creates 01 in pass one and 01.01 in pass
        // two. The loop ends when a pass finds nothing ready.
        while ((ready = pending.Where(row => row.ParentCode is null || wbs.ContainsKey(row.ParentCode)).ToList()).Count > 0)
        {
            foreach (var row in ready)
            {
                pending.Remove(row);
                // A code already live in the project is reused as it stands; its name is not
                // changed.
                if (wbs.ContainsKey(row.Code)) { reusedWbs++; continue; }
                ProjectWbsNode? parent = row.ParentCode is null ? null : wbs[row.ParentCode];
                // The new node goes 10 after the highest SortOrder among its siblings. Example:
                // siblings at 10 and 20 give 30, and a first child gets 10.
                int sort = wbs.Values.Where(node => ChildOf(node, parent)).Select(node => node.SortOrder).DefaultIfEmpty(0).Max() + 10;
                wbs[row.Code] = db.ProjectWbsNodes.Add(new ProjectWbsNode
                {
                    Project = project, Parent = parent, Code = row.Code, Name = row.Name, SortOrder = sort, ManualCode = true, CreatedUtc = now
                }).Entity;
                createdWbs++;
            }
        }

        // Activities: create new codes; update or skip existing ones.
        var existing = (await db.FacadeActivities.Where(activity => activity.ProjectId == project.Id).ToListAsync())
            .ToDictionary(activity => activity.ActivityCode, StringComparer.OrdinalIgnoreCase);
        int createdActivities = 0, updatedActivities = 0, skippedActivities = 0;
        foreach (var row in preview.ActivityRows)
        {
            bool isNew = !existing.TryGetValue(row.ActivityCode, out FacadeActivity? activity);
            // An archived match is always skipped; a live match is skipped unless updateExisting
            // is set.
            if (!isNew && (activity!.IsArchived || !updateExisting)) { skippedActivities++; continue; }
            activity ??= db.FacadeActivities.Add(new FacadeActivity { Project = project, ActivityCode = row.ActivityCode }).Entity;
            activity.Name = row.ActivityName;
            // A WBS code unknown to the file and the project leaves the activity unassigned, as
            // the preview warned.
            activity.WbsNode = row.WbsCode is not null && wbs.TryGetValue(row.WbsCode, out var node) ? node : null;
            // When WbsNode is null, the left side is null, which is not 0, so WbsNodeId is cleared
            // as well.
            if (activity.WbsNode?.Id != 0) activity.WbsNodeId = activity.WbsNode?.Id; // a new node's key comes on save
            // The null-forgiving values are backed by the preview, which marks missing planned
            // dates as errors and so blocks the apply.
            activity.PlannedStartDate = row.PlannedStartDate!.Value;
            activity.PlannedFinishDate = row.PlannedFinishDate!.Value;
            activity.ActualStartDate = row.ActualStartDate;
            activity.ActualFinishDate = row.ActualFinishDate;
            activity.PlannedDurationDays = row.DurationDays;
            // Every activity this import creates or updates gets its duration recorded as working
            // days with source Imported.
            activity.DurationBasis = ScheduleDurationBasis.WorkingDays;
            activity.DurationSource = ScheduleDurationSource.Imported;
            activity.Status = row.Status;
            activity.PercentComplete = row.ProgressPercent;
            activity.ActivityType = row.ActivityType;
            activity.UnitOfMeasure = row.UnitOfMeasure;
            activity.PlannedQuantity = row.PlannedQuantity;
            activity.ResponsibleParty = row.ResponsibleParty;
            // Stored back under its code so that later relationship rows resolve an activity
            // created in this same import.
            existing[row.ActivityCode] = activity;
            // One log entry per created or updated activity, naming the file and the source row;
            // skipped rows get none.
            db.ActivityLogEntries.Add(new ActivityLogEntry
            {
                Project = project, FacadeActivity = activity, EntryType = ActivityLogEntryType.Imported, CreatedByName = ImportAuthor, CreatedAtUtc = now,
                Body = $"{(isNew ? "Created" : "Updated")} by programme import of {fileName} (row {row.RowNumber})."
            });
            if (isNew) createdActivities++; else updatedActivities++;
        }

        // Relationships between live activities; the preview marked unknown codes and duplicates.
        int createdLinks = 0, skippedLinks = 0;
        // Rows the preview marked Skip are passed over. Because existing also holds archived
        // activities, the IsArchived checks are what keep links to them from being created.
        foreach (var row in preview.RelationshipRows)
        {
            if (row.Skip || !existing.TryGetValue(row.PredecessorActivityCode, out var predecessor) || !existing.TryGetValue(row.SuccessorActivityCode, out var successor)
                || predecessor.IsArchived || successor.IsArchived)
            {
                skippedLinks++;
                continue;
            }

            // Linked through navigation properties, so activities created in this import get their
            // keys on the save.
            db.FacadeActivityRelationships.Add(new FacadeActivityRelationship
            {
                Project = project, PredecessorActivity = predecessor, SuccessorActivity = successor, RelationshipType = row.RelationshipType,
                LagDays = row.LagDays, CreatedUtc = now
            });
            createdLinks++;
        }

        try
        {
            // Everything from the project onward goes to the database in this one call; a
            // DbUpdateException is rethrown with the provider's innermost-available message.
            await db.SaveChangesAsync();
        }
        catch (DbUpdateException exception)
        {
            throw new InvalidOperationException("The import could not be saved: " + (exception.InnerException?.Message ?? exception.Message));
        }

        // CreatedProject is true only for a new-project import; project.Id holds the real key once
        // the save has run.
        return new ProgrammeImportApplyResult
        {
            CreatedProject = projectId is null, ProjectId = project.Id, ProjectNumber = project.ProjectNumber, ProjectName = project.Name,
            CreatedWbsCount = createdWbs, ReusedWbsCount = reusedWbs, CreatedActivityCount = createdActivities, UpdatedActivityCount = updatedActivities,
            SkippedActivityCount = skippedActivities, CreatedRelationshipCount = createdLinks, SkippedRelationshipCount = skippedLinks
        };
    }

    /// <summary>Reads the file and checks every row against the file and the target project (none for a new project).</summary>
    private static async Task<ProgrammeImportPreview> BuildPreviewAsync(FacadePmDbContext db, int? projectId, string fileName, string content)
    {
        // The comparers make WBS codes, activity codes and code pairs match regardless of case
        // throughout the checks.
        var preview = ProgrammeFileReader.Read(fileName, content);
        HashSet<string> projectWbs = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, FacadeActivity> projectActivities = new(StringComparer.OrdinalIgnoreCase);
        HashSet<(string, string)> projectLinks = new(CodePairComparer);
        if (projectId is int id)
        {
            // A missing or archived project adds a general error, but the lookups below still run
            // and are simply empty for a missing id.
            if (!await db.Projects.AnyAsync(project => project.Id == id && !project.IsArchived))
                preview.GeneralErrors.Add("Select a live project to import into.");
            projectWbs.UnionWith(await db.ProjectWbsNodes.Where(node => node.ProjectId == id && !node.IsArchived).Select(node => node.Code).ToListAsync());
            // Archived activities are included so that their codes can be marked Skip below.
            foreach (var activity in await db.FacadeActivities.AsNoTracking().Where(activity => activity.ProjectId == id).ToListAsync())
                projectActivities[activity.ActivityCode] = activity;
            // Existing links are held as code pairs, which lets file rows be compared by code.
            projectLinks.UnionWith((await db.FacadeActivityRelationships.Where(link => link.ProjectId == id && !link.IsArchived)
                .Select(link => new { P = link.PredecessorActivity!.ActivityCode, S = link.SuccessorActivity!.ActivityCode }).ToListAsync()).Select(link => (link.P, link.S)));
        }
        else
        {
            // For a new project the three lookups stay empty, so every parent, WBS and activity
            // reference must resolve within the file.
            await SuggestNewProjectAsync(db, preview, fileName);
        }

        // This error is added only when there is no other general error.
        if (preview.GeneralErrors.Count == 0 && preview.WbsRows.Count + preview.ActivityRows.Count + preview.RelationshipRows.Count == 0)
            preview.GeneralErrors.Add("The file contains no WBS, activity or relationship rows.");

        // The first row for each code is kept, so any later row with the same code is not
        // fileWbs[code] and gets the duplicate error. The Length check skips that message for an
        // empty code, which already failed Require.
        var fileWbs = preview.WbsRows.GroupBy(row => row.Code, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var row in preview.WbsRows)
        {
            Require(row.Errors, row.Code, 50, "WBS code");
            Require(row.Errors, row.Name, 200, "WBS name");
            if (row.Code.Length > 0 && fileWbs[row.Code] != row) row.Errors.Add($"WBS code {row.Code} appears more than once in the file.");
            if (row.ParentCode is null) continue;
            if (!fileWbs.ContainsKey(row.ParentCode) && !projectWbs.Contains(row.ParentCode))
                row.Errors.Add($"Parent WBS code {row.ParentCode} is not in the file or the project.");
            // Walks up the file's parents; coming back to this row means a loop.
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase) { row.Code };
            // Follows ParentCode through file rows only, stopping at a code that belongs to the
            // project or is unknown. Example: A with parent B and B with parent A; for A, seen
            // holds A and B, then Add(A) fails, so the error is raised. A row leading into a loop
            // elsewhere is flagged too: A, then B, C, and B again.
            for (string? parent = row.ParentCode; parent is not null && fileWbs.TryGetValue(parent, out var parentRow); parent = parentRow.ParentCode)
            {
                if (!seen.Add(parent)) { row.Errors.Add("The WBS parent chain is circular."); break; }
            }
        }

        // Same first-row rule as for WBS codes above.
        var fileActivities = preview.ActivityRows.GroupBy(row => row.ActivityCode, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var row in preview.ActivityRows)
        {
            Require(row.Errors, row.ActivityCode, 50, "Activity ID");
            Require(row.Errors, row.ActivityName, 200, "Activity name");
            if (row.ActivityCode.Length > 0 && fileActivities[row.ActivityCode] != row) row.Errors.Add($"Activity ID {row.ActivityCode} appears more than once in the file.");
            if (row.PlannedStartDate is null && !row.Errors.Any(error => error.StartsWith("Planned start"))) row.Errors.Add("Planned start is required.");
            if (row.PlannedFinishDate is null && !row.Errors.Any(error => error.StartsWith("Planned finish"))) row.Errors.Add("Planned finish is required.");
            // These lifted comparisons are false when either date is null, so a missing date adds
            // no ordering error here.
            if (row.PlannedFinishDate < row.PlannedStartDate) row.Errors.Add("Planned finish date must be on or after planned start date.");
            if (row.ActualFinishDate < row.ActualStartDate) row.Errors.Add("Actual finish date must be on or after actual start date.");
            if (row.ProgressPercent is < 0 or > 100) row.Errors.Add("Progress % must be between 0 and 100.");
            if (row.PlannedQuantity < 0) row.Errors.Add("Planned quantity cannot be negative.");
            // A null duration passes, as does a null progress or quantity in the checks above.
            if (row.DurationDays is < 0 or > 36500) row.Errors.Add("Planned duration must be between 0 and 36500 days.");
            if (row.UnitOfMeasure.Length > 50 || row.ResponsibleParty.Length > 150) row.Errors.Add("Unit of measure (50) or responsible party (150) is too long.");
            // Only a warning: apply then leaves the activity without a WBS node.
            if (row.WbsCode is not null && !fileWbs.ContainsKey(row.WbsCode) && !projectWbs.Contains(row.WbsCode))
                row.Warnings.Add($"WBS code {row.WbsCode} is not in the file or the project; the activity will be unassigned.");
            if (projectActivities.TryGetValue(row.ActivityCode, out var current))
            {
                // Archived matches are always skipped; live matches depend on the update option
                // chosen at apply time.
                row.ImportAction = current.IsArchived ? "Skip" : "Update/Skip";
                row.Warnings.Add(current.IsArchived
                    ? "The Activity ID belongs to an archived activity of the project; the row is skipped."
                    : "The Activity ID exists in the project: it is updated when 'Update existing activities' is ticked, otherwise skipped.");
            }
        }

        // Pairs seen so far in this file, compared regardless of case.
        HashSet<(string, string)> filePairs = new(CodePairComparer);
        foreach (var row in preview.RelationshipRows)
        {
            // The self-link check ignores case, so F0010 linked to f0010 is refused.
            if (row.PredecessorActivityCode.Length == 0 || row.SuccessorActivityCode.Length == 0)
                row.Errors.Add("Predecessor and successor Activity IDs are required.");
            else if (Same(row.PredecessorActivityCode, row.SuccessorActivityCode))
                row.Errors.Add("An activity cannot be linked to itself.");
            if (row.LagDays is < -3650 or > 3650) row.Errors.Add("Lag must be between -3650 and 3650 days.");
            // A row with an error stops here. The checks below only mark skips with warnings, and
            // those do not block the apply.
            if (!row.IsValid) continue;
            // Picks the first code that is neither a file activity nor a live project activity. A
            // file activity that apply will later skip as archived is not treated as unknown here.
            string? unknown = new[] { row.PredecessorActivityCode, row.SuccessorActivityCode }
                .FirstOrDefault(code => !fileActivities.ContainsKey(code) && !(projectActivities.TryGetValue(code, out var activity) && !activity.IsArchived));
            // Reasons are tried in order: unknown code, repeat within the file, then existing
            // link. A pair is recorded in filePairs only when its codes are known, because the Add
            // is reached only then.
            string? reason = unknown is not null ? $"Activity {unknown} is not in the file or among the project's live activities"
                : !filePairs.Add((row.PredecessorActivityCode, row.SuccessorActivityCode)) ? "The relationship appears more than once in the file"
                : projectLinks.Contains((row.PredecessorActivityCode, row.SuccessorActivityCode)) ? "The relationship already exists in the project" : null;
            if (reason is null) continue;
            // Apply reads this flag and passes the row over.
            row.Skip = true;
            row.Warnings.Add(reason + "; it is skipped.");
        }

        return preview;
    }

    /// <summary>
    /// The new project's number, name and dates: from the file, else from the file name and the
    /// activity dates. A number already used gets the first free "-2", "-3"… suffix, with a warning.
    /// </summary>
    private static async Task SuggestNewProjectAsync(FacadePmDbContext db, ProgrammeImportPreview preview, string fileName)
    {
        string stem = Path.GetFileNameWithoutExtension(fileName ?? string.Empty).Trim();
        // With no number from the file, the number is built from the file name; for example,
        // prog.xer gives IMP-PROG. The result is truncated to 44 characters before any suffix is
        // added.
        string number = Truncate(string.IsNullOrWhiteSpace(preview.SuggestedProjectNumber) ? "IMP-" + stem.ToUpperInvariant() : preview.SuggestedProjectNumber.Trim(), 44);
        // The database query fetches numbers sharing the prefix; the match against candidates is
        // then done in memory regardless of case.
        var taken = (await db.Projects.Where(project => project.ProjectNumber.StartsWith(number)).Select(project => project.ProjectNumber).ToListAsync()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string free = number;
        // Example: with IMP-PROG and IMP-PROG-2 both taken, the loop tries -2, then settles on
        // IMP-PROG-3.
        for (int suffix = 2; taken.Contains(free); suffix++) free = $"{number}-{suffix}";
        if (free != number) preview.GeneralWarnings.Add($"Project number {number} is already used; the new project will be numbered {free}.");
        preview.SuggestedProjectNumber = free;
        // The name falls back to the file name stem, then to fixed text when the stem is empty.
        preview.SuggestedProjectName = Truncate(string.IsNullOrWhiteSpace(preview.SuggestedProjectName) ? (stem.Length > 0 ? stem : "Imported programme") : preview.SuggestedProjectName.Trim(), 200);
        var starts = preview.ActivityRows.Select(row => row.PlannedStartDate).OfType<DateOnly>().ToList();
        var finishes = preview.ActivityRows.Select(row => row.PlannedFinishDate).OfType<DateOnly>().ToList();
        // Start comes from the file, else the earliest activity start, else today. Finish comes
        // from the file, else the latest activity finish, else six months after start. Finish is
        // then raised to start if it falls earlier.
        DateOnly start = preview.SuggestedPlannedStartDate ?? (starts.Count > 0 ? starts.Min() : DateOnly.FromDateTime(DateTime.Today));
        DateOnly finish = preview.SuggestedPlannedFinishDate ?? (finishes.Count > 0 ? finishes.Max() : start.AddMonths(6));
        preview.SuggestedPlannedStartDate = start;
        preview.SuggestedPlannedFinishDate = finish < start ? start : finish;
    }

    /// <summary>
    /// A whitespace-only value counts as missing; the length is checked only when a value is
    /// present.
    /// </summary>
    private static void Require(List<string> errors, string value, int maxLength, string label)
    {
        if (string.IsNullOrWhiteSpace(value)) errors.Add($"{label} is required.");
        else if (value.Length > maxLength) errors.Add($"{label} must be at most {maxLength} characters.");
    }

    private static bool Same(string? left, string? right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both parts are compared regardless of case, and the hash uses the same case-insensitive
    /// hashing, so pairs that compare equal also hash alike.
    /// </summary>
    private static readonly IEqualityComparer<(string, string)> CodePairComparer = EqualityComparer<(string, string)>.Create(
        (left, right) => Same(left.Item1, right.Item1) && Same(left.Item2, right.Item2),
        pair => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(pair.Item1), StringComparer.OrdinalIgnoreCase.GetHashCode(pair.Item2)));

    private static string Truncate(string value, int length) => value.Length <= length ? value : value[..length];

    private static string? FormatDate(DateOnly? value) => value?.ToString(ProgrammeFileReader.DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps up to four decimals and drops trailing zeros. Example: 850.5000 gives 850.5, and 0
    /// gives 0.
    /// </summary>
    private static string FormatNumber(decimal value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Each column is looked up by its exact name. A column not named yields the default tuple,
    /// whose null value becomes an empty field, so record names must match the CsvColumns spelling.
    /// </summary>
    private static void AppendRecord(StringBuilder csv, params (string Column, string? Value)[] values)
        => AppendCsvRow(csv, ProgrammeFileReader.CsvColumns.Select(column => values.FirstOrDefault(value => value.Column == column).Value ?? string.Empty));

    /// <summary>
    /// A field containing a comma, quote, CR or LF is wrapped in quotes with inner quotes doubled,
    /// and each row ends in CRLF. Example: Level 1, "north" is written as "Level 1, ""north""".
    /// </summary>
    private static void AppendCsvRow(StringBuilder csv, IEnumerable<string> fields)
        => csv.AppendJoin(',', fields.Select(field => field.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? $"\"{field.Replace("\"", "\"\"")}\"" : field)).Append("\r\n");
}
