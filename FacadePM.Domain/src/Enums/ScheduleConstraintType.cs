/*
 * Date constraint kinds; None is set to 0 and the rest follow as 1 to 6.
 */
namespace FacadePM.Domain.Enums;

public enum ScheduleConstraintType
{
    None = 0,
    StartNoEarlierThan,
    StartNoLaterThan,
    FinishNoEarlierThan,
    FinishNoLaterThan,
    MustStartOn,
    MustFinishOn
}
