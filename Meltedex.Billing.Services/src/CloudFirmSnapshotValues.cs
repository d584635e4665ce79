/*
 * Converts one entity's property values to a JSON array and converts each cell back to its CLR
 * type. Encode reads each column through its EF getter and Write picks a JSON form from the
 * value's runtime type; Decode takes a JsonElement and the column's declared type and reverses
 * that mapping. Decimals, dates, times and Guids travel as strings in fixed formats, enums as
 * their 64-bit value, byte arrays as base64, and other numbers as JSON numbers. Both directions
 * throw NotSupportedException for a type outside their lists, so a column of a new CLR type needs
 * a case in each.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Meltedex.Billing.Services;

/// <summary>
/// How one cell is carried in the snapshot - and, in the other direction, how it is read back.
/// </summary>
/// <remarks>
/// Every value is written in a standard, invariant-culture format, so the bytes do not depend on the PC's culture.
/// </remarks>
internal static class CloudFirmSnapshotValues
{
    /// <summary>A whole row's cells, in <paramref name="columns"/> order - also the column list of its table.</summary>
    public static byte[] Encode(IReadOnlyList<IProperty> columns, object row)
    {
        using var stream = new MemoryStream();
        // The writer is disposed in its own block so it flushes into the stream before ToArray;
        // reading the stream inside that block could return an incomplete array.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartArray();
            foreach (var column in columns)
            {
                // The getter returns null for an empty nullable column, which Write emits as JSON
                // null.
                Write(writer, column.GetGetter().GetClrValue(row));
            }

            writer.WriteEndArray();
        }

        return stream.ToArray();
    }

    /// <summary>One cell, standard format, never culture.</summary>
    static void Write(Utf8JsonWriter writer, object? value)
    {
        // A boxed nullable arrives as its underlying type or as null, so matching on the runtime
        // type covers nullable columns without separate cases.
        switch (value)
        {
            case null:
                writer.WriteNullValue();
                break;
            case string s:
                writer.WriteStringValue(s);
                break;
            case bool b:
                writer.WriteBooleanValue(b);
                break;
            // Carried as a string so every digit and trailing zero survives, for example 12.50m
            // becomes "12.50", and the invariant culture makes the separator always a dot.
            case decimal d:
                writer.WriteStringValue(d.ToString(CultureInfo.InvariantCulture));
                break;
            // The round-trip format keeps the fractional ticks and marks the Kind: a Utc value
            // ends in Z and a Local one carries its offset.
            case DateTime t:
                writer.WriteStringValue(t.ToString("O", CultureInfo.InvariantCulture));
                break;
            case DateTimeOffset o:
                writer.WriteStringValue(o.ToString("O", CultureInfo.InvariantCulture));
                break;
            // This fixed pattern is the one Decode passes to ParseExact, so the two must change
            // together.
            case DateOnly d:
                writer.WriteStringValue(d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                break;
            case TimeOnly t:
                writer.WriteStringValue(t.ToString("O", CultureInfo.InvariantCulture));
                break;
            case Guid g:
                writer.WriteStringValue(g.ToString("D"));
                break;
            case byte[] bytes:
                writer.WriteBase64StringValue(bytes);
                break;
            // Converted to Int64 so an enum of any underlying integer type fits one JSON number;
            // Decode rebuilds it with Enum.ToObject.
            case Enum e:
                writer.WriteNumberValue(Convert.ToInt64(e, CultureInfo.InvariantCulture));
                break;
            case int i:
                writer.WriteNumberValue(i);
                break;
            case long l:
                writer.WriteNumberValue(l);
                break;
            case short s:
                writer.WriteNumberValue(s);
                break;
            case byte b:
                writer.WriteNumberValue(b);
                break;
            case double d:
                writer.WriteNumberValue(d);
                break;
            case float f:
                writer.WriteNumberValue(f);
                break;
            default:
                // An unmapped type fails HERE, loudly, rather than being carried truncated.
                throw new NotSupportedException("A snapshot cannot carry a " + value.GetType().Name + ".");
        }
    }

    /// <summary>
    /// One cell, into the CLR type its column holds.
    /// </summary>
    public static object? Decode(JsonElement value, Type type)
    {
        // A JSON null returns null before the column type is looked at.
        if (value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // Nullable<> carries no marker on the type itself, so it must be unwrapped before its enum is reached.
        var underlying = Nullable.GetUnderlyingType(type) ?? type;
        if (underlying.IsEnum)
        {
            return Enum.ToObject(underlying, value.GetInt64());
        }

        if (underlying == typeof(string))
        {
            return value.GetString();
        }

        if (underlying == typeof(bool))
        {
            return value.GetBoolean();
        }

        if (underlying == typeof(decimal))
        {
            // Parsed with the invariant culture so the dot Encode wrote is read as the decimal
            // point whatever the PC's culture.
            return decimal.Parse(value.GetString()!, NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        if (underlying == typeof(DateTime))
        {
            // RoundtripKind restores the Kind from the Z or offset suffix, so a Utc value written
            // by Encode comes back as Utc.
            return DateTime.Parse(
                value.GetString()!,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind);
        }

        if (underlying == typeof(DateTimeOffset))
        {
            // The offset carried in the string is kept as the value's offset.
            return DateTimeOffset.Parse(
                value.GetString()!,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind);
        }

        if (underlying == typeof(DateOnly))
        {
            // A string in any other shape than yyyy-MM-dd throws a FormatException.
            return DateOnly.ParseExact(
                value.GetString()!,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None);
        }

        if (underlying == typeof(TimeOnly))
        {
            return TimeOnly.Parse(value.GetString()!, CultureInfo.InvariantCulture);
        }

        if (underlying == typeof(Guid))
        {
            return Guid.Parse(value.GetString()!);
        }

        if (underlying == typeof(byte[]))
        {
            return value.GetBytesFromBase64();
        }

        // Each Get call throws if the number does not fit the column's width, so a value of 300
        // read into a byte column fails instead of wrapping.
        if (underlying == typeof(int))
        {
            return value.GetInt32();
        }

        if (underlying == typeof(long))
        {
            return value.GetInt64();
        }

        if (underlying == typeof(short))
        {
            return value.GetInt16();
        }

        if (underlying == typeof(byte))
        {
            return value.GetByte();
        }

        if (underlying == typeof(double))
        {
            return value.GetDouble();
        }

        if (underlying == typeof(float))
        {
            return value.GetSingle();
        }

        // This mirrors the throw in Write, so a column type missing from either list fails during
        // the export or the restore instead of being carried truncated.
        throw new NotSupportedException("A snapshot cannot carry a " + underlying.Name + ".");
    }
}
