/*
 * Where an activity duration came from; DerivedFromPlannedDates is zero and so is the default.
 */
namespace FacadePM.Domain.Enums;

public enum ScheduleDurationSource
{
    DerivedFromPlannedDates,
    Manual,
    Imported
}
