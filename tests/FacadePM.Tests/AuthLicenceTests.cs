/*
 * Tests local accounts, role assignment and licence gating through the application services, plus
 * a reflection check that every page route is in the feature catalogue. StartAsync builds a fresh
 * database and seeds default settings, the development administrator and a trial, in that order.
 * Each test then works in its own scope. The trial test moves the trial end into the past to show
 * how features, routes and navigation narrow once it has expired.
 */
using System.Reflection;
using FacadePM.Application.Admin;
using FacadePM.Application.Auth;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FacadePM.Tests;

public class AuthLicenceTests
{
    /// <summary>
    /// Returns the provider for the caller to dispose. The seeding scope is disposed before
    /// returning.
    /// </summary>
    private static async Task<ServiceProvider> StartAsync()
    {
        var provider = await TestDatabase.CreateServicesAsync();
        await using var scope = provider.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<ApplicationSettingsService>().EnsureDefaultsAsync();
        await scope.ServiceProvider.GetRequiredService<LocalUserService>().EnsureDevelopmentAdminAsync();
        await scope.ServiceProvider.GetRequiredService<ApplicationLicenceService>().StartOrEnsureTrialAsync();
        return provider;
    }

    [Fact]
    public async Task FirstUseThenLoginAndPasswordChange()
    {
        await using var provider = await StartAsync();
        await using var scope = provider.CreateAsyncScope();
        var users = scope.ServiceProvider.GetRequiredService<LocalUserService>();
        // A repeated call leaves first-use setup still required, and a login with "!" fails.
        await users.EnsureDevelopmentAdminAsync();
        Assert.True(await users.IsFirstUseSetupRequiredAsync());
        Assert.False((await users.ValidateLoginAsync("admin", "!")).Succeeded);
        // "short" is below the minimum length, so setup is refused and stays required.
        Assert.False((await users.CompleteFirstUseSetupAsync("short")).Succeeded);
        Assert.True((await users.CompleteFirstUseSetupAsync("correct horse battery")).Succeeded);
        Assert.False(await users.IsFirstUseSetupRequiredAsync());
        // Once setup has completed, a second attempt is refused.
        Assert.False((await users.CompleteFirstUseSetupAsync("another long password")).Succeeded);

        var stored = Assert.Single(await scope.ServiceProvider.GetRequiredService<FacadePmDbContext>().LocalUsers.AsNoTracking().ToListAsync());
        // The stored hash carries its algorithm prefix and none of the plain password.
        Assert.StartsWith("PBKDF2-SHA512$", stored.PasswordHash);
        Assert.DoesNotContain("horse", stored.PasswordHash);
        // Only the last letter's case differs, so password checks are case-sensitive.
        Assert.False((await users.ValidateLoginAsync("admin", "correct horse batterY")).Succeeded);
        // The user name is trimmed and matched regardless of case: " ADMIN " signs in as "admin".
        var login = await users.ValidateLoginAsync(" ADMIN ", "correct horse battery");
        Assert.Equal((true, stored.Id, "admin", false), (login.Succeeded, login.UserId, login.UserName, login.MustChangePassword));
        Assert.Equal([ApplicationRole.Administrator], login.Roles);
        Assert.NotNull(Assert.Single(await users.ListUsersAsync()).LastLoginAt);

        Assert.Equal("The current password is incorrect.", (await users.ChangePasswordAsync(stored.Id, "wrong", "new long password", stored.Id, "admin")).Error);
        // The minimum enforced here is 10 characters.
        Assert.Contains("at least 10", (await users.ChangePasswordAsync(stored.Id, "correct horse battery", "tiny", stored.Id, "admin")).Error);
        Assert.True((await users.ChangePasswordAsync(stored.Id, "correct horse battery", "new long password", stored.Id, "admin")).Succeeded);
        Assert.True((await users.ValidateLoginAsync("admin", "new long password")).Succeeded);
        // The failed logins above were each audited as LoginFailed.
        Assert.Contains(await scope.ServiceProvider.GetRequiredService<FacadePmDbContext>().AuditLogEntries.Select(entry => entry.Action).ToListAsync(),
            action => action == "LoginFailed");
    }

    [Fact]
    public async Task RolesAreReplacedAndOneAdministratorStays()
    {
        await using var provider = await StartAsync();
        await using var scope = provider.CreateAsyncScope();
        var users = scope.ServiceProvider.GetRequiredService<LocalUserService>();
        var admin = Assert.Single(await users.ListUsersAsync());
        // Taking Administrator away from the only administrator is refused, and an unknown user id
        // also throws.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => users.AssignRolesAsync(admin.Id, [ApplicationRole.Viewer], admin.Id, "admin"));
        Assert.Contains("administrator", error.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => users.AssignRolesAsync(999, [ApplicationRole.Viewer], admin.Id, "admin"));

        var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
        // A second administrator added directly to the database lets the first one drop the role.
        db.LocalUsers.Add(new LocalUser { UserName = "pm", DisplayName = "PM", PasswordHash = "!", Roles = { new LocalUserRole { Role = ApplicationRole.Administrator } } });
        await db.SaveChangesAsync();
        await users.AssignRolesAsync(admin.Id, [ApplicationRole.ProjectManager, ApplicationRole.Viewer], admin.Id, "admin");
        // Roles are replaced, not merged: the result holds only ProjectManager and Viewer.
        Assert.Equal([ApplicationRole.ProjectManager, ApplicationRole.Viewer], (await users.ListUsersAsync()).Single(user => user.Id == admin.Id).Roles);
    }

