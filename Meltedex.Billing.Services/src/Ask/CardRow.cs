/*
 * Holds one item card's values: master rates and classification, current stock and batch totals,
 * period figures for net, open bills and overdue, and the latest purchase, sale and bill facts.
 * Every member is init-only, so a card is fixed once built.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Microsoft.EntityFrameworkCore;

namespace Meltedex.Billing.Services.Ask;

// THE READ MODEL: one item card — master rates and classification, period
// numbers, plus the three latest facts of the card.
public sealed class CardRow
{
    public int Id { get; init; }
    public DateTime Date { get; init; }
    // master rates + classification
    public decimal? SaleRate { get; init; }
    public decimal? PurchaseRate { get; init; }
    public decimal? Mrp { get; init; }
    public decimal? GstRate { get; init; }
    public decimal? ReorderLevel { get; init; }
    public decimal Stock { get; init; }
    public decimal Batches { get; init; }
    public string? Unit { get; init; }
    public string? Phone { get; init; }
    public string? City { get; init; }
    public string? Gstin { get; init; }
    public decimal? CreditDays { get; init; }
    // period
    public decimal Net { get; init; }
    public decimal OpenBills { get; init; }
    public decimal Overdue { get; init; }
    /// <summary>
    /// Each latest fact is nullable, so a card with no such purchase, sale or bill simply leaves it
    /// null.
    /// </summary>
    public AskLatestFact? LastPurchase { get; init; }
    public AskLatestFact? LastSale { get; init; }
    public AskLatestFact? LastBill { get; init; }
}
