/*
 * Names the three opening-position commands with their aggregates, the integer codes for an
 * opening document's kind, and the line and decimal-place bounds those commands share.
 */
using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

/// <summary>Strict wire shape for one firm's opening stock and balances.</summary>
public static class OpeningPositionCommandTypes
{
    /// <summary>Replaces a firm's full complete opening-stock state.</summary>
    public const string OpeningStockCreateV1 = "opening-stock.create.v1";
    public const string OpeningStockAggregate = "OpeningStock";

    /// <summary>Sets an opening balance.</summary>
    public const string OpeningBalanceSetV1 = "opening-balance.set.v1";
    public const string OpeningBalanceAggregate = "OpeningBalance";

    /// <summary>Creates an opening sales or purchase document.</summary>
    public const string OpeningDocumentCreateV1 = "opening-document.create.v1";
    public const string OpeningDocumentAggregate = "OpeningDocument";
}

public static class OpeningDocumentKinds
{
    /// <summary>
    /// Kinds start at 1, so zero is not a defined kind.
    /// </summary>
    public const int Sales = 1;
    public const int Purchase = 2;
}

/// <summary>
/// Money sizes shared by every one of a firm's opening-position commands.
/// </summary>
public static class OpeningPositionCommandLimits
{
    public const int MaximumLines = 200;
    /// <summary>
    /// These set the decimal places allowed per value: a quantity of 12.500 fits three places,
    /// while 12.5001 needs four and exceeds it; rates allow four places and money two.
    /// </summary>
    public const int QuantityDecimals = 3;
    public const int RateDecimals = 4;
    public const int MoneyDecimals = 2;
}
