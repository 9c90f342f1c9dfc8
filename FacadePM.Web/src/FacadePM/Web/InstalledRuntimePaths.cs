namespace FacadePM.Web;

/// <summary>
/// Detects the installed layout: the program runs from an install folder that holds an
/// <c>installed.marker</c> file beside the binaries. Then the content root is that folder and the
/// SQLite database lives under the data root (the override, else LocalApplicationData/FacadePM).
/// </summary>
public sealed record InstalledRuntimePaths(string InstallRoot, string DataRoot)
{
    public const string MarkerFileName = "installed.marker";

    public static InstalledRuntimePaths? Detect(string baseDirectory, string localApplicationData, string? dataRootOverride)
    {
        if (string.IsNullOrWhiteSpace(baseDirectory) || !File.Exists(Path.Combine(baseDirectory, MarkerFileName)))
            return null;

        var dataRoot = string.IsNullOrWhiteSpace(dataRootOverride)
            ? Path.Combine(localApplicationData, "FacadePM")
            : dataRootOverride;
        return new InstalledRuntimePaths(Path.GetFullPath(baseDirectory), Path.GetFullPath(dataRoot));
    }

    /// <summary>
    /// Points the default connection at the data root's database file and names SQLite as the
    /// provider.
    /// </summary>
    public void ApplySqliteConfiguration(ConfigurationManager configuration)
    {
        Directory.CreateDirectory(DataRoot);
        configuration["Database:Provider"] = "Sqlite";
        configuration["ConnectionStrings:DefaultConnection"] = $"Data Source={Path.Combine(DataRoot, "facadepm.db")}";
    }
}
