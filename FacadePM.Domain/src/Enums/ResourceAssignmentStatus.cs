/*
 * Resource assignment states; Planned is zero and so is the default.
 */
namespace FacadePM.Domain.Enums;

public enum ResourceAssignmentStatus
{
    Planned,
    Active,
    Complete,
    OnHold,
    Cancelled
}
