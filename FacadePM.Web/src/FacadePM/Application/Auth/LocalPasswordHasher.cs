using System.Security.Cryptography;

namespace FacadePM.Application.Auth;

/// <summary>
/// One-way password hashes: PBKDF2-HMAC-SHA512 with a random 16-byte salt, stored as
/// "PBKDF2-SHA512$iterations$salt$hash" (Base64). Any other stored text (such as the seeded
/// admin's "!") never verifies.
/// </summary>
internal static class LocalPasswordHasher
{
    private const string Scheme = "PBKDF2-SHA512";
    private const int Iterations = 210_000;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    /// <summary>A stored value that no password matches.</summary>
    public const string Unusable = "!";

    public static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA512, HashBytes);
        return $"{Scheme}${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool IsUsable(string storedHash) => storedHash.StartsWith(Scheme + "$", StringComparison.Ordinal);

    public static bool Verify(string password, string storedHash)
    {
        var parts = storedHash.Split('$');
        if (parts.Length != 4 || parts[0] != Scheme || !int.TryParse(parts[1], out var iterations) || iterations < 1)
            return false;
        try
        {
            var salt = Convert.FromBase64String(parts[2]);
            var expected = Convert.FromBase64String(parts[3]);
            var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA512, expected.Length);
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
