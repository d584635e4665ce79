/*
 * Reads and writes five payment keys inside a free-form JSON template object, leaving its other
 * keys untouched. From parses leniently and returns Empty on blank, non-object or malformed JSON;
 * MergeInto trims values, upper-cases the IFSC and removes blank fields; the hint properties warn
 * about format but never block saving.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Meltedex.Billing.UI.Common;

/// <summary>How an invoice gets paid into the shop's bank account — nothing more, nothing less.</summary>
public sealed record InvoiceBankDetails(
    string? BankName,
    string? BankAccount,
    string? BankIfsc,
    string? BankBranch,
    string? UpiId)
{
    /// <summary>
    /// Compared by record value equality in IsEmpty.
    /// </summary>
    public static InvoiceBankDetails Empty { get; } = new InvoiceBankDetails(null, null, null, null, null);

    /// <summary>Reads the five keys, tolerating the old camelCase spelling of the UPI ID.</summary>
    public static InvoiceBankDetails From(string? templateJson)
    {
        if (string.IsNullOrWhiteSpace(templateJson)) return Empty;
        try
        {
            // A JSON array or scalar at the root also yields Empty.
            if (JsonNode.Parse(templateJson) is not JsonObject o) return Empty;
            return new InvoiceBankDetails(
                Read(o, "BankName"), Read(o, "BankAccount"),
                Read(o, "BankIfsc"), Read(o, "BankBranch"),
                Read(o, "UpiId") ?? Read(o, "upiId"));
        }
        catch (JsonException) { return Empty; }
    }

    /// <summary>
    /// True only when all five are null; a record built with "" fields is not empty, though From
    /// never yields "".
    /// </summary>
    public bool IsEmpty => this == Empty;

    /// <summary>Folds these onto a template that may already hold other things.</summary>
    /// <remarks><para>The camelCase <c>upiId</c> is removed, so the only record is the PascalCase one.</para>
    ///
    /// <para>Empty fields are removed, not written as empty strings.</para></remarks>
    public string? MergeInto(string? templateJson)
    {
        JsonObject o;
        // A null or malformed template is replaced by a fresh object, so its old content is not
        // kept.
        try { o = (JsonNode.Parse(templateJson ?? "") as JsonObject) ?? new JsonObject(); }
        catch (JsonException) { o = new JsonObject(); }

        Write(o, "BankName", BankName);
        Write(o, "BankAccount", BankAccount);
        // Stored upper-cased, e.g. "hdfc0001234" becomes "HDFC0001234".
        Write(o, "BankIfsc", BankIfsc?.ToUpperInvariant());
        Write(o, "BankBranch", BankBranch);
        // Removed before writing so only the PascalCase key remains.
        o.Remove("upiId");
        Write(o, "UpiId", UpiId);

        // Null when nothing is left, e.g. an empty template with all five fields blank.
        return o.Count == 0 ? null : o.ToJsonString();
    }

    /// <summary>Flags a value that cannot be right, without refusing to save it.</summary>
    public string? IfscHint =>
        string.IsNullOrWhiteSpace(BankIfsc) || Regex.IsMatch(BankIfsc.Trim(), "^[A-Za-z]{4}0[A-Za-z0-9]{6}$")
            ? null : "An IFSC is 11 characters, like HDFC0001234. Please check it against your cheque book.";

    /// <summary>
    /// Needs at least two of letters, digits, dot, underscore or hyphen, then @, then a handle that
    /// starts with a letter and has at least two characters.
    /// </summary>
    public string? UpiHint =>
        string.IsNullOrWhiteSpace(UpiId) || Regex.IsMatch(UpiId.Trim(), "^[A-Za-z0-9._-]{2,}@[A-Za-z][A-Za-z0-9.-]{1,}$")
            ? null : "A UPI ID looks like shopname@okhdfcbank.";

    private static string? Read(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s)
            ? s.Trim() : null;

    private static void Write(JsonObject o, string key, string? value)
    {
        // Blank values remove the key instead of writing an empty string.
        if (string.IsNullOrWhiteSpace(value)) { o.Remove(key); return; }
        o[key] = value.Trim();
    }
}
