using FacadePM.Domain.Enums;

namespace FacadePM.Application.Risk;

/// <summary>
/// Register filter of <see cref="ProjectRiskService.ListAsync"/>; a null value applies no filter.
/// The exposure filters compare with today: active now, expired while not closed, or starting
/// within <see cref="UpcomingExposureDays"/> days.
/// </summary>
public sealed class ProjectRiskFilter
{
    public int? ProjectId { get; set; }
    public string? SearchText { get; set; }
    public RiskStatus? Status { get; set; }
    public RiskCategory? Category { get; set; }
    public int? MinimumResidualScore { get; set; }
    public bool IncludeArchived { get; set; }
    public bool OverdueReviewsOnly { get; set; }
    public bool ActiveExposureOnly { get; set; }
    public bool ExpiredExposureOnly { get; set; }
    public int? UpcomingExposureDays { get; set; }
}
