/*
 * One movement of an item's stock, in or out, with its value, the voucher it came from and, for a
 * movement made through the cloud, that document's sync identity.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Domain;

public class StockTransaction
{
    public int Id { get; set; }
    public int ItemId { get; set; }
    public Item? Item { get; set; }
    public DateTime TransactionDate { get; set; }
    public VoucherType TransactionType { get; set; }
    public int? ReferenceId { get; set; }
    public string? ReferenceNumber { get; set; }
    public decimal QtyIn { get; set; }
    public decimal QtyOut { get; set; }
    public decimal Rate { get; set; }
    public decimal ValueIn { get; set; }
    public decimal ValueOut { get; set; }
    public Guid? CloudDocumentSyncId { get; set; }
    public DateTime CreatedAt { get; set; }
}
