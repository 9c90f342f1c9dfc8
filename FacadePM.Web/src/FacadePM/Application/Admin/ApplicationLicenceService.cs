/*
 * Keeps one current licence row, the newest by id, and works out from it on each call which
 * catalogue capabilities are on. StartOrEnsureTrialAsync seeds a trial row only when the table is
 * empty. ActivateLocalLicenceAsync overwrites the newest row, but only after the authority accepts
 * the code. Every read goes through LoadAsync; EffectiveStatus then combines the stored status
 * with the clock, and Evaluate maps that status and the edition to one entitlement per capability.
 * User and project counts only set warning flags and never change an entitlement, and each licence
 * change, refusal and denied feature is audited after the data is saved.
 */
using System.Security.Cryptography;
using System.Text;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Admin;

/// <summary>The local activation form's values; ActivationCode goes only to the licence authority.</summary>
public sealed record LicenceActivationRequest(
    string CustomerName,
    LicenceEdition Edition,
    DateTime? ExpiresAtUtc,
    DateTime? RenewalDueAtUtc,
    int? MaxUsers,
    int? MaxActiveProjects,
    string SupportPlan,
    DateTime? SupportExpiresAtUtc,
    string ActivationCode,
    string Notes,
    int? ActorUserId,
    string? ActorName);

/// <summary>
/// ErrorMessage carries the authority's refusal message when Succeeded is false and is null on
/// success.
/// </summary>
public sealed record LicenceActivationResult(bool Succeeded, string? ErrorMessage);

/// <summary>Whether a capability is on; Reason says why not (null when on).</summary>
public sealed record FeatureAccessResult(string FeatureKey, bool IsEnabled, string? Reason);

/// <summary>
/// The installation's licence. The trial starts once, on the first start, and is never restarted;
/// while it runs every capability is on. Once it (or an activated licence) has expired, or the
/// licence is suspended or invalid, business capabilities are off and the recovery capabilities
/// (CommercialFeatureCatalogue.RecoveryCapabilities) stay on. Limits only warn. Local activation
/// must pass the licence authority first; the commercial authority is not configured.
/// </summary>
public sealed class ApplicationLicenceService(IDbContextFactory<FacadePmDbContext> contextFactory, ILicenceAuthority authority, ApplicationAuditService audit)
{
    /// <summary>Length of the one trial, from the first start.</summary>
    public const int TrialLengthDays = 30;

    /// <summary>
    /// Any existing row, whether trial, expired or activated, stops a new trial from being seeded,
    /// so calling this at every start is harmless.
    /// </summary>
    public async Task StartOrEnsureTrialAsync()
    {
        await using var context = await contextFactory.CreateDbContextAsync();
        if (await context.ApplicationLicences.AnyAsync())
            return;
        var now = DateTime.UtcNow;
        var trial = new ApplicationLicence
        {
            Status = LicenceStatus.Trial,
            Edition = LicenceEdition.Trial,
            Source = LicenceSource.SeededTrial,
            DeploymentType = LicenceDeploymentType.LocalSingleUser,
            TrialStartedAtUtc = now,
            TrialEndsAtUtc = now.AddDays(TrialLengthDays),
            UpdatedAtUtc = now
        };
        context.ApplicationLicences.Add(trial);
        await context.SaveChangesAsync();
        // Audited after SaveChangesAsync so trial.Id holds the key the database assigned; the u
        // format writes the end time as sortable UTC text.
        await audit.RecordAsync(new AuditEventRequest("TrialStarted", "Licence", $"Trial licence started; it ends {trial.TrialEndsAtUtc:u}.", trial.Id));
    }

    public async Task<LicenceStatusSnapshot> GetCurrentLicenceAsync()
    {
        await using var context = await contextFactory.CreateDbContextAsync();
        var licence = await LoadAsync(context);
        // The status is computed once and reused for every capability below, so all entries in the
        // snapshot agree even if the trial ends during the call.
        var status = EffectiveStatus(licence);
        var users = await context.LocalUsers.CountAsync(user => user.IsActive);
        // Active projects are those not archived and neither Complete nor Cancelled; this count
        // and the user count only feed the limit flags.
        var projects = await context.Projects.CountAsync(project => !project.IsArchived && project.Status != ProjectStatus.Complete && project.Status != ProjectStatus.Cancelled);
        // Comparing a count with a null limit yields false, so a missing limit never counts as
        // exceeded: 12 active users against MaxUsers 10 sets UserLimitExceeded, while MaxUsers
        // null leaves it false.
        return new LicenceStatusSnapshot
        {
            EffectiveStatus = status,
            IsExpired = status == LicenceStatus.Expired,
            CommercialAuthorityState = CommercialAuthorityState.NotConfigured,
            CommercialAuthorityStatusText = "No commercial authority is configured; the local trial or licence decides entitlements.",
            Edition = licence?.Edition ?? LicenceEdition.Trial,
            DeploymentType = licence?.DeploymentType ?? LicenceDeploymentType.LocalSingleUser,
            Source = licence?.Source ?? LicenceSource.SeededTrial,
            CustomerName = licence?.CustomerName ?? string.Empty,
            CurrentUsers = users,
            MaxUsers = licence?.MaxUsers,
            CurrentActiveProjects = projects,
            MaxActiveProjects = licence?.MaxActiveProjects,
            UserLimitExceeded = users > licence?.MaxUsers,
            ActiveProjectLimitExceeded = projects > licence?.MaxActiveProjects,
            TrialStartedAtUtc = licence?.TrialStartedAtUtc,
            TrialEndsAtUtc = licence?.TrialEndsAtUtc,
            ActivatedAtUtc = licence?.ActivatedAtUtc,
            ExpiresAtUtc = licence?.ExpiresAtUtc,
            RenewalDueAtUtc = licence?.RenewalDueAtUtc,
            SupportPlan = licence?.SupportPlan,
            SupportExpiresAtUtc = licence?.SupportExpiresAtUtc,
            ActivationReference = licence?.ActivationReference,
            Notes = licence?.Notes,
            Features = CommercialFeatureCatalogue.Capabilities.Select(key => Evaluate(key, licence, status)).ToList()
        };
    }

