using System.Data.Common;
using System.Reflection;

namespace FacadePM.Application.Admin;

/// <summary>
/// The configured database provider (Database:Provider; blank means SQLite) and connection string
/// name. SQLite is the provider that runs; any other name is only reported, and local file backup
/// is then off.
/// </summary>
public sealed record DatabaseProfile(string? ConfiguredProvider, string ConnectionStringName = "DefaultConnection")
{
    public string ProviderName => string.IsNullOrWhiteSpace(ConfiguredProvider) ? "Sqlite" : ConfiguredProvider.Trim();

    public bool IsSqlite => ProviderName.Equals("Sqlite", StringComparison.OrdinalIgnoreCase);

    /// <summary>The program's informational version without its build metadata.</summary>
    public static string ApplicationVersion { get; } =
        (typeof(DatabaseProfile).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.1.0-local-preview").Split('+')[0];

    private static readonly string[] SecretKeyParts = ["password", "pwd", "user", "uid", "token", "secret", "key", "credential"];

    /// <summary>
    /// The connection string without credentials: every key naming a password, user, token,
    /// secret, key or credential is dropped. Example: "Server=db;User Id=sa;Password=x" gives
    /// "server=db".
    /// </summary>
    public static string SafeConnectionSummary(string? connectionString)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString ?? string.Empty };
        foreach (var key in builder.Keys.Cast<string>().ToList())
            if (SecretKeyParts.Any(part => key.Contains(part, StringComparison.OrdinalIgnoreCase)))
                builder.Remove(key);
        return builder.ConnectionString;
    }
}
