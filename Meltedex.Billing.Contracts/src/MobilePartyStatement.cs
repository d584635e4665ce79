namespace Meltedex.Billing.Contracts;

/// <summary>One signed row of a party's account statement (opening + entries, in order).</summary>
public sealed record MobilePartyStatementRow(
    DateTime Date,
    string VoucherType,
    string VoucherNumber,
    DecimalText Debit,
    DecimalText Credit,
    DecimalText RunningBalance,
    string? Narration = null,
    // Source-document drilldown; null when the row has no source document.
    string? DocumentType = null,
    Guid? DocumentSyncId = null,
    string? LinkKind = null,
    string? LinkNumber = null);

/// <summary>
/// Mobile-native party statement. The optional PartyType tells the client which kind of
/// party the statement belongs to.
/// </summary>
public sealed record MobilePartyStatementResponse(
    Guid PartySyncId,
    string PartyName,
    string? Phone,
    DateOnly FromDate,
    DateOnly ToDate,
    DecimalText OpeningBalance,
    DecimalText TotalDebit,
    DecimalText TotalCredit,
    DecimalText ClosingBalance,
    IReadOnlyList<MobilePartyStatementRow> Transactions,
    string? PartyType = null);
