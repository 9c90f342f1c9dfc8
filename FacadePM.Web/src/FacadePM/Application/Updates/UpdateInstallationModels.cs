using FacadePM.Domain.Entities;

namespace FacadePM.Application.Updates;

public sealed record UpdateInstallationActor(int? UserId, string? UserName, bool IsAuthenticated, bool IsAdministrator);

/// <summary>Starts (or reuses) the transaction for a verified, staged download.</summary>
public sealed record UpdateInstallationPrepareRequest(
    UpdateInstallationActor Actor,
    string InstalledVersion,
    string? NotificationFingerprint,
    string SigningMode,
    string StagingDirectory,
    UpdateDownloadResult Download);

public sealed record UpdateInstallationBackupRequest(UpdateInstallationActor Actor, string TransactionId);

public sealed record UpdateInstallationHandoffRequest(UpdateInstallationActor Actor, string TransactionId);

public sealed record UpdateInstallationShutdownRequest(UpdateInstallationActor Actor, string TransactionId);

public sealed record UpdateInstallationStepResult(bool Succeeded, string Message);

/// <summary>The newest unfinished transaction (if any) and the recent ones, newest first.</summary>
public sealed record UpdateInstallationSnapshot(
    UpdateInstallationTransaction? ActiveTransaction,
    IReadOnlyList<UpdateInstallationTransaction> RecentHistory);

public sealed record UpdateHandoffFile(string FileName, long SizeBytes, string Sha256);

/// <summary>
/// The handoff contract the external updater reads from the staging directory. It names files
/// only; FacadePM never runs the installer itself.
/// </summary>
public sealed record UpdateHandoffContract(
    string SchemaVersion,
    string TransactionId,
    string ReleaseId,
    string InstalledVersion,
    string TargetVersion,
    string Channel,
    string TrustedReleaseFingerprint,
    string PublisherSubject,
    UpdateHandoffFile Installer,
    UpdateHandoffFile Backup,
    DateTime CreatedAtUtc);
