/*
 * Baseline assignment slots and the kinds of change to an assignment; Project and Assigned are the
 * zero values.
 */
namespace FacadePM.Domain.Enums;

public enum ScheduleBaselineAssignmentType
{
    Project,
    Primary,
    Secondary,
    Tertiary
}

public enum ScheduleBaselineAssignmentChangeType
{
    Assigned,
    Reassigned,
    Unassigned
}
