/*
 * Tests the update pipeline end to end against a stub release server: signed manifest discovery,
 * scheduled and manual checks, deferring and declining a release, approved downloads into staging,
 * and the ordered installation steps up to a shutdown request. Each test builds services over a
 * test database, resolves the services it needs from one async scope, and disposes a
 * TestReleaseServer when it finishes. Assertions inside a test run in sequence and rely on state
 * left by earlier calls, such as saved settings, audit entries, transaction state and files in the
 * staging folder, so reordering them changes what is tested. Staging folders are deleted in
 * finally blocks.
 */
using FacadePM.Application.Admin;
using FacadePM.Application.Updates;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using FacadePM.Stubs.ReleaseServer;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace FacadePM.Tests;

public class UpdatesTests
{
    /// <summary>
    /// The installation test builds its non-administrator actor from this one by clearing
    /// IsAdministrator, so no other field differs between the two.
    /// </summary>
    private static readonly UpdateInstallationActor Admin = new(1, "admin", true, true);

    /// <summary>
    /// testSigning picks the signing mode string and is also passed on as its own argument, so one
    /// flag switches both together. Every call gets a fresh staging folder, so a test that needs
    /// one folder across several calls reads request.OutputDirectory once and reuses it.
    /// </summary>
    private static UpdateDiscoveryRequest Request(Uri manifest, string trustPath, string current = "1.0.0", bool testSigning = true) =>
        new(manifest.AbsoluteUri, null, trustPath, current, "Stable", testSigning ? "SignedTest" : "SignedProduction",
            StagingFolder(), testSigning, false, UpdateTransportKind.LegacyStaticFile);

