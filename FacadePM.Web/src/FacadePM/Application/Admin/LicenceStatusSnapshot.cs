using FacadePM.Domain.Enums;

namespace FacadePM.Application.Admin;

/// <summary>One row of the feature table: whether the capability is on, and why.</summary>
public sealed record LicenceFeatureEntitlement(string FeatureKey, bool IsEnabled, string Source, string? Notes);

/// <summary>
/// The stored licence with its effective status (Expired once the trial or licence end has
/// passed), the current counts against its limits, the commercial authority state and the
/// feature table. Never holds the activation code.
/// </summary>
public sealed record LicenceStatusSnapshot
{
    public LicenceStatus EffectiveStatus { get; init; }
    public bool IsExpired { get; init; }
    public CommercialAuthorityState CommercialAuthorityState { get; init; }
    public string? CommercialAuthorityStatusText { get; init; }
    public int? CommercialAuthorityVersion { get; init; }
    public int? CommercialLicenceVersion { get; init; }
    public DateTimeOffset? CommercialAuthorityExpiresAt { get; init; }
    public LicenceEdition Edition { get; init; }
    public LicenceDeploymentType DeploymentType { get; init; }
    public LicenceSource Source { get; init; }
    public string CustomerName { get; init; } = string.Empty;
    public int? CurrentUsers { get; init; }
    public int? MaxUsers { get; init; }
    public int? CurrentActiveProjects { get; init; }
    public int? MaxActiveProjects { get; init; }
    public bool UserLimitExceeded { get; init; }
    public bool ActiveProjectLimitExceeded { get; init; }
    public DateTime? TrialStartedAtUtc { get; init; }
    public DateTime? TrialEndsAtUtc { get; init; }
    public DateTime? ActivatedAtUtc { get; init; }
    public DateTime? ExpiresAtUtc { get; init; }
    public DateTime? RenewalDueAtUtc { get; init; }
    public string? SupportPlan { get; init; }
    public DateTime? SupportExpiresAtUtc { get; init; }
    public string? ActivationReference { get; init; }
    public string? Notes { get; init; }
    public IReadOnlyList<LicenceFeatureEntitlement> Features { get; init; } = [];
}
