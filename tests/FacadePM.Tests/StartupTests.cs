/*
 * Covers host startup and seeding, the first-use password gate, sign-in and sign-out, the
 * change-password page rendered with bUnit, role-based menus, the licence route gate, the
 * schedule-print API, and the launcher's readiness and shutdown endpoints. Most tests sign in as
 * admin on the shared class-fixture factory. Tests that need a brand-new database build their own
 * FacadePmFactory. The "ProcessEnvironment" collection keeps xUnit from running these tests in
 * parallel with LauncherTests.
 */
using System.Net;
using System.Net.Http.Json;
using Bunit;
using FacadePM.Application.Auth;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure;
using FacadePM.Infrastructure.Data;
using FacadePM.Web.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace FacadePM.Tests;

/// <summary>
/// Shares a collection with LauncherTests, which sets a process-wide environment variable.
/// </summary>
[Collection("ProcessEnvironment")]
public class StartupTests(FacadePmFactory factory) : IClassFixture<FacadePmFactory>
{
    private Task<T> QueryAsync<T>(Func<FacadePmDbContext, Task<T>> query) => QueryAsync(factory, query);

    /// <summary>
    /// Opens a new scope for each query, so every read uses a fresh context that sees what was
    /// saved, not entities tracked earlier.
    /// </summary>
    private static async Task<T> QueryAsync<T>(FacadePmFactory host, Func<FacadePmDbContext, Task<T>> query)
    {
        await using var scope = host.Services.CreateAsyncScope();
        return await query(scope.ServiceProvider.GetRequiredService<FacadePmDbContext>());
    }

    [Fact]
    public async Task NewDatabaseGetsSettingsAdminTrialAndDemoData()
    {
        using var host = new FacadePmFactory();
        // Creating a client starts the host, and the assertions below show that startup seeds
        // settings, the admin user and a trial licence.
        host.CreateClient();
        Assert.True(await QueryAsync(host, db => db.ApplicationSettings.AnyAsync()));
        Assert.Equal(LocalAuthDefaults.DevelopmentAdminUserName, (await QueryAsync(host, db => db.LocalUsers.SingleAsync())).UserName);
        var licence = await QueryAsync(host, db => db.ApplicationLicences.SingleAsync());
        Assert.Equal((LicenceStatus.Trial, LicenceSource.SeededTrial), (licence.Status, licence.Source));

        await using var scope = host.Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
        await DevelopmentSeeder.SeedDemoDataAsync(db);
        // Seeding a second time must not duplicate anything: there is still one demo project and 3
        // activities in the fresh database.
        await DevelopmentSeeder.SeedDemoDataAsync(db);
        Assert.Equal(1, await db.Projects.CountAsync(project => project.ProjectNumber == "FPM-DEMO-001"));
        Assert.Equal(3, await db.FacadeActivities.CountAsync());
    }

    [Fact]
    public async Task FirstUseGuardsEveryPageUntilThePasswordIsSet()
    {
        // A fresh factory, because on the shared fixture the admin password has already been set.
        using var host = new FacadePmFactory();
        var browser = host.CreateBrowser();
        Assert.Equal("/first-use", (await browser.GetAsync("/login")).Headers.Location?.OriginalString);
        // Readiness reports 503 while first use is still pending.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await browser.GetAsync("/health/ready")).StatusCode);

        // The two passwords differ only in the case of the first letter, so the comparison is
        // case-sensitive.
        var mismatch = await FacadePmFactory.PostFormAsync(browser, "/first-use", ("newPassword", "Abcdef-123"), ("confirmPassword", "abcdef-123"));
        Assert.Equal("/first-use?error=mismatch", mismatch.Headers.Location?.OriginalString);
        var policy = await FacadePmFactory.PostFormAsync(browser, "/first-use", ("newPassword", "abc"), ("confirmPassword", "abc"));
        Assert.Equal("/first-use?error=policy", policy.Headers.Location?.OriginalString);
        Assert.Contains("did not meet the local password policy", await browser.GetStringAsync("/first-use?error=policy"));

        // After the admin signs in with a set password, first use redirects to login and a second
        // password POST gets 409 Conflict.
        var signedIn = await host.SignInAsAdminAsync();
        Assert.Equal("/login", (await signedIn.GetAsync("/first-use")).Headers.Location?.OriginalString);
        var repeated = await signedIn.PostAsync("/first-use", new FormUrlEncodedContent(new Dictionary<string, string> { ["newPassword"] = "x" }));
        Assert.Equal(HttpStatusCode.Conflict, repeated.StatusCode);
    }

