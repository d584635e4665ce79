/*
 * Defines the records and constants exchanged while moving a firm's books to the cloud service.
 * ConcurrencyToken holds rowversion bytes as base64 text, and its JSON converter sends both
 * reading and writing through TryParse and Value, so only non-empty, decodable tokens cross the
 * wire. CutoverCommandTypes names each migration command and fixes their sequence, and the begin
 * payload and row records carry the data for those commands.
 */
namespace Meltedex.Billing.Contracts;

public sealed record CloudTrialGoogleCheckResponse(string Result, string Email, string Name);

/// <summary>
/// Opaque optimistic-concurrency token. SQL Server rowversion bytes are not valid JavaScript/JSON
/// numbers, so transport uses a base64 string.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(ConcurrencyTokenJsonConverter))]
public readonly record struct ConcurrencyToken
{
    public string Value { get; }
    private ConcurrencyToken(string value) => Value = value;

    /// <summary>
    /// Converts the token bytes to their base64 representation.
    /// </summary>
    public static ConcurrencyToken FromBytes(ReadOnlySpan<byte> bytes)
    {
        // Refusing zero bytes keeps FromBytes in line with TryParse, which also rejects input that
        // decodes to nothing.
        if (bytes.IsEmpty) throw new ArgumentException("A concurrency token cannot be empty.", nameof(bytes));
        return new ConcurrencyToken(Convert.ToBase64String(bytes));
    }

    public static ConcurrencyToken Parse(string? value) =>
        TryParse(value, out var token) ? token : throw new FormatException("Invalid concurrency token.");

    public static bool TryParse(string? value, out ConcurrencyToken token)
    {
        // Null, blank or over-long text fails before any decode is tried; 256 base64 characters
        // decode to at most 192 bytes.
        if (!string.IsNullOrWhiteSpace(value) && value.Length <= 256)
        {
            try
            {
                var bytes = Convert.FromBase64String(value);
                if (bytes.Length > 0)
                {
                    // Re-encoding the decoded bytes stores canonical text, so equal bytes give
                    // equal Value and record equality; for example, "AQ ID" decodes to 1, 2, 3 and
                    // is stored as "AQID".
                    token = new ConcurrencyToken(Convert.ToBase64String(bytes));
                    return true;
                }
            }
            catch (FormatException)
            {
            }
        }

        // Callers must check the return value, since a failed parse leaves the token at default.
        token = default;
        return false;
    }

    public byte[] ToBytes() => Convert.FromBase64String(Value);
    public override string ToString() => Value;
}

public sealed class ConcurrencyTokenJsonConverter : System.Text.Json.Serialization.JsonConverter<ConcurrencyToken>
{
    /// <summary>
    /// Anything other than a JSON string, such as null or a number, raises JsonException, as does a
    /// string that TryParse rejects.
    /// </summary>
    public override ConcurrencyToken Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options) =>
        reader.TokenType == System.Text.Json.JsonTokenType.String &&
        ConcurrencyToken.TryParse(reader.GetString(), out var token)
            ? token
            : throw new System.Text.Json.JsonException("Invalid concurrency token.");

    public override void Write(System.Text.Json.Utf8JsonWriter writer, ConcurrencyToken value,
        System.Text.Json.JsonSerializerOptions options) => writer.WriteStringValue(value.Value);
}

public static class CutoverCommandTypes
{
    public const string Begin = "cutover.begin";
    public const string StockPage = "cutover.stock.page";
    public const string BatchPage = "cutover.batch.page";
    public const string LedgerPage = "cutover.ledger.page";
    public const string PartyPage = "cutover.party.page";
    public const string DocumentPage = "cutover.document.page";
    public const string Complete = "cutover.complete";
    public const int SnapshotVersion = 2;
    /// <summary>
    /// The steps are listed in this order, with Begin first, then the five page kinds, and Complete
    /// last.
    /// </summary>
    public static readonly IReadOnlyList<string> Order =
    [
        Begin, StockPage, BatchPage, LedgerPage, PartyPage, DocumentPage, Complete
    ];
}

public sealed record CutoverBeginPayload(
    Guid SnapshotId,
    Guid CloudFirmId,
    Guid DeviceId,
    DateTimeOffset AsOfUtc,
    string SourceDatabaseId,
    int SnapshotVersion,
    Guid FinancialYearSyncId,
    int GstScheme,
    int ItemCount,
    int BatchCount,
    int LedgerCount,
    int PartyCount,
    int OpenDocumentCount,
    string ContentHash);

public sealed record CutoverStockRow(Guid ItemSyncId, DecimalText Quantity, DecimalText Value);
/// <summary>
/// The batch row points to its item through ItemSyncId, and a null ExpiryDate means the batch has
/// no expiry date.
/// </summary>
public sealed record CutoverBatchRow(Guid BatchSyncId, Guid ItemSyncId, DecimalText Quantity,
    DateOnly? ExpiryDate, DecimalText Mrp, DecimalText CostBasis);
