using System.Net;
using System.Text.RegularExpressions;
using Bunit;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace FacadePM.Tests;

/// <summary>
/// The program as Program.cs joins it, in Development, on its own new SQLite file. Each test class
/// that takes it as a class fixture gets a fresh database with the trial licence.
/// </summary>
public sealed class FacadePmFactory : WebApplicationFactory<Program>
{
    public const string AdminUserName = "admin";
    public const string AdminPassword = "Facade-Admin-2026";

    public string ContentRoot { get; } = Directory.CreateTempSubdirectory("facadepm-host-").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Development");
        builder.UseSetting("ConnectionStrings:DefaultConnection", $"Data Source={Path.Combine(ContentRoot, "facadepm.db")}");
    }

    /// <summary>
    /// A client that keeps cookies and does not follow redirects, so tests see each answer.
    /// </summary>
    public HttpClient CreateBrowser() =>
        CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = true });

    /// <summary>
    /// Sets the administrator password through /first-use when still needed, then signs in.
    /// </summary>
    public async Task<HttpClient> SignInAsAdminAsync()
    {
        var browser = CreateBrowser();
        var firstUse = await browser.GetAsync("/first-use");
        if (firstUse.StatusCode == HttpStatusCode.OK)
        {
            var setup = await PostFormAsync(browser, "/first-use", ("newPassword", AdminPassword), ("confirmPassword", AdminPassword));
            Assert.Equal("/login?setup=complete", setup.Headers.Location?.OriginalString);
        }

        var login = await browser.PostAsync("/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["userName"] = AdminUserName, ["password"] = AdminPassword, ["returnUrl"] = "/"
        }));
        Assert.Equal("/", login.Headers.Location?.OriginalString);
        return browser;
    }

    /// <summary>
    /// Posts a form the way the page does: GETs the page for its antiforgery token first.
    /// </summary>
    public static async Task<HttpResponseMessage> PostFormAsync(HttpClient browser, string path, params (string Name, string Value)[] fields)
    {
        var page = await browser.GetStringAsync(path);
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\"[^>]*value=\"([^\"]+)\"").Groups[1].Value;
        var form = fields.ToDictionary(field => field.Name, field => field.Value);
        form["__RequestVerificationToken"] = WebUtility.HtmlDecode(token);
        return await browser.PostAsync(path, new FormUrlEncodedContent(form));
    }

    /// <summary>
    /// A bunit context for clicks and form posts inside an interactive page, with this program's
    /// services (one scope) and an administrator signed in.
    /// </summary>
    public BunitContext CreatePageContext()
    {
        var context = new BunitContext();
        context.Services.AddFallbackServiceProvider(Services.CreateScope().ServiceProvider);
        context.AddAuthorization().SetAuthorized(AdminUserName).SetRoles("Administrator")
            .SetClaims(new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.NameIdentifier, "1"));
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        return context;
    }
}
