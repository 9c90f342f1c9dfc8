/*
 * Backs up a SQLite database into the folder named by the settings, validates backup files, and
 * prepares a restore, and each of these writes a database record or an audit event.
 * CreateBackupAsync copies the live database with SQLite's backup API and saves a
 * DatabaseBackupRecord whether the copy worked or not. After a success, PruneAsync trims older
 * backups of the same kind. CheckBackupAsync is shared by validation and restore preparation.
 * PrepareAsync runs it before it may call CreateBackupAsync for a "PreRestore" safety copy.
 * Non-SQLite providers are refused at the start of each public path that touches files.
 */
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Admin;

/// <summary>
/// BackupKind is put, lower-cased, into the file name, and it groups backups for pruning.
/// PrepareAsync uses "PreRestore".
/// </summary>
public sealed record BackupRequest(int? UserId, string? UserName, string BackupKind);

/// <summary>
/// On failure the path is null and the size is 0, but BackupRecordId is still set, because the
/// failed attempt is saved as a record too.
/// </summary>
public sealed record BackupResult(bool Succeeded, string? ErrorMessage, string? BackupFilePath, long FileSizeBytes, int? BackupRecordId = null);

/// <summary>
/// When the file cannot be read as SQLite, MissingExpectedTables holds every expected table and
/// IntegrityCheckResult is null.
/// </summary>
public sealed record BackupValidationResult(bool Succeeded, string? ErrorMessage, string? IntegrityCheckResult, IEnumerable<string> ExpectedTablesFound, IReadOnlyCollection<string> MissingExpectedTables);

public sealed record RestorePreparationRequest(string BackupFilePath, bool Confirmed, int? UserId, string? UserName);

public sealed record RestorePreparationResult(bool Succeeded, string? ErrorMessage, string? PreRestoreBackupPath, IEnumerable<string> RestoreInstructions);

/// <summary>
/// SQLite backups through the online backup API into the BackupFolderPath setting, each with a
/// DatabaseBackupRecord and pruning of the same kind down to BackupRetentionCount; validation of a
/// backup file; and restore preparation, which never replaces the live file. Every action is
/// audited.
/// </summary>
public sealed class DatabaseBackupService(IDbContextFactory<FacadePmDbContext> contextFactory, DatabaseProfile profile, ApplicationSettingsService settings, ApplicationAuditService audit)
{
    /// <summary>
    /// Returns before any record is written or audit entry made when the provider is not SQLite.
    /// </summary>
    public async Task<BackupResult> CreateBackupAsync(BackupRequest request)
    {
        if (!profile.IsSqlite)
            return new(false, $"Local file backup is disabled for {profile.ProviderName}; use the database server's backup.", null, 0);

        var snapshot = await settings.GetSnapshotAsync();
        await using var context = await contextFactory.CreateDbContextAsync();
        // One timestamp serves both CreatedAtUtc and the file name. The name ends in milliseconds,
        // so it reads like "facadepm-prerestore-<date>-<time>-<ms>.db". Two backups of the same
        // kind then only share a name if they start in the same millisecond.
        var now = DateTime.UtcNow;
        var record = new DatabaseBackupRecord
        {
            BackupKind = request.BackupKind,
            SourceDatabasePath = DatabaseMaintenanceService.LiveDatabasePath(context),
            LatestMigration = (await context.Database.GetAppliedMigrationsAsync()).LastOrDefault(),
            AppVersion = DatabaseProfile.ApplicationVersion,
            CreatedByUserId = request.UserId,
            CreatedByUserName = request.UserName,
            CreatedAtUtc = now
        };
        // Only the listed exception types become a Failed record. Any other exception leaves the
        // method without a record or an audit entry.
        try
        {
            Directory.CreateDirectory(snapshot.BackupFolderPath);
            record.BackupFilePath = Path.Combine(Path.GetFullPath(snapshot.BackupFolderPath),
                $"facadepm-{request.BackupKind.ToLowerInvariant()}-{now:yyyyMMdd-HHmmss-fff}.db");
            // Both connections are disposed at the end of this block, before the file size is read
            // and before any later delete. The target is built with pooling off, so the backup
            // file is not held open by a pooled connection.
            await using (var source = new SqliteConnection(context.Database.GetConnectionString()))
            await using (var target = new SqliteConnection(FileConnection(record.BackupFilePath, SqliteOpenMode.ReadWriteCreate)))
            {
                await source.OpenAsync();
                await target.OpenAsync();
                // SQLite's online backup copies the whole database, page by page, from the open
                // live connection into the target file.
                source.BackupDatabase(target);
            }
            record.FileSizeBytes = new FileInfo(record.BackupFilePath).Length;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SqliteException or ArgumentException or NotSupportedException)
        {
            // A partial file is removed so a failed attempt leaves nothing in the folder.
            // BackupFilePath is still null if the failure came before the name was built.
            if (File.Exists(record.BackupFilePath))
                File.Delete(record.BackupFilePath);
            record.Status = "Failed";
            record.Notes = exception.Message;
        }

        // The record is saved before pruning, so the new backup is among the candidates and counts
        // toward the retention number.
        context.DatabaseBackupRecords.Add(record);
        await context.SaveChangesAsync();
        // Success is read back from Status rather than from a local flag. Only the catch block
        // above changes Status.
        var succeeded = record.Status == "Succeeded";
        if (succeeded)
            await PruneAsync(context, record, snapshot.BackupRetentionCount);
        await audit.RecordAsync(new AuditEventRequest(succeeded ? "BackupCreated" : "BackupFailed", "Maintenance",
            succeeded ? $"{record.BackupKind} backup created: {Path.GetFileName(record.BackupFilePath)}." : $"{record.BackupKind} backup failed: {record.Notes}",
            record.Id, UserId: request.UserId, UserName: request.UserName));
        return succeeded
            ? new(true, null, record.BackupFilePath, record.FileSizeBytes, record.Id)
            : new(false, $"The backup failed: {record.Notes}", null, 0, record.Id);
    }

