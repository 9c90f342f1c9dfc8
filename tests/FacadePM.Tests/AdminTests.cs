/*
 * Tests the administration services directly, without pages: settings defaults and value checks,
 * backup creation, pruning, validation and restore preparation, and support bundle contents. Each
 * test builds its own service provider over a fresh test database, so nothing carries over between
 * tests. EnsureDefaultsAsync runs first in each test before settings are read or changed.
 */
using System.IO.Compression;
using FacadePM.Application.Admin;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FacadePM.Tests;

public class AdminTests
{
    [Fact]
    public async Task SettingsDefaultsRangesReadOnlyKeyAndAudit()
    {
        await using var provider = await TestDatabase.CreateServicesAsync();
        await using var scope = provider.CreateAsyncScope();
        var settings = scope.ServiceProvider.GetRequiredService<ApplicationSettingsService>();
        // Called twice to show a second call is harmless; the single audit entry asserted later
        // shows neither call writes an audit row.
        await settings.EnsureDefaultsAsync();
        await settings.EnsureDefaultsAsync();
        var defaults = await settings.GetSnapshotAsync();
        Assert.Equal(("Stable", "SignedProduction", "NotifyOnly", 24), (defaults.UpdateChannel, defaults.UpdateSigningMode, defaults.UpdateMode, defaults.UpdateCheckIntervalHours));
        Assert.EndsWith("Backups", defaults.BackupFolderPath);
        Assert.Null(defaults.UpdateLastAttemptUtc);

        // Out-of-range values are pulled to bounds rather than refused: MinimumPasswordLength 3 is
        // stored as 6 and SessionTimeoutMinutes 99999 as 1440. RestoreMode SwapLive is stored as
        // PrepareOnly, and the ISO timestamp is read back as a UTC DateTime. The user id and name
        // go into the audit entry.
        await settings.UpdateAsync(
        [
            new("CompanyName", "Glaze Ltd"), new("MinimumPasswordLength", "3"), new("SessionTimeoutMinutes", "99999"),
            new("BackupRetentionCount", "7"), new("RequirePreRestoreBackup", "False"), new("RestoreMode", "SwapLive"),
            new("UpdateLastAttemptUtc", "2026-01-02T03:04:05.0000000Z")
        ], 1, "admin");
        var saved = await settings.GetSnapshotAsync();
        Assert.Equal(("Glaze Ltd", 6, 1440, 7, false, "PrepareOnly"), (saved.CompanyName, saved.MinimumPasswordLength, saved.SessionTimeoutMinutes, saved.BackupRetentionCount, saved.RequirePreRestoreBackup, saved.RestoreMode));
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), saved.UpdateLastAttemptUtc);
        // A non-numeric value for a numeric key throws instead of being clamped.
        await Assert.ThrowsAsync<ArgumentException>(() => settings.UpdateAsync([new("BackupRetentionCount", "many")], 1, "admin"));

        var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
        // SingleAsync shows the refused update added no audit entry. RestoreMode does not appear
        // in the summary even though it was submitted.
        var entry = await db.AuditLogEntries.SingleAsync();
        Assert.Equal(("Settings", "SettingsUpdated", "admin"), (entry.EntityType, entry.Action, entry.UserName));
        Assert.DoesNotContain("RestoreMode", entry.Summary);
    }

    [Fact]
    public async Task BackupValidateRestoreAndIntegrity()
    {
        await using var provider = await TestDatabase.CreateServicesAsync();
        await using var scope = provider.CreateAsyncScope();
        var settings = scope.ServiceProvider.GetRequiredService<ApplicationSettingsService>();
        await settings.EnsureDefaultsAsync();
        // Retention of 2, set with no acting user, is what makes the third backup below prune the
        // first.
        await settings.UpdateAsync([new("BackupRetentionCount", "2")], null, null);
        var maintenance = scope.ServiceProvider.GetRequiredService<DatabaseMaintenanceService>();
        var backups = scope.ServiceProvider.GetRequiredService<DatabaseBackupService>();

        var status = await maintenance.GetStatusAsync();
        Assert.True(status.SupportsLocalFileBackup && status.DatabaseExists);
        Assert.Equal("ok", (await maintenance.RunIntegrityCheckAsync(1, "admin")).Result);

        var created = new List<BackupResult>();
        // Three backups with retention 2: the first file is deleted and its record marked Pruned,
        // leaving two Succeeded records. Order sorts the strings, so Pruned comes first.
        for (var i = 0; i < 3; i++)
            created.Add(await backups.CreateBackupAsync(new BackupRequest(1, "admin", "Manual")));
        Assert.All(created, backup => Assert.True(backup.Succeeded && backup.FileSizeBytes > 0));
        Assert.False(File.Exists(created[0].BackupFilePath));
        status = await maintenance.GetStatusAsync();
        Assert.Equal(["Pruned", "Succeeded", "Succeeded"], status.RecentBackups.Select(record => record.Status).Order());
        // Backups are written under the configured backup folder.
        Assert.StartsWith(status.BackupFolderPath, created[2].BackupFilePath);

        var validation = await backups.ValidateBackupAsync(created[2].BackupFilePath!, 1, "admin");
        Assert.True(validation.Succeeded, validation.ErrorMessage);
        Assert.Contains("LocalUsers", validation.ExpectedTablesFound);
        var bogus = Path.Combine(status.BackupFolderPath, "bogus.db");
        await File.WriteAllTextAsync(bogus, "not a database");
        // A text file with a .db name and a path that does not exist both fail validation.
        Assert.False((await backups.ValidateBackupAsync(bogus, 1, "admin")).Succeeded);
        Assert.False((await backups.ValidateBackupAsync(Path.Combine(status.BackupFolderPath, "missing.db"), 1, "admin")).Succeeded);

        var live = await File.ReadAllBytesAsync(status.DatabasePath!);
        // Without confirmation the request is refused, and with confirmation a non-database file
        // is still refused.
        var refused = await backups.PrepareRestoreAsync(new RestorePreparationRequest(created[2].BackupFilePath!, false, 1, "admin"));
        Assert.False(refused.Succeeded);
        Assert.False((await backups.PrepareRestoreAsync(new RestorePreparationRequest(bogus, true, 1, "admin"))).Succeeded);
        // A confirmed, valid request makes a pre-restore backup because that setting is on by
        // default. It returns instructions naming the live database path, and the live file stays
        // where it was.
        var prepared = await backups.PrepareRestoreAsync(new RestorePreparationRequest(created[2].BackupFilePath!, true, 1, "admin"));
        Assert.True(prepared.Succeeded, prepared.ErrorMessage);
        Assert.True(File.Exists(prepared.PreRestoreBackupPath));
        Assert.Contains(prepared.RestoreInstructions, step => step.Contains(status.DatabasePath!));
        await settings.UpdateAsync([new("RequirePreRestoreBackup", "false")], null, null);
        // With the pre-restore backup switched off, preparation makes none and returns a null
        // path.
        Assert.Null((await backups.PrepareRestoreAsync(new RestorePreparationRequest(created[2].BackupFilePath!, true, 1, "admin"))).PreRestoreBackupPath);
        Assert.True((await maintenance.GetStatusAsync()).DatabaseExists);
        Assert.Equal(status.DatabasePath, (await maintenance.GetStatusAsync()).DatabasePath);
        Assert.Contains(await scope.ServiceProvider.GetRequiredService<FacadePmDbContext>().AuditLogEntries.Select(entry => entry.Action).ToListAsync(),
            action => action == "RestorePreparationRefused");

        // A folder path beneath an existing file cannot be created, so the backup fails. The
        // newest record, listed first, is marked Failed.
        await settings.UpdateAsync([new("BackupFolderPath", Path.Combine(bogus, "under-a-file"))], null, null);
        var failed = await backups.CreateBackupAsync(new BackupRequest(1, "admin", "Manual"));
        Assert.False(failed.Succeeded);
        Assert.Equal("Failed", (await maintenance.GetStatusAsync()).RecentBackups[0].Status);
    }

    [Fact]
    public async Task SupportBundleHoldsRedactedSummariesOnly()
    {
        await using var provider = await TestDatabase.CreateServicesAsync();
        await using var scope = provider.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<ApplicationSettingsService>().EnsureDefaultsAsync();
        // Sets a real password so a PBKDF2 hash exists that the bundle could leak.
        await scope.ServiceProvider.GetRequiredService<FacadePM.Application.Auth.LocalUserService>().EnsureDevelopmentAdminAsync();
        await scope.ServiceProvider.GetRequiredService<FacadePM.Application.Auth.LocalUserService>().CompleteFirstUseSetupAsync("bundle secret password");
        await scope.ServiceProvider.GetRequiredService<ApplicationLicenceService>().StartOrEnsureTrialAsync();
        var diagnostics = scope.ServiceProvider.GetRequiredService<SupportDiagnosticsService>();

        var snapshot = await diagnostics.GetSnapshotAsync();
        Assert.Equal(("Sqlite", "Trial"), (snapshot.Database.ProviderName, snapshot.Licence.EffectiveStatus));
        var bundle = await diagnostics.GenerateBundleAsync(new SupportBundleRequest(1, "admin"));
        Assert.True(bundle.Succeeded, bundle.ErrorMessage);
        using var zip = ZipFile.OpenRead(bundle.BundlePath!);
        // IncludedFiles must match the archive entries in the same order.
        Assert.Equal(bundle.IncludedFiles, zip.Entries.Select(entry => entry.Name));
        var text = string.Concat(zip.Entries.Select(entry => new StreamReader(entry.Open()).ReadToEnd()));
        Assert.DoesNotContain("PBKDF2", text);
        Assert.DoesNotContain("bundle secret", text);
        Assert.Contains("SupportBundleGenerated", await scope.ServiceProvider.GetRequiredService<FacadePmDbContext>().AuditLogEntries.Select(entry => entry.Action).ToListAsync());
        // Only the data source is kept, with its key lower-cased: "Data Source=x.db;User
        // Id=sa;Password=hunter2" becomes "data source=x.db", dropping the user id and password.
        Assert.Equal("data source=x.db", DatabaseProfile.SafeConnectionSummary("Data Source=x.db;User Id=sa;Password=hunter2"));
    }
}
