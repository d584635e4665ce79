/*
 * Carries exact decimal amounts through JSON as strings, so values keep every digit and are never
 * read as floating-point numbers. DecimalText wraps a decimal and is bound to a strict converter
 * that accepts only JSON strings in plain invariant form. LegacyNumberDecimalTextConverter is for
 * nullable fields in older payloads: it also accepts JSON numbers and null, but it always writes
 * strings, so old numeric values come back out as text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// Invariant plain-decimal JSON text. It has no arithmetic operators.
/// </summary>
[JsonConverter(typeof(DecimalTextJsonConverter))]
public readonly record struct DecimalText : IEquatable<DecimalText>
{
    public decimal Value { get; }

    public DecimalText(decimal value) => Value = value;

    /// <summary>
    /// Trailing zeros are trimmed and neither exponent nor separators are written: 1.50m gives
    /// "1.5" and 100m gives "100", so the text never keeps the decimal's scale.
    /// </summary>
    public override string ToString()
        => Value.ToString("0.############################", System.Globalization.CultureInfo.InvariantCulture);

    public static DecimalText Parse(string value)
    {
        if (!TryParse(value, out var parsed))
            throw new FormatException("Expected a plain invariant decimal string without separators or exponent notation.");

        return parsed;
    }

    public static bool TryParse(string? value, out DecimalText parsed)
    {
        parsed = default;
        // Null, empty and overlong input is rejected before any parsing.
        if (value is null || value.Length == 0 || value.Length > 64)
            return false;

        // Only a leading sign and a decimal point are allowed, so "-0.25" parses, while " 5",
        // "1,000" and "1e3" fail, as do values outside the decimal range.
        if (!decimal.TryParse(
                value,
                System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture,
                out var numeric))
            return false;

        parsed = new DecimalText(numeric);
        return true;
    }
}

public sealed class DecimalTextJsonConverter : JsonConverter<DecimalText>
{
    public override DecimalText Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON number such as 12.5 is rejected here even though it would fit; only "12.5" is
        // accepted.
        if (reader.TokenType != JsonTokenType.String)
            throw new JsonException("Accounting decimals must be JSON strings.");

        return DecimalText.TryParse(reader.GetString(), out var parsed)
            ? parsed
            : throw new JsonException("Invalid accounting decimal.");
    }

    public override void Write(Utf8JsonWriter writer, DecimalText value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}

/// <summary>
/// Accepts historical numeric quantities as well as decimal strings; this
/// converter never silently converts failures into zero.
/// </summary>
public sealed class LegacyNumberDecimalTextConverter : JsonConverter<DecimalText?>
{
    /// <summary>
    /// With this set, Read receives JSON null and Write receives null values, so this converter
    /// alone maps null to and from a missing amount.
    /// </summary>
    public override bool HandleNull => true;

    public override DecimalText? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;
        // Numbers that do not fit in a decimal fail TryGetDecimal and fall through to the
        // exception, never to zero.
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetDecimal(out var number))
            return new DecimalText(number);
        if (reader.TokenType == JsonTokenType.String && DecimalText.TryParse(reader.GetString(), out var parsed))
            return parsed;

        throw new JsonException("Invalid accounting decimal.");
    }

    public override void Write(Utf8JsonWriter writer, DecimalText? value, JsonSerializerOptions options)
    {
        if (value is { } decimalText)
            writer.WriteStringValue(decimalText.ToString());
        else
            writer.WriteNullValue();
    }
}
