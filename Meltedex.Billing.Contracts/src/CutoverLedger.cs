using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

/// <summary>One closing-balance ledger row. Named by NAME, never by GUID; exactly one of
/// Debit/Credit is non-zero. A ledger is EITHER a party account (PartySyncId set) OR a tax/system
/// ledger (PartySyncId null).</summary>
public sealed record CutoverLedgerRow(
    Guid? PartySyncId,
    string SystemLedgerName,
    string UserLedgerName,
    string UserLedgerGroupName,
    DecimalText Debit,
    DecimalText Credit);

/// <summary>A cutover party's receivable/payable closing balance.</summary>
public sealed record CutoverPartyRow(
    Guid PartySyncId,
    DecimalText Receivable,
    DecimalText Payable);

/// <summary>An OPEN (outstanding > 0) sales/purchase invoice or return note carried into the
/// target. GstSchemeSnapshot, FirmGstinSnapshot and PaymentAccountJson are optional and are left
/// out of the JSON when null.</summary>
public sealed record CutoverDocumentRow(
    Guid DocumentSyncId,
    int VoucherType,
    string DocumentNumber,
    DateOnly DocumentDate,
    Guid PartySyncId,
    DecimalText GrandTotal,
    DecimalText SettledAmount,
    DecimalText Outstanding,
    bool ReturnEligible,
    IReadOnlyList<CutoverDocumentLine> Lines,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? GstSchemeSnapshot = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? FirmGstinSnapshot = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? PaymentAccountJson = null);
