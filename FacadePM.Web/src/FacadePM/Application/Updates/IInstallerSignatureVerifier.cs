namespace FacadePM.Application.Updates;

/// <summary>
/// Checks the installer's own code signature and names its publisher. A file whose publisher is not
/// one of the given trusted signers never verifies.
/// </summary>
public interface IInstallerSignatureVerifier
{
    Task<InstallerSignatureVerification> VerifyAsync(
        string installerPath, IReadOnlyList<UpdateTrustedSigner> trustedPublishers, CancellationToken cancellationToken);
}

public sealed record InstallerSignatureVerification(
    bool Verified, string? PublisherSubject, string? TrustCategory, string TimestampOutcome, string? FailureReason);
