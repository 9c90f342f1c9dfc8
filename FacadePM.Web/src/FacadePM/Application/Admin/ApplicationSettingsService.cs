/*
 * Keeps settings as text rows keyed by name and turns them into a typed
 * ApplicationSettingsSnapshot. EnsureDefaultsAsync seeds only the keys that are absent, computing
 * the backup folder from the database location. GetSnapshotAsync falls back to the same defaults
 * for keys that are still absent and for stored values that do not parse. UpdateAsync checks and
 * normalises every value before opening a context, writes only rows whose text changed, and then
 * records one audit entry. IntRanges and BoolKeys decide which keys are checked on save and how
 * they are parsed on read; other keys are stored as given.
 */
using System.Globalization;
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Admin;

/// <summary>One setting to store: the key and its text value ("" allowed).</summary>
public sealed record ApplicationSettingUpdate(string Key, string Value);

/// <summary>
/// The key/value settings in ApplicationSettings. Booleans are stored as "true"/"false"; integers
/// are clamped to their ranges on save; RestoreMode is read-only. Every save is audited.
/// </summary>
public sealed class ApplicationSettingsService(IDbContextFactory<FacadePmDbContext> contextFactory, ApplicationAuditService audit)
{
    /// <summary>
    /// Ranges are inclusive and applied both on save and on read, so a stored SessionTimeoutMinutes
    /// of 2000 reads as 1440 and saves as 1440.
    /// </summary>
    private static readonly Dictionary<string, (int Min, int Max)> IntRanges = new(StringComparer.Ordinal)
    {
        ["MinimumPasswordLength"] = (6, 128),
        ["SessionTimeoutMinutes"] = (5, 1440),
        ["BackupRetentionCount"] = (1, 500),
        ["UpdateCheckIntervalHours"] = (1, 720)
    };

    /// <summary>
    /// Values for these keys must parse as booleans on save; on read, an unparseable stored value
    /// falls back to its default.
    /// </summary>
    private static readonly HashSet<string> BoolKeys = new(StringComparer.Ordinal)
    {
        "RequireDefaultAdminPasswordChange", "AllowDevelopmentAdminSeed", "RequirePreRestoreBackup"
    };

    /// <summary>
    /// Updates naming this key are dropped before normalising, but EnsureDefaultsAsync still seeds
    /// its default.
    /// </summary>
    private const string ReadOnlyKey = "RestoreMode";

