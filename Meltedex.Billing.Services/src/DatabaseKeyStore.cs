/*
 * Keeps the 32-byte database key in a file protected by DPAPI for the current Windows user,
 * creating it on first use and caching it as uppercase hex. It also converts the key to and from a
 * hand-typed Base32 recovery code. CurrentPassword reads or creates the key at the default path
 * under a lock. SaveRecoveredKey writes a key taken from a parsed code and clears that cache so
 * the next read picks it up. Every new key goes through WriteNewKey, which writes a temporary
 * file, moves it into place and adopts another process's key if that one lands first.
 */
using System.Security.Cryptography;
using System.Text;

namespace Meltedex.Billing.Services;

/// <summary>
/// Creates, stores and recovers the key that encrypts the shop's databases.
/// </summary>
/// <remarks>
/// The key is 32 random bytes, kept in <c>database-key.v1</c> protected with DPAPI for
/// the current Windows user, and can be written down as a paper recovery code.
/// </remarks>
public static class DatabaseKeyStore
{
    /// <summary>
    /// Additional entropy for DPAPI, tying the protected key file to this application.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DalrovioBilling.DatabaseKey.v1");
    /// <summary>
    /// Guards _cachedPassword, so that concurrent first reads read or create the key only once per
    /// process.
    /// </summary>
    private static readonly object Gate = new();
    private static string? _cachedPassword;
    private const string RecoveryPrefix = "DALROVIO1";
    private const string Base32Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalrovioBilling", "database-key.v1");

    public static string CurrentPassword
    {
        get
        {
            lock (Gate)
            {
                // The key file is touched only on the first access. Later accesses return the
                // cached hex, which is 64 uppercase characters for 32 bytes.
                return _cachedPassword ??= Convert.ToHexString(GetOrCreateKey(DefaultPath));
            }
        }
    }

    /// <summary>
    /// Round-trips through the cached hex, so it always describes the key at the default path.
    /// </summary>
    public static string RecoveryCode => FormatRecoveryCode(Convert.FromHexString(CurrentPassword));

    public static byte[] GetOrCreateKey(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Meltedex Billing database encryption requires Windows DPAPI.");
        }

        path = Path.GetFullPath(path);
        if (File.Exists(path))
        {
            return ReadProtectedKey(path);
        }

