namespace FacadePM.Application.Updates;

/// <summary>
/// Moves an UpdateInstallationTransaction through Preparing → AwaitingBackup → BackupVerified →
/// ReadyForHandoff and requests a clean shutdown. Administrators only; each step is refused out of
/// order. Later states belong to the external installer.
/// </summary>
public interface IUpdateInstallationCoordinator
{
    Task<UpdateInstallationSnapshot> GetSnapshotAsync(UpdateInstallationActor actor);

    Task<UpdateInstallationStepResult> PrepareAsync(UpdateInstallationPrepareRequest request);

    Task<UpdateInstallationStepResult> CreateAndVerifyBackupAsync(UpdateInstallationBackupRequest request);

    Task<UpdateInstallationStepResult> PrepareHandoffAsync(UpdateInstallationHandoffRequest request);

    Task<UpdateInstallationStepResult> RequestShutdownAsync(UpdateInstallationShutdownRequest request);

    /// <summary>Interrupts a running step (application shutdown); the step is recorded as Interrupted.</summary>
    void Cancel();
}
