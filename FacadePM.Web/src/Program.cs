/*
 * Boots the web host, prepares the database and maps the HTTP surface. It first checks whether the
 * app is running from an installed location, which changes the content root and may switch the
 * database to SQLite. Services, cookie authentication and role policies are registered, and the
 * database is migrated and seeded before any request is served. Requests then pass through
 * authentication, a diagnostics wrapper, a first-use gate and authorization, in that order, before
 * reaching the minimal API endpoints and the Razor components.
 */
using System.Security.Claims;
using FacadePM.Infrastructure;
using FacadePM.Infrastructure.Data;
using FacadePM.Application;
using FacadePM.Application.Admin;
using FacadePM.Application.Scheduling;
using FacadePM.Application.Auth;
using FacadePM.Application.Updates;
using FacadePM.Web.Components;
using FacadePM.Web.Services;
using FacadePM.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;
using FacadePM.Domain.Enums;

// A null result means no installed layout was found, so the default builder and configuration are
// used unchanged.
var installedDetection = InstalledRuntimePaths.Detect(
    AppContext.BaseDirectory,
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
    Environment.GetEnvironmentVariable("FACADEPM_INSTALLED_DATA_ROOT"));
// When an installed layout is detected, the content root is set to its install root;
// AddInfrastructure later receives that same path.
var builder = installedDetection is null
    ? WebApplication.CreateBuilder(args)
    : WebApplication.CreateBuilder(new WebApplicationOptions
    {
        Args = args,
        ContentRootPath = installedDetection.InstallRoot
    });
if (installedDetection is not null)
{
    // The installed SQLite settings apply only when no provider is configured or the provider is
    // Sqlite; any other configured provider is left as it is.
    var configuredProvider = builder.Configuration["Database:Provider"];
    if (string.IsNullOrWhiteSpace(configuredProvider) ||
        configuredProvider.Equals("Sqlite", StringComparison.OrdinalIgnoreCase))
        installedDetection.ApplySqliteConfiguration(builder.Configuration);
}

builder.Services.AddRazorComponents()
    .AddInteractiveServerComponents();
builder.Services.AddInfrastructure(builder.Configuration, builder.Environment.ContentRootPath);
builder.Services.AddHostedService<UpdateCheckHostedService>();

builder.Services.AddCascadingAuthenticationState();
// The scheme name "FacadePMLocal" must match the name used by SignInAsync, SignOutAsync and the
// ClaimsIdentity in the login endpoint.
builder.Services.AddAuthentication("FacadePMLocal")
    .AddCookie("FacadePMLocal", options =>
    {
        options.LoginPath = "/login";
        options.LogoutPath = "/logout";
        options.AccessDeniedPath = "/access-denied";
        options.Cookie.Name = "FacadePM.Auth";
        options.SlidingExpiration = true;
    });

builder.Services.AddAuthorization(options =>
{
    options.AddPolicy("AdminOnly", policy => policy.RequireRole(ApplicationRole.Administrator.ToString()));
    // Administrator appears in every policy, so an administrator passes all four checks.
    options.AddPolicy("ProjectControls", policy => policy.RequireRole(
        ApplicationRole.Administrator.ToString(),
        ApplicationRole.ProjectManager.ToString()));
    options.AddPolicy("Commercial", policy => policy.RequireRole(
        ApplicationRole.Administrator.ToString(),
        ApplicationRole.CommercialManager.ToString()));
    options.AddPolicy("Reporting", policy => policy.RequireRole(
        ApplicationRole.Administrator.ToString(),
        ApplicationRole.ProjectManager.ToString(),
        ApplicationRole.CommercialManager.ToString(),
        ApplicationRole.Viewer.ToString()));
});

var app = builder.Build();
// The readiness token comes straight from the environment, while the shutdown token is read
// through configuration.
var launchReadinessToken = Environment.GetEnvironmentVariable("FACADEPM_READINESS_TOKEN");
var launcherShutdownToken = builder.Configuration["FACADEPM_LAUNCHER_SHUTDOWN_TOKEN"];
LauncherLifecycleDiagnostics.Write("BackendHostStarting", new Dictionary<string, object?>
{
    ["BackendHasExited"] = false,
    ["Port5188Listening"] = false
});
// The lifetime callbacks only emit diagnostic events; the host's startup and shutdown do not
// depend on them.
app.Lifetime.ApplicationStarted.Register(() => LauncherLifecycleDiagnostics.Write("BackendHostStarted", new Dictionary<string, object?>
{
    ["BackendHasExited"] = false,
    ["Port5188Listening"] = true
}));
app.Lifetime.ApplicationStopping.Register(() => LauncherLifecycleDiagnostics.Write("BackendHostStopping", new Dictionary<string, object?>
{
    ["BackendHasExited"] = false,
    ["ShutdownInitiator"] = "BackendHost"
}));
app.Lifetime.ApplicationStopped.Register(() => LauncherLifecycleDiagnostics.Write("BackendHostStopped", new Dictionary<string, object?>
{
    ["Port5188Listening"] = false,
    ["ShutdownInitiator"] = "BackendHost"
}));

