/*
 * Builds a read-only document control dashboard for one date. GenerateAsync loads non-archived
 * documents, RFIs and submittals with their projects and trims them to scope in memory. Each
 * record becomes a register row through Row, which applies the open, due-label and overdue rules
 * from DocumentControlRules. The action register, summary counts and warnings are all derived from
 * those rows, then rendered as summary text and one CSV per register. Nothing is written back, and
 * the date passed in, not the clock, drives every due calculation.
 */
using System.Globalization;
using System.Text;
using FacadePM.Application.Reporting;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using static FacadePM.Application.Documents.DocumentControlRules;

namespace FacadePM.Application.Documents;

public sealed record DocumentControlSummaryRow(string Label, int Count);

/// <summary>Severity is "Warning" or "Info".</summary>
public sealed record DocumentControlWarning(string Severity, string Message);

/// <summary>One line of any register: Register is "Document", "RFI" or "Submittal"; Detail is the type or priority.</summary>
public sealed record DocumentControlRegisterRow(string Register, string ProjectNumber, string Reference, string Title, string Detail, string Status,
    string ResponsibleParty, DateOnly? DueDate, string DueStatus, bool IsOpen, bool IsOverdue);

public sealed record DocumentControlDashboardReport(int? ProjectId, DateOnly AsOfDate, IReadOnlyList<DocumentControlSummaryRow> SummaryRows,
    IReadOnlyList<DocumentControlWarning> Warnings, IReadOnlyList<DocumentControlRegisterRow> ActionRegister,
    IReadOnlyList<DocumentControlRegisterRow> DocumentRegister, IReadOnlyList<DocumentControlRegisterRow> RfiRegister,
    IReadOnlyList<DocumentControlRegisterRow> SubmittalRegister, string SummaryExportText, string DocumentRegisterCsv, string RfiRegisterCsv,
    string SubmittalRegisterCsv, string ActionRegisterCsv);

