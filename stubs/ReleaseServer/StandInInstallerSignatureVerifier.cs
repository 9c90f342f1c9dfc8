// Stand-in for Windows Authenticode verification of the update installer (WinVerifyTrust and the
// publisher's code-signing certificate), which cannot run here. A "signed" installer is the payload
// followed by a trailer: Marker, the signer's certificate (base64 DER), a newline, and an RSA-SHA256
// signature of the payload (base64), a newline. The file verifies only when that signature is good
// AND the certificate is one of the publishers the local trust file names.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using FacadePM.Application.Updates;

namespace FacadePM.Stubs.ReleaseServer;

public sealed class StandInInstallerSignatureVerifier : IInstallerSignatureVerifier
{
    public static readonly byte[] Marker = Encoding.ASCII.GetBytes("\n#facadepm-standin-code-signature:");

    /// <summary>Appends the stand-in code signature of <paramref name="certificate"/> (with private key) to the payload.</summary>
    public static byte[] Sign(byte[] payload, X509Certificate2 certificate)
    {
        using var key = certificate.GetRSAPrivateKey() ?? throw new ArgumentException("An RSA signing certificate is required.");
        var signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return [.. payload, .. Marker, .. Encoding.ASCII.GetBytes($"{Convert.ToBase64String(certificate.RawData)}\n{Convert.ToBase64String(signature)}\n")];
    }

    public async Task<InstallerSignatureVerification> VerifyAsync(
        string installerPath, IReadOnlyList<UpdateTrustedSigner> trustedPublishers, CancellationToken cancellationToken)
    {
        const string timestamp = "Not timestamped (stand-in code-signature check)";
        var bytes = await File.ReadAllBytesAsync(installerPath, cancellationToken);
        var at = bytes.AsSpan().LastIndexOf(Marker);
        var parts = at < 0 ? [] : Encoding.ASCII.GetString(bytes, at + Marker.Length, bytes.Length - at - Marker.Length).Split('\n');
        if (parts.Length < 2)
            return new InstallerSignatureVerification(false, null, null, timestamp, "The installer carries no code signature.");
        try
        {
            using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(parts[0]));
            using var key = certificate.GetRSAPublicKey();
            if (key?.VerifyData(bytes.AsSpan(0, at), Convert.FromBase64String(parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) != true)
                return new InstallerSignatureVerification(false, certificate.Subject, null, timestamp, "The installer's code signature is invalid.");
            var publisher = trustedPublishers.FirstOrDefault(signer => signer.LoadCertificate()?.Thumbprint == certificate.Thumbprint);
            return publisher is null
                ? new InstallerSignatureVerification(false, certificate.Subject, null, timestamp, $"The installer publisher '{certificate.Subject}' is not named by the local trust file.")
                : new InstallerSignatureVerification(true, certificate.Subject, publisher.SigningMode, timestamp, null);
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            return new InstallerSignatureVerification(false, null, null, timestamp, "The installer's code signature cannot be read.");
        }
    }
}