    /// <summary>
    /// Has the licence authority verify the code first; when it refuses, nothing is stored and the
    /// refusal is audited. On acceptance only a SHA-256 hash of the code is kept.
    /// </summary>
    public async Task<LicenceActivationResult> ActivateLocalLicenceAsync(LicenceActivationRequest request)
    {
        // The authority is asked before any context is opened, so a refusal changes nothing in the
        // database except the audit entry.
        var decision = await authority.VerifyActivationAsync(request);
        if (!decision.Accepted)
        {
            await audit.RecordAsync(new AuditEventRequest("LicenceActivationRefused", "Licence",
                $"Local activation for edition {request.Edition} was refused by the licence authority; the licence was not changed.",
                UserId: request.ActorUserId, UserName: request.ActorName));
            // decision.Message is handed back unchanged for the caller to show.
            return new(false, decision.Message);
        }

        await using var context = await contextFactory.CreateDbContextAsync();
        // Loaded with tracking, unlike LoadAsync, so the assignments below are written by
        // SaveChangesAsync; it is the same newest-by-id row that every read uses.
        var licence = await context.ApplicationLicences.OrderByDescending(item => item.Id).FirstOrDefaultAsync();
        // With no row yet a new one is added; trial dates are never assigned here, so on an
        // existing row the trial start and end stay as they were.
        if (licence is null)
            context.ApplicationLicences.Add(licence = new ApplicationLicence { DeploymentType = LicenceDeploymentType.LocalSingleUser });
        var now = DateTime.UtcNow;
        licence.Status = LicenceStatus.Active;
        licence.Edition = request.Edition;
        licence.Source = LicenceSource.ManualLocalActivation;
        licence.CustomerName = request.CustomerName.Trim();
        licence.ActivatedAtUtc = now;
        // A null expiry means EffectiveStatus never turns this Active licence into Expired; an
        // expiry at or before now makes it Expired at once.
        licence.ExpiresAtUtc = request.ExpiresAtUtc;
        licence.RenewalDueAtUtc = request.RenewalDueAtUtc;
        // Null limits mean no limit, and any limit only drives the warning flags in
        // GetCurrentLicenceAsync.
        licence.MaxUsers = request.MaxUsers;
        licence.MaxActiveProjects = request.MaxActiveProjects;
        licence.SupportPlan = string.IsNullOrWhiteSpace(request.SupportPlan) ? null : request.SupportPlan.Trim();
        licence.SupportExpiresAtUtc = request.SupportExpiresAtUtc;
        // Only the uppercase hex SHA-256 of the trimmed UTF-8 code is kept, so codes differing
        // only in surrounding spaces give the same hash.
        licence.ActivationCodeHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(request.ActivationCode.Trim())));
        licence.ActivationReference = decision.ActivationReference;
        licence.Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim();
        licence.UpdatedAtUtc = now;
        await context.SaveChangesAsync();
        await audit.RecordAsync(new AuditEventRequest("LicenceActivated", "Licence", $"Local licence activated: edition {request.Edition}.", licence.Id,
            UserId: request.ActorUserId, UserName: request.ActorName));
        return new(true, null);
    }

    public async Task<bool> HasFeatureAsync(string featureKey) => (await EvaluateFeatureAsync(featureKey)).IsEnabled;

    public async Task<FeatureAccessResult> EvaluateFeatureAsync(string featureKey)
    {
        // Recovery capabilities are answered without opening a context or reading the licence.
        if (CommercialFeatureCatalogue.RecoveryCapabilities.Contains(featureKey))
            return new(featureKey, true, null);
        await using var context = await contextFactory.CreateDbContextAsync();
        var licence = await LoadAsync(context);
        var entitlement = Evaluate(featureKey, licence, EffectiveStatus(licence));
        // Reason is the entitlement's Notes when refused and null when allowed; a key outside the
        // catalogue comes back refused with Unknown capability.
        return new(featureKey, entitlement.IsEnabled, entitlement.IsEnabled ? null : entitlement.Notes);
    }

    /// <summary>Like EvaluateFeatureAsync, and a refusal is audited against the actor.</summary>
    public async Task<FeatureAccessResult> RequireFeatureAsync(string featureKey, int? actorId, string? actorName)
    {
        var result = await EvaluateFeatureAsync(featureKey);
        if (!result.IsEnabled)
            await audit.RecordAsync(new AuditEventRequest("FeatureDenied", "Licence", $"{featureKey} refused: {result.Reason}", UserId: actorId, UserName: actorName));
        return result;
    }

    /// <summary>The capability keys that are on now, compared ignoring case; one licence read.</summary>
    public async Task<IReadOnlySet<string>> GetEnabledFeaturesAsync()
    {
        await using var context = await contextFactory.CreateDbContextAsync();
        var licence = await LoadAsync(context);
        var status = EffectiveStatus(licence);
        // The set matches keys ignoring case, so a caller may look up a key in any casing.
        return CommercialFeatureCatalogue.Capabilities.Where(key => Evaluate(key, licence, status).IsEnabled).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The newest row by id is the current licence; AsNoTracking because callers here only read it.
    /// </summary>
    private static Task<ApplicationLicence?> LoadAsync(FacadePmDbContext context) =>
        context.ApplicationLicences.AsNoTracking().OrderByDescending(item => item.Id).FirstOrDefaultAsync();

    /// <summary>Only Expired follows from time: the trial end, or the licence expiry, has passed.</summary>
    private static LicenceStatus EffectiveStatus(ApplicationLicence? licence) => licence switch
    {
        null => LicenceStatus.Invalid,
        { Status: LicenceStatus.Trial } => licence.TrialEndsAtUtc > DateTime.UtcNow ? LicenceStatus.Trial : LicenceStatus.Expired,
        { Status: LicenceStatus.Active, ExpiresAtUtc: { } expires } when expires <= DateTime.UtcNow => LicenceStatus.Expired,
        _ => licence.Status
    };

    /// <summary>
    /// licence is dereferenced only for Trial, Active and Expired, which EffectiveStatus returns
    /// only for a non-null licence; a null licence yields Invalid and reaches the last arm.
    /// </summary>
    private static LicenceFeatureEntitlement Evaluate(string key, ApplicationLicence? licence, LicenceStatus status)
    {
        // Catalogue membership ignores case, while EditionIncludes compares keys exactly.
        if (!CommercialFeatureCatalogue.Capabilities.Contains(key, StringComparer.OrdinalIgnoreCase))
            return new(key, false, "Catalogue", "Unknown capability.");
        if (CommercialFeatureCatalogue.RecoveryCapabilities.Contains(key))
            return new(key, true, "Always available", "Stays available whatever the licence state.");
        // Example: an Active SchedulerBasic licence asked for Scheduling.Governance gets false
        // from EditionIncludes and the note Not included in the SchedulerBasic edition. Expired is
        // split on the stored status, so a lapsed trial reports its trial end and a lapsed
        // activated licence its expiry date.
        return status switch
        {
            LicenceStatus.Trial => new(key, true, "Trial", $"Trial until {licence!.TrialEndsAtUtc:u}."),
            LicenceStatus.Active => EditionIncludes(licence!.Edition, key)
                ? new(key, true, $"Edition {licence.Edition}", null)
                : new(key, false, $"Edition {licence.Edition}", $"Not included in the {licence.Edition} edition."),
            LicenceStatus.Expired when licence!.Status == LicenceStatus.Trial => new(key, false, "Expired", $"The trial ended on {licence.TrialEndsAtUtc:u}."),
            LicenceStatus.Expired => new(key, false, "Expired", $"The licence expired on {licence!.ExpiresAtUtc:u}."),
            _ => new(key, false, status.ToString(), licence is null ? "No licence is recorded." : $"The licence is {status}.")
        };
    }

    /// <summary>
    /// Keys are compared case-sensitively and prefixes are matched ordinally, so SchedulerPlus
    /// takes any key starting Resources.; editions not listed here include nothing.
    /// </summary>
    private static bool EditionIncludes(LicenceEdition edition, string key) => edition switch
    {
        LicenceEdition.Trial or LicenceEdition.EnterpriseServer => true,
        LicenceEdition.Professional => key != "Portfolio.Dashboard",
        LicenceEdition.SchedulerBasic => key == "Scheduling.Core",
        LicenceEdition.SchedulerPlus => key is "Scheduling.Core" or "Scheduling.Governance" || key.StartsWith("Resources.", StringComparison.Ordinal),
        LicenceEdition.CommercialControls => key == "Scheduling.Core" || key.StartsWith("Commercial.", StringComparison.Ordinal),
        LicenceEdition.QualityDocuments => key is "Scheduling.Core" or "Quality.Management" or "Safety.Management" or "Documents.Control",
        _ => false
    };
}
