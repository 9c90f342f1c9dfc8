using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace FacadePM.Application.Updates;

/// <summary>
/// A signer named by the local trust file: its certificate subject, its signing mode
/// ("SignedTest" or "SignedRelease") and the certificate itself as base64 DER.
/// </summary>
public sealed record UpdateTrustedSigner(string Subject, string SigningMode, string Certificate)
{
    public const string SignedTest = "SignedTest";
    public const string SignedRelease = "SignedRelease";

    /// <summary>The certificate, or null when it cannot be read or its subject is not the one named.</summary>
    public X509Certificate2? LoadCertificate()
    {
        try
        {
            var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(Certificate));
            return certificate.Subject == Subject ? certificate : null;
        }
        catch (FormatException) { return null; }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
    }
}

/// <summary>
/// The independently distributed trust file (JSON): {"channels": [...], "signers": [{subject,
/// signingMode, certificate}]}. Trust is only ever read from this local file, never from a manifest.
/// </summary>
public sealed record UpdateTrustConfiguration(IReadOnlyList<string>? Channels, IReadOnlyList<UpdateTrustedSigner>? Signers)
{
    public static UpdateTrustConfiguration Load(string path) =>
        JsonSerializer.Deserialize<UpdateTrustConfiguration>(File.ReadAllText(path), JsonSerializerOptions.Web)
        ?? throw new InvalidDataException("The trust configuration file is empty.");

    /// <summary>A channel is allowed when the file lists it, or when it lists none and the channel is Stable, Beta or Internal.</summary>
    public bool AllowsChannel(string channel) =>
        Channels is { Count: > 0 } ? Channels.Contains(channel) : channel is "Stable" or "Beta" or "Internal";

    /// <summary>SignedRelease signers always; SignedTest signers only when test signing is allowed.</summary>
    public IReadOnlyList<UpdateTrustedSigner> AcceptedSigners(bool allowTestSigning) =>
        (Signers ?? []).Where(signer => signer.SigningMode == UpdateTrustedSigner.SignedRelease
            || (allowTestSigning && signer.SigningMode == UpdateTrustedSigner.SignedTest)).ToList();
}