        // A random 256-bit key, protected at rest by DPAPI for the current Windows user.
        return WriteNewKey(path, RandomNumberGenerator.GetBytes(32));
    }

    /// <summary>
    /// Writes a key obtained from a paper recovery code back to this PC.
    /// </summary>
    /// <remarks>
    /// The recovery code is the 32 key bytes plus a four byte check, grouped for
    /// writing by hand. The point of it existing outside the app is that losing this
    /// PC (reinstall, new machine, a wiped AppData folder) must not lose the shop's
    /// data with it: this is the only thing that can unlock the data anywhere but
    /// under the original Windows user.
    /// Refuses to run when a key is already present: overwriting it would strand the very
    /// ciphertext that key unlocks.
    /// </remarks>
    public static void SaveRecoveredKey(string hexPassword, string? path = null)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Meltedex Billing database encryption requires Windows DPAPI.");
        }

        path = Path.GetFullPath(path ?? DefaultPath);
        // Convert.FromHexString throws FormatException on text that is not hex. A password from
        // TryParseRecoveryCode is always 64 hex characters and passes the length check.
        var key = Convert.FromHexString(hexPassword);
        if (key.Length != 32)
        {
            throw new ArgumentException("A database key must contain 32 bytes.", nameof(hexPassword));
        }

        if (File.Exists(path))
        {
            throw new InvalidOperationException("This PC already has a database key.");
        }

        WriteNewKey(path, key);
        lock (Gate)
        {
            _cachedPassword = null;   // re-read on next access
        }
    }

    private static byte[] WriteNewKey(string path, byte[] key)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Meltedex Billing database encryption requires Windows DPAPI.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The CurrentUser scope together with the fixed entropy means only this Windows user,
        // supplying the same entropy, can unprotect the file again.
        var protectedBytes = ProtectedData.Protect(key, Entropy, DataProtectionScope.CurrentUser);

        // Written under a temporary name and moved into place, so a half-written key
        // file is never picked up.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporaryPath, protectedBytes);
            try
            {
                // File.Move without overwrite throws IOException when the target exists, which is
                // how a concurrent writer is detected. An IO failure with no target present
                // propagates.
                File.Move(temporaryPath, path);
            }
            catch (IOException) when (File.Exists(path))
            {
                // Another instance won the race. Two keys are not an option -- the
                // database can only be opened by one of them -- so adopt the winner's
                // and discard ours.
                CryptographicOperations.ZeroMemory(key);
                return ReadProtectedKey(path);
            }

            return key;
        }
        finally
        {
            // This also runs after a successful move, when the temporary file is already gone. It
            // removes a leftover only when the write or the move failed.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Converts a paper code back to a hex key, or refuses anything that is not one of
    /// our codes.
    /// </summary>
    /// <remarks>
    /// Separators and letter case are ignored; length, encoding and the check value
    /// must all be exact, so a mistyped code is refused rather than turned into a
    /// wrong key.
    /// </remarks>
    public static bool TryParseRecoveryCode(string recoveryCode, out string password)
    {
        password = "";
        if (string.IsNullOrWhiteSpace(recoveryCode))
        {
            return false;
        }

        // Separators are dropped and letters are uppercased, so "dalrovio1-abcde fghjk" and
        // "DALROVIO1ABCDEFGHJK" reduce to the same text.
        var text = new string(recoveryCode.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (!text.StartsWith(RecoveryPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        string body;
        byte[] bytes;
        // The prefix contains a 1, which is not in the alphabet, so it has to be cut off before
        // decoding.
        body = text[RecoveryPrefix.Length..];
        try
        {
            bytes = DecodeBase32(body);
        }
        catch (FormatException)
        {
            return false;
        }

        // A full body is 58 symbols. Thirty-six bytes make 288 bits, which is 57 whole symbols
        // plus one for the last 3 bits. Decoding 58 symbols gives 290 bits, so 36 bytes with 2
        // bits over. A body one symbol short gives 35 bytes and is refused.
        if (bytes.Length != 36)
        {
            return false;                  // wrong version, or too short to be a key at all
        }

        // Only the canonical encoding of these bytes is accepted, so unused trailing bits
        // cannot hide a typing slip.
        if (!string.Equals(EncodeBase32(bytes), body, StringComparison.Ordinal))
        {
            return false;
        }

        var key = bytes.AsSpan(..32);
        // The check is the first four bytes of the SHA-256 hash of the key, the same value
        // FormatRecoveryCode appends. FixedTimeEquals takes the same time wherever the bytes
        // differ.
        var check = SHA256.HashData(key)[..4];
        if (!CryptographicOperations.FixedTimeEquals(bytes.AsSpan(32, 4), check))
        {
            return false;
        }

        password = Convert.ToHexString(key);
        return true;
    }

    /// <remarks>Key bytes plus a four byte SHA-256 check, Base32, grouped for reading.</remarks>
    public static string FormatRecoveryCode(ReadOnlySpan<byte> key)
    {
        if (key.Length != 32)
        {
            throw new ArgumentException("A recovery key must contain 32 bytes.", nameof(key));
        }

        var material = new byte[36];
        key.CopyTo(material);
        SHA256.HashData(key)[..4].CopyTo(material.AsSpan(32));

        var encoded = EncodeBase32(material);
        // Makes one group per five characters, rounding up: the 58-character body gives (58 + 4) /
        // 5 = 12 groups, the last one 3 characters long.
        var groups = Enumerable.Range(0, (encoded.Length + 4) / 5)
            .Select(i => encoded.Substring(i * 5, Math.Min(5, encoded.Length - i * 5)));
        return RecoveryPrefix + "-" + string.Join("-", groups);
    }

    private static byte[] ReadProtectedKey(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Meltedex Billing database encryption requires Windows DPAPI.");
        }

        try
        {
            var key = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            // A wrong length is raised as a CryptographicException so that it is wrapped into the
            // same DatabaseSecurityException as a failed unprotect.
            if (key.Length != 32)
            {
                throw new CryptographicException("Unexpected key length.");
            }

            return key;
        }
        catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException)
        {
            // PlatformNotSupportedException stays distinct above: that PC cannot hold a
            // key at all, which a recovery code does not help with, as opposed to this
            // branch, where the PC can but this Windows user cannot.
            throw new DatabaseSecurityException(
                "The protected database key cannot be opened by this Windows user. Sign in with the original Windows account or restore a backup using its recovery code.",
                exception);
        }
    }

    /// <summary>
    /// Base32 without padding, over an alphabet that leaves out I, O, 0 and 1, so the
    /// codes are unambiguous to read back and type by hand.
    /// </summary>
    private static string EncodeBase32(ReadOnlySpan<byte> bytes)
    {
        var output = new StringBuilder((bytes.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (var value in bytes)
        {
            buffer = (buffer << 8) | value;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                // Takes the top five of the bits still held. A single byte 0xFF first emits index
                // 31, the character 9, and keeps 3 bits.
                output.Append(Base32Alphabet[(buffer >> bits) & 31]);
            }

            // Keeping only the unused low bits holds buffer under 32 before the next 8-bit shift,
            // so the int never overflows, however long the input is.
            buffer &= bits == 0 ? 0 : (1 << bits) - 1;
        }

        if (bits > 0)
        {
            // The last 1 to 4 bits are padded on the right with zeros. For 0xFF the leftover 111
            // becomes 11100, index 28, the character 6, so that byte encodes as 96.
            output.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
        }

        return output.ToString();
    }

    /// <summary>
    /// Rejects characters outside the alphabet; leftover bits are dropped, which
    /// <see cref="TryParseRecoveryCode"/> catches by requiring the input to re-encode
    /// to itself.
    /// </summary>
    private static byte[] DecodeBase32(string text)
    {
        var output = new List<byte>(text.Length * 5 / 8);
        int buffer = 0, bits = 0;
        foreach (var character in text)
        {
            // IndexOf is case-sensitive, so the text must already be uppercase, as
            // TryParseRecoveryCode makes it.
            var index = Base32Alphabet.IndexOf(character);
            if (index < 0)
            {
                throw new FormatException("Recovery code contains an invalid character.");
            }

            buffer = (buffer << 5) | index;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                output.Add((byte)(buffer >> bits));
                // Drops the bits just emitted, leaving fewer than 8. Whatever is left after the
                // last character is discarded, which is how 58 symbols give 36 bytes.
                buffer &= (1 << bits) - 1;
            }
        }

        return [.. output];
    }
}

/// <summary>
/// Derives from InvalidOperationException, so a handler for that type also catches it.
/// </summary>
public sealed class DatabaseSecurityException(string message, Exception? inner = null)
    : InvalidOperationException(message, inner);
