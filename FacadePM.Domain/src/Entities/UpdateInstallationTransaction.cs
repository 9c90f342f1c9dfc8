/*
 * Tracks one update installation in a single row. It holds the release and installer identity, the
 * overall State, and a status string for each phase: backup, handoff, shutdown, restart and health
 * check. Nullable groups of backup, handoff-contract and shutdown details sit alongside timestamps
 * kept in UTC.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

/// <summary>
/// Durable update-installation resume-point. Never stores passwords, raw
/// installer bytes, local user paths, or backup/key material; only redacted
/// metadata needed to resume safely after an installer restart.
/// </summary>
public class UpdateInstallationTransaction
{
    public int Id { get; set; }
    /// <summary>
    /// A new GUID in "D" format is 32 hex digits plus four hyphens, exactly the 36 characters
    /// allowed; the operation-id fields below share that limit.
    /// </summary>
    [Required, StringLength(36)] public string TransactionId { get; set; } = Guid.NewGuid().ToString("D");
    [Required, StringLength(120)] public string InstalledVersion { get; set; } = string.Empty;
    [Required, StringLength(120)] public string TargetVersion { get; set; } = string.Empty;
    [Required, StringLength(40)] public string Channel { get; set; } = string.Empty;
    [Required, StringLength(160)] public string ReleaseId { get; set; } = string.Empty;
    [Required, StringLength(64)] public string TrustedReleaseFingerprint { get; set; } = string.Empty;
    [Required, StringLength(260)] public string InstallerFileName { get; set; } = string.Empty;
    public long InstallerSizeBytes { get; set; }
    /// <summary>
    /// 64 characters fits a SHA-256 digest written as hex (32 bytes, two characters each); the
    /// backup and handoff hashes use the same limit.
    /// </summary>
    [Required, StringLength(64)] public string InstallerSha256 { get; set; } = string.Empty;
    [Required, StringLength(500)] public string PublisherSubject { get; set; } = string.Empty;
    [Required, StringLength(500)] public string VerificationEvidenceSummary { get; set; } = string.Empty;
    [StringLength(40)] public string? ActiveSlot { get; set; }
    public UpdateInstallationState State { get; set; } = UpdateInstallationState.Preparing;
    [Required, StringLength(80)] public string LastSafeCompletedStep { get; set; } = "None";
    /// <summary>
    /// Phase progress is kept as strings rather than enums, each starting at "NotStarted"; nothing
    /// here limits them to a fixed set, so readers must match the exact text.
    /// </summary>
    [Required, StringLength(40)] public string BackupStatus { get; set; } = "NotStarted";
    [Required, StringLength(40)] public string HandoffStatus { get; set; } = "NotStarted";
    [Required, StringLength(40)] public string ShutdownStatus { get; set; } = "NotStarted";
    [Required, StringLength(40)] public string RestartStatus { get; set; } = "NotStarted";
    [Required, StringLength(40)] public string HealthCheckStatus { get; set; } = "NotStarted";
    /// <summary>
    /// Both values are read from the clock separately during construction, so they can differ by a
    /// few ticks; nothing in this class refreshes UpdatedAtUtc when other fields change.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedAtUtc { get; set; }
    public DateTime? FailedAtUtc { get; set; }
    public int? InitiatingAdministratorUserId { get; set; }
    [StringLength(200)] public string? InitiatingAdministratorUserName { get; set; }
    [StringLength(80)] public string? FailureCategory { get; set; }
    [StringLength(500)] public string? FailureSummary { get; set; }
    /// <summary>
    /// The flag and its timestamp are separate properties, so whatever code sets one must keep the
    /// other in step.
    /// </summary>
    public bool InstallerReverified { get; set; }
    public DateTime? InstallerReverifiedAtUtc { get; set; }
    /// <summary>
    /// All backup details are nullable; BackupRecordId and BackupOperationId are plain ids with no
    /// navigation property here.
    /// </summary>
    [StringLength(260)] public string? BackupFileName { get; set; }
    public long? BackupSizeBytes { get; set; }
    [StringLength(64)] public string? BackupSha256 { get; set; }
    public DateTime? BackupCreatedAtUtc { get; set; }
    public DateTime? BackupVerifiedAtUtc { get; set; }
    [StringLength(40)] public string? BackupVerificationVersion { get; set; }
    [StringLength(40)] public string? BackupRetentionCategory { get; set; }
    [StringLength(40)] public string? BackupSourceProvider { get; set; }
    [StringLength(260)] public string? BackupSourceIdentity { get; set; }
    public int? BackupRecordId { get; set; }
    [StringLength(36)] public string? BackupOperationId { get; set; }
    public DateTime? BackupOperationStartedAtUtc { get; set; }
    /// <summary>
    /// The handoff contract is described only by name, size, hash, schema version and times; its
    /// contents are not stored.
    /// </summary>
    [StringLength(260)] public string? HandoffContractFileName { get; set; }
    public long? HandoffContractSizeBytes { get; set; }
    [StringLength(64)] public string? HandoffContractSha256 { get; set; }
    public DateTime? HandoffContractCreatedAtUtc { get; set; }
    public DateTime? HandoffContractVerifiedAtUtc { get; set; }
    [StringLength(40)] public string? HandoffContractSchemaVersion { get; set; }
    [StringLength(36)] public string? HandoffOperationId { get; set; }
    public DateTime? HandoffOperationStartedAtUtc { get; set; }
    /// <summary>
    /// Shutdown keeps its own failure category and summary, separate from the overall
    /// FailureCategory and FailureSummary.
    /// </summary>
    [StringLength(36)] public string? ShutdownOperationId { get; set; }
    public DateTime? ShutdownOperationStartedAtUtc { get; set; }
    public DateTime? ShutdownRequestedAtUtc { get; set; }
    public DateTime? ShutdownBoundaryAcceptedAtUtc { get; set; }
    [StringLength(80)] public string? ShutdownFailureCategory { get; set; }
    [StringLength(500)] public string? ShutdownFailureSummary { get; set; }
}
