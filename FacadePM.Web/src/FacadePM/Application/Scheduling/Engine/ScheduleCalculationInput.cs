using FacadePM.Domain.Entities;

namespace FacadePM.Application.Scheduling.Engine;

/// <summary>
/// Everything one calculation reads. Activities are the project's saved, active rows;
/// relationships may hold any rows of the project (the engine keeps the canonical ones).
/// DurationReductions (activity id to days) shortens the remaining work, for what-if scenarios.
/// RemainingDurationMode: see <see cref="ScheduleCalculationEngine"/>.
/// </summary>
public sealed record ScheduleCalculationInput
{
    public IReadOnlyList<FacadeActivity> Activities { get; init; } = [];
    public IReadOnlyList<FacadeActivityRelationship> Relationships { get; init; } = [];
    public WorkingDayOptions WorkingDays { get; init; } = new();
    public DateOnly? ProjectStartDate { get; init; }
    public DateOnly? MustFinishDate { get; init; }
    public DateOnly DataDate { get; init; }
    public int NearCriticalThresholdDays { get; init; } = 2;
    public int RemainingDurationMode { get; init; }
    public IReadOnlyDictionary<int, int> DurationReductions { get; init; } = new Dictionary<int, int>();
}
