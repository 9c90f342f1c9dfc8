/*
 * Exercises the administration pages as rendered components, checking what each one shows and what
 * it stores. Each test renders a page in a bUnit context from the shared factory, changes inputs,
 * clicks buttons found by their caption, and waits for the status text. It then reads the database
 * through a fresh service scope to confirm what was stored or left alone. The factory is a class
 * fixture, so every test here shares one application instance and its database, and data written
 * by one test can still be there when another runs.
 */
using System.IO.Compression;
using System.Net;
using Bunit;
using FacadePM.Application.Updates;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using FacadePM.Stubs.ReleaseServer;
using FacadePM.Web.Components.Pages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FacadePM.Tests;

/// <summary>Each job of the administration pages, through the program with the administrator signed in.</summary>
public class AdminPagesTests(FacadePmFactory factory) : IClassFixture<FacadePmFactory>
{
    /// <summary>
    /// Opens a new scope for every read, so the query gets its own DbContext and sees committed
    /// rows, not entities cached by a page. The scope is disposed once the awaited query returns,
    /// so the query must finish inside the delegate (SingleAsync, ToListAsync, AnyAsync) rather
    /// than hand back an unexecuted IQueryable.
    /// </summary>
    private async Task<T> QueryAsync<T>(Func<FacadePmDbContext, Task<T>> query)
    {
        await using var scope = factory.Services.CreateAsyncScope();
        return await query(scope.ServiceProvider.GetRequiredService<FacadePmDbContext>());
    }

    [Fact]
    public async Task UsersPageSavesTickedRolesAndShowsTheServiceRefusal()
    {
        using var page = factory.CreatePageContext();
        var cut = page.Render<AdminUsers>();
        // Finds the admin's table row by its first cell, then the label whose trimmed text equals
        // the role, and returns its checkbox. Single throws if the row or label is missing or
        // appears twice, which fails the test early.
        AngleSharp.Dom.IElement Box(string role) => cut.FindAll("tbody tr").Single(row => row.Children[0].TextContent == FacadePmFactory.AdminUserName)
            .QuerySelectorAll("label").Single(label => label.TextContent.Trim() == role).QuerySelector("input")!;

        // Ticking Viewer while Administrator stays ticked is a change the service accepts.
        Box("Viewer").Change(true);
        cut.Find("button:contains('Save roles')").Click();
        cut.WaitForAssertion(() => Assert.Contains("Roles updated.", cut.Markup));
        // Unticking Administrator is expected to be refused, and the page shows the service's
        // message instead of a success notice.
        Box("Administrator").Change(false);
        cut.Find("button:contains('Save roles')").Click();
        cut.WaitForAssertion(() => Assert.Contains("At least one active administrator must remain.", cut.Markup));

        // The stored roles show the first save kept and the refused second save discarded. Order()
        // sorts by enum value, so the expected list assumes Administrator sorts before Viewer.
        var roles = await QueryAsync(db => db.LocalUserRoles.Where(role => role.LocalUser!.UserName == FacadePmFactory.AdminUserName).Select(role => role.Role).ToListAsync());
        Assert.Equal([ApplicationRole.Administrator, ApplicationRole.Viewer], roles.Order());
    }

    [Fact]
    public async Task SettingsPageSavesAndAudits()
    {
        using var page = factory.CreatePageContext();
        var cut = page.Render<AdminSettings>();
        // The first input in the form panel is the company name, as the CompanyName row checked
        // below confirms.
        cut.Find(".form-panel input").Change("Curtain Wall Ltd");
        cut.Find("button:contains('Save settings')").Click();
        cut.WaitForAssertion(() => Assert.Contains("Settings saved.", cut.Markup));
        Assert.Equal("Curtain Wall Ltd", await QueryAsync(db => db.ApplicationSettings.Where(setting => setting.Key == "CompanyName").Select(setting => setting.Value).SingleAsync()));
        Assert.True(await QueryAsync(db => db.AuditLogEntries.AnyAsync(entry => entry.Action == "SettingsUpdated" && entry.UserName == FacadePmFactory.AdminUserName)));
    }

    [Fact]
    public async Task LicencePageShowsTheTrialAndTheRefusedActivationLeavesItUnchanged()
    {
        // AsNoTracking reads a detached copy, so the later comparison is against the database and
        // not against a tracked entity.
        var before = await QueryAsync(db => db.ApplicationLicences.AsNoTracking().SingleAsync());
        using var page = factory.CreatePageContext();
        var cut = page.Render<AdminLicence>();
        cut.WaitForAssertion(() => Assert.Contains("Trial period", cut.Markup));
        Assert.Contains("Effective feature entitlements", cut.Markup);
        // The code is typed into the password field; the licence authority is expected to refuse
        // it.
        cut.Find("input[type=password]").Change("ACTIVATE-1234");
        cut.Find("button:contains('Save local licence')").Click();
        cut.WaitForAssertion(() => Assert.Contains("could not be verified by the licence authority", cut.Find(".error-state").TextContent));

        var after = await QueryAsync(db => db.ApplicationLicences.AsNoTracking().SingleAsync());
        // Comparing the update timestamp and code hash as well as status shows the refused
        // activation wrote nothing at all, not just that the status stayed Trial.
        Assert.Equal((LicenceStatus.Trial, before.Edition, before.Source, before.ActivationCodeHash, before.UpdatedAtUtc), (after.Status, after.Edition, after.Source, after.ActivationCodeHash, after.UpdatedAtUtc));
    }

