using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Admin;

public sealed record DatabaseStatusReport(
    string ProviderName,
    string ConnectionStringName,
    bool DatabaseExists,
    long FileSizeBytes,
    bool BackupFolderExists,
    string? LatestMigration,
    string SafeConnectionSummary,
    bool SupportsLocalFileBackup,
    string? DatabasePath,
    string BackupFolderPath,
    string ProviderBackupNotice,
    IReadOnlyList<DatabaseBackupRecord> RecentBackups);

public sealed record IntegrityCheckResult(bool Succeeded, string Result);

/// <summary>Status of the live database and its SQLite integrity check (audited).</summary>
public sealed class DatabaseMaintenanceService(IDbContextFactory<FacadePmDbContext> contextFactory, DatabaseProfile profile, ApplicationSettingsService settings, ApplicationAuditService audit)
{
    public async Task<DatabaseStatusReport> GetStatusAsync()
    {
        await using var context = await contextFactory.CreateDbContextAsync();
        var backupFolder = (await settings.GetSnapshotAsync()).BackupFolderPath;
        // There is a file path only for SQLite. For other providers, the existence, size and
        // migration fields stay empty or zero.
        var databasePath = profile.IsSqlite ? LiveDatabasePath(context) : null;
        var exists = databasePath is not null && File.Exists(databasePath);
        return new DatabaseStatusReport(
            profile.ProviderName,
            profile.ConnectionStringName,
            exists,
            exists ? new FileInfo(databasePath!).Length : 0,
            Directory.Exists(backupFolder),
            exists ? (await context.Database.GetAppliedMigrationsAsync()).LastOrDefault() : null,
            DatabaseProfile.SafeConnectionSummary(context.Database.GetConnectionString()),
            profile.IsSqlite,
            databasePath,
            backupFolder,
            profile.IsSqlite
                ? "SQLite online backup into the local backup folder. A restore is prepared here and finished by swapping the file while the app is stopped."
                : $"{profile.ProviderName} databases are backed up and restored with the database server's own tools; local file backup is disabled.",
            await context.DatabaseBackupRecords.AsNoTracking().OrderByDescending(record => record.CreatedAtUtc).ThenByDescending(record => record.Id).Take(20).ToListAsync());
    }

    /// <summary>Runs PRAGMA integrity_check on the live SQLite database; "ok" means it passed.</summary>
    public async Task<IntegrityCheckResult> RunIntegrityCheckAsync(int? actorId, string? actorName)
    {
        IntegrityCheckResult result;
        if (!profile.IsSqlite)
            result = new(false, $"The integrity check runs on SQLite only; use the {profile.ProviderName} server's own tools.");
        else
        {
            await using var context = await contextFactory.CreateDbContextAsync();
            // A separate connection on the live connection string. IntegrityCheckAsync opens it,
            // and the using disposes it.
            await using var connection = new SqliteConnection(context.Database.GetConnectionString());
            var outcome = await IntegrityCheckAsync(connection);
            result = new(outcome == "ok", outcome);
        }
        await audit.RecordAsync(new AuditEventRequest(result.Succeeded ? "IntegrityCheckPassed" : "IntegrityCheckFailed", "Maintenance",
            $"Database integrity check: {result.Result}", UserId: actorId, UserName: actorName));
        return result;
    }

    /// <summary>Opens the connection if needed and returns the check's rows joined by "; ".</summary>
    internal static async Task<string> IntegrityCheckAsync(SqliteConnection connection)
    {
        // A connection that is already open is used as is and left open. The caller owns its
        // disposal.
        if (connection.State != System.Data.ConnectionState.Open)
            await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check;";
        var rows = new List<string>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            rows.Add(reader.GetString(0));
        // A healthy database yields the single row "ok". Problems yield one row each, so two
        // problems come back as "first; second".
        return string.Join("; ", rows);
    }

    /// <summary>
    /// A relative Data Source is resolved against the process's current directory. For example,
    /// "Data Source=facadepm.db" becomes the full path of that file in the working directory.
    /// </summary>
    internal static string LiveDatabasePath(FacadePmDbContext context) =>
        Path.GetFullPath(new SqliteConnectionStringBuilder(context.Database.GetConnectionString()).DataSource);
}