    /// <summary>Staging must stay under %LOCALAPPDATA%/FacadePM/Updates; each test uses its own subfolder.</summary>
    private static string StagingFolder() => Path.Combine(UpdateDiscoveryService.StagingRoot, "tests-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task ManifestVerifiesOnlyWhenSignedByATrustedSignerAndUntampered()
    {
        await using var provider = await TestDatabase.CreateServicesAsync();
        await using var scope = provider.CreateAsyncScope();
        var discovery = scope.ServiceProvider.GetRequiredService<UpdateDiscoveryService>();
        // The minimum supported version is 1.5.0 and Request defaults the current version to
        // 1.0.0, which is below it, so the good result below is expected to be mandatory.
        using var server = TestReleaseServer.Create("2.0.0", minimumSupportedVersion: "1.5.0");

        var good = await discovery.DiscoverAsync(Request(server.ManifestUri, server.TrustFilePath));
        Assert.True(good.Succeeded, good.FailureReason);
        Assert.Equal((true, true, "2.0.0", TestReleaseServer.SignerSubject), (good.UpdateAvailable, good.IsMandatory, good.AvailableVersion, good.SignerSubject));
        // With the current version equal to the published 2.0.0, the check still succeeds but
        // reports no update and marks the install as current.
        var current = await discovery.DiscoverAsync(Request(server.ManifestUri, server.TrustFilePath, current: "2.0.0"));
        Assert.Equal((true, false, true), (current.Succeeded, current.UpdateAvailable, current.IsCurrentVersion));

        // A test signer is not accepted for SignedProduction (which also needs https).
        Assert.False((await discovery.DiscoverAsync(Request(server.ManifestUri, server.TrustFilePath, testSigning: false))).Succeeded);
        // The version text is changed after the manifest was signed and the signature is not
        // renewed, so the stored signature no longer matches and the failure reason names the
        // signature.
        File.WriteAllText(server.ManifestPath, File.ReadAllText(server.ManifestPath).Replace("\"2.0.0\"", "\"9.0.0\""));
        Assert.Contains("signature", (await discovery.DiscoverAsync(Request(server.ManifestUri, server.TrustFilePath))).FailureReason);

        // trustSigner: false keeps the signer out of the trust file, so a correctly signed
        // manifest is still rejected.
        using var untrusted = TestReleaseServer.Create("2.0.0", trustSigner: false);
        Assert.False((await discovery.DiscoverAsync(Request(untrusted.ManifestUri, untrusted.TrustFilePath))).Succeeded);
    }

    [Fact]
    public async Task ScheduledCheckWithNothingConfiguredIsNotConfiguredAndAConfiguredCheckNeverDownloads()
    {
        await using var provider = await TestDatabase.CreateServicesAsync();
        var coordinator = provider.GetRequiredService<IUpdateCheckCoordinator>();
        // The loop runs for at most three seconds before the token cancels it. No manifest is
        // configured yet, so the outcome is expected to be NotConfigured, but the attempt time is
        // still saved and the next check is pushed more than 23 hours ahead.
        using (var stop = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
            await provider.GetRequiredService<UpdateCheckScheduleLoop>().RunAsync(stop.Token);
        await using var scope = provider.CreateAsyncScope();
        var settings = scope.ServiceProvider.GetRequiredService<ApplicationSettingsService>();
        var afterSchedule = await settings.GetSnapshotAsync();
        Assert.Equal(UpdateCheckStatus.NotConfigured, coordinator.State.LatestOutcome?.Status);
        Assert.NotNull(afterSchedule.UpdateLastAttemptUtc);
        Assert.True(coordinator.State.NextScheduledCheckUtc > DateTime.UtcNow.AddHours(23));

        using var server = TestReleaseServer.Create("2.0.0");
        var staging = StagingFolder();
        await settings.UpdateAsync([new("UpdateManifestUri", server.ManifestUri.AbsoluteUri), new("UpdateTrustConfigPath", server.TrustFilePath),
            new("UpdateSigningMode", "SignedTest"), new("UpdateStagingDirectory", staging)], 1, "admin");
        // A manual, administrator-started check should find 2.0.0 and save the manifest
        // fingerprint as the last notified one. The staging folder must still be absent
        // afterwards, because a check never downloads.
        var outcome = await coordinator.CheckAsync(new UpdateCheckTrigger(UpdateCheckSource.Manual, ActorUserId: 1, ActorUserName: "admin", AdministratorInitiated: true));
        Assert.Equal((UpdateCheckStatus.UpdateAvailable, true, "Ready to download"), (outcome.Status, outcome.Succeeded, outcome.Disposition?.Status));
        Assert.Equal(outcome.AuthenticatedResult!.ManifestFingerprint, (await settings.GetSnapshotAsync()).UpdateLastObservedNotificationFingerprint);
        Assert.False(Directory.Exists(staging));

        // Removing the detached .p7s signature makes the next check fail, but the result carries
        // 2.0.0 forward from the earlier valid check.
        File.Delete(server.ManifestPath + ".p7s");
        var failed = await coordinator.CheckAsync(new UpdateCheckTrigger(UpdateCheckSource.Scheduled));
        Assert.Equal((UpdateCheckStatus.Failure, "2.0.0"), (failed.Status, failed.LastKnownValidResult?.Version));
    }

    [Fact]
    public async Task DeferAndDeclineCoverOneOptionalReleaseAndMandatoryReleasesAreRefused()
    {
        await using var provider = await TestDatabase.CreateServicesAsync();
        await using var scope = provider.CreateAsyncScope();
        var discovery = scope.ServiceProvider.GetRequiredService<UpdateDiscoveryService>();
        var settings = scope.ServiceProvider.GetRequiredService<ApplicationSettingsService>();
        using var server = TestReleaseServer.Create("2.0.0");
        var result = await discovery.DiscoverAsync(Request(server.ManifestUri, server.TrustFilePath));
        var snapshot = await settings.GetSnapshotAsync();
        // The local function captures the snapshot variable itself, so each reassignment below
        // makes later calls see the refreshed settings.
        UpdateReleaseDisposition Disposition(UpdateDiscoveryResult value) => UpdateDiscoveryService.GetDisposition(value, snapshot, DateTime.UtcNow);

        Assert.Equal(new UpdateReleaseDisposition("Ready to download", null, false), Disposition(result));
        // A deferral whose end time is already past is rejected with an exception.
        await Assert.ThrowsAsync<InvalidOperationException>(() => discovery.DeferAsync(result, DateTime.UtcNow.AddHours(-1), 1, "admin"));
        var until = DateTime.UtcNow.AddDays(2);
        await discovery.DeferAsync(result, until, 1, "admin");
        snapshot = await settings.GetSnapshotAsync();
        Assert.Equal(("Deferred", true), (Disposition(result).Status, Disposition(result).SuppressOrdinaryPrompt));
        await discovery.DeclineAsync(result, 1, "admin");
        snapshot = await settings.GetSnapshotAsync();
        Assert.Equal("Declined", Disposition(result).Status);
        // The decline applies to one version only, so the same result with 2.1.0 is offered as
        // ready to download again.
        Assert.Equal("Ready to download", Disposition(result with { AvailableVersion = "2.1.0" }).Status);

        var mandatory = result with { IsMandatory = true };
        Assert.Equal(("Mandatory update ready to download", false), (Disposition(mandatory).Status, Disposition(mandatory).SuppressOrdinaryPrompt));
        // Mandatory releases cannot be deferred or declined. They are also never silenced, since
        // SuppressOrdinaryPrompt is false above.
        await Assert.ThrowsAsync<InvalidOperationException>(() => discovery.DeferAsync(mandatory, until, 1, "admin"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => discovery.DeclineAsync(mandatory, 1, "admin"));
        // Exactly two audit entries for Updates are expected after one accepted deferral and one
        // accepted decline, so the refused calls must add none.
        Assert.Equal(2, await scope.ServiceProvider.GetRequiredService<FacadePmDbContext>().AuditLogEntries.CountAsync(entry => entry.EntityType == "Updates"));
    }

    [Fact]
    public async Task DownloadNeedsApprovalAndIsStagedOnlyWhenSizeHashAndPublisherVerify()
    {
        await using var provider = await TestDatabase.CreateServicesAsync();
        await using var scope = provider.CreateAsyncScope();
        var discovery = scope.ServiceProvider.GetRequiredService<UpdateDiscoveryService>();
        using var server = TestReleaseServer.Create("2.0.0");
        // The manifest is served over the stub's HTTP endpoint, which the download calls below
        // also use.
        var request = Request(server.StartHttp(), server.TrustFilePath);
        var result = await discovery.DiscoverAsync(request);
        var staging = request.OutputDirectory;
        try
        {
            // Without explicit approval the download is refused. The next call has approval but
            // targets the temp folder instead of the staging root, and is also refused. Neither
            // attempt may create the staging folder.
            Assert.Equal("Refused", (await discovery.DownloadAsync(request, result, staging, explicitAdministratorApproval: false, 1, "admin")).Status);
            Assert.Equal("Refused", (await discovery.DownloadAsync(request, result, Path.GetTempPath(), explicitAdministratorApproval: true, 1, "admin")).Status);
            Assert.False(Directory.Exists(staging));

            var staged = await discovery.DownloadAsync(request, result, staging, explicitAdministratorApproval: true, 1, "admin");
            Assert.True(staged.Succeeded, staged.FailureReason);
            Assert.Equal(("Staged", TestReleaseServer.SignerSubject, "SignedTest"), (staged.Status, staged.PublisherSubject, staged.PublisherTrustCategory));
            // The staged file must match the published installer byte for byte. The folder is then
            // deleted so that later attempts start from an empty staging area.
            Assert.Equal(File.ReadAllBytes(server.InstallerPath), File.ReadAllBytes(Path.Combine(staging, staged.StagedFileName!)));
            Directory.Delete(staging, true);

            // Same size, other bytes: the hash from the signed manifest no longer matches.
            var bytes = File.ReadAllBytes(server.InstallerPath);
            // Flipping the low bit of the first byte keeps the size but changes the content, so
            // only the SHA-256 check can catch it.
            bytes[0] ^= 1;
            File.WriteAllBytes(server.InstallerPath, bytes);
            Assert.Contains("SHA-256", (await discovery.DownloadAsync(request, result, staging, true, 1, "admin")).FailureReason);
            // Manifest re-signed for an installer from an untrusted publisher: the code-signature check refuses it.
            using var other = TestReleaseServer.Create("2.0.0");
            // The installer from the other server replaces this one. Publish then re-signs this
            // server's manifest, so the size and hash agree with it and only the publisher check
            // is left to fail. The result is discovered again so that it carries the new manifest.
            File.Copy(other.InstallerPath, server.InstallerPath, overwrite: true);
            server.Publish();
            var untrusted = await discovery.DownloadAsync(request, await discovery.DiscoverAsync(request), staging, true, 1, "admin");
            Assert.Contains("not named by the local trust file", untrusted.FailureReason);
            // GetFiles requires the folder to exist, so this checks that the folder is there but
            // the refused download left no file in it.
            Assert.Empty(Directory.GetFiles(staging));
        }
        finally
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    [Fact]
    public async Task InstallationStepsRunOnlyInOrderUpToACleanShutdownRequest()
    {
        await using var provider = await TestDatabase.CreateServicesAsync();
        await using var scope = provider.CreateAsyncScope();
        var discovery = scope.ServiceProvider.GetRequiredService<UpdateDiscoveryService>();
        var lifetime = new RecordingLifetime();
        // The recording lifetime is passed in explicitly so that the shutdown request can be
        // observed instead of stopping the test host.
        var installation = ActivatorUtilities.CreateInstance<UpdateInstallationCoordinator>(provider, lifetime);
        using var server = TestReleaseServer.Create("2.0.0");
        var request = Request(server.ManifestUri, server.TrustFilePath);
        var staging = request.OutputDirectory;
        // The saved staging directory matches the request's folder, which the installation steps
        // read the staged installer from.
        await scope.ServiceProvider.GetRequiredService<ApplicationSettingsService>().UpdateAsync([new("UpdateStagingDirectory", staging)], 1, "admin");
        try
        {
            var download = await discovery.DownloadAsync(request, await discovery.DiscoverAsync(request), staging, true, 1, "admin");
            // This refused call differs from the next one both in the non-administrator actor and
            // in the missing manifest fingerprint.
            Assert.False((await installation.PrepareAsync(new(Admin with { IsAdministrator = false }, "1.0.0", null, "SignedTest", staging, download))).Succeeded);
            Assert.True((await installation.PrepareAsync(new(Admin, "1.0.0", download.ManifestFingerprint, "SignedTest", staging, download))).Succeeded);
            var id = (await installation.GetSnapshotAsync(Admin)).ActiveTransaction!.TransactionId;
            // Reads a fresh snapshot on every call, since the state moves on after each step.
            async Task<UpdateInstallationState> StateAsync() => (await installation.GetSnapshotAsync(Admin)).ActiveTransaction!.State;
            Assert.Equal(UpdateInstallationState.AwaitingBackup, await StateAsync());

            // Handoff and shutdown are refused while the transaction is still awaiting a backup.
            Assert.False((await installation.PrepareHandoffAsync(new(Admin, id))).Succeeded);
            Assert.False((await installation.RequestShutdownAsync(new(Admin, id))).Succeeded);
            Assert.True((await installation.CreateAndVerifyBackupAsync(new(Admin, id))).Succeeded);
            // A second backup is refused once the transaction has left AwaitingBackup.
            Assert.False((await installation.CreateAndVerifyBackupAsync(new(Admin, id))).Succeeded);
            var backedUp = (await installation.GetSnapshotAsync(Admin)).ActiveTransaction!;
            Assert.Equal((UpdateInstallationState.BackupVerified, "BackupVerified", "Verified"), (backedUp.State, backedUp.LastSafeCompletedStep, backedUp.BackupStatus));
            // SingleAsync throws unless exactly one backup record exists, so the verified backup
            // must have written one PreUpdate record.
            var record = await scope.ServiceProvider.GetRequiredService<FacadePmDbContext>().DatabaseBackupRecords.SingleAsync();
            Assert.Equal((backedUp.BackupRecordId, "PreUpdate"), (record.Id, record.BackupKind));
            Assert.False((await installation.RequestShutdownAsync(new(Admin, id))).Succeeded);

            var installerPath = Path.Combine(staging, download.StagedFileName!);
            var original = File.ReadAllBytes(installerPath);
            // Appending a zero byte changes the size. The handoff must fail verification while the
            // state stays at BackupVerified, so the handoff can be retried once the original bytes
            // are restored.
            File.WriteAllBytes(installerPath, [.. original, 0]);
            Assert.False((await installation.PrepareHandoffAsync(new(Admin, id))).Succeeded);
            var failed = (await installation.GetSnapshotAsync(Admin)).ActiveTransaction!;
            Assert.Equal((UpdateInstallationState.BackupVerified, "Failed", "VerificationFailed"), (failed.State, failed.HandoffStatus, failed.FailureCategory));
            File.WriteAllBytes(installerPath, original);
            Assert.True((await installation.PrepareHandoffAsync(new(Admin, id))).Succeeded);
            Assert.Equal(UpdateInstallationState.ReadyForHandoff, await StateAsync());
            // A successful handoff writes a JSON file named after the transaction id into the
            // staging folder.
            Assert.True(File.Exists(Path.Combine(staging, $"facadepm-handoff-{id}.json")));

            Assert.False(lifetime.StopRequested);
            // Only after a successful handoff does the shutdown request succeed and call
            // StopApplication. A second request is refused.
            Assert.True((await installation.RequestShutdownAsync(new(Admin, id))).Succeeded);
            Assert.True(lifetime.StopRequested);
            Assert.Equal("Accepted", (await installation.GetSnapshotAsync(Admin)).ActiveTransaction!.ShutdownStatus);
            Assert.False((await installation.RequestShutdownAsync(new(Admin, id))).Succeeded);
        }
        finally
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    /// <summary>
    /// Records whether StopApplication was called. Its lifetime tokens are never cancelled.
    /// </summary>
    private sealed class RecordingLifetime : IHostApplicationLifetime
    {
        public bool StopRequested { get; private set; }
        public CancellationToken ApplicationStarted => CancellationToken.None;
        public CancellationToken ApplicationStopping => CancellationToken.None;
        public CancellationToken ApplicationStopped => CancellationToken.None;
        public void StopApplication() => StopRequested = true;
    }
}
