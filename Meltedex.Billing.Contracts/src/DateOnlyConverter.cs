/*
 * Carries a calendar date through JSON as the plain text "yyyy-MM-dd", never as a timestamp.
 * Reading accepts only a JSON string in exactly that invariant form, so "2025-4-1", a time part or
 * a number is refused with a JsonException instead of being guessed at.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts.Converters;

public sealed class DateOnlyConverter : JsonConverter<DateOnly>
{
    private const string Format = "yyyy-MM-dd";

    public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.String)
            throw new JsonException("Dates must be JSON strings.");

        return DateOnly.TryParseExact(reader.GetString(), Format, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var date)
            ? date
            : throw new JsonException("Expected a date as yyyy-MM-dd.");
    }

    public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString(Format, CultureInfo.InvariantCulture));
}
