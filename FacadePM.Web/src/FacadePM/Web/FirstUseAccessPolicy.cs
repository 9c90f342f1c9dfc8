namespace FacadePM.Web;

/// <summary>
/// While first-use setup is pending every request goes to /first-use, except the setup page
/// itself, the launcher's readiness probe, the Blazor and framework assets and the error page.
/// </summary>
public static class FirstUseAccessPolicy
{
    private static readonly string[] ExemptPrefixes =
        ["/first-use", "/health/ready", "/_blazor", "/_framework", "/_content", "/Error"];

    public static bool RequiresRedirect(bool firstUseRequired, PathString path) =>
        firstUseRequired && !ExemptPrefixes.Any(prefix => path.StartsWithSegments(prefix, StringComparison.OrdinalIgnoreCase));
}