    /// <summary>The default of each key. BackupFolderPath has none here: it lies beside the database.</summary>
    private static readonly Dictionary<string, string> Defaults = new(StringComparer.Ordinal)
    {
        ["CompanyName"] = "Facade Contractor",
        ["ApplicationDisplayName"] = "FacadePM",
        ["SupportContactName"] = string.Empty,
        ["SupportContactEmail"] = string.Empty,
        ["LocalInstallModeNotice"] = "Local installation: data is stored in a SQLite database on this computer.",
        ["RequireDefaultAdminPasswordChange"] = "true",
        ["MinimumPasswordLength"] = "10",
        ["SessionTimeoutMinutes"] = "480",
        ["AllowDevelopmentAdminSeed"] = "true",
        ["BackupFolderPath"] = string.Empty,
        ["BackupRetentionCount"] = "20",
        ["RequirePreRestoreBackup"] = "true",
        ["RestoreMode"] = "PrepareOnly",
        ["UpdateManifestUri"] = string.Empty,
        ["UpdateSignatureUri"] = string.Empty,
        ["UpdateTrustConfigPath"] = string.Empty,
        ["UpdateChannel"] = "Stable",
        ["UpdateSigningMode"] = "SignedProduction",
        ["UpdateMode"] = "NotifyOnly",
        ["UpdateCheckIntervalHours"] = "24",
        ["UpdateStagingDirectory"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FacadePM", "Updates"),
        ["UpdateLastAttemptUtc"] = string.Empty,
        ["UpdateLastSuccessfulCheckUtc"] = string.Empty,
        ["UpdateLastObservedNotificationFingerprint"] = string.Empty,
        ["UpdateDeferredVersion"] = string.Empty,
        ["UpdateDeferredChannel"] = string.Empty,
        ["UpdateDeferredUntilUtc"] = string.Empty,
        ["UpdateDeclinedVersion"] = string.Empty,
        ["UpdateDeclinedChannel"] = string.Empty,
        ["UpdateDeclinedAtUtc"] = string.Empty
    };

    /// <summary>Inserts the keys that are missing; stored values are left as they are.</summary>
    public async Task EnsureDefaultsAsync()
    {
        await using var context = await contextFactory.CreateDbContextAsync();
        // Only keys are loaded; the ordinal set needs the exact spelling used in Defaults, so a
        // key differing only in case would be seeded again.
        var existing = (await context.ApplicationSettings.Select(setting => setting.Key).ToListAsync()).ToHashSet(StringComparer.Ordinal);
        var now = DateTime.UtcNow;
        foreach (var (key, value) in Defaults.Where(pair => !existing.Contains(pair.Key)))
        {
            // The empty BackupFolderPath default is replaced by the folder beside the database,
            // worked out once when that key is first seeded.
            context.ApplicationSettings.Add(new ApplicationSetting
            {
                Key = key,
                Value = key == "BackupFolderPath" ? DefaultBackupFolder(context) : value,
                UpdatedAtUtc = now
            });
        }
        // When no key is missing, nothing is added and nothing is written.
        await context.SaveChangesAsync();
    }

    public async Task<ApplicationSettingsSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        // A missing row never fails a read: each helper below falls back to Defaults, which holds
        // every key read here.
        var values = await context.ApplicationSettings.AsNoTracking().ToDictionaryAsync(setting => setting.Key, setting => setting.Value, cancellationToken);
        // A stored value always wins, even an empty BackupFolderPath; the computed backup folder
        // is used only when that row is absent.
        string Text(string key) => values.TryGetValue(key, out var value) ? value : key == "BackupFolderPath" ? DefaultBackupFolder(context) : Defaults[key];
        string? Optional(string key) => string.IsNullOrWhiteSpace(Text(key)) ? null : Text(key);
        // An unparseable stored value reads as the default, so "yes" for RequirePreRestoreBackup
        // reads as true.
        bool Bool(string key) => bool.TryParse(Text(key), out var value) ? value : bool.Parse(Defaults[key]);
        // Example: a stored "abc" for MinimumPasswordLength reads as 10, and a stored "3" is
        // clamped up to 6.
        int Int(string key) => TryParseInt(Text(key), out var value) ? Math.Clamp(value, IntRanges[key].Min, IntRanges[key].Max) : int.Parse(Defaults[key], CultureInfo.InvariantCulture);
        // Times are parsed with the invariant culture and taken as UTC when they carry no offset;
        // empty or unparseable text reads as null.
        DateTime? Time(string key) => DateTime.TryParse(Text(key), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value) ? value : null;

        return new ApplicationSettingsSnapshot
        {
            CompanyName = Text("CompanyName"),
            ApplicationDisplayName = Text("ApplicationDisplayName"),
            SupportContactName = Text("SupportContactName"),
            SupportContactEmail = Text("SupportContactEmail"),
            LocalInstallModeNotice = Text("LocalInstallModeNotice"),
            RequireDefaultAdminPasswordChange = Bool("RequireDefaultAdminPasswordChange"),
            MinimumPasswordLength = Int("MinimumPasswordLength"),
            SessionTimeoutMinutes = Int("SessionTimeoutMinutes"),
            AllowDevelopmentAdminSeed = Bool("AllowDevelopmentAdminSeed"),
            BackupFolderPath = Text("BackupFolderPath"),
            BackupRetentionCount = Int("BackupRetentionCount"),
            RequirePreRestoreBackup = Bool("RequirePreRestoreBackup"),
            RestoreMode = Text("RestoreMode"),
            UpdateManifestUri = Text("UpdateManifestUri"),
            UpdateSignatureUri = Text("UpdateSignatureUri"),
            UpdateTrustConfigPath = Text("UpdateTrustConfigPath"),
            UpdateChannel = Text("UpdateChannel"),
            UpdateSigningMode = Text("UpdateSigningMode"),
            UpdateMode = Text("UpdateMode"),
            UpdateCheckIntervalHours = Int("UpdateCheckIntervalHours"),
            UpdateStagingDirectory = Text("UpdateStagingDirectory"),
            UpdateLastAttemptUtc = Time("UpdateLastAttemptUtc"),
            UpdateLastSuccessfulCheckUtc = Time("UpdateLastSuccessfulCheckUtc"),
            UpdateLastObservedNotificationFingerprint = Optional("UpdateLastObservedNotificationFingerprint"),
            UpdateDeferredVersion = Optional("UpdateDeferredVersion"),
            UpdateDeferredChannel = Optional("UpdateDeferredChannel"),
            UpdateDeferredUntilUtc = Time("UpdateDeferredUntilUtc"),
            UpdateDeclinedVersion = Optional("UpdateDeclinedVersion"),
            UpdateDeclinedChannel = Optional("UpdateDeclinedChannel"),
            UpdateDeclinedAtUtc = Time("UpdateDeclinedAtUtc")
        };
    }