{
    // The scope disposes the DbContext and services once startup data work ends, so none of them
    // outlive this block.
    using var migrationScope = app.Services.CreateScope();
    var dbContext = migrationScope.ServiceProvider.GetRequiredService<FacadePmDbContext>();
    // Any leftover migration lock table is removed before MigrateAsync applies pending migrations.
    await dbContext.Database.ExecuteSqlRawAsync("DROP TABLE IF EXISTS __EFMigrationsLock;");
    await dbContext.Database.MigrateAsync();

    // These calls run after MigrateAsync because they read and write tables that the migrations
    // create.
    await migrationScope.ServiceProvider.GetRequiredService<ApplicationSettingsService>().EnsureDefaultsAsync();
    await migrationScope.ServiceProvider.GetRequiredService<LocalUserService>().EnsureDevelopmentAdminAsync();
    await migrationScope.ServiceProvider.GetRequiredService<ApplicationLicenceService>().StartOrEnsureTrialAsync();

    // Demo data is seeded only in Development and only when "--seed-demo" is passed, compared
    // case-insensitively.
    if (app.Environment.IsDevelopment() && args.Contains("--seed-demo", StringComparer.OrdinalIgnoreCase))
    {
        await DevelopmentSeeder.SeedDemoDataAsync(dbContext);
        Console.WriteLine("Demo facade data seeded.");
    }
}

if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Error");
    app.UseHsts();
}

app.UseHttpsRedirection();

// When a packaged framework-scripts folder is found, its files are served under "/_framework"
// ahead of the default static files.
var frameworkScriptsPath = GetPackagedFrameworkScriptsPath();
if (frameworkScriptsPath is not null)
{
    app.UseStaticFiles(new StaticFileOptions
    {
        FileProvider = new PhysicalFileProvider(frameworkScriptsPath),
        RequestPath = "/_framework"
    });
}

app.UseStaticFiles();
app.UseAuthentication();
// This runs after UseAuthentication so that context.User is populated; the finally block logs the
// response even when a later step throws.
app.Use(async (context, next) =>
{
    var pathClassification = LauncherLifecycleDiagnostics.ClassifyRequestPath(context.Request.Path);
    var captureTransition = pathClassification is "FirstUse" or "SignIn";
    if (captureTransition)
    {
        LauncherLifecycleDiagnostics.Write("AuthenticationTransitionRequest", new Dictionary<string, object?>
        {
            ["RequestPathClassification"] = pathClassification,
            ["AuthenticatedRequest"] = context.User.Identity?.IsAuthenticated == true
        });
    }
    try { await next(); }
    finally
    {
        if (captureTransition)
        {
            LauncherLifecycleDiagnostics.Write("AuthenticationTransitionResponse", new Dictionary<string, object?>
            {
                ["RequestPathClassification"] = pathClassification,
                ["AuthenticatedRequest"] = context.User.Identity?.IsAuthenticated == true,
                ["ResponseStatusCode"] = context.Response.StatusCode
            });
        }
    }
});
// The first-use gate runs before UseAuthorization, so its redirects take effect before any
// authorization challenge.
app.Use(async (context, next) =>
{
    var userService = context.RequestServices.GetRequiredService<LocalUserService>();
    var firstUseRequired = await userService.IsFirstUseSetupRequiredAsync(context.RequestAborted);
    var firstUsePath = context.Request.Path.StartsWithSegments("/first-use");
    var launcherShutdownPath = context.Request.Path.Equals(
        "/internal/launcher/shutdown",
        StringComparison.Ordinal);

    // Once setup is finished, a POST to "/first-use" gets a 409 and never reaches the first-use
    // endpoint; other methods are sent to the login page.
    if (!firstUseRequired && firstUsePath)
    {
        if (HttpMethods.IsPost(context.Request.Method))
        {
            context.Response.StatusCode = StatusCodes.Status409Conflict;
            return;
        }

        context.Response.Redirect("/login");
        return;
    }

    // The launcher shutdown path is exempt so that shutdown works while setup is still pending.
    if (!launcherShutdownPath && FirstUseAccessPolicy.RequiresRedirect(firstUseRequired, context.Request.Path))
    {
        context.Response.Redirect("/first-use");
        return;
    }

    await next();
});
app.UseAuthorization();
app.UseAntiforgery();

