/*
 * Builds two kinds of report view from the database: day-book detail cards for stock adjustments
 * and production vouchers, and a party statement that reshapes a ledger's own lines. The detail
 * builders each read one document without tracking, turn it into item lines and label/value rows,
 * and fall back to Missing when the document cannot be found. PartyStatement starts from
 * LedgerStatement, then edits rows in order: it folds bill payments, inserts refund notes,
 * attaches bill links, drops fully cancelled documents, and recomputes the balance last.
 * CancellationNarration both labels the cancellation rows written here and is how IsCancellation
 * recognises them later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services
{
    public partial class ReportService
    {
        // === Day Book detail builders ==========================================

        private DayBookDetail StockDetail(BillingDbContext db, DayBookEntry entry, string subtitle)
        {
            // The stock row is looked up by the entry's DocumentId, with its item and primary unit
            // loaded so the name and unit symbol can be shown.
            var row = db.StockTransactions.AsNoTracking().Include(t => t.Item).ThenInclude(i => i.PrimaryUnit)
                .FirstOrDefault(t => t.Id == entry.DocumentId);
            // With no matching row, the card becomes the generic unreadable-document card instead.
            if (row == null) return Missing("Stock", entry, subtitle);
            bool opening = row.TransactionType == VoucherType.OpeningStock;
            // Inward minus outward gives a signed net change. QtyIn 0 and QtyOut 5 give −5, which
            // is shown as a minus sign and "5", and the same is done for value.
            decimal quantity = row.QtyIn - row.QtyOut;
            string unit = row.Item?.PrimaryUnit?.Symbol;
            decimal value = row.ValueIn - row.ValueOut;

            // TrimEnd drops the trailing space when the item has no unit symbol. The rate column
            // is filled only when the rate is above zero.
            var items = new List<DayBookDetailItem>
            {
                new(row.Item?.ItemName ?? "",
                    ((quantity < 0 ? "−" : "+") + Qty(Math.Abs(quantity)) + " " + unit).TrimEnd(),
                    row.Rate > 0 ? Money(row.Rate) : null, null, null),
            };

            var rows = new List<DayBookDetailRow>();
            // Opening stock never shows a Reason row, even when it has a reference number.
            if (!opening && !string.IsNullOrWhiteSpace(row.ReferenceNumber))
                rows.Add(new DayBookDetailRow("Reason", row.ReferenceNumber, false));
            rows.Add(new DayBookDetailRow(
                opening
                    ? "Stock value (at cost - not an accounting entry)"
                    : $"Stock value effect (estimate at cost {Money(row.Rate)})",
                (value < 0 ? "−" : "+") + Money(Math.Abs(value)), false));

            // A purchase return that cost input credit says so, so the operator knows
            // why a small (often estimated) figure sits under the stock value.
            var reversal = db.ItcReversals.AsNoTracking().Where(r => r.StockAdjustmentId == row.Id)
                .Select(r => new { r.Status, r.CgstAmount, r.SgstAmount, r.IgstAmount, r.CessAmount, r.PostedDate, r.IsEstimated })
                .FirstOrDefault();
            // The reversal amount is the sum of the CGST, SGST, IGST and cess parts. Only the
            // first reversal tied to this adjustment is read.
            if (reversal is not null)
            {
                rows.Add(new DayBookDetailRow(
                    "GST credit reversal" + (reversal.IsEstimated ? " (estimated)" : ""),
                    Money(reversal.CgstAmount + reversal.SgstAmount + reversal.IgstAmount + reversal.CessAmount), true));
                // Pending, Posted and Cancelled are matched by name. Any other status falls
                // through to "Confirmed, then corrected".
                rows.Add(new DayBookDetailRow("Its status",
                    reversal.Status == ItcReversalStatus.Pending ? "Recorded, not yet confirmed · confirm it in File GST"
                    : reversal.Status == ItcReversalStatus.Posted ? (reversal.PostedDate is DateTime posted ? "Confirmed " + Short(posted) : "Confirmed")
                    : reversal.Status == ItcReversalStatus.Rejected ? "Not reversed (rejected)"
                    : "Confirmed, then corrected",
                    false));
            }

            // The card always has one unnamed section holding the single item line, and no money
            // rows.
            return new DayBookDetail(opening ? "Opening stock" : "Stock adjustment", subtitle,
                "Stock only · no money entry", "stock",
                new[] { new DayBookDetailSection(null, items) }, Array.Empty<DayBookDetailRow>(),
                Array.Empty<DayBookDetailRow>(), null, rows,
                opening ? "Opening stock entered - not a purchase, and not an accounting entry."
                        : NoMoneyText);
        }

        private DayBookDetail ProductionDetail(BillingDbContext db, DayBookEntry entry, string subtitle)
        {
            // The voucher number is filtered in the database, but the date is compared after
            // AsEnumerable, in memory. The first voucher with that number whose date part equals
            // the entry's date is used.
            var voucher = db.ProductionVouchers.AsNoTracking()
                .Include(v => v.Inputs).ThenInclude(i => i.Item).ThenInclude(i => i.PrimaryUnit)
                .Include(v => v.OutputItem).ThenInclude(i => i.PrimaryUnit)
                .Where(v => v.VoucherNumber == entry.Number)
                .AsEnumerable().FirstOrDefault(v => v.VoucherDate.Date == entry.Date);
            if (voucher == null) return Missing("Production", entry, subtitle);

            // Inputs are listed in Id order. Each line amount is quantity times rate, passed
            // through Rounding.Money.
            var used = voucher.Inputs.OrderBy(i => i.Id).Select(i => new DayBookDetailItem(
                i.Item?.ItemName ?? "", ("−" + Qty(i.Quantity) + " " + i.Item?.PrimaryUnit?.Symbol).TrimEnd(),
                Money(i.Rate), null, Money(Rounding.Money(i.Quantity * i.Rate)))).ToList();
            // The zero-output guard avoids dividing by zero. For example, a total cost of 250 over
            // 4 made gives 62.5 per unit before rounding.
            decimal perUnit = voucher.OutputQty > 0 ? Rounding.Money(voucher.TotalCost / voucher.OutputQty) : 0;
            var made = new List<DayBookDetailItem>
            {
                new(voucher.OutputItem?.ItemName ?? "",
                    ("+" + Qty(voucher.OutputQty) + " " + voucher.OutputItem?.PrimaryUnit?.Symbol).TrimEnd(),
                    Money(perUnit), null, Money(voucher.TotalCost)),
            };
            var rows = new List<DayBookDetailRow>
            {
                new("Materials became", Money(voucher.TotalCost) + " of " + voucher.OutputItem?.ItemName, false),
            };
            // A blank or whitespace-only narration adds no Note row.
            if (!string.IsNullOrWhiteSpace(voucher.Narration))
                rows.Add(new DayBookDetailRow("Note", voucher.Narration, false));

            return new DayBookDetail(
                "Production " + voucher.VoucherNumber, Long(entry.Date),
                "Stock only · no money entry", "stock",
                new[] { new DayBookDetailSection("Used", used), new DayBookDetailSection("Made", made) },
                Array.Empty<DayBookDetailRow>(), Array.Empty<DayBookDetailRow>(), null, rows, NoMoneyText);
        }

        /// <summary>
        /// Takes the first non-blank narration across the entry's lines as a single Note row. If
        /// every narration is blank, the list is empty.
        /// </summary>
        private static List<DayBookDetailRow> JournalHistory(DayBookEntry entry)
        {
            var note = entry.Lines.Select(l => l.Narration).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
            return note != null
                ? new List<DayBookDetailRow> { new("Note", note, false) }
                : new List<DayBookDetailRow>();
        }

        /// <summary>
        /// Trim keeps the title tidy when the entry has no number. The card carries only the
        /// Details row and sets its final flag to true.
        /// </summary>
        private static DayBookDetail Missing(string kind, DayBookEntry entry, string subtitle) =>
            new((kind + " " + entry.Number).Trim(), subtitle, null, null,
                Array.Empty<DayBookDetailSection>(), Array.Empty<DayBookDetailRow>(),
                Array.Empty<DayBookDetailRow>(), null,
                new[] { new DayBookDetailRow("Details", "This entry's document could not be read. Its account lines are below.", false) }, null, true);

        // === Party Statement ===================================================

        /// <summary>
        /// A payment at a bill's date is folded ON TO the bill line instead of becoming
        /// its own Receipt/Payment row: the party's balance is the same either way (it
        /// stood, then nil), but the bill is the thing a dealer traces. The fold is a
        /// statement-level transformation over the ledger's own lines, for the same
        /// reason bill links are computed over every file – there is no saved
        /// relationship to read, and one would be wrong: a bill paid today and edited
        /// next month should show how it was settled today, not borrow next month's
        /// settlement.
        /// </summary>
        public List<LedgerStatementRow> PartyStatement(
            int ledgerId, DateTime from, DateTime to, bool includeCancelled = false)
        {
            // The base: the ledger's own lines for the period, opening balance included.
            // Everything below restructures these ROWS, never the arithmetic behind the
            // balance, so the running balance computed at the end is the one the ledger
            // itself reports.
            var lines = LedgerStatement(ledgerId, from, to);
            // The context is disposed when the method returns, after every query below has run.
            using var db = _factory.CreateDbContext();

            var partyId = db.Parties.AsNoTracking().Where(p => p.LedgerId == ledgerId)
                .Select(p => (int?)p.Id).FirstOrDefault();
            // A ledger that belongs to no party is returned exactly as LedgerStatement produced
            // it, with no folding or filtering.
            if (partyId == null) return lines;

            // This relies on the first line being the opening balance. Only the rows after it are
            // restructured.
            var opening = lines[0];
            var rows = lines.Skip(1).ToList();
            // CounterMoney supplies the bills with their same-day settlement and the same-day cash
            // refunds for the period.
            var (bills, refunds) = CounterMoney(db, partyId.Value, from, to);

            // --- Fold same-day counter money onto its bill --------------------------
            foreach (var bill in bills)
            {
                var type = bill.Sale ? VoucherType.SalesInvoice : VoucherType.Purchase;
                // A partly paid bill names the amount paid, so paying 400 on a 1000 bill reads "…
                // paid at billing · modes". A fully paid bill just says "Paid".
                string narration = bill.Paid < bill.Total
                    ? $"{ShortRupees(bill.Paid)} paid at {(bill.Sale ? "billing" : "purchase")} · {bill.Modes}"
                    : $"Paid at {(bill.Sale ? "billing" : "purchase")} · {bill.Modes}";

                // The first row whose type and voucher id both match is taken as the bill's line.
                int at = rows.FindIndex(r => Is(r, type, bill.Id));
                if (at >= 0)
                {
                    // The amounts are replaced with BillLine's figures for the bill and its
                    // settlement, not added to what the row already held.
                    var (debit, credit) = BillLine(bill, true);
                    rows[at] = rows[at] with { Debit = debit, Credit = credit, Narration = narration };
                }
                else
                {
                    // No line in this period stands for the bill: show the bill with its
                    // same-day settlement.
                    var (debitNow, creditNow) = BillLine(bill, true);
                    // The balance of 0 is a placeholder, because every balance is recomputed at
                    // the end.
                    Insert(rows, new LedgerStatementRow(
                        bill.Date, type.ToString(), bill.Number, narration,
                        debitNow, creditNow, 0, BillLinkKind.None, null, bill.Id));
                }

                // A cancelled bill's cancellation line is restated so the bill and its
                // settlement net to nothing; if the period holds no such line but the
                // cancellation date falls inside it, one is added.
                if (bill.CancelledOn is DateTime cancelled)
                {
                    // Only this bill's rows whose narration starts with CancellationNarration
                    // count as its cancellation line.
                    int at2 = rows.FindIndex(r => Is(r, type, bill.Id) && IsCancellation(r));
                    if (at2 >= 0)
                    {
                        var (debit, credit) = BillLine(bill, false);
                        rows[at2] = rows[at2] with { Debit = debit, Credit = credit };
                    }
                    else if (cancelled.Date >= from.Date && cancelled.Date <= to.Date)
                    {
                        var (debitNow, creditNow) = BillLine(bill, false);
                        // Writing CancellationNarration at the start lets IsCancellation recognise
                        // this added row in the cancelled-document filter below.
                        Insert(rows, new LedgerStatementRow(
                            cancelled, type.ToString(), bill.Number, CancellationNarration + bill.Number,
                            debitNow, creditNow, 0, BillLinkKind.None, null, bill.Id));
                    }
                }
            }

            // --- Same-day cash refunds: shown as a return, not as a payment ----------
            // The row carries no amount of its own; it only tells the reader what was
            // returned and refunded.
            foreach (var refund in refunds)
            {
                // Zero debit and credit leave the running balance unchanged; the row only records
                // the return.
                Insert(rows, new LedgerStatementRow(
                    refund.Date,
                    refund.Sale ? VoucherType.CreditNote.ToString() : VoucherType.DebitNote.ToString(),
                    refund.Number,
                    refund.Sale
                        ? $"Returned {ShortRupees(refund.Amount)} · refunded in cash"
                        : $"Returned {ShortRupees(refund.Amount)} · refund received in cash",
                    0, 0, 0, BillLinkKind.None, null, refund.Id));
            }

            // --- Trace links, resolved across every file -----------------------------
            var links = BillLinks(db, rows
                .Where(r => Enum.TryParse<VoucherType>(r.VoucherType, out _))
                .Select(r => (Enum.Parse<VoucherType>(r.VoucherType), r.VoucherId)));
            // Rows whose type string does not parse as a VoucherType are passed through without a
            // link. So are rows that BillLinks returned nothing for.
            rows = rows.Select(r => Enum.TryParse<VoucherType>(r.VoucherType, out var type)
                                    && links.TryGetValue((type, r.VoucherId), out var link)
                ? r with { LinkKind = link.Kind, LinkNumber = link.Number }
                : r).ToList();

            // --- A cancelled bill and its documents leave the page entirely -----------
            // by default: its DR line and the settlement lines are skipped, not zeroed
            // - the running balance simply never sees them. Only documents whose lines
            // net to nothing are dropped.
            if (!includeCancelled)
            {
                // A document is dropped when any of its rows is superseded or is a cancellation,
                // and all its rows net to zero. For example, a bill row of debit 1000 and a
                // cancellation row of credit 1000 sum to 0, so both go; any nonzero remainder
                // keeps every row.
                var gone = rows
                    .Where(r => r.Superseded || IsCancellation(r))
                    .Select(r => (r.VoucherType, r.VoucherId)).Distinct()
                    .Where(key => rows.Where(r => r.VoucherType == key.VoucherType && r.VoucherId == key.VoucherId)
                        .Sum(r => r.Debit - r.Credit) == 0)
                    .ToHashSet();
                // Rows are matched by type string and voucher id, so all of a dropped document's
                // rows vanish together.
                rows = rows.Where(r => !gone.Contains((r.VoucherType, r.VoucherId))).ToList();
            }

            // --- Running balance, recomputed over whatever remains -------------------
            decimal balance = opening.Balance;
            // The opening row keeps the balance LedgerStatement gave it and seeds the total.
            var result = new List<LedgerStatementRow>(rows.Count + 1) { opening };
            foreach (var row in rows)
            {
                // For example, an opening of 500 followed by debit 1000 and credit 400 gives a
                // balance of 1100.
                balance += row.Debit - row.Credit;
                result.Add(row with { Balance = balance });
            }
            return result;
        }

        // --- Statement helpers --------------------------------------------------

        /// <summary>
        /// A bill's line on the party's ledger with its counter money folded in: a sale debits its
        /// total and credits what was paid at billing, a purchase the other way round. Its
        /// cancellation line (posting false) takes the opposite sides, so the two net to nothing.
        /// </summary>
        private static (decimal Debit, decimal Credit) BillLine(CounterBill bill, bool posting) =>
            bill.Sale == posting ? (bill.Total, bill.Paid) : (bill.Paid, bill.Total);

        private static bool Is(LedgerStatementRow row, VoucherType type, int id) =>
            row.VoucherId == id && row.VoucherType == type.ToString();

        /// <summary>
        /// The prefix match is ordinal and case-sensitive, and a null narration never counts as a
        /// cancellation.
        /// </summary>
        private static bool IsCancellation(LedgerStatementRow row) =>
            row.Narration?.StartsWith(CancellationNarration, StringComparison.Ordinal) ?? false;

        /// <summary>Date order, with ties going after the existing rows - the order a
        /// reader expects: the bill, then what was settled on it that day.</summary>
        private static void Insert(List<LedgerStatementRow> rows, LedgerStatementRow row)
        {
            // Only date parts are compared, and the row goes before the first strictly later day.
            // With rows dated 1, 3, 3 and 5, a new row dated 3 lands at index 3. If no row is
            // later, it is appended.
            int at = rows.FindIndex(r => r.Date.Date > row.Date.Date);
            rows.Insert(at < 0 ? rows.Count : at, row);
        }
    }
}
