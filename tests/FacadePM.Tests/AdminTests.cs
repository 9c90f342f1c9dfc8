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
        await settings.EnsureDefaultsAsync();
        await settings.EnsureDefaultsAsync();
        var defaults = await settings.GetSnapshotAsync();
        Assert.Equal(("Stable", "SignedProduction", "NotifyOnly", 24), (defaults.UpdateChannel, defaults.UpdateSigningMode, defaults.UpdateMode, defaults.UpdateCheckIntervalHours));
        Assert.EndsWith("Backups", defaults.BackupFolderPath);
        Assert.Null(defaults.UpdateLastAttemptUtc);

        await settings.UpdateAsync(
        [
            new("CompanyName", "Glaze Ltd"), new("MinimumPasswordLength", "3"), new("SessionTimeoutMinutes", "99999"),
            new("BackupRetentionCount", "7"), new("RequirePreRestoreBackup", "False"), new("RestoreMode", "SwapLive"),
            new("UpdateLastAttemptUtc", "2026-01-02T03:04:05.0000000Z")
        ], 1, "admin");
        var saved = await settings.GetSnapshotAsync();
        Assert.Equal(("Glaze Ltd", 6, 1440, 7, false, "PrepareOnly"), (saved.CompanyName, saved.MinimumPasswordLength, saved.SessionTimeoutMinutes, saved.BackupRetentionCount, saved.RequirePreRestoreBackup, saved.RestoreMode));
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), saved.UpdateLastAttemptUtc);
        await Assert.ThrowsAsync<ArgumentException>(() => settings.UpdateAsync([new("BackupRetentionCount", "many")], 1, "admin"));

        var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
        var entry = await db.AuditLogEntries.SingleAsync();
        Assert.Equal(("Settings", "SettingsUpdated", "admin"), (entry.EntityType, entry.Action, entry.UserName));
        Assert.DoesNotContain("RestoreMode", entry.Summary);
    }
}
