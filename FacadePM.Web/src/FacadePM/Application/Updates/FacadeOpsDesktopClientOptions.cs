namespace FacadePM.Application.Updates;

/// <summary>
/// The FacadeOps Desktop V1 client, bound from the "FacadeOpsDesktop" configuration section.
/// Disabled by default, which keeps the legacy manifest source.
/// </summary>
public sealed class FacadeOpsDesktopClientOptions
{
    public const string SectionName = "FacadeOpsDesktop";

    public bool Enabled { get; set; }
    /// <summary>The FacadeOps server (https).</summary>
    public string Origin { get; set; } = string.Empty;
    /// <summary>The OAuth2/OIDC provider (https) used with Authorization Code + PKCE.</summary>
    public string Authority { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string Audience { get; set; } = string.Empty;

    /// <summary>Null when the client is enabled and complete; otherwise what is wrong, for the administrator.</summary>
    public string? GetConfigurationError() =>
        !Enabled ? "The FacadeOps Desktop V1 client is not enabled."
        : !IsHttps(Origin) ? "FacadeOpsDesktop:Origin must be an absolute HTTPS address."
        : !IsHttps(Authority) ? "FacadeOpsDesktop:Authority must be an absolute HTTPS address."
        : string.IsNullOrWhiteSpace(ClientId) ? "FacadeOpsDesktop:ClientId is required."
        : string.IsNullOrWhiteSpace(Audience) ? "FacadeOpsDesktop:Audience is required."
        : null;

    private static bool IsHttps(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
}
