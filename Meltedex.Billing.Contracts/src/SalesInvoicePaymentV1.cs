using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

/// <summary>Wire v1 — one part of the invoice settlement.</summary>
public sealed record SalesInvoicePaymentV1(
    int PaymentMode,
    DecimalText Amount,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? LedgerSyncId = null);
