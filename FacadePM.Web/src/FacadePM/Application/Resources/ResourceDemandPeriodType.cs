namespace FacadePM.Application.Resources;

/// <summary>
/// How demand and capacity are bucketed. Weeks run Monday to Sunday and months are calendar
/// months; the first and last periods are clipped to the requested range.
/// </summary>
public enum ResourceDemandPeriodType
{
    Daily,
    Weekly,
    Monthly
}
