namespace FacadePM.Application.Updates;

/// <summary>Who started a check: an administrator on the page, or the background schedule.</summary>
public enum UpdateCheckSource
{
    Manual,
    Scheduled
}

public enum UpdateCheckStatus
{
    UpdateAvailable,
    UpToDate,
    NoUpdateAvailable,
    Failure,
    NotConfigured,
    Cancelled
}

public enum UpdateTransportKind
{
    FacadeOpsDesktopV1,
    LegacyStaticFile
}

public sealed record UpdateCheckTrigger(
    UpdateCheckSource Source,
    int? ActorUserId = null,
    string? ActorUserName = null,
    bool AdministratorInitiated = false);

/// <summary>
/// The result of one check. AuthenticatedResult is null when no verified metadata was obtained
/// (NotConfigured, Cancelled, or a failure before verification); LastKnownValidResult survives failures.
/// </summary>
public sealed record UpdateCheckOutcome(
    UpdateCheckStatus Status,
    bool Succeeded,
    string AdministratorMessage,
    UpdateDiscoveryResult? AuthenticatedResult,
    UpdateReleaseDisposition? Disposition,
    UpdateNotificationSummary? LastKnownValidResult);

public sealed record UpdateCheckCoordinatorState(
    bool IsChecking,
    DateTime? LastSuccessfulCheckUtc,
    DateTime? NextScheduledCheckUtc,
    UpdateCheckOutcome? LatestOutcome,
    UpdateNotificationSummary? LastKnownValidResult)
{
    public static UpdateCheckCoordinatorState Empty { get; } = new(false, null, null, null, null);
}

/// <summary>The last authenticated release seen, as the page's banner shows it.</summary>
public sealed record UpdateNotificationSummary(
    bool UpdateAvailable,
    bool IsMandatory,
    string Version,
    string Channel,
    string DispositionStatus);