    [Fact]
    public async Task SignInKeepsOnlyLocalReturnAddressesAndSignOutIsAudited()
    {
        var browser = await factory.SignInAsAdminAsync();
        async Task<string?> LoginAsync(string password, string returnUrl) =>
            (await browser.PostAsync("/login", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["userName"] = FacadePmFactory.AdminUserName, ["password"] = password, ["returnUrl"] = returnUrl
            }))).Headers.Location?.OriginalString;

        // A failed login returns to the form with the error flag and an encoded return address.
        Assert.Equal("/login?error=1&returnUrl=%2Fprojects", await LoginAsync("wrong", "/projects"));
        Assert.Contains("Invalid user name or password.", await browser.GetStringAsync("/login?error=1"));
        Assert.Equal("/projects", await LoginAsync(FacadePmFactory.AdminPassword, "/projects"));
        // A protocol-relative "//" address is not kept as a return address, and the user is sent
        // to "/" instead.
        Assert.Equal("/", await LoginAsync(FacadePmFactory.AdminPassword, "//evil.example"));

        Assert.Equal("/login", (await browser.GetAsync("/logout")).Headers.Location?.OriginalString);
        // Sign-out writes an audit entry under the admin's user name.
        Assert.True(await QueryAsync(db => db.AuditLogEntries.AnyAsync(entry => entry.Action == "Logout" && entry.UserName == FacadePmFactory.AdminUserName)));
    }

    [Fact]
    public async Task ChangePasswordRefusesAWrongCurrentPasswordAndStoresANewOne()
    {
        await factory.SignInAsAdminAsync();
        using var page = factory.CreatePageContext();
        var cut = page.Render<FacadePM.Web.Components.Pages.ChangePassword>();
        // The page has three password inputs, in this order: current, new, confirm. The same new
        // value fills both of the last two.
        void Submit(string current, string next)
        {
            cut.FindAll("input[type=password]")[0].Change(current);
            cut.FindAll("input[type=password]")[1].Change(next);
            cut.FindAll("input[type=password]")[2].Change(next);
            cut.Find("button").Click();
        }

        Submit("not-the-password", "Another-Pass-99");
        cut.WaitForAssertion(() => Assert.Contains("error-state", cut.Markup));
        Submit(FacadePmFactory.AdminPassword, "Another-Pass-99");
        cut.WaitForAssertion(() => Assert.Contains("Password changed.", cut.Markup));

        var user = await QueryAsync(db => db.LocalUsers.SingleAsync(item => item.UserName == FacadePmFactory.AdminUserName));
        Assert.True(LocalPasswordHasher.Verify("Another-Pass-99", user.PasswordHash));
        await using var scope = factory.Services.CreateAsyncScope();
        // Sets the admin password back so that later tests on the shared fixture can still sign in
        // with AdminPassword.
        await scope.ServiceProvider.GetRequiredService<LocalUserService>().ChangePasswordAsync(user.Id, "Another-Pass-99", FacadePmFactory.AdminPassword, user.Id, user.UserName);
    }

    [Fact]
    public async Task RouteGateMenuAndHomePageFollowLicenceRoleAndDatabase()
    {
        var admin = await factory.SignInAsAdminAsync();
        await using (var scope = factory.Services.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
            var project = new Project { ProjectNumber = "HOME-1", Name = "Home", ClientName = "C", Location = "L", PlannedStartDate = new(2026, 1, 1), PlannedFinishDate = new(2026, 2, 1) };
            // Adds a completed activity for the home-page figures and a Viewer-role user for the
            // menu check.
            db.AddRange(project,
                new FacadeActivity { Project = project, ActivityCode = "H1", Name = "Done", UnitOfMeasure = "m2", ResponsibleParty = "P", Status = ActivityStatus.Complete },
                new LocalUser { UserName = "viewer", DisplayName = "Viewer", PasswordHash = LocalPasswordHasher.Hash("Viewer-Pass-1"), Roles = { new LocalUserRole { Role = ApplicationRole.Viewer } } });
            await db.SaveChangesAsync();
        }

        var home = await admin.GetStringAsync("/");
        Assert.Contains("Total projects", home);
        Assert.Contains("Completed activities", home);
        Assert.Contains("href=\"/admin/users\"", home);
        Assert.Contains("href=\"/projects\"", home);
        // These pages answer 200 for a signed-in admin.
        foreach (var open in new[] { "/access-denied", "/Error", "/feature-not-licensed" })
            Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync(open)).StatusCode);
        Assert.Contains("Feature not licensed", await admin.GetStringAsync("/feature-not-licensed"));

        var viewer = factory.CreateBrowser();
        await viewer.PostAsync("/login", new FormUrlEncodedContent(new Dictionary<string, string> { ["userName"] = "viewer", ["password"] = "Viewer-Pass-1", ["returnUrl"] = "/" }));
        var viewerHome = await viewer.GetStringAsync("/");
        Assert.Contains("href=\"/projects\"", viewerHome);
        // The viewer gets the projects link but not the user-administration link.
        Assert.DoesNotContain("href=\"/admin/users\"", viewerHome);

        using var page = factory.CreatePageContext();
        // The route points at a page that is not in the catalogue, so the gate shows the
        // not-licensed message in place of the child content.
        var gate = page.Render<CommercialRouteGate>(parameters => parameters
            .Add(p => p.RouteData, new RouteData(typeof(UncataloguedPage), new Dictionary<string, object?>()))
            .Add(p => p.ChildContent, (RenderFragment)(b => b.AddContent(0, "page body"))));
        gate.WaitForAssertion(() => Assert.Contains("Feature not licensed", gate.Markup));
        Assert.DoesNotContain("page body", gate.Markup);
    }

    /// <summary>
    /// Exists only to give the gate route data for a page that is not in the catalogue.
    /// </summary>
    [Route("/not-in-the-catalogue")]
    private sealed class UncataloguedPage : ComponentBase;

    [Fact]
    public async Task SchedulePrintApiListsCreatesAndArchivesRevisions()
    {
        var admin = await factory.SignInAsAdminAsync();
        int projectId;
        await using (var scope = factory.Services.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
            var project = new Project { ProjectNumber = "PRINT-1", Name = "Print", ClientName = "C", Location = "L", PlannedStartDate = new(2026, 1, 1), PlannedFinishDate = new(2026, 2, 1) };
            db.Add(project);
            await db.SaveChangesAsync();
            projectId = project.Id;
        }

        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/schedule-print/999999")).StatusCode);
        // A projectId in the body that differs from the route's id gives 400.
        var mismatch = await admin.PostAsJsonAsync($"/api/schedule-print/{projectId}/revisions", new { projectId = projectId + 1, revisionCode = "A", description = "Issue", issueDate = "2026-03-01" });
        Assert.Equal(HttpStatusCode.BadRequest, mismatch.StatusCode);
        var created = await admin.PostAsJsonAsync($"/api/schedule-print/{projectId}/revisions", new { projectId, revisionCode = "A", description = "Issue for review", issueDate = "2026-03-01" });
        // The id of the new revision is read from the JSON response so the archive calls can
        // target it.
        var revisionId = (await created.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>()).GetProperty("id").GetInt32();
        Assert.Contains("Issue for review", await admin.GetStringAsync($"/api/schedule-print/{projectId}"));

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/schedule-print/{projectId}/revisions/{revisionId}")).StatusCode);
        // Deleting the same revision a second time gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/schedule-print/{projectId}/revisions/{revisionId}")).StatusCode);
        Assert.DoesNotContain("Issue for review", await admin.GetStringAsync($"/api/schedule-print/{projectId}"));
        // An anonymous browser gets a 302 Found response in place of the data.
        Assert.Equal(HttpStatusCode.Found, (await factory.CreateBrowser().GetAsync($"/api/schedule-print/{projectId}")).StatusCode);
    }
}

