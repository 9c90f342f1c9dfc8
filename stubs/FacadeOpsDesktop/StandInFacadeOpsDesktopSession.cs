// Stand-in for the FacadeOps Desktop V1 sign-in service: the FacadeOps server and its OAuth2/OIDC
// identity provider (Authorization Code + PKCE, device binding, organizations), which are not
// available here. It never signs in: BeginLoginAsync and CompleteLoginAsync fail, so
// /api/facadeops/auth/login redirects to "login-failed", and the snapshot reports why.
using FacadePM.Application.Updates;

namespace FacadePM.Stubs.FacadeOpsDesktop;

public sealed class StandInFacadeOpsDesktopSession(FacadeOpsDesktopClientOptions options) : IFacadeOpsDesktopSession
{
    private string UnavailableReason => options.GetConfigurationError()
        ?? "The FacadeOps sign-in service is not available in this build.";

    public Task<FacadeOpsLoginResult> BeginLoginAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new FacadeOpsLoginResult(false, null, UnavailableReason));

    public Task<FacadeOpsLoginResult> CompleteLoginAsync(string code, string state, CancellationToken cancellationToken) =>
        Task.FromResult(new FacadeOpsLoginResult(false, null, "No FacadeOps sign-in is in progress."));

    public Task<FacadeOpsDesktopSessionSnapshot> GetSnapshotAsync() => Task.FromResult(new FacadeOpsDesktopSessionSnapshot(
        options.Enabled ? FacadeOpsDesktopConnectionStatus.Unavailable : FacadeOpsDesktopConnectionStatus.SignedOut,
        UnavailableReason, null, null, [], false, null));

    public Task SelectOrganizationAsync(string organizationId) =>
        throw new FacadeOpsDesktopClientException("Sign in to FacadeOps before choosing an organization.");

    public Task SignOutAsync() => Task.CompletedTask;
}
