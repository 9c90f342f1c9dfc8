using System.Text.Json;

namespace FacadePM.Web;

/// <summary>
/// Writes one JSON line per lifecycle event for the desktop launcher, to standard output and,
/// when <c>FACADEPM_LAUNCHER_DIAGNOSTICS_PATH</c> names a file, to that file. Never throws.
/// </summary>
public static class LauncherLifecycleDiagnostics
{
    private static readonly object Gate = new();

    public static void Write(string eventName, Dictionary<string, object?> properties)
    {
        try
        {
            var entry = new Dictionary<string, object?>(properties)
            {
                ["Event"] = eventName,
                ["TimestampUtc"] = DateTime.UtcNow.ToString("O"),
                ["ProcessId"] = Environment.ProcessId
            };
            var line = "[FacadePM.Launcher] " + JsonSerializer.Serialize(entry);
            var path = Environment.GetEnvironmentVariable("FACADEPM_LAUNCHER_DIAGNOSTICS_PATH");
            lock (Gate)
            {
                Console.Out.WriteLine(line);
                if (!string.IsNullOrWhiteSpace(path))
                    File.AppendAllText(path, line + Environment.NewLine);
            }
        }
        catch
        {
            // Diagnostics must never break start-up, shutdown or a request.
        }
    }

    /// <summary>
    /// "FirstUse" for /first-use, "SignIn" for /login and /logout, "Other" for anything else.
    /// </summary>
    public static string ClassifyRequestPath(PathString path) =>
        path.StartsWithSegments("/first-use", StringComparison.OrdinalIgnoreCase) ? "FirstUse"
        : path.StartsWithSegments("/login", StringComparison.OrdinalIgnoreCase) || path.StartsWithSegments("/logout", StringComparison.OrdinalIgnoreCase) ? "SignIn"
        : "Other";
}