// Without a readiness token the endpoint reports 503; with one it echoes the token in the JSON
// body.
app.MapGet("/health/ready", () => string.IsNullOrWhiteSpace(launchReadinessToken)
    ? Results.StatusCode(StatusCodes.Status503ServiceUnavailable)
    : Results.Json(new { status = "ready", token = launchReadinessToken }))
    .AllowAnonymous();
app.MapLauncherShutdown(launcherShutdownToken);

app.MapGet("/api/facadeops/auth/login", async (
    IFacadeOpsDesktopSession desktopSession,
    CancellationToken cancellationToken) =>
{
    var result = await desktopSession.BeginLoginAsync(cancellationToken);
    // Only an absolute HTTPS authorization URI is followed; a failed result, an empty value, a
    // relative URI or another scheme all land on the failure page.
    if (!result.Succeeded ||
        string.IsNullOrWhiteSpace(result.AuthorizationUri) ||
        !Uri.TryCreate(result.AuthorizationUri, UriKind.Absolute, out var authorizationUri) ||
        authorizationUri.Scheme != Uri.UriSchemeHttps)
    {
        return Results.Redirect("/admin/updates?facadeops=login-failed");
    }

    return Results.Redirect(authorizationUri.AbsoluteUri);
}).RequireAuthorization("AdminOnly");

app.MapGet("/api/facadeops/auth/callback", async (
    HttpContext httpContext,
    IFacadeOpsDesktopSession desktopSession,
    CancellationToken cancellationToken) =>
{
    // An "error" query value short-circuits before the session is called; a missing "code" or
    // "state" is passed on as an empty string.
    var error = httpContext.Request.Query["error"].ToString();
    if (!string.IsNullOrWhiteSpace(error))
        return Results.Redirect("/admin/updates?facadeops=login-failed");

    var code = httpContext.Request.Query["code"].ToString();
    var state = httpContext.Request.Query["state"].ToString();
    var result = await desktopSession.CompleteLoginAsync(code, state, cancellationToken);
    return Results.Redirect(
        result.Succeeded
            ? "/admin/updates?facadeops=connected"
            : "/admin/updates?facadeops=login-failed");
}).RequireAuthorization("AdminOnly");

// This endpoint is reached only while setup is pending, because the middleware above answers POSTs
// here with 409 once setup is done.
app.MapPost("/first-use", async (
    HttpContext httpContext,
    LocalUserService userService,
    [FromForm] string newPassword,
    [FromForm] string confirmPassword) =>
{
    // Mismatched passwords are rejected with an ordinal comparison before the service is called,
    // so password policy is checked only on matching input.
    if (!string.Equals(newPassword, confirmPassword, StringComparison.Ordinal))
        return Results.Redirect("/first-use?error=mismatch");

    var result = await userService.CompleteFirstUseSetupAsync(newPassword, httpContext.RequestAborted);
    return result.Succeeded
        ? Results.Redirect("/login?setup=complete")
        : Results.Redirect("/first-use?error=policy");
}).AllowAnonymous();

// Every route in the group requires the Reporting policy and passes through the "Scheduling.Core"
// feature filter; routes that add ProjectControls must satisfy both policies.
var scheduleReportGroup = app.MapGroup("/api/schedule-print")
    .RequireAuthorization("Reporting")
    .AddEndpointFilter(new CommercialFeatureEndpointFilter("Scheduling.Core"));

scheduleReportGroup.MapGet("/{projectId:int}", async Task<IResult> (
    int projectId,
    FacadePmDbContext dbContext,
    SchedulePrintRevisionService revisionService,
    ApplicationSettingsService settingsService,
    CancellationToken cancellationToken) =>
{
    // Archived or unknown projects return 404; the projection loads only the header fields the
    // print view sends back.
    var project = await dbContext.Projects
        .AsNoTracking()
        .Where(item => item.Id == projectId && !item.IsArchived)
        .Select(item => new
        {
            item.Id,
            item.ProjectNumber,
            item.Name,
            item.ClientName,
            item.Location,
            item.ScheduleDataDate
        })
        .FirstOrDefaultAsync(cancellationToken);

    if (project is null)
        return Results.NotFound();

    var settings = await settingsService.GetSnapshotAsync(cancellationToken);
    var revisions = await revisionService.ListAsync(projectId, cancellationToken);

    return Results.Ok(new
    {
        project,
        companyName = settings.CompanyName,
        revisions
    });
});

scheduleReportGroup.MapPost("/{projectId:int}/revisions", async Task<IResult> (
    int projectId,
    [FromBody] SchedulePrintRevisionRequest request,
    SchedulePrintRevisionService revisionService,
    CancellationToken cancellationToken) =>
{
    // The body's ProjectId must equal the route id, so a request for project 5 that posts a body
    // naming project 7 gets a 400.
    if (request.ProjectId != projectId)
        return Results.BadRequest(new { error = "The route project and revision project must match." });

    try
    {
        var row = await revisionService.CreateAsync(request, cancellationToken);
        return Results.Ok(row);
    }
    catch (InvalidOperationException ex)
    {
        // InvalidOperationException from CreateAsync is returned as a 400 with its message; any
        // other exception propagates.
        return Results.BadRequest(new { error = ex.Message });
    }
}).RequireAuthorization("ProjectControls");

