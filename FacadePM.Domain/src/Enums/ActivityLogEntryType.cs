/*
 * Kinds of activity log entry, numbered implicitly 0 to 6 in declared order.
 */
namespace FacadePM.Domain.Enums;

public enum ActivityLogEntryType
{
    Note,
    Feedback,
    Status,
    Discussion,
    Imported,
    Information,
    ActivityUpdate
}
