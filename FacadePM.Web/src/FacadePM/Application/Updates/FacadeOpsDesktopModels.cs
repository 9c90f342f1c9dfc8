namespace FacadePM.Application.Updates;

public enum FacadeOpsDesktopConnectionStatus
{
    SignedOut,
    ReloginRequired,
    Unavailable,
    Connected
}

public sealed record FacadeOpsOrganization(string OrganizationId, string OrganizationName, string MembershipRole);

/// <summary>
/// The desktop connection as the updates page shows it. Checks are possible only when connected
/// with an organization selected.
/// </summary>
public sealed record FacadeOpsDesktopSessionSnapshot(
    FacadeOpsDesktopConnectionStatus Status,
    string StatusText,
    string? SelectedOrganizationId,
    string? AccountDisplayName,
    IReadOnlyList<FacadeOpsOrganization> Organizations,
    bool DeviceActivated,
    string? DeviceId)
{
    public bool CanCheckForUpdates => Status == FacadeOpsDesktopConnectionStatus.Connected && !string.IsNullOrWhiteSpace(SelectedOrganizationId);
}

/// <summary>AuthorizationUri is set by a successful BeginLoginAsync.</summary>
public sealed record FacadeOpsLoginResult(bool Succeeded, string? AuthorizationUri, string? FailureReason);
