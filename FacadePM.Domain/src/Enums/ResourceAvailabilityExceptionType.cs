/*
 * Kinds of change to a resource's availability; Unavailable is zero and so is the default.
 */
namespace FacadePM.Domain.Enums;

public enum ResourceAvailabilityExceptionType
{
    Unavailable,
    ReducedCapacity,
    AdditionalCapacity
}
