/*
 * Priority, status and type enums for submittals, each numbered implicitly from zero in declared
 * order; Low, Draft and Material are the defaults.
 */
namespace FacadePM.Domain.Enums;

public enum ProjectSubmittalPriority
{
    Low, Normal, High, Critical
}

public enum ProjectSubmittalStatus
{
    Draft, Submitted, UnderReview, Approved, ApprovedWithComments,
    Rejected, ReviseAndResubmit, Closed, Superseded, Cancelled
}

public enum ProjectSubmittalType
{
    Material, ShopDrawing, Sample, Mockup, MethodStatement,
    Certificate, Calculation, Warranty, General
}
