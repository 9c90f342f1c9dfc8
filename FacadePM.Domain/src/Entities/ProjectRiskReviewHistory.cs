/*
 * Records one review of a risk: when it happened, who reviewed it, the required note, and the
 * status and residual probability and impact at that moment. It holds the risk id and project id
 * with navigations to both.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ProjectRiskReviewHistory
{
    public int Id { get; set; }
    public int ProjectRiskId { get; set; }
    public int ProjectId { get; set; }

    public DateTime ReviewedAtUtc { get; set; } = DateTime.UtcNow;

    [Required, StringLength(200)]
    public string ReviewedBy { get; set; } = string.Empty;

    public RiskStatus Status { get; set; }

    /// <summary>
    /// Copies of the risk's residual values at review time; unlike ProjectRisk, they carry no 1 to
    /// 5 range check here.
    /// </summary>
    public int ResidualProbability { get; set; }
    public int ResidualImpact { get; set; }

    [Required, StringLength(4000)]
    public string ReviewNote { get; set; } = string.Empty;

    public ProjectRisk? ProjectRisk { get; set; }
    public Project? Project { get; set; }
}
