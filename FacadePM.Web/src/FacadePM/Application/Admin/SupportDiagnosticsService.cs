/*
 * Gathers redacted facts for support staff and can write them to a zip file. GetSnapshotAsync
 * combines the maintenance status, the current licence, the settings and two 30-day counts into
 * the records declared here. GenerateBundleAsync takes that snapshot, adds audit counts by type
 * and action, the latest backup history and runtime details, and writes each as a JSON entry in
 * one zip. The bundle's outcome, written or not, is audited afterwards.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Admin;

public sealed record SupportAppVersion(string Version, string ReleaseChannel, string SigningStatus);
public sealed record SupportDatabaseSummary(string ProviderName, string ConnectionStringName, string SafeConnectionSummary, bool DatabaseExists, string? DatabasePath, string? LatestMigration, long FileSizeBytes);
/// <summary>
/// EnabledFeatureCount counts only the licence's features whose IsEnabled is true.
/// </summary>
public sealed record SupportLicenceSummary(string EffectiveStatus, string? SupportPlan, string CustomerName, string Edition, string DeploymentType,
    int? CurrentUsers, int? MaxUsers, int? CurrentActiveProjects, int? MaxActiveProjects, int EnabledFeatureCount);
public sealed record SupportBackupSummary(int RecentBackupCount);
public sealed record SupportAuditSummary(int RecentEventCount);
/// <summary>
/// SupportBundleFolder is the folder where GenerateBundleAsync writes its zip files.
/// </summary>
public sealed record SupportEnvironmentSummary(string DotNetRuntimeVersion, string OsDescription, string SupportBundleFolder);

/// <summary>Redacted summaries only: no secrets, hashes, activation codes or project contents.</summary>
public sealed record SupportDiagnosticsSnapshot(SupportAppVersion AppVersion, SupportDatabaseSummary Database, SupportLicenceSummary Licence,
    SupportBackupSummary Backup, SupportAuditSummary Audit, SupportEnvironmentSummary Environment);

public sealed record SupportBundleRequest(int? UserId, string? UserName);

public sealed record SupportBundleResult(bool Succeeded, string? ErrorMessage, string? BundlePath, DateTime GeneratedAtUtc, long FileSizeBytes, IEnumerable<string> IncludedFiles);

/// <summary>
/// The support diagnostics snapshot and the support bundle: a zip of redacted JSON summaries in a
/// SupportBundles folder beside the database. The bundle never holds database files, backups,
/// passwords or hashes, activation codes, connection credentials or project records. "Recent"
/// means the last 30 days. Generation is audited, failed or not.
/// </summary>
public sealed class SupportDiagnosticsService(
    IDbContextFactory<FacadePmDbContext> contextFactory,
    DatabaseMaintenanceService maintenance,
    ApplicationLicenceService licence,
    ApplicationSettingsService settings,
    ApplicationAuditService audit)
{
    /// <summary>
    /// One options instance shared by all serialization, giving indented JSON in every bundle
    /// entry.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public async Task<SupportDiagnosticsSnapshot> GetSnapshotAsync()
    {
        var status = await maintenance.GetStatusAsync();
        var current = await licence.GetCurrentLicenceAsync();
        var setup = await settings.GetSnapshotAsync();
        await using var context = await contextFactory.CreateDbContextAsync();
        // The 30-day window is measured back from now in UTC and compared with the UTC timestamps
        // on backup records and audit entries.
        var since = DateTime.UtcNow.AddDays(-30);
        return new SupportDiagnosticsSnapshot(
            new SupportAppVersion(DatabaseProfile.ApplicationVersion, setup.UpdateChannel, $"Updates are verified as {setup.UpdateSigningMode}"),
            new SupportDatabaseSummary(status.ProviderName, status.ConnectionStringName, status.SafeConnectionSummary, status.DatabaseExists, status.DatabasePath, status.LatestMigration, status.FileSizeBytes),
            new SupportLicenceSummary(current.EffectiveStatus.ToString(), current.SupportPlan, current.CustomerName, current.Edition.ToString(), current.DeploymentType.ToString(),
                current.CurrentUsers, current.MaxUsers, current.CurrentActiveProjects, current.MaxActiveProjects, current.Features.Count(feature => feature.IsEnabled)),
            new SupportBackupSummary(await context.DatabaseBackupRecords.CountAsync(record => record.CreatedAtUtc >= since)),
            new SupportAuditSummary(await context.AuditLogEntries.CountAsync(entry => entry.ChangedAtUtc >= since)),
            new SupportEnvironmentSummary(RuntimeInformation.FrameworkDescription, RuntimeInformation.OSDescription,
                Path.Combine(Path.GetDirectoryName(DatabaseMaintenanceService.LiveDatabasePath(context))!, "SupportBundles")));
    }

    public async Task<SupportBundleResult> GenerateBundleAsync(SupportBundleRequest request)
    {
        // One timestamp serves the 30-day window, the zip name, which is accurate to the second,
        // and GeneratedAtUtc in the result.
        var now = DateTime.UtcNow;
        SupportBundleResult result;
        try
        {
            var snapshot = await GetSnapshotAsync();
            await using var context = await contextFactory.CreateDbContextAsync();
            var since = now.AddDays(-30);
            // Only the two grouping columns are loaded, and they are counted in memory. Each key
            // is "EntityType/Action", so three entries sharing both values give that key a count
            // of 3. Groups are sorted by key before the dictionary is built.
            var auditCounts = (await context.AuditLogEntries.AsNoTracking().Where(entry => entry.ChangedAtUtc >= since)
                    .Select(entry => new { entry.EntityType, entry.Action }).ToListAsync())
                .GroupBy(entry => $"{entry.EntityType}/{entry.Action}").OrderBy(group => group.Key).ToDictionary(group => group.Key, group => group.Count());
            // The projection keeps only the file name, not the full path, and leaves out Notes and
            // user fields.
            var backups = (await context.DatabaseBackupRecords.AsNoTracking().OrderByDescending(record => record.CreatedAtUtc).Take(20).ToListAsync())
                .Select(record => new { record.CreatedAtUtc, record.BackupKind, record.Status, File = Path.GetFileName(record.BackupFilePath), record.FileSizeBytes, record.LatestMigration, record.AppVersion });
            // Each key is both a zip entry name and an item in the result's IncludedFiles list, so
            // the four names appear in both.
            var entries = new Dictionary<string, object>
            {
                ["summary.json"] = snapshot,
                ["audit-event-counts.json"] = auditCounts,
                ["backup-history.json"] = backups,
                ["environment.json"] = new { RuntimeInformation.ProcessArchitecture, RuntimeInformation.RuntimeIdentifier, Environment.ProcessorCount, TimeZone = TimeZoneInfo.Local.Id, Culture = System.Globalization.CultureInfo.CurrentCulture.Name }
            };

            Directory.CreateDirectory(snapshot.Environment.SupportBundleFolder);
            var path = Path.Combine(snapshot.Environment.SupportBundleFolder, $"facadepm-support-{now:yyyyMMdd-HHmmss}.zip");
            // The archive is disposed before the file stream, which lets it finish writing the
            // zip. Both are closed before the file's length is read below.
            await using (var stream = File.Create(path))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                foreach (var (name, content) in entries)
                {
                    // Each entry's stream is disposed before the next entry is created, which a
                    // ZipArchive in Create mode requires.
                    await using var entry = zip.CreateEntry(name).Open();
                    // Serializes by the runtime type, so anonymous objects and records keep all
                    // their properties.
                    await JsonSerializer.SerializeAsync(entry, content, content.GetType(), Json);
                }
            }
            result = new(true, null, path, now, new FileInfo(path).Length, entries.Keys.ToList());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            result = new(false, $"The support bundle could not be written: {exception.Message}", null, now, 0, []);
        }

        // Runs after either outcome, so a failed bundle is audited with its error message.
        await audit.RecordAsync(new AuditEventRequest(result.Succeeded ? "SupportBundleGenerated" : "SupportBundleFailed", "Support",
            result.Succeeded ? $"Support bundle {Path.GetFileName(result.BundlePath)} generated ({result.FileSizeBytes} bytes)." : result.ErrorMessage!,
            UserId: request.UserId, UserName: request.UserName));
        return result;
    }
}