    [Fact]
    public async Task SupportBundleFromThePageHoldsNoDatabasePasswordHashOrActivationCode()
    {
        // A distinctive marker is stored as the activation hash so the bundle text can be searched
        // for it directly.
        const string storedCodeHash = "ACTIVATION-CODE-HASH-0F1E2D";
        await factory.SignInAsAdminAsync();
        await using (var scope = factory.Services.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
            (await db.ApplicationLicences.SingleAsync()).ActivationCodeHash = storedCodeHash;
            await db.SaveChangesAsync();
        }
        var passwordHash = await QueryAsync(db => db.LocalUsers.Select(user => user.PasswordHash).FirstAsync());

        using var page = factory.CreatePageContext();
        var cut = page.Render<AdminSupportDiagnostics>();
        cut.Find("button:contains('Generate support bundle')").Click();
        cut.WaitForAssertion(() => Assert.Contains("Support bundle generated.", cut.Markup));
        // Reads the Generated bundle section into a label-to-value map, from each list item's
        // strong label and span value; ToDictionary throws if two items share a label.
        var details = cut.FindAll("section").Single(section => section.QuerySelector("h2")?.TextContent == "Generated bundle").QuerySelectorAll("li").ToDictionary(item => item.QuerySelector("strong")!.TextContent, item => item.QuerySelector("span")!.TextContent);
        Assert.EndsWith(".zip", details["Path"]);
        // The page shows size in kilobytes with one decimal, computed from the real file: a
        // 2560-byte file gives 2560 / 1024.0 = 2.5, shown as "2.5 KB". Both sides format with the
        // same culture, so the decimal separator matches.
        Assert.Equal($"{new FileInfo(details["Path"]).Length / 1024.0:0.0} KB", details["Size"]);

        using var zip = ZipFile.OpenRead(details["Path"]);
        // The page's file list must equal the archive entry names, joined with ", " in archive
        // order.
        Assert.Equal(details["Files"], string.Join(", ", zip.Entries.Select(entry => entry.Name)));
        Assert.DoesNotContain(zip.Entries, entry => entry.Name.EndsWith(".db") || entry.Name.EndsWith(".sqlite"));
        // Every entry is read as text and concatenated so one search covers the whole bundle.
        var text = string.Concat(zip.Entries.Select(entry => new StreamReader(entry.Open()).ReadToEnd()));
        // Every SQLite database file begins with this header text, so its absence shows no
        // database was copied in under another name.
        Assert.DoesNotContain("SQLite format 3", text);
        Assert.DoesNotContain(passwordHash, text);
        Assert.DoesNotContain(storedCodeHash, text);
    }

    [Fact]
    public async Task MaintenancePageChecksBacksUpValidatesAndRefusesAnUnconfirmedRestore()
    {
        using var page = factory.CreatePageContext();
        var cut = page.Render<AdminDatabaseMaintenance>();
        cut.Find("button:contains('Run integrity check')").Click();
        cut.WaitForAssertion(() => Assert.Contains("Integrity check: ok", cut.Markup));

        cut.Find("button:contains('Create backup')").Click();
        cut.WaitForAssertion(() => Assert.Contains("Backup created.", cut.Markup));
        // After a backup the first input on the page holds the new backup's path.
        var backupPath = cut.Find("input").GetAttribute("value")!;
        Assert.True(File.Exists(backupPath));
        Assert.True(await QueryAsync(db => db.DatabaseBackupRecords.AnyAsync(record => record.BackupFilePath == backupPath && record.BackupKind == "Manual")));

        cut.Find("button:contains('Validate backup')").Click();
        cut.WaitForAssertion(() => Assert.Contains("Backup validation passed.", cut.Markup));
        // Preparing a restore without ticking the confirmation is expected to fail, and the
        // completion message must not appear.
        cut.Find("button:contains('Prepare restore')").Click();
        cut.WaitForAssertion(() => Assert.Contains("Restore preparation failed", cut.Markup));
        Assert.DoesNotContain("Restore preparation completed.", cut.Markup);
    }

