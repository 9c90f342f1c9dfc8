using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Routing;

namespace FacadePM.Web;

public static class LauncherShutdownEndpoint
{
    /// <summary>
    /// POST /internal/launcher/shutdown with header <c>X-FacadePM-Launcher-Token</c>: the token is
    /// compared in constant time with the configured one; a blank configured or sent token is
    /// refused (403). On a match the host is asked to stop (202).
    /// </summary>
    public static IEndpointConventionBuilder MapLauncherShutdown(this IEndpointRouteBuilder endpoints, string? shutdownToken) =>
        endpoints.MapPost("/internal/launcher/shutdown", (HttpContext context, IHostApplicationLifetime lifetime) =>
        {
            var sent = context.Request.Headers["X-FacadePM-Launcher-Token"].ToString();
            if (string.IsNullOrWhiteSpace(shutdownToken) || string.IsNullOrWhiteSpace(sent) ||
                !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(sent), Encoding.UTF8.GetBytes(shutdownToken)))
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            LauncherLifecycleDiagnostics.Write("LauncherShutdownRequested", new Dictionary<string, object?> { ["ShutdownInitiator"] = "Launcher" });
            lifetime.StopApplication();
            return Results.Accepted();
        }).AllowAnonymous().DisableAntiforgery();
}
