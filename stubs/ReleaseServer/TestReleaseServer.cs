// Stand-in for the FacadePM release server and its release-signing process, which are outside this
// repository: it publishes one release in a temporary folder (a channel manifest, its detached
// RSA-SHA256 signature "<manifest>.p7s", and an installer carrying the stand-in code signature),
// signed with a self-signed test certificate it creates, plus a local trust file naming that
// certificate as "SignedTest". StartHttp serves the same folder on a loopback port of 127.0.0.1.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FacadePM.Stubs.ReleaseServer;

public sealed class TestReleaseServer : IDisposable
{
    public const string SignerSubject = "CN=FacadePM Test Release Signing";
    private readonly X509Certificate2 certificate;
    private HttpListener? listener;

    private TestReleaseServer(string root, X509Certificate2 certificate, string installerFileName)
    {
        Root = root;
        this.certificate = certificate;
        InstallerPath = Path.Combine(root, installerFileName);
    }

    public string Root { get; }
    public string InstallerPath { get; }
    public string ManifestPath => Path.Combine(Root, "release-manifest.json");
    public string TrustFilePath => Path.Combine(Root, "release-trust.json");
    public Uri ManifestUri => new(ManifestPath);
    public JsonObject Manifest { get; private set; } = [];

    /// <summary>
    /// Builds and signs a release. With trustSigner false the trust file names another certificate
    /// with the same subject, so nothing the server signs is trusted.
    /// </summary>
    public static TestReleaseServer Create(string version, string channel = "Stable", bool mandatory = false,
        string? minimumSupportedVersion = null, bool trustSigner = true)
    {
        var server = new TestReleaseServer(Directory.CreateTempSubdirectory("facadepm-release-").FullName,
            CreateCertificate(), $"FacadePM-Setup-{version}.exe");
        File.WriteAllBytes(server.InstallerPath, StandInInstallerSignatureVerifier.Sign(
            Encoding.UTF8.GetBytes($"FacadePM {version} installer payload (test build {Guid.NewGuid():N})"), server.certificate));
        server.Manifest = new JsonObject
        {
            ["releaseId"] = $"facadepm-{channel}-{version}".ToLowerInvariant(),
            ["version"] = version,
            ["channel"] = channel,
            ["mandatory"] = mandatory,
            ["minimumSupportedVersion"] = minimumSupportedVersion,
            ["publishedAtUtc"] = DateTime.UtcNow.AddHours(-1),
            ["releaseNotes"] = $"FacadePM {version} test release."
        };
        server.Publish();
        var trusted = trustSigner ? server.certificate : CreateCertificate();
        File.WriteAllText(server.TrustFilePath, JsonSerializer.Serialize(new
        {
            channels = new[] { "Stable", "Beta", "Internal" },
            signers = new[] { new { subject = SignerSubject, signingMode = "SignedTest", certificate = Convert.ToBase64String(trusted.RawData) } }
        }));
        return server;
    }

    /// <summary>Writes the manifest (installer size and SHA-256 taken from the file on disk) and signs it.</summary>
    public void Publish()
    {
        var installer = File.ReadAllBytes(InstallerPath);
        Manifest["installer"] = new JsonObject
        {
            ["fileName"] = Path.GetFileName(InstallerPath),
            ["url"] = Path.GetFileName(InstallerPath),
            ["sizeBytes"] = installer.Length,
            ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(installer))
        };
        var bytes = Encoding.UTF8.GetBytes(Manifest.ToJsonString());
        File.WriteAllBytes(ManifestPath, bytes);
        using var key = certificate.GetRSAPrivateKey()!;
        File.WriteAllText(ManifestPath + ".p7s", Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
    }

    /// <summary>Serves the folder on http://127.0.0.1:port/ until disposed; returns the manifest address.</summary>
    public Uri StartHttp()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener = new HttpListener { Prefixes = { prefix } };
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var path = Path.Combine(Root, Path.GetFileName(context.Request.Url!.AbsolutePath));
                context.Response.StatusCode = File.Exists(path) ? 200 : 404;
                if (File.Exists(path)) await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(path));
                context.Response.Close();
            }
        });
        return new Uri(prefix + Path.GetFileName(ManifestPath));
    }

    public void Dispose()
    {
        listener?.Close();
        certificate.Dispose();
        Directory.Delete(Root, recursive: true);
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(SignerSubject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, critical: true));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }
}
