/*
 * Enums for resource levelling: scenario status, conflict type, conflict severity and action type,
 * all numbered from zero in declared order. Severity rises from Info 0 to Blocking 3, so numeric
 * comparison follows the declared order. Draft, CapacityOverload and ReassignNamedResource are the
 * other zero defaults.
 */
namespace FacadePM.Domain.Enums;

public enum ResourceLevellingScenarioStatus
{
    Draft,
    Submitted,
    Approved,
    Rejected,
    Superseded,
    Applied,
    Reversed
}

public enum ResourceLevellingConflictType
{
    CapacityOverload,
    DoubleBookedResource,
    EquipmentBookingConflict,
    UnavailableResource,
    UnfilledDemand,
    OverAssignment,
    CompetencyOrReadiness,
    IncompatibleUnits,
    MissingCapacityInput
}

public enum ResourceLevellingConflictSeverity
{
    Info,
    Warning,
    Critical,
    Blocking
}

public enum ResourceLevellingActionType
{
    ReassignNamedResource,
    FulfilRoleWithResource,
    SplitRequirementOrAssignment,
    AddTemporaryCapacityOrOvertime,
    AddAdditionalShift,
    MoveWorkWithinFloat,
    DelayActivity,
    ReviseOperationalBooking,
    LeaveUnresolved
}
