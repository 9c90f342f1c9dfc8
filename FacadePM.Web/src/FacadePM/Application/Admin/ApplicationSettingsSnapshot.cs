namespace FacadePM.Application.Admin;

/// <summary>
/// Every stored setting, parsed. Text values are never null (a missing key reads as its default);
/// stored times are UTC and an empty value reads as null.
/// </summary>
public sealed record ApplicationSettingsSnapshot
{
    public string CompanyName { get; init; } = string.Empty;
    public string ApplicationDisplayName { get; init; } = string.Empty;
    public string SupportContactName { get; init; } = string.Empty;
    public string SupportContactEmail { get; init; } = string.Empty;
    public string LocalInstallModeNotice { get; init; } = string.Empty;
    public bool RequireDefaultAdminPasswordChange { get; init; }
    public int MinimumPasswordLength { get; init; }
    public int SessionTimeoutMinutes { get; init; }
    public bool AllowDevelopmentAdminSeed { get; init; }
    public string BackupFolderPath { get; init; } = string.Empty;
    public int BackupRetentionCount { get; init; }
    public bool RequirePreRestoreBackup { get; init; }
    public string RestoreMode { get; init; } = string.Empty;

    public string UpdateManifestUri { get; init; } = string.Empty;
    public string UpdateSignatureUri { get; init; } = string.Empty;
    public string UpdateTrustConfigPath { get; init; } = string.Empty;
    public string UpdateChannel { get; init; } = string.Empty;
    public string UpdateSigningMode { get; init; } = string.Empty;
    /// <summary>Always "NotifyOnly": updates are announced, never installed by the program.</summary>
    public string UpdateMode { get; init; } = string.Empty;
    public int UpdateCheckIntervalHours { get; init; }
    public string UpdateStagingDirectory { get; init; } = string.Empty;
    /// <summary>Null when empty, which means a scheduled check is due now.</summary>
    public DateTime? UpdateLastAttemptUtc { get; init; }
    public DateTime? UpdateLastSuccessfulCheckUtc { get; init; }
    public string? UpdateLastObservedNotificationFingerprint { get; init; }

    /// <summary>A deferred release (version and channel) stays quiet until UpdateDeferredUntilUtc.</summary>
    public string? UpdateDeferredVersion { get; init; }
    public string? UpdateDeferredChannel { get; init; }
    public DateTime? UpdateDeferredUntilUtc { get; init; }
    /// <summary>A declined release is that exact version on that channel; later releases stay eligible.</summary>
    public string? UpdateDeclinedVersion { get; init; }
    public string? UpdateDeclinedChannel { get; init; }
    public DateTime? UpdateDeclinedAtUtc { get; init; }
}
