/*
 * Priority and status for RFIs; Open is declared last, so its value is 8, and Draft, not Open, is
 * the default status.
 */
namespace FacadePM.Domain.Enums;

public enum ProjectRfiPriority
{
    Low, Normal, High, Critical
}

public enum ProjectRfiStatus
{
    Draft, Submitted, UnderReview, Answered, Closed, Rejected, Superseded, Cancelled, Open
}
