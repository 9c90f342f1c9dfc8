/*
 * Approval lifecycle states; Draft is zero, though ScheduleChangeApprovalRecord starts at
 * PendingReview.
 */
namespace FacadePM.Domain.Enums;

public enum ScheduleChangeApprovalStatus
{
    Draft,
    PendingReview,
    Approved,
    Rejected,
    Superseded,
    Applied
}