scheduleReportGroup.MapDelete("/{projectId:int}/revisions/{revisionId:int}", async Task<IResult> (
    int projectId,
    int revisionId,
    SchedulePrintRevisionService revisionService,
    CancellationToken cancellationToken) =>
{
    try
    {
        await revisionService.ArchiveAsync(projectId, revisionId, cancellationToken);
        return Results.NoContent();
    }
    catch (InvalidOperationException ex)
    {
        // In this route an InvalidOperationException is mapped to 404, unlike the create route,
        // which maps it to 400.
        return Results.NotFound(new { error = ex.Message });
    }
}).RequireAuthorization("ProjectControls");

app.MapPost("/login", async (
    HttpContext httpContext,
    LocalUserService userService,
    [FromForm] string userName,
    [FromForm] string password,
    [FromForm] string returnUrl) =>
{
    var result = await userService.ValidateLoginAsync(userName, password, httpContext.RequestAborted);
    // The failed-login redirect keeps returnUrl escaped; a null value becomes an empty string.
    if (!result.Succeeded || result.UserId is null)
        return Results.Redirect("/login?error=1&returnUrl=" + Uri.EscapeDataString(returnUrl ?? string.Empty));

    var claims = new List<Claim>
    {
        new(ClaimTypes.NameIdentifier, result.UserId.Value.ToString()),
        new(ClaimTypes.Name, result.UserName),
        new("display_name", result.DisplayName)
    };

    // Each role becomes a ClaimTypes.Role claim, and the policies registered above match against
    // these claim values.
    claims.AddRange(result.Roles.Select(role => new Claim(ClaimTypes.Role, role.ToString())));

    var identity = new ClaimsIdentity(claims, "FacadePMLocal");
    await httpContext.SignInAsync("FacadePMLocal", new ClaimsPrincipal(identity), new AuthenticationProperties
    {
        IsPersistent = true
    });

    // A user who must change the password is sent to first-use setup instead of returnUrl.
    return Results.Redirect(result.MustChangePassword ? "/first-use" : GetSafeReturnUrl(returnUrl));
}).DisableAntiforgery();

app.MapGet("/logout", async (
    HttpContext httpContext,
    ApplicationAuditService auditService) =>
{
    // The user id is null when the claim is missing or does not parse as an integer.
    var userId = int.TryParse(httpContext.User.FindFirstValue(ClaimTypes.NameIdentifier), out var parsedUserId)
        ? parsedUserId
        : (int?)null;
    var userName = httpContext.User.Identity?.Name;

    // An audit entry is written only for an authenticated user, but sign-out and the redirect run
    // either way.
    if (httpContext.User.Identity?.IsAuthenticated == true)
    {
        await auditService.RecordAsync(new AuditEventRequest(
            "Logout",
            "Auth",
            "Local user signed out.",
            UserId: userId,
            UserName: userName));
    }

    await httpContext.SignOutAsync("FacadePMLocal");
    return Results.Redirect("/login");
});

// RequireAuthorization with no policy applies the default policy, which requires an authenticated
// user, to the component routes.
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .RequireAuthorization();

app.Run();

// Only local paths are accepted: "/projects/3" is returned, while "//host", "/\host", an empty
// value, a value without a leading slash or one containing control characters all give "/".
static string GetSafeReturnUrl(string? returnUrl) =>
    !string.IsNullOrWhiteSpace(returnUrl) && returnUrl.StartsWith('/') &&
    (returnUrl.Length == 1 || (returnUrl[1] != '/' && returnUrl[1] != '\\')) &&
    !returnUrl.Any(char.IsControl)
        ? returnUrl
        : "/";

// Looks in the user's NuGet package cache for an assets folder containing blazor.web.js; it
// returns null if the package root is missing or no folder matches.
static string? GetPackagedFrameworkScriptsPath()
{
    var assetsPackageRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".nuget",
        "packages",
        "microsoft.aspnetcore.app.internal.assets");

    if (!Directory.Exists(assetsPackageRoot))
        return null;

    // Candidate folders are sorted descending by path text, ignoring case, and the first one that
    // holds blazor.web.js is used.
    return Directory.EnumerateDirectories(assetsPackageRoot)
        .Select(version => Path.Combine(version, "_framework"))
        .Where(path => File.Exists(Path.Combine(path, "blazor.web.js")))
        .OrderByDescending(path => path, StringComparer.OrdinalIgnoreCase)
        .FirstOrDefault();
}
