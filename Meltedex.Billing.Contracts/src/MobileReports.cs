/*
 * Immutable value records with no behaviour; record equality compares every member, and the list
 * members compare by reference, not by content.
 */
using System.Collections.Generic;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// From and To are plain strings, so no date format or order between them is checked here.
/// </summary>
public sealed record MobileGstSummaryResponse(
    string From,
    string To,
    string Scheme,
    DecimalText OutwardTaxable,
    DecimalText InwardTaxable,
    DecimalText TotalOutputTax,
    DecimalText TotalInputTaxCredit,
    DecimalText NetPayable,
    DecimalText NetCarryForward,
    IReadOnlyList<MobileGstSummaryHead> Heads,
    IReadOnlyList<MobileGstHsnRow> OutwardHsnRows,
    IReadOnlyList<MobileGstHsnRow> InwardHsnRows,
    MobileGstTurnoverSummary Turnover);

/// <summary>
/// IsProfit is stored apart from NetProfit, and nothing here keeps it in step with that figure's
/// sign.
/// </summary>
public sealed record MobileProfitLossHead(
    DecimalText NetSales,
    DecimalText CostOfGoods,
    DecimalText GrossProfit,
    DecimalText GrossMarginPercent,
    DecimalText IndirectIncome,
    DecimalText IndirectExpense,
    DecimalText NetProfit,
    DecimalText NetMarginPercent,
    bool IsProfit);

public sealed record MobileProfitLossStock(
    DecimalText OpeningStock,
    DecimalText ClosingStock,
    DecimalText StockAdjustment);

/// <summary>
/// IsDirect is set on each row independently of GroupName.
/// </summary>
public sealed record MobileProfitLossLedgerRow(
    string LedgerName,
    string GroupName,
    DecimalText Amount,
    bool IsDirect);
