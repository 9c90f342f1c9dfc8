using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

/// <summary>
/// The installation's licence record: the trial written on the first start, or a verified
/// activation. Only a hash of an activation code is kept, never the code.
/// </summary>
public class ApplicationLicence
{
    public int Id { get; set; }

    public LicenceStatus Status { get; set; }

    public LicenceEdition Edition { get; set; }

    public LicenceDeploymentType DeploymentType { get; set; }

    public LicenceSource Source { get; set; }

    [StringLength(200)]
    public string CustomerName { get; set; } = string.Empty;

    public DateTime? TrialStartedAtUtc { get; set; }
    public DateTime? TrialEndsAtUtc { get; set; }
    public DateTime? ActivatedAtUtc { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public DateTime? RenewalDueAtUtc { get; set; }
    public DateTime? SupportExpiresAtUtc { get; set; }

    public int? MaxUsers { get; set; }
    public int? MaxActiveProjects { get; set; }

    [StringLength(100)]
    public string? SupportPlan { get; set; }

    [StringLength(200)]
    public string? ActivationCodeHash { get; set; }

    [StringLength(100)]
    public string? ActivationReference { get; set; }

    [StringLength(2000)]
    public string? Notes { get; set; }

    public DateTime UpdatedAtUtc { get; set; }
}
