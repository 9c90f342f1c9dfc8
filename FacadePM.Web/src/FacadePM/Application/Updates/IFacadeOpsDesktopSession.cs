namespace FacadePM.Application.Updates;

/// <summary>
/// The FacadeOps Desktop V1 sign-in session (Authorization Code + PKCE). One instance lives for the
/// application, so the verifier and state survive from BeginLoginAsync to the callback.
/// </summary>
public interface IFacadeOpsDesktopSession
{
    Task<FacadeOpsLoginResult> BeginLoginAsync(CancellationToken cancellationToken);

    Task<FacadeOpsLoginResult> CompleteLoginAsync(string code, string state, CancellationToken cancellationToken);

    Task<FacadeOpsDesktopSessionSnapshot> GetSnapshotAsync();

    /// <summary>Throws FacadeOpsDesktopClientException when the organization cannot be chosen.</summary>
    Task SelectOrganizationAsync(string organizationId);

    /// <summary>Signs out; the device key is kept.</summary>
    Task SignOutAsync();
}
