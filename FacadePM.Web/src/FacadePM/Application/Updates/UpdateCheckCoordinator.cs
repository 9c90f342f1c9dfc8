using System.Globalization;
using FacadePM.Application.Admin;
using Microsoft.Extensions.Logging;

namespace FacadePM.Application.Updates;

/// <summary>
/// The application-wide update checker (a singleton): one check at a time, the shared state and
/// its StateChanged event. A check reads only metadata; with no update source configured it
/// reports NotConfigured and makes no network call. Each attempt is stored as UpdateLastAttemptUtc;
/// a successful one also stores UpdateLastSuccessfulCheckUtc and the manifest fingerprint.
/// </summary>
public sealed class UpdateCheckCoordinator(
    IServiceScopeFactory scopeFactory,
    IUpdateVersionProvider versionProvider,
    FacadeOpsDesktopClientOptions desktopOptions,
    IFacadeOpsDesktopSession desktopSession,
    ILogger<UpdateCheckCoordinator> logger) : IUpdateCheckCoordinator
{
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly CancellationTokenSource stopping = new();
    private readonly Lock sync = new();
    private UpdateCheckCoordinatorState state = UpdateCheckCoordinatorState.Empty;
    private bool initialized;

    public event Action? StateChanged;

    public UpdateCheckCoordinatorState State => state;

    public async Task InitializeAsync()
    {
        if (initialized) return;
        await using var scope = scopeFactory.CreateAsyncScope();
        var settings = await scope.ServiceProvider.GetRequiredService<ApplicationSettingsService>().GetSnapshotAsync();
        Publish(current => current with { LastSuccessfulCheckUtc = current.LastSuccessfulCheckUtc ?? settings.UpdateLastSuccessfulCheckUtc });
        initialized = true;
    }

    public void SetNextScheduledCheck(DateTime? utc) => Publish(current => current with { NextScheduledCheckUtc = utc });

    public async Task<UpdateCheckOutcome> CheckAsync(UpdateCheckTrigger trigger)
    {
        await InitializeAsync();
        try
        {
            await gate.WaitAsync(stopping.Token);
        }
        catch (OperationCanceledException)
        {
            return Outcome(UpdateCheckStatus.Cancelled, "The update check was cancelled because the application is stopping.");
        }

        try
        {
            Publish(current => current with { IsChecking = true });
            var outcome = await RunAsync(trigger, stopping.Token);
            Publish(current => current with
            {
                IsChecking = false,
                LatestOutcome = outcome,
                LastKnownValidResult = outcome.LastKnownValidResult,
                LastSuccessfulCheckUtc = outcome.Succeeded ? DateTime.UtcNow : current.LastSuccessfulCheckUtc
            });
            return outcome;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await stopping.CancelAsync();
        try
        {
            await gate.WaitAsync(cancellationToken);
            gate.Release();
        }
        catch (OperationCanceledException)
        {
            // The host's stop timeout ran out first; the running check still ends as Cancelled.
        }
    }

    private async Task<UpdateCheckOutcome> RunAsync(UpdateCheckTrigger trigger, CancellationToken cancellationToken)
    {
        await using var scope = scopeFactory.CreateAsyncScope();
        var settingsService = scope.ServiceProvider.GetRequiredService<ApplicationSettingsService>();
        UpdateCheckOutcome outcome;
        try
        {
            var settings = await settingsService.GetSnapshotAsync(cancellationToken);
            var startedUtc = DateTime.UtcNow;
            var problem = ConfigurationProblem(settings);
            var session = problem is null && desktopOptions.Enabled ? await desktopSession.GetSnapshotAsync() : null;
            if (problem is not null)
                outcome = Outcome(UpdateCheckStatus.NotConfigured, $"Update checking is not configured: {problem} No network call was made.");
            else if (session is { CanCheckForUpdates: false })
                outcome = Outcome(UpdateCheckStatus.Failure, session.StatusText);
            else
            {
                var current = await versionProvider.GetCurrentVersionAsync();
                var result = await scope.ServiceProvider.GetRequiredService<UpdateDiscoveryService>()
                    .DiscoverAsync(CreateRequest(settings, current), cancellationToken);
                var disposition = UpdateDiscoveryService.GetDisposition(result, settings, startedUtc);
                var (status, message) = !result.Succeeded ? (UpdateCheckStatus.Failure, result.FailureReason ?? "The release metadata was rejected.")
                    : result.UpdateAvailable ? (UpdateCheckStatus.UpdateAvailable, $"Version {result.AvailableVersion} is available on {result.Channel} ({disposition.Status}). Nothing was downloaded.")
                    : result.IsCurrentVersion ? (UpdateCheckStatus.UpToDate, "FacadePM is up to date.")
                    : (UpdateCheckStatus.NoUpdateAvailable, $"No eligible update: the authenticated release {result.AvailableVersion} is not newer than {current}.");
                outcome = new UpdateCheckOutcome(status, result.Succeeded, message, result, result.Succeeded ? disposition : null,
                    result.Succeeded
                        ? new UpdateNotificationSummary(result.UpdateAvailable, result.IsMandatory, result.AvailableVersion!, result.Channel!, disposition.Status)
                        : state.LastKnownValidResult);
            }

            var stamp = startedUtc.ToString("O", CultureInfo.InvariantCulture);
            List<ApplicationSettingUpdate> updates = [new("UpdateLastAttemptUtc", stamp)];
            if (outcome.Succeeded)
                updates.AddRange([new("UpdateLastSuccessfulCheckUtc", stamp), new("UpdateLastObservedNotificationFingerprint", outcome.AuthenticatedResult!.ManifestFingerprint!)]);
            await settingsService.UpdateAsync(updates, trigger.ActorUserId, trigger.ActorUserName);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            outcome = Outcome(UpdateCheckStatus.Cancelled, "The update check was cancelled because the application is stopping.");
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Update check failed.");
            outcome = Outcome(UpdateCheckStatus.Failure, "Update check failed. Review the update configuration and application diagnostics.");
        }

        if (trigger.Source == UpdateCheckSource.Manual && outcome.Status != UpdateCheckStatus.Cancelled)
            await scope.ServiceProvider.GetRequiredService<ApplicationAuditService>().RecordAsync(new AuditEventRequest(
                "UpdateCheck", "Updates", $"Manual update check: {outcome.Status}. {outcome.AdministratorMessage}",
                UserId: trigger.ActorUserId, UserName: trigger.ActorUserName));
        return outcome;
    }

    /// <summary>Null when a source is configured; otherwise why not.</summary>
    private string? ConfigurationProblem(ApplicationSettingsSnapshot settings)
    {
        if (desktopOptions.Enabled) return desktopOptions.GetConfigurationError();
        if (!Uri.TryCreate(settings.UpdateManifestUri, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http" or "file"))
            return "no absolute https, http or file manifest URI is set.";
        if (settings.UpdateManifestUri.Contains("approved-host", StringComparison.OrdinalIgnoreCase)
            || settings.UpdateManifestUri.Contains("example.com", StringComparison.OrdinalIgnoreCase))
            return "the manifest URI is still an example address.";
        if (string.IsNullOrWhiteSpace(settings.UpdateTrustConfigPath) || !File.Exists(settings.UpdateTrustConfigPath))
            return "the local trust configuration file does not exist.";
        return settings.UpdateSigningMode != "SignedTest" && uri.Scheme != Uri.UriSchemeHttps
            ? "SignedProduction requires an HTTPS manifest URI." : null;
    }

    private UpdateDiscoveryRequest CreateRequest(ApplicationSettingsSnapshot settings, string currentVersion) => new(
        settings.UpdateManifestUri.Trim(),
        string.IsNullOrWhiteSpace(settings.UpdateSignatureUri) ? null : settings.UpdateSignatureUri.Trim(),
        settings.UpdateTrustConfigPath.Trim(),
        currentVersion,
        settings.UpdateChannel,
        desktopOptions.Enabled ? "SignedProduction" : settings.UpdateSigningMode,
        settings.UpdateStagingDirectory,
        !desktopOptions.Enabled && settings.UpdateSigningMode == "SignedTest",
        false,
        desktopOptions.Enabled ? UpdateTransportKind.FacadeOpsDesktopV1 : UpdateTransportKind.LegacyStaticFile);

    private UpdateCheckOutcome Outcome(UpdateCheckStatus status, string message) =>
        new(status, false, message, null, null, state.LastKnownValidResult);

    private void Publish(Func<UpdateCheckCoordinatorState, UpdateCheckCoordinatorState> change)
    {
        lock (sync) state = change(state);
        StateChanged?.Invoke();
    }
}
