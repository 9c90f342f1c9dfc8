namespace FacadePM.Domain.Enums;

/// <summary>
/// Members follow the installer's order of steps up to Completed; Failed, RecoveryRequired and
/// Cancelled end a run early.
/// </summary>
public enum UpdateInstallationState
{
    Preparing,
    AwaitingBackup,
    BackupVerified,
    ReadyForHandoff,
    /// <summary>Set by the installer immediately before it requests the graceful application stop.</summary>
    HandoffStarted,
    /// <summary>
    /// RestartPending and HealthCheckPending follow the stop, after the application has shut down.
    /// </summary>
    RestartPending,
    HealthCheckPending,
    Completed,
    Failed,
    RecoveryRequired,
    Cancelled
}