/// <summary>
/// Read-only document control picture of one project (or every active project when none is
/// chosen) as of a date: counts, warnings, the document, RFI and submittal registers, the
/// overdue/action register (open records due within 7 days of the date or overdue) and copyable
/// CSV and summary text. Archived records are left out.
/// </summary>
public sealed class DocumentControlDashboardService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>
    /// The window is inclusive. With an as-of date of 2026-03-10, open records due up to 2026-03-17
    /// join the action register, along with every overdue one. The same number appears in the "Due
    /// within" summary label.
    /// </summary>
    public const int ActionWindowDays = 7;

    public async Task<DocumentControlDashboardReport> GenerateAsync(int? projectId, DateOnly asOfDate)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var warnings = new List<DocumentControlWarning>();
        // The project is looked up only to word the warnings and the text header. Scope itself
        // compares ids, so a selected archived project still shows its records.
        var project = projectId is { } id ? await db.Projects.AsNoTracking().FirstOrDefaultAsync(candidate => candidate.Id == id) : null;
        if (projectId is null)
            warnings.Add(new("Info", "No project selected: the registers cover all active projects."));
        else if (project is null)
            warnings.Add(new("Warning", $"Project {projectId} was not found."));
        // With no project chosen, a record counts when its project is not archived. With one
        // chosen, only that project's records count, whatever its archive flag.
        var inScope = (int recordProjectId, bool projectArchived) => projectId is null ? !projectArchived : recordProjectId == projectId;

        // Archived records are dropped in the database, but scope is applied after loading.
        // Non-archived rows of every project are therefore read before trimming.
        var documents = (await db.ProjectDocuments.AsNoTracking().Include(d => d.Project).Where(d => !d.IsArchived).ToListAsync())
            .Where(d => inScope(d.ProjectId, d.Project!.IsArchived)).OrderBy(d => d.Project!.ProjectNumber).ThenBy(d => d.DocumentNumber)
            .Select(d => Row("Document", d.Project!.ProjectNumber, d.DocumentNumber, d.Title, d.DocumentType.ToString(), d.Status.ToString(),
                d.ResponsibleParty, d.DueDate, IsOpen(d.Status, d.ClosedDate), asOfDate)).ToList();
        var rfis = (await db.ProjectRfis.AsNoTracking().Include(r => r.Project).Where(r => !r.IsArchived).ToListAsync())
            .Where(r => inScope(r.ProjectId, r.Project!.IsArchived)).OrderBy(r => r.Project!.ProjectNumber).ThenBy(r => r.RfiNumber)
            .Select(r => Row("RFI", r.Project!.ProjectNumber, r.RfiNumber, r.Title, $"{r.Priority} priority", r.Status.ToString(),
                r.ResponsibleParty, r.DueDate, IsOpen(r.Status, r.ClosedDate), asOfDate)).ToList();
        // Submittal entities are kept, not just rows, because the resubmission warning below needs
        // the typed status and closed date. Their due date is ReviewDueDate.
        var submittalEntities = (await db.ProjectSubmittals.AsNoTracking().Include(s => s.Project).Where(s => !s.IsArchived).ToListAsync())
            .Where(s => inScope(s.ProjectId, s.Project!.IsArchived)).OrderBy(s => s.Project!.ProjectNumber).ThenBy(s => s.SubmittalNumber).ToList();
        var submittals = submittalEntities.Select(s => Row("Submittal", s.Project!.ProjectNumber, s.SubmittalNumber, s.Title, s.SubmittalType.ToString(),
            s.Status.ToString(), s.ResponsibleParty, s.ReviewDueDate, IsOpen(s.Status, s.ClosedDate), asOfDate)).ToList();

        var all = documents.Concat(rfis).Concat(submittals).ToList();
        // Keeps open rows with a due date on or before the window end; undated rows never qualify.
        // Sorting by date puts the most overdue first.
        var actions = all.Where(row => row.IsOpen && row.DueDate is { } due && due.DayNumber <= asOfDate.DayNumber + ActionWindowDays)
            .OrderBy(row => row.DueDate).ThenBy(row => row.Register).ThenBy(row => row.Reference).ToList();
        var summary = new List<DocumentControlSummaryRow>();
        foreach (var (name, plural, register) in new[] { ("documents", "Documents", documents), ("RFIs", "RFIs", rfis), ("submittals", "Submittals", submittals) })
        {
            summary.Add(new(plural, register.Count));
            summary.Add(new($"Open {name}", register.Count(row => row.IsOpen)));
            summary.Add(new($"Overdue {name}", register.Count(row => row.IsOverdue)));
            var overdue = register.Count(row => row.IsOverdue);
            // TrimEnd('s') gives the singular for a count of one, e.g. "1 RFI overdue" against "3
            // RFIs overdue".
            if (overdue > 0)
                warnings.Add(new("Warning", $"{overdue} {(overdue == 1 ? name.TrimEnd('s') : name)} overdue as of {Date(asOfDate)}."));
        }
        // Overdue rows are subtracted, so this counts rows due from the as-of date to the window
        // end. With 5 action rows of which 2 are overdue it shows 3. A row due today counts, since
        // it is not overdue.
        summary.Add(new($"Due within {ActionWindowDays} days", actions.Count(row => !row.IsOverdue)));
        var undated = all.Count(row => row.IsOpen && row.DueDate is null);
        if (undated > 0)
            warnings.Add(new("Info", $"{undated} open record(s) have no due date."));
        // ReviseAndResubmit is still open under the rules. These submittals are therefore also in
        // the open counts and, when dated, in the action register.
        var resubmit = submittalEntities.Count(s => s.Status == ProjectSubmittalStatus.ReviseAndResubmit && s.ClosedDate is null);
        if (resubmit > 0)
            warnings.Add(new("Warning", $"{resubmit} submittal(s) await resubmission."));

        // The header shows the project's number and name when found, "Not found" for an unknown
        // id, and "All active projects" when none was chosen.
        var text = new StringBuilder()
            .AppendLine("Document control dashboard")
            .AppendLine($"Project: {(project is null ? projectId is null ? "All active projects" : "Not found" : $"{project.ProjectNumber} - {project.Name}")}")
            .AppendLine($"As of: {Date(asOfDate)}");
        foreach (var row in summary)
            text.AppendLine($"{row.Label}: {row.Count}");
        text.AppendLine("Warnings:");
        foreach (var warning in warnings)
            text.AppendLine($"- {warning.Severity}: {warning.Message}");
        if (warnings.Count == 0)
            text.AppendLine("- None");
        return new DocumentControlDashboardReport(projectId, asOfDate, summary, warnings, actions, documents, rfis, submittals, text.ToString(),
            Csv(documents), Csv(rfis), Csv(submittals), Csv(actions));
    }

    /// <summary>
    /// A null responsible party becomes an empty string. The open flag comes from the caller
    /// because each register type has its own IsOpen overload.
    /// </summary>
    private static DocumentControlRegisterRow Row(string register, string projectNumber, string reference, string title, string detail, string status,
        string? responsible, DateOnly? dueDate, bool open, DateOnly asOf) =>
        new(register, projectNumber, reference, title, detail, status, responsible ?? string.Empty, dueDate, DueLabel(dueDate, open, asOf), open, IsOverdue(dueDate, open, asOf));

    /// <summary>
    /// Invariant culture keeps the date format independent of the server's culture.
    /// </summary>
    private static string Date(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Header row plus one row per record, RFC 4180 quoting, ISO dates.</summary>
    private static string Csv(IEnumerable<DocumentControlRegisterRow> rows)
    {
        // The order of values in the join must match these header columns. Lines end in CRLF, and
        // a missing due date is an empty field.
        var csv = new StringBuilder("Register,Project,Reference,Title,Detail,Status,Responsible,Due date,Due status\r\n");
        foreach (var row in rows)
            csv.Append(string.Join(",", new[] { row.Register, row.ProjectNumber, row.Reference, row.Title, row.Detail, row.Status, row.ResponsibleParty,
                row.DueDate is { } due ? Date(due) : "", row.DueStatus }.Select(ReportPackText.Quote))).Append("\r\n");
        return csv.ToString();
    }
}
