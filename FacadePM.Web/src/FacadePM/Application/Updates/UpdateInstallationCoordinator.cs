/*
 * Moves a verified, staged update installer through a stored sequence of steps: prepare,
 * pre-update SQLite backup, handoff contract, then application shutdown. PrepareAsync and
 * RunStepAsync both take one shared semaphore, open a fresh scope and DbContext, and save every
 * status change, so a later call sees where the last one stopped. RunStepAsync wraps the last
 * three steps: it checks the administrator, loads the transaction by id, requires one exact State,
 * runs the step body with the shared cancellation token, and turns exceptions into saved failure
 * fields and an audit entry. Because each step requires the State the previous one set, they must
 * run in the order Prepare, Backup, Handoff, Shutdown. Cancel cancels the token a running step
 * holds, so that step is recorded as Interrupted.
 */
using System.Security.Cryptography;
using System.Text.Json;
using FacadePM.Application.Admin;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace FacadePM.Application.Updates;

/// <summary>
/// The in-application part of an update installation (a singleton, one step at a time). Each step
/// re-checks its evidence, then advances State and LastSafeCompletedStep together; a failed step
/// records FailureCategory/Summary and leaves the state where it was, so it can be retried.
/// Nothing is executed, elevated, restarted or restored here.
/// </summary>
public sealed class UpdateInstallationCoordinator(
    IServiceScopeFactory scopeFactory,
    IHostApplicationLifetime lifetime,
    ILogger<UpdateInstallationCoordinator> logger) : IUpdateInstallationCoordinator
{
    /// <summary>
    /// Written both into the serialized handoff contract and onto the transaction row as
    /// HandoffContractSchemaVersion.
    /// </summary>
    public const string HandoffSchemaVersion = "facadepm-handoff/1";
    /// <summary>
    /// Saved on the transaction to label which verification the backup passed.
    /// </summary>
    private const string BackupVerificationVersion = "sqlite-integrity-check/1";
    /// <summary>
    /// States that count as done; queries use !Finished.Contains to find the single "active"
    /// transaction.
    /// </summary>
    private static readonly UpdateInstallationState[] Finished =
        [UpdateInstallationState.Completed, UpdateInstallationState.Failed, UpdateInstallationState.RecoveryRequired, UpdateInstallationState.Cancelled];
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same instance writes the
    /// contract and reads it back, so the round-trip check uses identical naming.
    /// </summary>
    private static readonly JsonSerializerOptions ContractJson = new(JsonSerializerOptions.Web) { WriteIndented = true };

    /// <summary>
    /// One permit: PrepareAsync and every RunStepAsync step wait here, so two steps never change
    /// transactions at the same time; the snapshot read does not wait.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Each step reads cancellation.Token when it starts, so Cancel affects only the step running
    /// at that moment.
    /// </summary>
    private CancellationTokenSource cancellation = new();

    /// <summary>
    /// Swaps in a fresh source first, then cancels the old one, so steps started after this call
    /// get an uncancelled token.
    /// </summary>
    public void Cancel() => Interlocked.Exchange(ref cancellation, new CancellationTokenSource()).Cancel();

    public async Task<UpdateInstallationSnapshot> GetSnapshotAsync(UpdateInstallationActor actor)
    {
        // A non-administrator gets an empty snapshot instead of a refusal message.
        if (!IsAdministrator(actor)) return new UpdateInstallationSnapshot(null, []);
        await using var scope = scopeFactory.CreateAsyncScope();
        await using var context = await CreateContextAsync(scope.ServiceProvider);
        // The 20 newest rows of any state; Id breaks ties between rows with the same CreatedAtUtc.
        var history = await context.UpdateInstallationTransactions.AsNoTracking()
            .OrderByDescending(row => row.CreatedAtUtc).ThenByDescending(row => row.Id).Take(20).ToListAsync();
        // The newest row not in Finished, or null when every transaction is finished.
        var active = await context.UpdateInstallationTransactions.AsNoTracking().Where(row => !Finished.Contains(row.State))
            .OrderByDescending(row => row.CreatedAtUtc).ThenByDescending(row => row.Id).FirstOrDefaultAsync();
        return new UpdateInstallationSnapshot(active, history);
    }

    /// <summary>
    /// Re-hashes the staged installer, then reuses the unfinished transaction of the same installer
    /// or creates one (cancelling an older unfinished one not yet handed off) → AwaitingBackup.
    /// </summary>
    public async Task<UpdateInstallationStepResult> PrepareAsync(UpdateInstallationPrepareRequest request)
    {
        var download = request.Download;
        if (!IsAdministrator(request.Actor)) return Refused();
        // Every field checked here is copied onto the new transaction, so none may be missing.
        if (!download.Succeeded || download.StagedFileName is null || download.Sha256 is null || download.SizeBytes is null
            || download.Version is null || download.ReleaseId is null || download.ManifestFingerprint is null)
            return new(false, "Only a verified, staged download can be prepared for installation.");
        // Skipped when no notification fingerprint is supplied; otherwise it must equal the
        // download's manifest fingerprint exactly.
        if (request.NotificationFingerprint is { } fingerprint && fingerprint != download.ManifestFingerprint)
            return new(false, "The staged download is not the release of the latest authenticated check. Check again and download it.");

        // Held from the re-hash until the new row is saved, so no step runs on a half-prepared
        // transaction.
        await gate.WaitAsync();
        try
        {
            await using var scope = scopeFactory.CreateAsyncScope();
            await using var context = await CreateContextAsync(scope.ServiceProvider);
            // Hashes the file as it is now on disk; the comparison is ordinal string equality, so
            // download.Sha256 must be in the same lowercase hex form to match.
            var (size, sha256) = await HashFileAsync(Path.Combine(request.StagingDirectory, download.StagedFileName), cancellation.Token);
            if (size != download.SizeBytes || sha256 != download.Sha256)
                return new(false, "The staged installer changed after it was verified. Download it again.");

            var now = DateTime.UtcNow;
            // Tracked query ordered by Id only, so changes to the found row are saved by
            // SaveChangesAsync below.
            var active = await context.UpdateInstallationTransactions.Where(row => !Finished.Contains(row.State))
                .OrderByDescending(row => row.Id).FirstOrDefaultAsync();
            // Same installer hash and target version: the existing transaction keeps its State and
            // only its re-verification stamps change, e.g. calling Prepare again after the backup
            // leaves it at BackupVerified.
            if (active is not null && active.InstallerSha256 == sha256 && active.TargetVersion == download.Version)
            {
                active.InstallerReverified = true;
                active.InstallerReverifiedAtUtc = active.UpdatedAtUtc = now;
                await context.SaveChangesAsync();
                return new(true, $"The staged installer was re-verified; update transaction {active.TransactionId} continues at {active.State}.");
            }
            // Compares the enum numerically, so every unfinished state at or after HandoffStarted
            // blocks a new transaction.
            if (active is not null && active.State >= UpdateInstallationState.HandoffStarted)
                return new(false, $"Update transaction {active.TransactionId} is already with the external installer ({active.State}).");
            // The older unfinished transaction is marked Cancelled here and saved in the same
            // SaveChangesAsync that inserts its replacement.
            if (active is not null)
            {
                active.State = UpdateInstallationState.Cancelled;
                active.FailureCategory = "Superseded";
                active.FailureSummary = $"Superseded by the verified download of {download.Version}.";
                active.UpdatedAtUtc = now;
            }

            // Channel and PublisherSubject fall back to empty strings; size and hash come from the
            // fresh re-hash, not from the download record.
            var transaction = new UpdateInstallationTransaction
            {
                InstalledVersion = request.InstalledVersion,
                TargetVersion = download.Version,
                Channel = download.Channel ?? string.Empty,
                ReleaseId = download.ReleaseId,
                TrustedReleaseFingerprint = download.ManifestFingerprint,
                InstallerFileName = download.StagedFileName,
                InstallerSizeBytes = size,
                InstallerSha256 = sha256,
                PublisherSubject = download.PublisherSubject ?? string.Empty,
                VerificationEvidenceSummary = $"Size and SHA-256 match the signed manifest; publisher code signature {download.PublisherTrustCategory} verified {download.VerificationUtc:u}; mode {request.SigningMode}.",
                InitiatingAdministratorUserId = request.Actor.UserId,
                InitiatingAdministratorUserName = request.Actor.UserName,
                InstallerReverified = true,
                InstallerReverifiedAtUtc = now,
                CreatedAtUtc = now
            };
            // Sets State, LastSafeCompletedStep and UpdatedAtUtc before the row is first saved.
            Advance(transaction, UpdateInstallationState.AwaitingBackup, "InstallerVerified");
            context.UpdateInstallationTransactions.Add(transaction);
            await context.SaveChangesAsync();
            await AuditAsync(scope.ServiceProvider, request.Actor, "UpdateInstallationPrepared", $"Update transaction {transaction.TransactionId} prepared for {transaction.TargetVersion}.");
            return new(true, $"Verified update {transaction.TargetVersion} prepared (transaction {transaction.TransactionId}). Next: create and verify the pre-update backup.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new(false, $"The staged installer could not be re-verified: {exception.Message}");
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>From AwaitingBackup: SQLite backup API copy, verified independently (integrity_check, migration) → BackupVerified.</summary>
    public Task<UpdateInstallationStepResult> CreateAndVerifyBackupAsync(UpdateInstallationBackupRequest request) =>
        RunStepAsync(request.Actor, request.TransactionId, "Backup", UpdateInstallationState.AwaitingBackup,
            (transaction, status) => transaction.BackupStatus = status,
            async (context, transaction, services, token) =>
            {
                // A new operation id and InProgress status are saved before any file work, so an
                // interrupted backup still shows that it started.
                transaction.BackupOperationId = Guid.NewGuid().ToString("D");
                transaction.BackupOperationStartedAtUtc = transaction.UpdatedAtUtc = DateTime.UtcNow;
                transaction.BackupStatus = "InProgress";
                await context.SaveChangesAsync(token);

                // Throwing InvalidDataException makes RunStepAsync record the failure as
                // VerificationFailed.
                var connectionString = context.Database.GetConnectionString()
                    ?? throw new InvalidDataException("Pre-update backups need the local SQLite database.");
                // A relative DataSource resolves against the current directory.
                var sourcePath = Path.GetFullPath(new SqliteConnectionStringBuilder(connectionString).DataSource);
                var settings = await services.GetRequiredService<ApplicationSettingsService>().GetSnapshotAsync(token);
                // The backup folder is relative to the database's directory unless the setting is
                // absolute, which Path.Combine returns unchanged; e.g. database /data/app.db with
                // an empty setting gives /data/Backups.
                var folder = Path.Combine(Path.GetDirectoryName(sourcePath)!, string.IsNullOrWhiteSpace(settings.BackupFolderPath) ? "Backups" : settings.BackupFolderPath);
                Directory.CreateDirectory(folder);
                var created = DateTime.UtcNow;
                // Timestamp in UTC plus the first 8 characters of TransactionId; the range
                // requires the id to have at least 8 characters.
                var fileName = $"facadepm-preupdate-{created:yyyyMMdd-HHmmss}-{transaction.TransactionId[..8]}.db";
                var path = Path.Combine(folder, fileName);
                try
                {
                    // Pooling is off for the copy so no pooled connection keeps the file open for
                    // the read-only check, the hash or the cleanup delete.
                    await using (var source = new SqliteConnection(connectionString))
                    await using (var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString()))
                    {
                        await source.OpenAsync(token);
                        await target.OpenAsync(token);
                        // The SQLite online backup API copies a consistent snapshot of the live
                        // database into the new file.
                        source.BackupDatabase(target);
                    }
                    // The newest migration applied to the live database, compared below with the
                    // copy's own history table.
                    var latestMigration = (await context.Database.GetAppliedMigrationsAsync(token)).LastOrDefault();
                    // A separate read-only connection checks the copy itself, not the connection
                    // that wrote it.
                    await using (var check = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
                    {
                        await check.OpenAsync(token);
                        await using var command = check.CreateCommand();
                        command.CommandText = "PRAGMA integrity_check";
                        // integrity_check returns the single row "ok" when it finds no problems;
                        // otherwise the first reported problem is taken.
                        var integrity = Convert.ToString(await command.ExecuteScalarAsync(token));
                        // EF migration ids begin with a timestamp, so descending order gives the
                        // newest.
                        command.CommandText = "SELECT MigrationId FROM __EFMigrationsHistory ORDER BY MigrationId DESC LIMIT 1";
                        var backupMigration = Convert.ToString(await command.ExecuteScalarAsync(token));
                        // Either mismatch throws, which deletes the copy below and sets
                        // BackupStatus to Failed in RunStepAsync.
                        if (integrity != "ok" || backupMigration != latestMigration)
                            throw new InvalidDataException($"The backup did not verify (integrity_check: {integrity}; migration: {backupMigration}).");
                    }

                    // Size and hash are stored so the handoff step can re-check the copy has not
                    // changed.
                    var (size, sha256) = await HashFileAsync(path, token);
                    var record = new DatabaseBackupRecord
                    {
                        BackupKind = "PreUpdate", BackupFilePath = path, SourceDatabasePath = sourcePath, FileSizeBytes = size,
                        LatestMigration = latestMigration, AppVersion = transaction.InstalledVersion, Status = "Verified",
                        CreatedByUserId = request.Actor.UserId, CreatedByUserName = request.Actor.UserName, CreatedAtUtc = created,
                        Notes = $"Pre-update backup for update transaction {transaction.TransactionId} ({transaction.TargetVersion})."
                    };
                    context.DatabaseBackupRecords.Add(record);
                    // The record is saved before its Id is copied onto the transaction as
                    // BackupRecordId.
                    await context.SaveChangesAsync(token);
                    transaction.BackupFileName = fileName;
                    transaction.BackupSizeBytes = size;
                    transaction.BackupSha256 = sha256;
                    transaction.BackupCreatedAtUtc = created;
                    transaction.BackupVerifiedAtUtc = DateTime.UtcNow;
                    transaction.BackupVerificationVersion = BackupVerificationVersion;
                    transaction.BackupRetentionCategory = "PreUpdate";
                    transaction.BackupSourceProvider = "Sqlite";
                    transaction.BackupSourceIdentity = Path.GetFileName(sourcePath);
                    transaction.BackupRecordId = record.Id;
                    transaction.BackupStatus = "Verified";
                    // The transaction's new fields are saved by RunStepAsync after this body
                    // returns.
                    Advance(transaction, UpdateInstallationState.BackupVerified, "BackupVerified");
                    return $"Pre-update backup {fileName} created with the SQLite backup API and verified (integrity_check ok).";
                }
                catch
                {
                    // Any failure, cancellation included, removes the copy before rethrowing;
                    // File.Delete does nothing when the file was never created.
                    File.Delete(path);
                    throw;
                }
            });

    /// <summary>From BackupVerified: re-hash installer and backup, write and read back the contract → ReadyForHandoff.</summary>
    public Task<UpdateInstallationStepResult> PrepareHandoffAsync(UpdateInstallationHandoffRequest request) =>
        RunStepAsync(request.Actor, request.TransactionId, "Handoff", UpdateInstallationState.BackupVerified,
            (transaction, status) => transaction.HandoffStatus = status,
            async (context, transaction, services, token) =>
            {
                // As in the backup step, the InProgress marker is saved before any verification
                // starts.
                transaction.HandoffOperationId = Guid.NewGuid().ToString("D");
                transaction.HandoffOperationStartedAtUtc = transaction.UpdatedAtUtc = DateTime.UtcNow;
                transaction.HandoffStatus = "InProgress";
                await context.SaveChangesAsync(token);

                // The installer is looked up in the current staging directory setting, under the
                // name saved at prepare time.
                var staging = (await services.GetRequiredService<ApplicationSettingsService>().GetSnapshotAsync(token)).UpdateStagingDirectory;
                var installer = await HashFileAsync(Path.Combine(staging, transaction.InstallerFileName), token);
                // Tuple equality compares both size and hash against the values saved at prepare
                // time.
                if (installer != (transaction.InstallerSizeBytes, transaction.InstallerSha256))
                    throw new InvalidDataException("The staged installer no longer matches its verified size and SHA-256.");
                transaction.InstallerReverified = true;
                transaction.InstallerReverifiedAtUtc = DateTime.UtcNow;
                // The backup is re-hashed at the path stored in its backup record.
                var record = await context.DatabaseBackupRecords.AsNoTracking().FirstOrDefaultAsync(row => row.Id == transaction.BackupRecordId, token)
                    ?? throw new InvalidDataException("The pre-update backup record is missing.");
                // The null-forgiving operators rely on the backup step having filled these fields
                // before State reached BackupVerified.
                if (await HashFileAsync(record.BackupFilePath, token) != (transaction.BackupSizeBytes!.Value, transaction.BackupSha256!))
                    throw new InvalidDataException("The pre-update backup no longer matches its verified size and SHA-256.");

                // The contract carries the name, size and SHA-256 of both the installer and the
                // backup.
                var contract = new UpdateHandoffContract(HandoffSchemaVersion, transaction.TransactionId, transaction.ReleaseId,
                    transaction.InstalledVersion, transaction.TargetVersion, transaction.Channel, transaction.TrustedReleaseFingerprint,
                    transaction.PublisherSubject,
                    new UpdateHandoffFile(transaction.InstallerFileName, transaction.InstallerSizeBytes, transaction.InstallerSha256),
                    new UpdateHandoffFile(transaction.BackupFileName!, transaction.BackupSizeBytes.Value, transaction.BackupSha256!),
                    DateTime.UtcNow);
                // One contract name per transaction, so re-running this step replaces the earlier
                // file.
                var fileName = $"facadepm-handoff-{transaction.TransactionId}.json";
                var path = Path.Combine(staging, fileName);
                var bytes = JsonSerializer.SerializeToUtf8Bytes(contract, ContractJson);
                // Writing to a .tmp file and then moving it means the final name never holds a
                // partly written contract.
                await File.WriteAllBytesAsync(path + ".tmp", bytes, token);
                File.Move(path + ".tmp", path, overwrite: true);

                // Both the raw bytes and the deserialized contract must match what was written.
                var written = await File.ReadAllBytesAsync(path, token);
                if (!written.AsSpan().SequenceEqual(bytes) || JsonSerializer.Deserialize<UpdateHandoffContract>(written, ContractJson) != contract)
                    throw new InvalidDataException("The handoff contract did not read back as written.");
                transaction.HandoffContractFileName = fileName;
                transaction.HandoffContractSizeBytes = written.Length;
                // The hash covers the exact bytes read back from disk.
                transaction.HandoffContractSha256 = Convert.ToHexStringLower(SHA256.HashData(written));
                // Taken from the contract so the row and the file show the same creation time.
                transaction.HandoffContractCreatedAtUtc = contract.CreatedAtUtc;
                transaction.HandoffContractVerifiedAtUtc = DateTime.UtcNow;
                transaction.HandoffContractSchemaVersion = HandoffSchemaVersion;
                transaction.HandoffStatus = "ContractVerified";
                Advance(transaction, UpdateInstallationState.ReadyForHandoff, "HandoffContractVerified");
                return $"Installer and backup re-verified; handoff contract {fileName} written and verified. Ready for the external updater.";
            });

    /// <summary>From ReadyForHandoff with ShutdownStatus NotStarted, Failed or Interrupted: records the request, then StopApplication.</summary>
    public Task<UpdateInstallationStepResult> RequestShutdownAsync(UpdateInstallationShutdownRequest request) =>
        RunStepAsync(request.Actor, request.TransactionId, "Shutdown", UpdateInstallationState.ReadyForHandoff,
            (transaction, status) => transaction.ShutdownStatus = status,
            async (context, transaction, _, token) =>
            {
                // Only these statuses allow a new request; otherwise null makes RunStepAsync
                // refuse without saving, e.g. a second call after Accepted.
                if (transaction.ShutdownStatus is not ("NotStarted" or "Failed" or "Interrupted"))
                    return null;
                transaction.ShutdownOperationId = Guid.NewGuid().ToString("D");
                transaction.ShutdownOperationStartedAtUtc = transaction.ShutdownRequestedAtUtc = transaction.UpdatedAtUtc = DateTime.UtcNow;
                transaction.ShutdownStatus = "Requested";
                transaction.ShutdownFailureCategory = transaction.ShutdownFailureSummary = null;
                // Requested is saved before StopApplication so the row shows the request even if
                // the process stops right after.
                await context.SaveChangesAsync(token);
                try
                {
                    lifetime.StopApplication();
                }
                catch (Exception exception)
                {
                    transaction.ShutdownStatus = "Failed";
                    transaction.ShutdownFailureCategory = "StopRequestFailed";
                    transaction.ShutdownFailureSummary = Truncate(exception.Message);
                    throw new InvalidDataException("The application did not accept the shutdown request.", exception);
                }
                // State stays ReadyForHandoff; only the shutdown fields show that the stop was
                // accepted.
                transaction.ShutdownBoundaryAcceptedAtUtc = DateTime.UtcNow;
                transaction.ShutdownStatus = "Accepted";
                return "Clean application shutdown requested. The external updater takes over from here; the installer was not executed by FacadePM.";
            });

    /// <summary>
    /// Loads the transaction, refuses it unless it is in <paramref name="required"/>, runs the step
    /// and saves. The step returns null to refuse; a thrown exception is recorded as the failure.
    /// </summary>
    private async Task<UpdateInstallationStepResult> RunStepAsync(
        UpdateInstallationActor actor,
        string transactionId,
        string step,
        UpdateInstallationState required,
        Action<UpdateInstallationTransaction, string> setStatus,
        Func<FacadePmDbContext, UpdateInstallationTransaction, IServiceProvider, CancellationToken, Task<string?>> body)
    {
        // The administrator check happens before waiting on the gate.
        if (!IsAdministrator(actor)) return Refused();
        await gate.WaitAsync();
        try
        {
            await using var scope = scopeFactory.CreateAsyncScope();
            await using var context = await CreateContextAsync(scope.ServiceProvider);
            var transaction = await context.UpdateInstallationTransactions.FirstOrDefaultAsync(row => row.TransactionId == transactionId);
            if (transaction is null) return new(false, "The update transaction was not found.");
            // Built before the state check so it can also be returned when the body refuses by
            // returning null.
            var refusal = $"{step} step refused: transaction {transaction.TransactionId} is {transaction.State} (shutdown {transaction.ShutdownStatus}); this step needs {required}.";
            if (transaction.State != required) return new(false, refusal);

            string? message;
            try
            {
                // The token is read here, so a Cancel that arrives during the body interrupts it.
                message = await body(context, transaction, scope.ServiceProvider, cancellation.Token);
                // Returns without saving, so anything the body changed before returning null is
                // dropped.
                if (message is null) return new(false, refusal);
                // A successful retry clears the failure left by an earlier attempt.
                transaction.FailureCategory = transaction.FailureSummary = null;
            }
            catch (Exception exception)
            {
                logger.LogWarning(exception, "Update installation step {Step} failed.", step);
                // OperationCanceledException, TaskCanceledException included, is treated as an
                // interruption rather than a failure.
                var interrupted = exception is OperationCanceledException;
                setStatus(transaction, interrupted ? "Interrupted" : "Failed");
                // Failure categories: Interrupted for cancellation, VerificationFailed for
                // InvalidDataException, StepFailed for anything else; State itself is left
                // unchanged so the step can be retried.
                transaction.FailureCategory = interrupted ? "Interrupted" : exception is InvalidDataException ? "VerificationFailed" : "StepFailed";
                transaction.FailureSummary = Truncate(interrupted ? $"The {step} step was interrupted by application shutdown." : exception.Message);
                message = null;
            }
            transaction.UpdatedAtUtc = DateTime.UtcNow;
            // Saved with CancellationToken.None so the outcome is stored even when the step's own
            // token was cancelled.
            await context.SaveChangesAsync(CancellationToken.None);
            var succeeded = message is not null;
            // On failure the message is built from the FailureSummary just saved.
            message ??= $"The {step} step failed safely: {transaction.FailureSummary} No installer or later step was started.";
            // Event types follow the form UpdateInstallation{step}Completed or Failed, e.g.
            // UpdateInstallationBackupFailed.
            await AuditAsync(scope.ServiceProvider, actor, $"UpdateInstallation{step}{(succeeded ? "Completed" : "Failed")}", $"Transaction {transaction.TransactionId}: {message}");
            return new(succeeded, message);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Sets State, LastSafeCompletedStep and UpdatedAtUtc together; the caller saves.
    /// </summary>
    private static void Advance(UpdateInstallationTransaction transaction, UpdateInstallationState state, string step)
    {
        transaction.State = state;
        transaction.LastSafeCompletedStep = step;
        transaction.UpdatedAtUtc = DateTime.UtcNow;
    }

    private static bool IsAdministrator(UpdateInstallationActor actor) => actor.IsAuthenticated && actor.IsAdministrator;

    private static UpdateInstallationStepResult Refused() => new(false, "Only a signed-in administrator can run update installation steps.");

    /// <summary>
    /// Keeps at most the first 500 characters, e.g. a 600-character message is cut to 500.
    /// </summary>
    private static string Truncate(string value) => value.Length <= 500 ? value : value[..500];

    /// <summary>
    /// Each caller gets a new context from the factory and disposes it with await using.
    /// </summary>
    private static async Task<FacadePmDbContext> CreateContextAsync(IServiceProvider services) =>
        await services.GetRequiredService<IDbContextFactory<FacadePmDbContext>>().CreateDbContextAsync();

    /// <summary>
    /// Reads the whole file and returns its length and a 64-character lowercase hex SHA-256.
    /// </summary>
    private static async Task<(long Size, string Sha256)> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return (stream.Length, Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken)));
    }

    /// <summary>
    /// Writes an audit event in the Updates category, tagged with the acting user's id and name.
    /// </summary>
    private static Task AuditAsync(IServiceProvider services, UpdateInstallationActor actor, string eventType, string summary) =>
        services.GetRequiredService<ApplicationAuditService>().RecordAsync(
            new AuditEventRequest(eventType, "Updates", summary, UserId: actor.UserId, UserName: actor.UserName));
}