    [Fact]
    public async Task AuditPageListsRecordedEventsNewestFirst()
    {
        await using (var scope = factory.Services.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
            // Far-future timestamps put both entries ahead of anything other tests write with the
            // current time in the shared database, so they are the newest rows.
            db.AuditLogEntries.AddRange(
                new AuditLogEntry { EntityType = "Test", Action = "OlderEvent", Summary = "older", ChangedAtUtc = new DateTime(2098, 1, 1, 0, 0, 0, DateTimeKind.Utc) },
                new AuditLogEntry { EntityType = "Test", Action = "NewerEvent", Summary = "newer", ChangedAtUtc = new DateTime(2099, 1, 1, 0, 0, 0, DateTimeKind.Utc) });
            await db.SaveChangesAsync();
        }

        var html = await (await factory.SignInAsAdminAsync()).GetStringAsync("/admin/audit");
        // Captures NewerEvent's position and requires it to exist and come first. If OlderEvent
        // were missing its IndexOf is -1, so newer < -1 is false and the test fails as well.
        Assert.True(html.IndexOf("NewerEvent", StringComparison.Ordinal) is var newer and >= 0 && newer < html.IndexOf("OlderEvent", StringComparison.Ordinal));
    }

    [Fact]
    public async Task UpdatesPageSavesChecksAndOffersOnlyTheNextInstallationStep()
    {
        using var page = factory.CreatePageContext();
        var cut = page.Render<AdminUpdates>();
        // Finds the label whose text starts with the given caption and returns the input or select
        // inside it.
        AngleSharp.Dom.IElement Field(string label) => cut.FindAll("label").Single(item => item.TextContent.TrimStart().StartsWith(label)).QuerySelector("input, select")!;
        void Click(string button) => cut.Find($"button:contains('{button}')").Click();

        Field("Check interval").Change("12");
        Click("Save settings");
        cut.WaitForAssertion(() => Assert.Contains("Update settings saved.", cut.Markup));
        Assert.Equal("12", await QueryAsync(db => db.ApplicationSettings.Where(setting => setting.Key == "UpdateCheckIntervalHours").Select(setting => setting.Value).SingleAsync()));
        // With no manifest URI set, checking shows a validation message and then, within ten
        // seconds, a not-configured notice.
        Click("Check for updates");
        cut.WaitForAssertion(() => Assert.Contains("Enter a valid absolute manifest URI.", cut.Markup));
        cut.WaitForAssertion(() => Assert.Contains("Update checking is not configured", cut.Markup), TimeSpan.FromSeconds(10));

        // Local release server offering version 2.0.0, with a manifest URI and a trust file for
        // the signed test mode.
        using var server = TestReleaseServer.Create("2.0.0");
        // A unique staging folder under the service's staging root, removed in the finally block
        // even when an assertion fails.
        var staging = Path.Combine(UpdateDiscoveryService.StagingRoot, "tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            Field("Manifest URI").Change(server.ManifestUri.AbsoluteUri);
            Field("Independently distributed trust configuration").Change(server.TrustFilePath);
            Field("Verification mode").Change("SignedTest");
            Field("Verified installer staging directory").Change(staging);
            Click("Check for updates");
            // Each step must reveal only the next action: after the check, download approval is
            // offered but preparation is not yet.
            cut.WaitForAssertion(() => Assert.Contains("Approve verified download", cut.Markup), TimeSpan.FromSeconds(10));
            Assert.DoesNotContain("Prepare verified update", cut.Markup);
            Click("Approve verified download");
            cut.WaitForAssertion(() => Assert.Contains("Download verified and staged.", cut.Markup), TimeSpan.FromSeconds(10));
            // A staged download enables preparation, but the backup step stays hidden until
            // preparation runs.
            Assert.DoesNotContain("Create and verify pre-update backup", cut.Markup);
            Click("Prepare verified update");
            cut.WaitForAssertion(() => Assert.Contains("Create and verify pre-update backup", cut.Markup));
            // Handoff and shutdown stay hidden until the pre-update backup is verified.
            Assert.DoesNotContain("Prepare external-updater handoff", cut.Markup);
            Assert.DoesNotContain("Request clean application shutdown", cut.Markup);
            Click("Create and verify pre-update backup");
            cut.WaitForAssertion(() => Assert.Contains("Prepare external-updater handoff", cut.Markup), TimeSpan.FromSeconds(10));
            Assert.DoesNotContain("Create and verify pre-update backup", cut.Markup);
            // SingleAsync expects exactly one installation transaction, now in the BackupVerified
            // state.
            Assert.Equal(UpdateInstallationState.BackupVerified, await QueryAsync(db => db.UpdateInstallationTransactions.Select(item => item.State).SingleAsync()));
        }
        finally
        {
            // Deletes the staging folder and everything in it.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    [Fact]
    public async Task FacadeOpsLoginWithoutTheDesktopClientFailsBackToTheLegacyUpdatePath()
    {
        var admin = await factory.SignInAsAdminAsync();
        // The test reads the first response, so the redirect is inspected here and followed by
        // hand on the next call.
        var login = await admin.GetAsync("/api/facadeops/auth/login");
        Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);
        Assert.Equal("/admin/updates?facadeops=login-failed", login.Headers.Location?.OriginalString);
        var html = await admin.GetStringAsync(login.Headers.Location!.OriginalString);
        // The fallback page offers the legacy trust-file field and no desktop connection panel.
        Assert.Contains("Independently distributed trust configuration", html);
        Assert.DoesNotContain("FacadeOps Desktop V1 connection", html);
    }
}
