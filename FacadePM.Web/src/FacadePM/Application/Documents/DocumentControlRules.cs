using FacadePM.Domain.Enums;

namespace FacadePM.Application.Documents;

/// <summary>
/// Rules shared by the document, RFI and submittal registers: which statuses still await action,
/// the due-status wording against a date, and entity validation.
/// </summary>
internal static class DocumentControlRules
{
    public static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// A document awaits action until it is approved (with or without comments), rejected, closed
    /// or superseded; ReviseAndResubmit is not an approval, so it stays open.
    /// </summary>
    public static bool IsOpen(ProjectDocumentStatus status, DateOnly? closedDate) => closedDate is null && status is not
        (ProjectDocumentStatus.Approved or ProjectDocumentStatus.ApprovedWithComments or ProjectDocumentStatus.Rejected
        or ProjectDocumentStatus.Closed or ProjectDocumentStatus.Superseded);

    /// <summary>An RFI awaits action until it is answered, closed, rejected, superseded or cancelled.</summary>
    public static bool IsOpen(ProjectRfiStatus status, DateOnly? closedDate) => closedDate is null && status is
        ProjectRfiStatus.Draft or ProjectRfiStatus.Open or ProjectRfiStatus.Submitted or ProjectRfiStatus.UnderReview;

    /// <summary>A submittal awaits action while draft, submitted, under review or to be resubmitted.</summary>
    public static bool IsOpen(ProjectSubmittalStatus status, DateOnly? closedDate) => closedDate is null && status is
        ProjectSubmittalStatus.Draft or ProjectSubmittalStatus.Submitted or ProjectSubmittalStatus.UnderReview or ProjectSubmittalStatus.ReviseAndResubmit;

    /// <summary>
    /// Example with asOf 2026-03-10: due 2026-03-08 gives "Overdue by 2 days", 2026-03-10 "Due today",
    /// 2026-03-11 "Due in 1 day"; a finished record gives "Complete".
    /// </summary>
    public static string DueLabel(DateOnly? dueDate, bool open, DateOnly asOf)
    {
        if (!open) return "Complete";
        if (dueDate is not { } due) return "No due date";
        var days = due.DayNumber - asOf.DayNumber;
        return days switch
        {
            < 0 => $"Overdue by {Days(-days)}",
            0 => "Due today",
            _ => $"Due in {Days(days)}"
        };
    }

    public static bool IsOverdue(DateOnly? dueDate, bool open, DateOnly asOf) => open && dueDate < asOf;

    private static string Days(int count) => count == 1 ? "1 day" : $"{count} days";

    /// <summary>
    /// Runs the attribute and IValidatableObject rules; throws InvalidOperationException whose
    /// message lists every failure, which the pages show as their error message.
    /// </summary>
    public static void Validate(object entity) => EntityValidator.Validate(entity);

    /// <summary>True when the text is blank or the value contains it, ignoring case.</summary>
    public static bool Matches(string? term, params string?[] values) =>
        string.IsNullOrWhiteSpace(term) || values.Any(value => value?.Contains(term.Trim(), StringComparison.OrdinalIgnoreCase) == true);

    public static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
