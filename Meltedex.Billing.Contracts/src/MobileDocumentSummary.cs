using System.Text.Json;
using System.Text.Json.Serialization;
using Meltedex.Billing.Contracts.Converters;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// A client's document as shown in the mobile bill finder, used when settling a collected amount against bills.
/// </summary>
/// <param name="SyncId">Stable <c>dataSyncId</c> of the document.</param>
/// <param name="DocumentType">Document type as a string (e.g. <c>"SalesInvoice"</c>).</param>
/// <param name="DocumentNumber">The printed number (e.g. <c>INV-1043</c>).</param>
/// <param name="DocumentDate">The document's own date.</param>
/// <param name="PartyName">Client name as the merchandiser sees it.</param>
/// <param name="PartySyncId">The client's <c>dataSyncId</c>.</param>
/// <param name="GrandTotal">The bill's gross total.</param>
/// <param name="Status">Document status as a string (e.g. <c>"Submitted"</c>).</param>
/// <param name="IsCredit">True for a credit document.</param>
/// <param name="ReplacedByNumber">The number of the document that replaced this one, if any.</param>
public sealed record MobileDocumentSummary(
    [property: JsonPropertyName("syncId")] Guid SyncId,
    [property: JsonPropertyName("documentType")] string DocumentType,
    [property: JsonPropertyName("documentNumber")] string DocumentNumber,
    [property: JsonPropertyName("documentDate"), JsonConverter(typeof(DateOnlyConverter))] DateOnly DocumentDate,
    [property: JsonPropertyName("partyName")] string PartyName,
    [property: JsonPropertyName("partySyncId")] Guid? PartySyncId,
    [property: JsonPropertyName("grandTotal")] DecimalText GrandTotal,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("isCredit")] bool IsCredit,
    [property: JsonPropertyName("replacedByNumber")] string? ReplacedByNumber = null
);