    /// <summary>
    /// Opens the file read-only: PRAGMA integrity_check must give "ok" and every table of the
    /// current model (and the migrations history) must exist.
    /// </summary>
    public async Task<BackupValidationResult> ValidateBackupAsync(string backupFilePath, int? actorId, string? actorName)
    {
        var result = await CheckBackupAsync(backupFilePath);
        // The audit text carries the error message when there is one, otherwise the integrity
        // result, which is "ok" for a good file.
        await audit.RecordAsync(new AuditEventRequest(result.Succeeded ? "BackupValidated" : "BackupValidationFailed", "Maintenance",
            $"Backup {Path.GetFileName(backupFilePath)} validation {(result.Succeeded ? "passed" : "failed")}: {result.ErrorMessage ?? result.IntegrityCheckResult}",
            UserId: actorId, UserName: actorName));
        return result;
    }

    /// <summary>
    /// Refused unless confirmed and the backup validates. Takes a "PreRestore" safety backup when
    /// RequirePreRestoreBackup is on, then returns the steps; the live file is never replaced here.
    /// </summary>
    public async Task<RestorePreparationResult> PrepareRestoreAsync(RestorePreparationRequest request)
    {
        var result = await PrepareAsync(request);
        await audit.RecordAsync(new AuditEventRequest(result.Succeeded ? "RestorePrepared" : "RestorePreparationRefused", "Maintenance",
            result.Succeeded ? $"Restore prepared from {Path.GetFileName(request.BackupFilePath)}; the live database was not changed." : $"Restore preparation refused: {result.ErrorMessage}",
            UserId: request.UserId, UserName: request.UserName));
        return result;
    }

