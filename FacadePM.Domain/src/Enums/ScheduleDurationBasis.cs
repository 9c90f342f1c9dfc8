/*
 * Whether durations and lags count working or calendar days; the zero member differs, WorkingDays
 * for durations and CalendarDays for lags.
 */
namespace FacadePM.Domain.Enums;

public enum ScheduleDurationBasis
{
    WorkingDays,
    CalendarDays
}

public enum ScheduleLagBasis
{
    CalendarDays,
    WorkingDays
}