/// <summary>
/// In the same collection as StartupTests, so the environment variable set below cannot leak into
/// tests running at the same time.
/// </summary>
[Collection("ProcessEnvironment")]
public class LauncherTests
{
    [Fact]
    public async Task ReadinessEchoesTheTokenAndShutdownNeedsTheConfiguredToken()
    {
        // Set before the factory is built, and cleared in the finally block so no later host picks
        // it up.
        Environment.SetEnvironmentVariable("FACADEPM_READINESS_TOKEN", "ready-123");
        try
        {
            // The shutdown token is supplied as a host setting, separate from the readiness
            // variable.
            using var host = new FacadePmFactory().WithWebHostBuilder(builder => builder.UseSetting("FACADEPM_LAUNCHER_SHUTDOWN_TOKEN", "stop-456"));
            var client = host.CreateClient();
            Assert.Contains("ready-123", await client.GetStringAsync("/health/ready"));

            var lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();
            async Task<HttpStatusCode> ShutdownAsync(string? token)
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "/internal/launcher/shutdown");
                // The header is sent only when a token is given, so null tests a request with no
                // token at all.
                if (token is not null) request.Headers.Add("X-FacadePM-Launcher-Token", token);
                return (await client.SendAsync(request)).StatusCode;
            }

            Assert.Equal(HttpStatusCode.Forbidden, await ShutdownAsync(null));
            Assert.Equal(HttpStatusCode.Forbidden, await ShutdownAsync("wrong"));
            // Refused requests must not start shutdown. Only the configured token triggers
            // ApplicationStopping.
            Assert.False(lifetime.ApplicationStopping.IsCancellationRequested);
            Assert.Equal(HttpStatusCode.Accepted, await ShutdownAsync("stop-456"));
            Assert.True(lifetime.ApplicationStopping.IsCancellationRequested);
        }
        finally
        {
            Environment.SetEnvironmentVariable("FACADEPM_READINESS_TOKEN", null);
        }
    }
}