    /// <summary>
    /// Stores each value under its key (inserting unknown keys), normalised: booleans to
    /// "true"/"false", integers clamped to their range; a change to RestoreMode is ignored. Times
    /// are stored by callers in round-trip ("O") form. Throws ArgumentException for a value that is
    /// not a boolean or integer where one is required; nothing is stored then.
    /// </summary>
    public async Task UpdateAsync(IEnumerable<ApplicationSettingUpdate> updates, int? actorId, string? actorName)
    {
        // Every value is normalised before any database work, so an ArgumentException for one key
        // leaves all keys unsaved; a repeated key keeps its last value, and a null value becomes
        // empty text.
        var normalised = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var update in updates.Where(update => update.Key != ReadOnlyKey))
            normalised[update.Key] = Normalise(update.Key, update.Value ?? string.Empty);

        await using var context = await contextFactory.CreateDbContextAsync();
        // Only rows for the submitted keys are loaded, tracked so the assignments below are saved.
        var stored = await context.ApplicationSettings.Where(setting => normalised.Keys.Contains(setting.Key)).ToDictionaryAsync(setting => setting.Key);
        var now = DateTime.UtcNow;
        var changed = new List<string>();
        foreach (var (key, value) in normalised)
        {
            // Unknown keys become new rows; rows whose text already matches are skipped, keeping
            // their old UpdatedAt and UpdatedBy values and staying out of the audit list.
            if (!stored.TryGetValue(key, out var setting))
                context.ApplicationSettings.Add(setting = new ApplicationSetting { Key = key });
            else if (setting.Value == value)
                continue;
            setting.Value = value;
            setting.UpdatedAtUtc = now;
            setting.UpdatedByUserId = actorId;
            setting.UpdatedByName = actorName;
            changed.Add(key);
        }
        await context.SaveChangesAsync();

        // Written after saving and even when nothing changed, so every save leaves an audit entry.
        await audit.RecordAsync(new AuditEventRequest(
            "SettingsUpdated",
            "Settings",
            changed.Count == 0 ? "Settings saved without changes." : "Settings changed: " + string.Join(", ", changed) + ".",
            UserId: actorId,
            UserName: actorName));
    }

    private static string Normalise(string key, string value)
    {
        // Input is trimmed, and any casing bool.TryParse accepts, such as " TRUE ", is stored as
        // lowercase true.
        if (BoolKeys.Contains(key))
            return bool.TryParse(value.Trim(), out var flag) ? (flag ? "true" : "false") : throw new ArgumentException($"{key} must be true or false.");
        // NumberStyles.Integer allows surrounding whitespace; the clamped number is written in the
        // current culture, so a BackupRetentionCount of 0 is stored as 1.
        if (IntRanges.TryGetValue(key, out var range))
            return TryParseInt(value, out var number)
                ? Math.Clamp(number, range.Min, range.Max).ToString(CultureInfo.CurrentCulture)
                : throw new ArgumentException($"{key} must be a whole number between {range.Min} and {range.Max}.");
        // Keys outside both tables are stored exactly as given, without trimming or checks.
        return value;
    }

    /// <summary>Integers are written with the current culture; the invariant form is accepted too.</summary>
    private static bool TryParseInt(string value, out int number) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out number)
        || int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);

    /// <summary>A "Backups" folder beside the SQLite database file.</summary>
    private static string DefaultBackupFolder(FacadePmDbContext context)
    {
        // The connection's data source is taken as the database file path.
        var dataSource = context.Database.GetDbConnection().DataSource;
        // A blank data source falls back to the application base directory; a relative path is
        // resolved against the current directory, so data/app.db gives data/Backups under it.
        var folder = string.IsNullOrWhiteSpace(dataSource) ? AppContext.BaseDirectory : Path.GetDirectoryName(Path.GetFullPath(dataSource));
        // GetDirectoryName returns null for a root path, hence the second fallback to the base
        // directory.
        return Path.Combine(folder ?? AppContext.BaseDirectory, "Backups");
    }
}
