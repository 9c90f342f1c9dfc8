/*
 * Backs an interactive admin page for database maintenance. It loads a status report on first
 * render, then lets the user create and validate backups, prepare a restore and run an integrity
 * check. Each action clears the previous message and error, resolves the acting user from the
 * authentication state, and calls the maintenance or backup service. It then shows either a
 * success message or the service's error text. A successful backup prefills both the validation
 * and restore paths, and backup creation and restore preparation both reload the status
 * afterwards.
 */
using FacadePM.Application.Admin;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using System.Security.Claims;

namespace FacadePM.Web.Components.Pages;

[RenderModeInteractiveServer]
public partial class AdminDatabaseMaintenance : ComponentBase
{
    [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;
    [Inject] private DatabaseMaintenanceService MaintenanceService { get; set; } = default!;
    [Inject] private DatabaseBackupService BackupService { get; set; } = default!;

    private DatabaseStatusReport? status;
    private IntegrityCheckResult? integrityResult;
    private BackupResult? lastBackup;
    private BackupValidationResult? validationResult;
    private string backupPathToValidate = string.Empty;
    private string restoreBackupPath = string.Empty;
    private RestorePreparationResult? restoreResult;
    /// <summary>
    /// Passed unchanged to the restore service, which decides what an unconfirmed request does; the
    /// page does not check it.
    /// </summary>
    private bool restoreConfirmed;
    private bool isCreatingBackup;

    private string? message;
    private string? error;

    protected override async Task OnInitializedAsync()
    {
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        status = await MaintenanceService.GetStatusAsync();
    }

    private async Task CreateBackupAsync()
    {
        // Drops repeated clicks while a backup is running; the finally block resets the flag even
        // if the service throws, so later backups are not blocked.
        if (isCreatingBackup) return;

        isCreatingBackup = true;
        ClearMessages();

        try
        {
            var actor = await GetActorAsync();
            lastBackup = await BackupService.CreateBackupAsync(new BackupRequest(
                actor.UserId,
                actor.Username,
                "Manual"));

            if (lastBackup.Succeeded)
            {
                // Fills both path inputs with the new file so it can be validated or restored
                // without retyping; a null path leaves them empty.
                backupPathToValidate = lastBackup.BackupFilePath ?? string.Empty;
                restoreBackupPath = lastBackup.BackupFilePath ?? string.Empty;
                message = "Backup created.";
            }
            else
            {
                error = lastBackup.ErrorMessage;
            }

            // The status is reloaded whether the backup succeeded or failed.
            await RefreshAsync();
        }
        finally
        {
            isCreatingBackup = false;
        }
    }

    private async Task ValidateBackupAsync()
    {
        ClearMessages();
        var actor = await GetActorAsync();
        validationResult = await BackupService.ValidateBackupAsync(
            backupPathToValidate,
            actor.UserId,
            actor.Username);

        if (validationResult.Succeeded)
        {
            message = "Backup validation passed.";
        }
        else
        {
            error = validationResult.ErrorMessage;
        }
    }

    private async Task PrepareRestoreAsync()
    {
        ClearMessages();
        var actor = await GetActorAsync();
        restoreResult = await BackupService.PrepareRestoreAsync(new RestorePreparationRequest(
            restoreBackupPath,
            restoreConfirmed,
            actor.UserId,
            actor.Username));

        if (restoreResult.Succeeded)
        {
            message = "Restore preparation completed.";
        }
        else
        {
            error = restoreResult.ErrorMessage;
        }

        await RefreshAsync();
    }

    private async Task RunIntegrityCheckAsync()
    {
        ClearMessages();
        var actor = await GetActorAsync();
        integrityResult = await MaintenanceService.RunIntegrityCheckAsync(actor.UserId, actor.Username);

        if (integrityResult.Succeeded)
        {
            message = "Integrity check passed.";
        }
        else
        {
            // For a failed check, the text shown is the check's Result, not a separate error
            // message.
            error = integrityResult.Result;
        }
    }

    private async Task<(int? UserId, string? Username)> GetActorAsync()
    {
        var state = await AuthenticationStateProvider.GetAuthenticationStateAsync();
        var user = state.User;
        // A missing or non-numeric NameIdentifier claim gives a null UserId instead of throwing;
        // the username is likewise null when there is no identity or name.
        var userId = int.TryParse(user.FindFirstValue(ClaimTypes.NameIdentifier), out var id)
            ? id
            : (int?)null;
        return (userId, user.Identity?.Name);
    }

    private void ClearMessages()
    {
        message = null;
        error = null;
    }

    private static string FormatBytes(long bytes)
    {
        // Example: 500 gives "500 B"; 1536 gives 1536 / 1024.0 = 1.5, shown as "1.5 KB". There is
        // no larger unit, so 1048576 shows as "1024.0 KB".
        if (bytes < 1024) return $"{bytes} B";
        var kb = bytes / 1024.0;
        return $"{kb:0.0} KB";
    }
}