    /// <summary>
    /// The checks run in order: provider, confirmation, file validation. Only after all three pass
    /// is a safety backup taken, so a refused request never creates one.
    /// </summary>
    private async Task<RestorePreparationResult> PrepareAsync(RestorePreparationRequest request)
    {
        if (!profile.IsSqlite)
            return new(false, $"Restore preparation is disabled for {profile.ProviderName}; restore through the database server.", null, []);
        if (!request.Confirmed)
            return new(false, "Confirm that a restore can replace customer data and needs the app stopped before preparing it.", null, []);
        var validation = await CheckBackupAsync(request.BackupFilePath);
        if (!validation.Succeeded)
            return new(false, validation.ErrorMessage, null, []);

        string? safetyBackup = null;
        if ((await settings.GetSnapshotAsync()).RequirePreRestoreBackup)
        {
            // Going through CreateBackupAsync means the safety copy gets its own record and audit
            // event. It is also pruned with other "PreRestore" backups.
            var backup = await CreateBackupAsync(new BackupRequest(request.UserId, request.UserName, "PreRestore"));
            if (!backup.Succeeded)
                return new(false, $"The pre-restore safety backup failed, so the restore was not prepared. {backup.ErrorMessage}", null, []);
            safetyBackup = backup.BackupFilePath;
        }

        await using var context = await contextFactory.CreateDbContextAsync();
        var live = DatabaseMaintenanceService.LiveDatabasePath(context);
        var source = Path.GetFullPath(request.BackupFilePath);
        // The -wal and -shm step removes SQLite's write-ahead log files left by the old database.
        // Leaving them could combine them with the copied-in file.
        return new(true, null, safetyBackup,
        [
            "Stop FacadePM (close the launcher or stop the service) so the database file is no longer in use.",
            safetyBackup is null ? "No safety backup was required; create one first if the current data may be needed." : $"Keep the safety backup {safetyBackup} until the restore is confirmed.",
            $"Replace {live} with a copy of {source}.",
            $"Delete {live}-wal and {live}-shm if they exist beside it.",
            "Start FacadePM and run the integrity check on this page."
        ]);
    }

    private async Task<BackupValidationResult> CheckBackupAsync(string backupFilePath)
    {
        // A blank path or a missing file fails here, before any database context or connection is
        // opened.
        if (string.IsNullOrWhiteSpace(backupFilePath) || !File.Exists(backupFilePath))
            return new(false, "The backup file was not found.", null, [], []);

        await using var context = await contextFactory.CreateDbContextAsync();
        // Entity types mapped to no table give a null name and are dropped by OfType<string>().
        // The EF migrations history table is added, and the list is de-duplicated and sorted.
        var expected = context.Model.GetEntityTypes().Select(type => type.GetTableName()).OfType<string>()
            .Append("__EFMigrationsHistory").Distinct().Order().ToList();
        try
        {
            // Read-only mode keeps the check from changing the backup. IntegrityCheckAsync opens
            // the connection, and the table query below reuses it.
            await using var connection = new SqliteConnection(FileConnection(backupFilePath, SqliteOpenMode.ReadOnly));
            var integrity = await DatabaseMaintenanceService.IntegrityCheckAsync(connection);
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table';";
            var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using (var reader = await command.ExecuteReaderAsync())
                while (await reader.ReadAsync())
                    tables.Add(reader.GetString(0));
            var missing = expected.Where(table => !tables.Contains(table)).ToList();
            // A failed integrity check takes precedence in the message. If the check returned "ok"
            // but two tables are absent, the message is "The backup lacks 2 expected table(s)."
            var error = integrity != "ok" ? $"The integrity check failed: {integrity}"
                : missing.Count > 0 ? $"The backup lacks {missing.Count} expected table(s)." : null;
            return new(error is null, error, integrity, expected.Where(tables.Contains).ToList(), missing);
        }
        catch (SqliteException exception)
        {
            return new(false, $"The file could not be read as a SQLite database: {exception.Message}", null, [], expected);
        }
    }

    /// <summary>Deletes successful backups of the same kind in the folder beyond the newest <paramref name="keep"/>.</summary>
    private static async Task PruneAsync(FacadePmDbContext context, DatabaseBackupRecord latest, int keep)
    {
        // BackupFilePath was stored as a full path, so the folder strings compare equal only for
        // backups made into the same folder.
        var folder = Path.GetDirectoryName(latest.BackupFilePath)!;
        var candidates = await context.DatabaseBackupRecords
            .Where(record => record.BackupKind == latest.BackupKind && record.Status == "Succeeded")
            .OrderByDescending(record => record.CreatedAtUtc).ThenByDescending(record => record.Id)
            .ToListAsync();
        // The list is newest first, with Id breaking ties on equal times. With keep 5 and seven
        // matching backups in this folder, the two oldest are deleted and marked Pruned. A keep of
        // 0 or less matches every one, the new backup included.
        foreach (var record in candidates.Where(record => Path.GetDirectoryName(record.BackupFilePath) == folder).Skip(keep))
        {
            File.Delete(record.BackupFilePath);
            record.Status = "Pruned";
            record.Notes = $"Removed by retention (keep {keep}).";
        }
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Builds a connection string for one file with pooling off, so closing the connection releases
    /// the file.
    /// </summary>
    private static string FileConnection(string path, SqliteOpenMode mode) =>
        new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false }.ToString();
}
