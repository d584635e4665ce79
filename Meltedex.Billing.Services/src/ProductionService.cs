/*
 * Records a production voucher, in which raw materials are consumed to make a finished item.
 * Create first runs cheap request checks, then checks the posting date against the session's open
 * year. Inside one database transaction it validates the finished item and the merged raw
 * materials and numbers the voucher. It then takes each input out of stock with an outgoing ledger
 * row costed at its purchase rate. The output comes into stock with an incoming row worth the
 * total input cost, and the output's purchase rate becomes a weighted average. One SaveChanges and
 * Commit write everything together; an exception rolls it all back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Inputs may name the same item on several lines; Create merges them by ItemId before checking
/// stock.
/// </summary>
public class ProductionRequest
{
    public DateTime Date { get; set; } = DateTime.Today;
    public int OutputItemId { get; set; }
    public decimal OutputQty { get; set; }
    public string? Narration { get; set; }
    public List<InvoiceLineInput> Inputs { get; set; } = new();
}

public class ProductionService
{
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly NumberSeriesService _numbers;
    private readonly IExecutionContext _session;

    public ProductionService(IDbContextFactory<BillingDbContext> factory, NumberSeriesService numbers, IExecutionContext session)
    {
        _factory = factory;
        _numbers = numbers;
        _session = session;
    }

    /// <summary>
    /// Failures are returned as Result messages, not thrown, and each call uses its own context, so
    /// no state carries over between calls.
    /// </summary>
    public Result<ProductionVoucher> Create(ProductionRequest req)
    {
        // These checks need no database; a positive OutputQty also guards the division that prices
        // the produced rate further down.
        if (req.OutputQty <= 0)
            return Result<ProductionVoucher>.Fail("Enter the produced quantity.\nबनी हुआ मात्रा डालें।");
        if (req.Inputs.Count == 0)
            return Result<ProductionVoucher>.Fail("Add at least one raw material.\nकच्चा माल डालें।");
        if (NumericRules.HasMoreThan(req.OutputQty, 3) || req.Inputs.Any(i => NumericRules.HasMoreThan(i.Quantity, 3)))
            return Result<ProductionVoucher>.Fail("Production quantities can have at most 3 decimal places.\nउत्पादन मात्रा में अधिकतम 3 दशमलव रखें।");
        // A year closed while this form was open must not accept posts;
        // stock and its transactions are written in one transaction.
        FinancialYear? year = _session.CurrentFinancialYear;
        if (year == null)
            return Result<ProductionVoucher>.Fail("No active financial year.");
        // The company's books-lock date is passed as null when there is no current company.
        Result fyc = FyGuard.Check(year, req.Date, _session.CurrentCompany?.BooksLockedUpto);
        if (!fyc.Success) return Result<ProductionVoucher>.Fail(fyc.Error!);

        using BillingDbContext db = _factory.CreateDbContext();
        // Production rewrites stock LOCALLY, which is refused where cloud writes are unsupported.
        Result cloneGuardSave = CloudWriteSafety.EnsureSupported(db, CloudUnsupportedWrite.Production);
        // This check runs before the transaction begins, so a refusal leaves nothing open.
        if (!cloneGuardSave.Success) return Result<ProductionVoucher>.Fail(cloneGuardSave.Error!);
        using IDbContextTransaction tx = db.Database.BeginTransaction();
        try
        {
            // The output item is loaded as a tracked entity, so the stock and rate changes made to
            // it below are saved by SaveChanges.
            Item? output = db.Items.Find(req.OutputItemId);
            if (output == null) return Result<ProductionVoucher>.Fail("Choose the finished item.");
            if (!output.IsActive) return Result<ProductionVoucher>.Fail("The finished item is inactive.");
            if (output.IsService) return Result<ProductionVoucher>.Fail("A service cannot be produced as stock.\nसेवा का स्टॉक नहीं बनाया जा सकता।");
            string? outNumberedProblem = SerialService.UnnumberedStockProblem(output);
            if (outNumberedProblem != null) return Result<ProductionVoucher>.Fail(outNumberedProblem);
            if (output.TrackBatches)
                return Result<ProductionVoucher>.Fail("Batch-tracked items need a batch number and cannot use Production yet.\nबैच वाले माल के लिए बैच नंबर जरूरी है।");
            // This compares raw request lines, before merging, against the finished item's id.
            if (req.Inputs.Any(i => i.ItemId == req.OutputItemId))
                return Result<ProductionVoucher>.Fail("An item cannot be both input and output.");
            if (req.Inputs.Any(i => i.Quantity <= 0))
                return Result<ProductionVoucher>.Fail("Every raw-material quantity must be more than zero.\nहर कच्चे माल की मात्रा शून्य से अधिक होनी चाहिए।");

            // Example: two lines of item 7 with 2 and 3 become one entry of 5, so the stock check
            // sees the combined need instead of letting each line pass on its own.
            List<(int ItemId, decimal Quantity)> aggregated = req.Inputs
                .GroupBy(i => i.ItemId)
                .Select(g => (ItemId: g.Key, Quantity: g.Sum(i => i.Quantity)))
                .ToList();

            List<int> inputIds = aggregated.Select(i => i.ItemId).ToList();
            Dictionary<int, Item> inputItems = db.Items.Where(i => inputIds.Contains(i.Id)).ToDictionary(i => i.Id);
            // The ids are distinct after grouping, so a shorter dictionary means at least one raw
            // material was not found.
            if (inputItems.Count != inputIds.Count)
                return Result<ProductionVoucher>.Fail("One of the raw materials no longer exists. Reload and try again.");

            foreach ((int itemId, decimal quantity) in aggregated)
            {
                Item item = inputItems[itemId];
                if (!item.IsActive) return Result<ProductionVoucher>.Fail($"{item.ItemName} is inactive.");
                if (item.IsService) return Result<ProductionVoucher>.Fail($"{item.ItemName} is a service and has no stock to consume.");
                if (item.TrackBatches)
                    return Result<ProductionVoucher>.Fail($"{item.ItemName} is batch-tracked and cannot be consumed without choosing its batch.");
                string? inNumberedProblem = SerialService.UnnumberedStockProblem(item);
                if (inNumberedProblem != null) return Result<ProductionVoucher>.Fail(inNumberedProblem);
                // An early return here happens before any change is saved; disposing the
                // uncommitted transaction discards it.
                if (quantity > item.CurrentStockQty)
                    return Result<ProductionVoucher>.Fail($"Not enough {item.ItemName}. Available {item.CurrentStockQty:0.###}, required {quantity:0.###}.\n{item.ItemName} का स्टॉक कम है।");
            }

            var voucher = new ProductionVoucher
            {
                VoucherDate = req.Date,
                FinancialYearId = year.Id,
                OutputItemId = output.Id,
                OutputQty = req.OutputQty,
                Narration = req.Narration,
                CreatedAt = DateTime.Now,
                CreatedBy = _session.CurrentUser?.Username
            };
            // The number is drawn before the loop because every stock row carries it as
            // ReferenceNumber.
            voucher.VoucherNumber = _numbers.Next(db, year.Id, VoucherType.Production, "PRD");

            decimal totalCost = 0;
            foreach ((int itemId, decimal quantity) in aggregated)
            {
                Item item = inputItems[itemId];
                // Each line is costed and rounded on its own before summing; example: 2.5 units at
                // 40 give 100.
                decimal costEach = Rounding.Money(quantity * item.PurchaseRate);
                totalCost += costEach;

                voucher.Inputs.Add(new ProductionInput
                {
                    ItemId = item.Id,
                    Quantity = quantity,
                    Rate = item.PurchaseRate,
                    CreatedAt = DateTime.Now
                });
                // The change is made on a tracked entity and is written by the SaveChanges call
                // further down.
                item.CurrentStockQty -= quantity;
                db.StockTransactions.Add(new StockTransaction
                {
                    ItemId = item.Id,
                    TransactionDate = req.Date,
                    TransactionType = VoucherType.Production,
                    ReferenceNumber = voucher.VoucherNumber,
                    QtyOut = quantity,
                    Rate = item.PurchaseRate,
                    ValueOut = costEach,
                    CreatedAt = DateTime.Now
                });
            }
            voucher.TotalCost = Rounding.Money(totalCost);

            // Example: a total cost of 100 for 4 units gives a produced rate of 25.
            decimal producedRate = Rounding.Money(totalCost / req.OutputQty);
            // The stock is read before the output quantity is added, since the weighted average
            // needs the old quantity.
            decimal currentStock = output.CurrentStockQty;
            // Example: 10 in stock at 20 plus 5 produced for 100 gives (200 + 100) / 15 = 20; with
            // zero or negative stock the old rate is ignored and the produced rate is used.
            output.PurchaseRate = currentStock > 0
                ? PackUnitService.RoundRate((currentStock * output.PurchaseRate + voucher.TotalCost) / (currentStock + req.OutputQty))
                : producedRate;
            output.CurrentStockQty += req.OutputQty;
            // The incoming row uses the produced rate, not the blended purchase rate, and the
            // voucher's total cost as its value.
            db.StockTransactions.Add(new StockTransaction
            {
                ItemId = output.Id,
                TransactionDate = req.Date,
                TransactionType = VoucherType.Production,
                ReferenceNumber = voucher.VoucherNumber,
                QtyIn = req.OutputQty,
                Rate = producedRate,
                ValueIn = voucher.TotalCost,
                CreatedAt = DateTime.Now
            });
            db.ProductionVouchers.Add(voucher);
            // A single save writes the voucher, its inputs, the item changes and all stock rows,
            // which the commit then makes permanent together.
            db.SaveChanges();
            tx.Commit();
            return Result<ProductionVoucher>.Ok(voucher);
        }
        catch (Exception ex)
        {
            // Rollback discards every change from this call, and the exception's message is passed
            // back in the failure.
            tx.Rollback();
            return Result<ProductionVoucher>.Fail("Production entry failed: " + ex.Message);
        }
    }
}
