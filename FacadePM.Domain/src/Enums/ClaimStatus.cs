/*
 * Payment claim states; Draft is zero and so is the default value.
 */
namespace FacadePM.Domain.Enums;

public enum ClaimStatus
{
    Draft,
    Submitted,
    Certified,
    PartiallyPaid,
    Paid,
    Rejected,
    Void
}
