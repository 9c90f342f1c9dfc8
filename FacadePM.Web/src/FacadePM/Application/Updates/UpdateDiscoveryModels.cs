namespace FacadePM.Application.Updates;

/// <summary>
/// Where and how to look for a release. SignatureUri null means ManifestUri + ".p7s".
/// AllowTestSigning accepts SignedTest signers of the trust file; AllowDowngrade counts an older
/// authenticated release as available.
/// </summary>
public sealed record UpdateDiscoveryRequest(
    string ManifestUri,
    string? SignatureUri,
    string TrustConfigPath,
    string CurrentVersion,
    string Channel,
    string SigningMode,
    string OutputDirectory,
    bool AllowTestSigning,
    bool AllowDowngrade,
    UpdateTransportKind TransportKind);

/// <summary>
/// Authenticated release metadata. Succeeded is false when the manifest could not be read or did
/// not verify against the local trust file; FailureReason then says why and nothing else is set.
/// </summary>
public sealed record UpdateDiscoveryResult
{
    public bool Succeeded { get; init; }
    public bool UpdateAvailable { get; init; }
    public bool IsCurrentVersion { get; init; }
    public bool IsMandatory { get; init; }
    public string CurrentVersion { get; init; } = string.Empty;
    public string? AvailableVersion { get; init; }
    public string? Channel { get; init; }
    public DateTime? PublicationUtc { get; init; }
    public string InstallerSizeDisplay { get; init; } = "Not available";
    public string? MinimumSupportedVersion { get; init; }
    public string? ReleaseNotes { get; init; }
    public string? FailureReason { get; init; }
    public string? ReleaseId { get; init; }
    public string? InstallerFileName { get; init; }
    public Uri? InstallerUri { get; init; }
    public long? InstallerSizeBytes { get; init; }
    public string? InstallerSha256 { get; init; }
    /// <summary>SHA-256 hex of the verified manifest bytes.</summary>
    public string? ManifestFingerprint { get; init; }
    public string? SignerSubject { get; init; }

    public static UpdateDiscoveryResult Failed(string currentVersion, string reason) =>
        new() { CurrentVersion = currentVersion, FailureReason = reason };
}

public sealed record UpdateReleaseDisposition(string Status, DateTime? DeferredUntilUtc, bool SuppressOrdinaryPrompt);

/// <summary>
/// Status is "Staged", "Failed" or "Refused". Only a Staged result has a staged file; the file is
/// never executed.
/// </summary>
public sealed record UpdateDownloadResult
{
    public string Status { get; init; } = "Failed";
    public bool Succeeded { get; init; }
    public string? FailureReason { get; init; }
    public string? Version { get; init; }
    public string? Channel { get; init; }
    public string? ReleaseId { get; init; }
    public string? ManifestFingerprint { get; init; }
    public string? StagedFileName { get; init; }
    public string? StagedDirectoryDisplay { get; init; }
    public long? SizeBytes { get; init; }
    public string? Sha256 { get; init; }
    public string Sha256Summary { get; init; } = "Not available";
    public string? PublisherSubject { get; init; }
    public string? PublisherTrustCategory { get; init; }
    public string? TimestampOutcome { get; init; }
    public DateTime? VerificationUtc { get; init; }
}
