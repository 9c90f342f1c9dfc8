namespace FacadePM.Application.Admin;

/// <summary>The licence authority's answer; ActivationReference is set only when accepted.</summary>
public sealed record LicenceAuthorityDecision(bool Accepted, string Message, string? ActivationReference = null);

/// <summary>
/// Verifies a local activation code before anything is stored. The raw code is passed only here
/// and is never kept.
/// </summary>
public interface ILicenceAuthority
{
    Task<LicenceAuthorityDecision> VerifyActivationAsync(LicenceActivationRequest request, CancellationToken cancellationToken = default);
}
