/*
 * `HashCloudOwner` and `Verify` share `Input`, so both sides derive the same prehash. `Verify`
 * chooses its path by the prefix, slicing it off so that BCrypt gets a standard hash string.
 */
using System.Security.Cryptography;
using System.Text;

namespace Meltedex.Billing.Services;

/// <summary>
/// Owner password hashing.
///
/// BCrypt truncates input at 72 bytes, so owner hashes are prehashed with
/// SHA-384 and marked with a prefix. Hashes without the prefix are checked
/// as plain BCrypt hashes.
/// </summary>
internal static class LocalPasswordVerifier
{
    private const string Prefix = "$meltedex-owner-v1$";

    /// <summary>
    /// A fixed label and a NUL separator come before the password. The 48-byte digest encodes as 64
    /// Base64 characters, which fits within BCrypt's 72-byte limit.
    /// </summary>
    private static string Input(string password)
        => Convert.ToBase64String(SHA384.HashData(Encoding.UTF8.GetBytes("Meltedex desktop owner password v1\0" + password)));

    /// <summary>Prefixed BCrypt hash of the SHA-384 prehashed password.</summary>
    internal static string HashCloudOwner(string password) => Prefix + BCrypt.Net.BCrypt.HashPassword(Input(password));

    /// <summary>Unprefixed hashes verify against the raw password; prefixed hashes against the SHA-384 prehash.</summary>
    internal static bool Verify(string password, string hash)
        => !hash.StartsWith(Prefix, StringComparison.Ordinal)
            ? BCrypt.Net.BCrypt.Verify(password, hash)
            : BCrypt.Net.BCrypt.Verify(Input(password), hash[Prefix.Length..]);
}
