namespace FacadePM.Application.Updates;

public sealed record UpdateReleaseInstaller(string? FileName, string? Url, long SizeBytes, string? Sha256);

/// <summary>
/// The signed release manifest (JSON). Its detached signature is RSA-SHA256 (PKCS#1 v1.5) over the
/// exact manifest bytes, base64.
/// </summary>
public sealed record UpdateReleaseManifest(
    string? ReleaseId,
    string? Version,
    string? Channel,
    bool Mandatory,
    string? MinimumSupportedVersion,
    DateTime? PublishedAtUtc,
    string? ReleaseNotes,
    UpdateReleaseInstaller? Installer)
{
    /// <summary>
    /// Compares "1.2.3[-pre][+build]" versions numerically; a pre-release sorts before its release.
    /// </summary>
    public static int CompareVersions(string left, string right)
    {
        var (leftCore, leftPre) = Parse(left);
        var (rightCore, rightPre) = Parse(right);
        var result = leftCore.CompareTo(rightCore);
        if (result != 0 || leftPre == rightPre) return result;
        return leftPre.Length == 0 ? 1 : rightPre.Length == 0 ? -1 : string.CompareOrdinal(leftPre, rightPre);
    }

    private static (System.Version Core, string Pre) Parse(string value)
    {
        var text = value.Split('+')[0].Trim();
        var dash = text.IndexOf('-');
        var core = dash < 0 ? text : text[..dash];
        var version = System.Version.TryParse(core.Contains('.') ? core : core + ".0", out var parsed) ? parsed : new System.Version(0, 0);
        return (new System.Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0)),
            dash < 0 ? string.Empty : text[(dash + 1)..]);
    }
}
