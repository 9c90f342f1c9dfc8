using System.ComponentModel.DataAnnotations;
using System.Globalization;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Resources;

/// <summary>One reporting bucket; Start and End are inclusive.</summary>
public sealed record ResourcePeriod(DateOnly Start, DateOnly End, string Label)
{
    public bool Contains(DateOnly day) => day >= Start && day <= End;
}

/// <summary>
/// Shared rules of the resource reports: period buckets, even spreading of quantities over dates,
/// daily capacity after availability exceptions, and the activity scope of a filter.
/// </summary>
internal static class ResourcePlanningMath
{
    /// <summary>
    /// Buckets covering from..to. Example: Weekly over Wed 4 Jun to Tue 10 Jun 2025 gives
    /// "Week of 2025-06-02" (4-8 Jun) and "Week of 2025-06-09" (9-10 Jun).
    /// </summary>
    public static List<ResourcePeriod> Periods(DateOnly from, DateOnly to, ResourceDemandPeriodType type)
    {
        if (to < from)
            throw new InvalidOperationException("The finish date must be on or after the start date.");
        var periods = new List<ResourcePeriod>();
        for (var start = from; ;)
        {
            var end = type switch
            {
                ResourceDemandPeriodType.Daily => start,
                ResourceDemandPeriodType.Weekly => WeekStart(start).AddDays(6),
                _ => new DateOnly(start.Year, start.Month, DateTime.DaysInMonth(start.Year, start.Month))
            };
            if (end > to) end = to;
            var label = type switch
            {
                ResourceDemandPeriodType.Daily => start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ResourceDemandPeriodType.Weekly => "Week of " + WeekStart(start).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                _ => start.ToString("MMM yyyy", CultureInfo.InvariantCulture)
            };
            periods.Add(new ResourcePeriod(start, end, label));
            if (end >= to) return periods;
            start = end.AddDays(1);
        }
    }

    public static DateOnly WeekStart(DateOnly day) => day.AddDays(-(((int)day.DayOfWeek + 6) % 7));

    public static DateOnly Max(DateOnly a, DateOnly b) => a > b ? a : b;
    public static DateOnly Min(DateOnly a, DateOnly b) => a < b ? a : b;

    /// <summary>Each day's share of a quantity spread evenly over start..finish (inclusive).</summary>
    public static decimal DailyShare(decimal quantity, DateOnly start, DateOnly finish)
        => finish < start ? quantity : quantity / (finish.DayNumber - start.DayNumber + 1);

    /// <summary>How many days of start..finish fall inside from..to.</summary>
    public static int OverlapDays(DateOnly start, DateOnly finish, DateOnly from, DateOnly to)
        => Math.Max(0, Min(finish, to).DayNumber - Max(start, from).DayNumber + 1);

    /// <summary>The days of start..finish that fall inside from..to.</summary>
    public static IEnumerable<DateOnly> Days(DateOnly start, DateOnly finish, DateOnly from, DateOnly to)
    {
        for (var day = Max(start, from); day <= Min(finish, to); day = day.AddDays(1))
        {
            yield return day;
            if (day == DateOnly.MaxValue) yield break;
        }
    }

    /// <summary>
    /// True when an exception takes the resource out on that day: an Unavailable period, or any
    /// period with a capacity of 0.
    /// </summary>
    public static bool IsUnavailable(IEnumerable<ResourceAvailabilityException> exceptions, int resourceId, DateOnly day)
        => exceptions.Any(item => item.ResourceId == resourceId && item.StartDate <= day && item.FinishDate >= day
            && (item.ExceptionType == ResourceAvailabilityExceptionType.Unavailable || item.CapacityPerDay == 0));

    /// <summary>
    /// Capacity of a tracked, active resource on one day. The base is StandardCapacityPerDay inside
    /// the effective dates; Unavailable (or a capacity of 0) removes it, ReducedCapacity sets it
    /// (a blank capacity keeps the standard) and AdditionalCapacity adds to it. Example: standard 8
    /// with a reduced period of 4 and an additional period of 2 gives 6.
    /// </summary>
    public static decimal CapacityOn(Resource resource, IEnumerable<ResourceAvailabilityException> exceptions, DateOnly day)
    {
        if (!resource.IsCapacityTracked || !resource.IsActive || resource.IsArchived
            || resource.EffectiveFrom > day || resource.EffectiveTo < day)
            return 0m;
        var standard = resource.StandardCapacityPerDay ?? 0m;
        var capacity = standard;
        var additional = 0m;
        foreach (var item in exceptions.Where(item => item.ResourceId == resource.Id && item.StartDate <= day && item.FinishDate >= day))
        {
            if (item.ExceptionType == ResourceAvailabilityExceptionType.Unavailable || item.CapacityPerDay == 0)
                capacity = 0m;
            else if (item.ExceptionType == ResourceAvailabilityExceptionType.ReducedCapacity)
                capacity = Math.Min(capacity, item.CapacityPerDay ?? standard);
            else
                additional += item.CapacityPerDay ?? standard;
        }
        return capacity + additional;
    }

    /// <summary>
    /// Non-archived activities of non-archived projects, narrowed by project and by location
    /// (zone, its elevation, its building). A null id means no narrowing at that level.
    /// </summary>
    public static IQueryable<FacadeActivity> ScopedActivities(FacadePmDbContext db, int? projectId, int? buildingId, int? elevationId, int? zoneId)
        => db.FacadeActivities.Where(activity => !activity.IsArchived && !activity.Project!.IsArchived
            && (projectId == null || activity.ProjectId == projectId)
            && (zoneId == null || activity.ZoneId == zoneId)
            && (elevationId == null || activity.Zone!.ElevationId == elevationId)
            && (buildingId == null || activity.Zone!.Elevation!.BuildingId == buildingId));

    /// <summary>"CODE - Name", or the name alone when the code is blank.</summary>
    public static string Label(Resource? resource)
        => resource is null ? string.Empty
            : string.IsNullOrWhiteSpace(resource.ResourceCode) ? resource.Name : $"{resource.ResourceCode} - {resource.Name}";

    public static string Quantity(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Utilisation as a percentage rounded to 2 places; 0 when there is no capacity.</summary>
    public static decimal Utilisation(decimal demand, decimal capacity)
        => capacity <= 0 ? 0m : Math.Round(demand / capacity * 100m, 2);

    /// <summary>DataAnnotations and IValidatableObject messages of an entity, without repeats.</summary>
    public static List<string> ValidationErrors(object model)
    {
        var results = new List<ValidationResult>();
        Validator.TryValidateObject(model, new ValidationContext(model), results, validateAllProperties: true);
        return results.Select(result => result.ErrorMessage ?? "The entry is not valid.").Distinct().ToList();
    }

    /// <summary>Contains-match pattern for LIKE, or null for a blank search.</summary>
    public static string? LikeTerm(string? search)
        => string.IsNullOrWhiteSpace(search) ? null : $"%{search.Trim()}%";
}
