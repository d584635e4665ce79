/*
 * A production voucher: the quantity of one item made and the inputs consumed to make it.
 */
namespace Meltedex.Billing.Domain;

/// <summary>
/// Records one production run. The header names a single output item and its quantity, and Inputs
/// holds each consumed item with its quantity and rate, each pointing back by ProductionVoucherId.
/// </summary>
public class ProductionVoucher : TransactionalEntity
{
    public int Id { get; set; }
    public string VoucherNumber { get; set; } = string.Empty;
    public DateTime VoucherDate { get; set; }
    public int FinancialYearId { get; set; }
    public int OutputItemId { get; set; }
    public Item? OutputItem { get; set; }
    public decimal OutputQty { get; set; }
    /// <summary>
    /// TotalCost is a figure stored on the header in its own right, beside OutputQty; this class
    /// does not compute it from Inputs.
    /// </summary>
    public decimal TotalCost { get; set; }
    public string? Narration { get; set; }
    public List<ProductionInput> Inputs { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
}

public class ProductionInput
{
    public int Id { get; set; }
    public int ProductionVoucherId { get; set; }
    public ProductionVoucher? ProductionVoucher { get; set; }
    public int ItemId { get; set; }
    public Item? Item { get; set; }
    public decimal Quantity { get; set; }
    public decimal Rate { get; set; }
    public DateTime CreatedAt { get; set; }
}