    [Fact]
    public async Task TrialGatesFeaturesUntilItEndsAndActivationIsRefused()
    {
        await using var provider = await StartAsync();
        await using var scope = provider.CreateAsyncScope();
        var licence = scope.ServiceProvider.GetRequiredService<ApplicationLicenceService>();
        var gate = scope.ServiceProvider.GetRequiredService<CommercialFeatureGate>();
        var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
        await licence.StartOrEnsureTrialAsync();
        var trial = await licence.GetCurrentLicenceAsync();
        Assert.Equal((LicenceStatus.Trial, CommercialAuthorityState.NotConfigured), (trial.EffectiveStatus, trial.CommercialAuthorityState));
        Assert.Equal(TimeSpan.FromDays(ApplicationLicenceService.TrialLengthDays), trial.TrialEndsAtUtc - trial.TrialStartedAtUtc);
        Assert.All(trial.Features, feature => Assert.True(feature.IsEnabled));
        // A route template listed in the catalogue is allowed, and one that is not listed is
        // denied.
        Assert.True(await gate.CanAccessRouteAsync("/projects/{id:int}/edit"));
        Assert.False(await gate.CanAccessRouteAsync("/not-catalogued"));
        var hrefs = await gate.GetVisibleNavigationHrefsAsync();
        // During the trial every catalogued navigation entry is visible; the audit href is found
        // when looked up in upper case.
        Assert.Equal(CommercialFeatureCatalogue.Navigation.Count(), hrefs.Count);
        Assert.Contains("/ADMIN/AUDIT", hrefs);

        var before = await db.ApplicationLicences.AsNoTracking().SingleAsync();
        // With no licence authority configured, activation is refused. The licence row stays
        // unchanged, its code hash stays null, and the code appears in no audit summary.
        var activation = await licence.ActivateLocalLicenceAsync(new("Glaze Ltd", LicenceEdition.EnterpriseServer, null, null, 5, 5, "Gold", null, "SECRET-CODE-123", "", 1, "admin"));
        Assert.False(activation.Succeeded);
        Assert.Contains("licence authority", activation.ErrorMessage);
        var after = await db.ApplicationLicences.AsNoTracking().SingleAsync();
        Assert.Equal((before.Edition, before.Status, before.UpdatedAtUtc, (string?)null), (after.Edition, after.Status, after.UpdatedAtUtc, after.ActivationCodeHash));
        Assert.DoesNotContain(await db.AuditLogEntries.Select(entry => entry.Summary).ToListAsync(), summary => summary!.Contains("SECRET"));

        // Moves the trial end one minute into the past directly in the database. The next
        // StartOrEnsureTrialAsync call does not restart the trial or add a second row.
        await db.ApplicationLicences.ExecuteUpdateAsync(row => row.SetProperty(item => item.TrialEndsAtUtc, DateTime.UtcNow.AddMinutes(-1)));
        await licence.StartOrEnsureTrialAsync();
        var expired = await licence.GetCurrentLicenceAsync();
        Assert.True(expired.IsExpired);
        Assert.Equal(1, await db.ApplicationLicences.CountAsync());
        Assert.False(await licence.HasFeatureAsync("Scheduling.Core"));
        // An expired trial denies features with a reason. RequireFeatureAsync also records a
        // FeatureDenied audit entry.
        Assert.Contains("trial ended", (await licence.EvaluateFeatureAsync("Risk.Management")).Reason);
        Assert.False((await licence.RequireFeatureAsync("Reports.DashboardExport", 1, "admin")).IsEnabled);
        Assert.True(await db.AuditLogEntries.AnyAsync(entry => entry.Action == "FeatureDenied"));
        // After expiry the licence, maintenance and diagnostics pages, import/export and login
        // stay reachable, while project pages and the portfolio link do not.
        foreach (var route in new[] { "/admin/licence", "/admin/database-maintenance", "/admin/support-diagnostics", "/programme-import-export", "/login" })
            Assert.True(await gate.CanAccessRouteAsync(route), route);
        Assert.False(await gate.CanAccessRouteAsync("/projects"));
        Assert.DoesNotContain("/portfolio", await gate.GetVisibleNavigationHrefsAsync());
    }

    [Fact]
    public void EveryCompiledPageRouteIsCatalogued()
    {
        // Collects every RouteAttribute template in the assembly that holds
        // ApplicationLicenceService. Any routed page without a catalogue entry, or any navigation
        // href that resolves to no route, fails this test.
        var templates = typeof(ApplicationLicenceService).Assembly.GetTypes()
            .SelectMany(type => type.GetCustomAttributes<RouteAttribute>()).Select(route => route.Template).ToList();
        Assert.All(templates, template => Assert.NotNull(CommercialFeatureCatalogue.FindRoute(template)));
        Assert.All(CommercialFeatureCatalogue.Navigation, item => Assert.NotNull(CommercialFeatureCatalogue.FindRoute(item.Href)));
    }
}
