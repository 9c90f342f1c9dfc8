/*
 * Activity lifecycle states; NotStarted is zero and so is the default value.
 */
namespace FacadePM.Domain.Enums;

public enum ActivityStatus
{
    NotStarted,
    InProgress,
    Complete,
    Delayed,
    OnHold,
    Cancelled
}
