/*
 * Converts a DER-encoded ECDSA signature into the fixed-width r || s form. DerToFixedField walks
 * the bytes with one shared offset. ReadTag takes one byte, ReadLength decodes a short or long DER
 * length, and ReadInteger reads one INTEGER and left-pads it into a field-sized array. Each helper
 * moves the offset past what it consumed, so the two ReadInteger calls must run in order. The
 * outer checks then compare the final offset with the array length.
 */
namespace Meltedex.Billing.Core;

/// <summary>
/// Re-encodes an ECDSA signature when the thing that made it does not speak
/// the format Meltedex checks.
///
/// A signer may answer in ASN.1 DER; the ECDSA imported from a public key
/// verifies the raw fixed-width concatenation <c>r || s</c>. Without a
/// conversion every such signature would fail offline, and nothing about the
/// failure would say why.
///
/// The curve fixes the field size (32 bytes for P-256), which the caller
/// passes in.
/// </summary>
public static class EcdsaSignatureFormat
{
    /// <summary>
    /// A P-256 coordinate is 32 bytes, so the output is 64 bytes by default.
    /// </summary>
    public const int P256FieldBytes = 32;

    /// <summary>
    /// Reads <c>SEQUENCE { INTEGER r, INTEGER s }</c> and writes
    /// <c>r || s</c>, each left-padded with zeroes to
    /// <paramref name="fieldBytes"/>.
    /// </summary>
    /// <remarks>
    /// A component longer than the field means the signature was not made on
    /// the curve it is being verified against — refused rather than
    /// truncated, because truncation is how a bad signature would quietly
    /// verify as another.
    /// </remarks>
    public static byte[] DerToFixedField(byte[] der, int fieldBytes = P256FieldBytes)
    {
        ArgumentNullException.ThrowIfNull(der);
        if (fieldBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(fieldBytes));
        }

        var offset = 0;
        // 0x30 is the DER tag for SEQUENCE; the outer value must be one.
        if (ReadTag(der, ref offset) != 0x30)
        {
            throw new FormatException("An ECDSA DER signature must be a SEQUENCE.");
        }

        var contentLength = ReadLength(der, ref offset);
        // The declared SEQUENCE length has to reach exactly the end of the array, so extra or
        // missing bytes are refused before any INTEGER is read.
        if (offset + contentLength != der.Length)
        {
            throw new FormatException("The DER signature length does not match its content.");
        }

        var r = ReadInteger(der, ref offset, fieldBytes);
        var s = ReadInteger(der, ref offset, fieldBytes);

        // The two INTEGERs must fill the SEQUENCE exactly; any bytes left after s are refused.
        if (offset != der.Length)
        {
            throw new FormatException("The DER signature carries trailing bytes.");
        }

        // r fills the first half and s the second; for P-256 that is bytes 0–31 and 32–63.
        var fixedField = new byte[fieldBytes * 2];
        r.CopyTo(fixedField, 0);
        s.CopyTo(fixedField, fieldBytes);
        return fixedField;
    }

    private static byte ReadTag(byte[] data, ref int offset)
    {
        if (offset >= data.Length)
        {
            throw new FormatException("The DER signature ended early.");
        }

        return data[offset++];
    }

    private static int ReadLength(byte[] data, ref int offset)
    {
        var first = ReadTag(data, ref offset);
        // Short form: a first byte below 0x80 is the length itself, so 0x20 means 32.
        if (first < 0x80)
        {
            return first;
        }

        // Long form: the low seven bits count the length bytes that follow, so 0x81 0x21 means one
        // byte giving length 33. A count of zero (indefinite length) or more than four is refused.
        var count = first & 0x7F;
        if (count is 0 or > 4)
        {
            throw new FormatException("The DER signature has an unusable length.");
        }

        var length = 0;
        for (var i = 0; i < count; i++)
        {
            // Big-endian accumulation. Four bytes can set the sign bit, which the check below
            // catches.
            length = (length << 8) | ReadTag(data, ref offset);
        }

        if (length < 0)
        {
            throw new FormatException("The DER signature has an unusable length.");
        }

        return length;
    }

    private static byte[] ReadInteger(byte[] data, ref int offset, int fieldBytes)
    {
        // 0x02 is the DER tag for INTEGER.
        if (ReadTag(data, ref offset) != 0x02)
        {
            throw new FormatException("An ECDSA DER signature must hold two INTEGERs.");
        }

        var length = ReadLength(data, ref offset);
        // A zero-length INTEGER, or one that runs past the array, is refused, so reading never
        // leaves the buffer.
        if (length <= 0 || offset + length > data.Length)
        {
            throw new FormatException("The DER signature ended early.");
        }

        var start = offset;
        var end = offset + length;

        // ASN.1 prepends a zero octet whenever the high bit would otherwise
        // read as a sign — the receiver drops it. Every other leading zero is
        // the same value spelled longer, so dropping it is lossless.
        while (start < end - 1 && data[start] == 0)
        {
            // The loop always keeps at least one byte, so a component that is a single zero stays
            // one byte. A 33-byte 00 FF … shrinks to 32 bytes.
            start++;
        }

        var payload = end - start;
        // After stripping, a P-256 component may be up to 32 bytes; a 33-byte component whose
        // first byte is non-zero ends here.
        if (payload > fieldBytes)
        {
            throw new FormatException("The DER signature component is too large for this curve.");
        }

        var result = new byte[fieldBytes];

        // Left-padded with zeroes: r || s is position-sensitive, so a shorter
        // component has to end at the last byte of its field.
        Array.Copy(data, start, result, fieldBytes - payload, payload);
        // The offset moves to the end of the whole INTEGER, stripped zeroes included, so the next
        // read starts on the next tag.
        offset = end;
        return result;
    }
}
