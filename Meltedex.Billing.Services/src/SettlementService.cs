/*
 * Records which open credit bills a receipt, payment, credit note or debit note pays off, and
 * reads those bills' remaining balances back for lists, totals and tooltips. The writing methods
 * take the caller's BillingDbContext and only Add InvoiceSettlement rows, so the rows are saved
 * and committed with the caller's voucher. Open balances come from OpenSalesOf and
 * OpenPurchasesOf: GrandTotal minus PaidNowAmount minus that bill's settlement rows summed by
 * PaidByInvoice, kept above 0.005 and ordered by invoice date, then id. The read-only methods open
 * their own short-lived context from the factory and reuse the same balance formula, so lists,
 * totals and allocations agree. The two lock methods require an open transaction and belong before
 * the allocation calls.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// बिल-टू-बिल बाँट (invoice settlement) — the engine that knows which
/// sales bill (or purchase bill) a receipt (or a payment) is paying off.
///
/// SpineService.PostReceipt / PostPayment already post the money, the
/// ledger lines, and the **advance-or-settlement split** in one transaction:
/// settlement was "part of balance not already held as advance".
/// This service takes that *within-party* settlement money (`PartyAmount`)
/// and records which **bills** it paid off:
///
///   - Explicit — the user chose, row by row, how much of this vouchre
///     goes against which bill (the Receipt/Payment allocation grid).
///     `AllocateReceiptExplicit` / `AllocatePaymentExplicit`.
///   - FIFO     — oldest open bill first, until the amount is used up.
///     Kept as the guided rollout's starting safety ("old bills get paid
///     first") and the default when the form offers no explicit lines.
///
/// It changes nothing about the money or the ledger — only the bill ticks.
/// Everything (amounts, narration, the advance split, the other half of an
/// On-Account remainder) stays where it is and where it's tested.
///
/// **Transaction contract (Pkt-P audit):** callers call this *inside* the
/// transaction that posts or cancels the voucher — right after
/// `PostReceipt/PostPayment/Delete*Voucher` has flushed, on the same
/// `BillingDbContext`. That is why it takes `db` per call (like
/// AccountingIntegrityService.ReverseAutoSettlement(db, …)) and never
/// opens its own context or transaction: a bill tick and its voucher must
/// stand or fall together (EF autocommit applies to `Database.
/// ExecuteSqlInterpolated` DDL too); sequence allocation is excluded (its
/// own contract — gap-free in success paths, not atomic with posts).
/// The BillAllocation grid reads open bills from the AppSession's own
/// context while the user types; the atomic explicit allocation below
/// re-reads `db.InvoiceSettlements` and rejects lines whose bill has
/// meanwhile been settled (`TryAddExplicit`'s guards), so a double-click
/// cannot over-settle past a committed write. The old bills-list query
/// races the same commit a split second before the transaction opens.
/// </summary>
public class SettlementService
{
    /// <summary>
    /// Used only by the read-only methods, each of which creates and disposes its own context; the
    /// allocation and lock methods never touch it and work on the db the caller passes in.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> _factory;

    public SettlementService(IDbContextFactory<BillingDbContext> factory) => _factory = factory;

    /// <summary>
    /// Settlement read under payment-transaction-class lock discipline:
    /// one row conflict anywhere in the ledger coordination surface (not
    /// just this party — a cross-party read would not see a concurrent
    /// other-party settlement's lock), so a concurrent posting on ANY
    /// party of the ledger holds up this read until the writer commits.
    /// Returns the party id, or null when the ledger has no party.
    /// </summary>
    internal int? LockPartyByLedgerForSettlement(BillingDbContext db, int ledgerId)
    {
        // Checked before the lock statement so the no-op write never runs outside a transaction,
        // where it would commit at once and hold no lock for the steps that follow.
        RequireTransaction(db);
        // The update changes no values and is there for its lock: in SQLite the first write
        // statement of a transaction takes the database write lock and keeps it until commit or
        // rollback. Because SQLite locks the whole database file, this holds off every other
        // writer, not only writers touching this ledger's party.
        db.Database.ExecuteSqlInterpolated(
            $"UPDATE Parties SET Id = Id WHERE LedgerId = {ledgerId}");
        // Runs after the lock, so it reads the committed state. FirstOrDefault has no ordering, so
        // if several parties share the ledger, the id returned is whichever row the database
        // yields first. Null when no party carries this ledger.
        return db.Parties.AsNoTracking()
            .Where(p => p.LedgerId == ledgerId)
            .Select(p => (int?)p.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// Payment-FSM analog for the settlement path (bill-to-bill): a
    /// rowid-less unconditional write-lock on the Parties row, then the
    /// party-existence read the settlement needs anyway. A posting
    /// transaction for the SAME party that holds its own lock-write up
    /// only the remaining short window to these callers' section, during
    /// which the read below can't pass its own row-conflict check
    /// (blocked on that same writer); concurrent posters of OTHER parties
    /// fail fast via busy_timeout and rerun — whatever the ledger-keyed
    /// account locks allocated before the rerun is the bounded lost
    /// result. The normal outcome is: reader blocks until the poster
    /// commits, then the F10 prime's Fresh() read sees the settlement.
    /// </summary>
    internal bool LockPartyForSettlement(BillingDbContext db, int partyId)
    {
        // Same guard as the ledger variant: without a transaction, the lock write below would be
        // released as soon as it ran.
        RequireTransaction(db);
        // The lock is taken even when partyId matches no row, because the write statement is
        // executed either way.
        db.Database.ExecuteSqlInterpolated(
            $"UPDATE Parties SET Id = Id WHERE Id = {partyId}");
        // False when the party row does not exist; because the read follows the lock, a party
        // deleted by a writer that has since committed is reported as missing.
        return db.Parties.AsNoTracking().Any(p => p.Id == partyId);
    }

    /// <summary>
    /// Throws rather than returning a Result because a missing transaction is a calling mistake,
    /// not a user input problem the screen could report.
    /// </summary>
    private static void RequireTransaction(BillingDbContext db)
    {
        // EF Core sets CurrentTransaction only for a transaction begun or attached through
        // db.Database, so a transaction opened some other way on the same connection does not
        // satisfy this check.
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException(
                "Bill allocation must run inside the transaction that posts or cancels its voucher.");
    }

    /// <summary>
    /// Record a receipt's explicit allocation (the Receipt screen's grid).
    /// Returns a non-Ok result — and nothing is written — when the chosen
    /// lines don't fit the voucher: noms are positive, no duplicate bill,
    /// the total is within the amount, and every bill still has that much
    /// open (strict — a stale line says so rather than quietly settling
    /// only part of what was typed).
    /// </summary>
    public Result AllocateReceiptExplicit(BillingDbContext db, ReceiptVoucher v,
        IReadOnlyList<BillAllocation> allocations)
    {
        // An empty allocation list returns Ok before the party check, so a voucher with no party
        // and no lines passes without writing anything.
        if (allocations.Count == 0) return Result.Ok();
        // The pattern both rejects a null PartyId and binds the value, so partyId is a plain int
        // from here on.
        if (v.PartyId is not int partyId)
            return Result.Fail("No party is linked to this account — bill allocation needs a party.\nयह खाता किसी पार्टी का नहीं है।");

        // The open list is read through the caller's db, so it counts settlement rows already
        // saved in this transaction. Rows only Added to the context and not yet saved are not
        // counted until SaveChanges runs.
        return AddExplicit(db, OpenSalesOf(db, partyId), allocations, v.Amount,
            VoucherType.Receipt, v.Id, VoucherType.SalesInvoice);
    }

    /// <summary>
    /// Record a payment's explicit allocation — against purchase bills, by
    /// the same rules as the receipt side.
    /// </summary>
    public Result AllocatePaymentExplicit(BillingDbContext db, PaymentVoucher v,
        IReadOnlyList<BillAllocation> allocations)
    {
        if (allocations.Count == 0) return Result.Ok();
        if (v.PartyId is not int partyId)
            return Result.Fail("No party is linked to this account — bill allocation needs a party.\nयह खाता किसी पार्टी का नहीं है।");

        // Same flow as the receipt side, but the open list comes from the party's purchase bills,
        // and rows are tagged Payment against PurchaseInvoice.
        return AddExplicit(db, OpenPurchasesOf(db, partyId), allocations, v.Amount,
            VoucherType.Payment, v.Id, VoucherType.Purchase);
    }

    /// <summary>
    /// Shared by both explicit paths. The positive-amount, duplicate-bill and voucher-total checks
    /// run over the whole list before any row is added. The per-bill checks then run line by line
    /// in the loop, adding one InvoiceSettlement per accepted line. Amounts are stored exactly as
    /// typed; nothing is prorated.
    /// </summary>
    private static Result AddExplicit(
        BillingDbContext db,
        List<(int Id, decimal Balance)> open,
        IReadOnlyList<BillAllocation> allocations,
        decimal voucherAmount,
        VoucherType settledByType, int settledById, VoucherType invoiceType)
    {
        const decimal tolerance = 0.005m;

        // Zero and negative lines are rejected outright, so every row this path writes has a
        // positive Amount and adds to the bill's settled sum.
        if (allocations.Any(a => a.Amount <= 0))
            return Result.Fail("Every allocation must be a positive amount.\nरकम शून्य से ज़्यादा होनी चाहिए।");

        // Compares the count of distinct bill ids with the count of lines. For bills [7, 7, 9], 2
        // distinct ids against 3 lines fails.
        if (allocations.Select(a => a.InvoiceId).Distinct().Count() != allocations.Count)
            return Result.Fail("The same bill appears more than once in the allocation.\nएक बिल दो बार नहीं बाँट सकते।");

        // Only the upper bound is enforced. A total below the voucher amount is accepted, and the
        // difference simply gets no settlement row.
        if (allocations.Sum(a => a.Amount) > voucherAmount + tolerance)
            return Result.Fail("Allocated more than the voucher amount.\nरकम से ज़्यादा बाँट दिया।");

        // Each invoice id appears at most once in the open list, since it is built one row per
        // invoice, so ToDictionary cannot hit a duplicate key here.
        var balances = open.ToDictionary(t => t.Id, t => t.Balance);
        foreach (var a in allocations)
        {
            // A bill is missing from the open list when it belongs to another party, is not a
            // finalized credit bill, or has a balance of 0.005 or less. That last case covers a
            // bill settled by another voucher since the grid was loaded.
            if (!balances.TryGetValue(a.InvoiceId, out var bal))
                return Result.Fail("A chosen bill is no longer open — reload the list and try again.\nबिल अब खुला नहीं है — दोबारा देखें।");

            // strict: money left over on a row is a decision, not a setting
            if (a.Amount > bal + tolerance)
                return Result.Fail("Allocation is more than that bill's बाकी.\nबिल की बाकी से ज़्यादा नहीं बाँट सकते।");

            // Only Added to the context. The caller's SaveChanges, inside its transaction, writes
            // it together with the voucher. CreatedAt uses local time.
            db.InvoiceSettlements.Add(new InvoiceSettlement
            {
                SettledByType = settledByType,
                SettledById = settledById,
                InvoiceType = invoiceType,
                InvoiceId = a.InvoiceId,
                Amount = a.Amount,
                CreatedAt = DateTime.Now,
            });
        }

        // Ok means every line passed and one settlement row per line is pending on the context.
        return Result.Ok();
    }

    /// <summary>
    /// Tick a receipt's settlement money (within-party) off against the
    /// party's oldest open sales bills. The voucher is already posted and
    /// its ledger line written; this only adds InvoiceSettlement rows.
    /// </summary>
    public void AllocateReceiptFifo(BillingDbContext db, ReceiptVoucher v)
    {
        // A voucher without a party is skipped silently; unlike the explicit path, FIFO has no
        // Result to report through.
        if (v.PartyId is not int partyId) return;
        var open = OpenSalesOf(db, partyId);
        // Starts from the voucher's full Amount.
        var remaining = v.Amount;
        // Walks bills oldest-first, each taking the smaller of what is left and its balance. With
        // 1500 to allocate and bills of 1000 and 800, the first gets 1000 and the second 500,
        // leaving 0, so a third bill gets nothing.
        foreach (var (invoiceId, balance) in open)
        {
            // Stops once the amount is used up. If money is still left after the last open bill,
            // it gets no row and stays unallocated.
            if (remaining <= 0) return;
            var used = Math.Min(remaining, balance);
            db.InvoiceSettlements.Add(new InvoiceSettlement
            {
                SettledByType = VoucherType.Receipt,
                SettledById = v.Id,
                InvoiceType = VoucherType.SalesInvoice,
                InvoiceId = invoiceId,
                Amount = used,
                CreatedAt = DateTime.Now,
            });
            // Because used is never above remaining, remaining never goes below zero, and the
            // check above ends the loop exactly when it reaches zero.
            remaining -= used;
        }
    }

    /// <summary>Same as AllocateReceiptFifo, but against purchase bills.</summary>
    public void AllocatePaymentFifo(BillingDbContext db, PaymentVoucher v)
    {
        // Same walk as the receipt FIFO, against purchase bills, with rows tagged Payment against
        // PurchaseInvoice.
        if (v.PartyId is not int partyId) return;
        var open = OpenPurchasesOf(db, partyId);
        var remaining = v.Amount;
        foreach (var (invoiceId, balance) in open)
        {
            if (remaining <= 0) return;
            // With 300 to allocate and one open bill of 1000, the row is for 300 and the bill
            // stays open with 700.
            var used = Math.Min(remaining, balance);
            db.InvoiceSettlements.Add(new InvoiceSettlement
            {
                SettledByType = VoucherType.Payment,
                SettledById = v.Id,
                InvoiceType = VoucherType.Purchase,
                InvoiceId = invoiceId,
                Amount = used,
                CreatedAt = DateTime.Now,
            });
            // The same exhaustion rule as the receipt side applies: leftover money beyond the last
            // open bill writes nothing.
            remaining -= used;
        }
    }

    /// <summary>
    /// Settle a sales invoice's open balance using the value of a saved,
    /// un-applied Credit Note (sales return) — the other side of the
    /// receipt path above. No new ledger entry: posting the
    /// credit note already cleared party funds; this only ticks
    /// bills. `preferInvoiceId` (set when the Credit Note is being saved
    /// from an invoice-level Apply Note button) tries that exact bill
    /// first so what the user just saw happens first; any leftover
    /// balance, or when no bill was chosen, falls through to the party's
    /// other open bills oldest-first.
    /// </summary>
    public void AllocateCreditNote(BillingDbContext db, int partyId, int creditNoteId,
        decimal amount, int? preferInvoiceId)
    {
        // Neither the party nor the credit note is checked here; the caller supplies partyId,
        // creditNoteId and amount and answers for them matching.
        var remaining = amount;
        var open = OpenSalesOf(db, partyId);
        // Moves the preferred bill to the front. LINQ OrderBy is stable, so the other bills keep
        // their date order. Open [3, 5, 9] preferring 9 becomes [9, 3, 5]. A preferred id that is
        // not open, or not this party's, changes nothing.
        if (preferInvoiceId is int preferred)
            open = open.OrderBy(t => t.Id == preferred ? 0 : 1).ToList();
        foreach (var (invoiceId, balance) in open)
        {
            if (remaining <= 0) return;
            // The preferred bill takes up to its whole balance first. Only the leftover reaches
            // the older bills behind it.
            var used = Math.Min(remaining, balance);
            db.InvoiceSettlements.Add(new InvoiceSettlement
            {
                SettledByType = VoucherType.CreditNote,
                SettledById = creditNoteId,
                InvoiceType = VoucherType.SalesInvoice,
                InvoiceId = invoiceId,
                Amount = used,
                CreatedAt = DateTime.Now,
            });
            // Rows carry the CreditNote type and id, so MoneyLinkedTo resolves them to the credit
            // note's number and date.
            remaining -= used;
        }
    }

    /// <summary>
    /// Purchase-return analog of AllocateCreditNote above: settles a
    /// purchase bill's open balance with the value of a saved Debit Note —
    /// or, at save-time, with money the user is about to actually hand
    /// back (import-refund path); the caller decides which, this
    /// only ticks bills. `preferInvoiceId` tries that exact bill first
    /// then falls through oldest-first, same as the sales side.
    /// </summary>
    public void AllocateDebitNote(BillingDbContext db, int partyId, int debitNoteId,
        decimal amount, int? preferInvoiceId)
    {
        // As on the sales side, nothing here checks the party or the note; the amount may be a
        // note's value or a refund, as the caller decides.
        var remaining = amount;
        var open = OpenPurchasesOf(db, partyId);
        // The same stable reordering as AllocateCreditNote: the preferred purchase bill goes
        // first, and the others stay oldest-first.
        if (preferInvoiceId is int preferred)
            open = open.OrderBy(t => t.Id == preferred ? 0 : 1).ToList();
        foreach (var (invoiceId, balance) in open)
        {
            if (remaining <= 0) return;
            var used = Math.Min(remaining, balance);
            // Tagged DebitNote against PurchaseInvoice, which keeps these rows in the
            // purchase-side totals of PaidByInvoice and out of the sales side.
            db.InvoiceSettlements.Add(new InvoiceSettlement
            {
                SettledByType = VoucherType.DebitNote,
                SettledById = debitNoteId,
                InvoiceType = VoucherType.Purchase,
                InvoiceId = invoiceId,
                Amount = used,
                CreatedAt = DateTime.Now,
            });
            remaining -= used;
        }
    }

    // ---- helpers -------------------------------------------------------

    private static List<(int Id, decimal Balance)> OpenSalesOf(BillingDbContext db, int partyId)
    {
        // Loads the settled sums for every sales invoice of every party, not only this one, and
        // groups them in memory.
        var paid = PaidByInvoice(db, VoucherType.SalesInvoice);
        // Only finalized credit bills can be open. Cash bills, and bills in any other status,
        // never appear and never receive settlements.
        var invoices = db.SalesInvoices
            .Where(i => i.PartyId == partyId && i.Status == InvoiceStatus.Active && i.IsCredit)
            .OrderBy(i => i.InvoiceDate).ThenBy(i => i.Id)
            .Select(i => new { i.Id, i.GrandTotal, i.PaidNowAmount })
            .AsEnumerable();
        return invoices
            .Select(i => (i.Id, Balance: i.GrandTotal - i.PaidNowAmount - paid.GetValueOrDefault(i.Id)))
            .Where(t => t.Balance > 0.005m)
            .ToList();
    }

    /// <summary>
    /// Purchase mirror of OpenSalesOf, with the same finalized-credit filter, date-then-id order
    /// and 0.005 threshold.
    /// </summary>
    private static List<(int Id, decimal Balance)> OpenPurchasesOf(BillingDbContext db, int partyId)
    {
        var paid = PaidByInvoice(db, VoucherType.Purchase);
        var invoices = db.PurchaseInvoices
            .Where(i => i.PartyId == partyId && i.Status == InvoiceStatus.Active && i.IsCredit)
            .OrderBy(i => i.InvoiceDate).ThenBy(i => i.Id)
            .Select(i => new { i.Id, i.GrandTotal, i.PaidNowAmount })
            .AsEnumerable();
        // The balance formula is identical to the sales side, so the purchase totals on the
        // dashboard are built the same way.
        return invoices
            .Select(i => (i.Id, Balance: i.GrandTotal - i.PaidNowAmount - paid.GetValueOrDefault(i.Id)))
            .Where(t => t.Balance > 0.005m)
            .ToList();
    }

    /// <summary>
    /// Missing keys mean nothing is settled yet; callers read them with GetValueOrDefault, which
    /// gives 0.
    /// </summary>
    private static Dictionary<int, decimal> PaidByInvoice(BillingDbContext db, VoucherType invoiceType)
    {
        // The InvoiceType filter matters because sales and purchase invoices live in separate
        // tables whose ids can coincide; without it, one side's settlements would count against
        // the other's bills.
        var rows = db.InvoiceSettlements.Where(s => s.InvoiceType == invoiceType)
            .Select(s => new { s.InvoiceId, s.Amount }).ToList();
        return rows.GroupBy(s => s.InvoiceId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
    }

    /// <summary>
    /// The WHICH-BILL half of the linkage chip: the live
    /// InvoiceSettlement rows that tie `invoiceType`'s bill `invoiceId` to
    /// money-side vouchers, resolved to a display kind + number + date.
    /// Only voucher kinds are resolved (Receipt/Payment/SalesReturn/
    /// PurchaseReturn can be the settling side — see
    /// AccountingIntegrityService.ReverseAutoSettlement); a row naming any
    /// other settler type is a defect, not a numbered label — skip it the
    /// same way the service already skips unresolvable ids rather than
    /// guessing (its only caller renders "no money linked" instead).
    ///
    /// Uses just this ledger's own settlement rows (no party-wide
    /// totals), so a single bill chosen from the facet drills to
    /// exactly THAT bill's links instead of a party-level blend.
    /// </summary>
    public List<LinkedMoney> MoneyLinkedTo(VoucherType invoiceType, int invoiceId)
    {
        // Uses its own context, disposed at return, so it sees only committed settlement rows.
        using var db = _factory.CreateDbContext();

        // Selects every settlement row for this bill, whatever voucher type settled it.
        var links = db.InvoiceSettlements.AsNoTracking()
            .Where(s => s.InvoiceType == invoiceType && s.InvoiceId == invoiceId)
            .Select(s => new { s.SettledByType, s.SettledById, s.Amount })
            .ToList();

        var result = new List<LinkedMoney>();
        // Runs one extra query per link to resolve that voucher's number and date.
        foreach (var s in links)
        {
            (string Kind, string Number, DateTime Date)? resolved = s.SettledByType switch
            {
                VoucherType.Receipt => db.ReceiptVouchers.AsNoTracking()
                    .Where(v => v.Id == s.SettledById)
                    .Select(v => new { v.VoucherNumber, v.VoucherDate })
                    .AsEnumerable()
                    .Select(v => ((string Kind, string Number, DateTime Date)?)("Receipt", v.VoucherNumber, v.VoucherDate))
                    .FirstOrDefault(),
                VoucherType.Payment => db.PaymentVouchers.AsNoTracking()
                    .Where(v => v.Id == s.SettledById)
                    .Select(v => new { v.VoucherNumber, v.VoucherDate })
                    .AsEnumerable()
                    .Select(v => ((string Kind, string Number, DateTime Date)?)("Payment", v.VoucherNumber, v.VoucherDate))
                    .FirstOrDefault(),
                VoucherType.CreditNote => db.CreditNotes.AsNoTracking()
                    .Where(v => v.Id == s.SettledById)
                    .Select(v => new { v.NoteNumber, v.NoteDate })
                    .AsEnumerable()
                    .Select(v => ((string Kind, string Number, DateTime Date)?)("Sales return", v.NoteNumber, v.NoteDate))
                    .FirstOrDefault(),
                VoucherType.DebitNote => db.DebitNotes.AsNoTracking()
                    .Where(v => v.Id == s.SettledById)
                    .Select(v => new { v.NoteNumber, v.NoteDate })
                    .AsEnumerable()
                    .Select(v => ((string Kind, string Number, DateTime Date)?)("Purchase return", v.NoteNumber, v.NoteDate))
                    .FirstOrDefault(),
                _ => null,
            };
            // Resolution is null when the settling type is not one of the four handled kinds or
            // the voucher row no longer exists. Such links are left out, so their amounts do not
            // appear.
            if (resolved is { } r)
                result.Add(new LinkedMoney(r.Kind, r.Number, r.Date, s.Amount));
        }

        // Sorted by voucher date. The sort is stable, so links with equal dates keep their query
        // order.
        return result.OrderBy(m => m.Date).ToList();
    }

    /// <summary>
    /// One link rendered for UI display. A sweetener atop the decided
    /// full-data linkage chip ("Hover
    /// tooltip on linked Receipt reference: '₹11,000 received on 05 Feb
    /// against this bill'") — the value object the pre-existing
    /// <see cref="MoneyLinkedTo(VoucherType, int)"/> had no direct home for.
    /// </summary>
    public sealed record LinkedMoney(string Kind, string Number, DateTime Date, decimal Amount);

    /// <summary>
    /// "₹X received on 05 Feb against this bill; …" — the linkage chip tooltip's
    /// body — from MoneyLinkedTo's value. Empty input returns an empty
    /// string; the caller (SpineForm.BillLinkageChip) only offers the chip
    /// when there IS linked money, so this never renders an empty tooltip
    /// in practice.
    /// </summary>
    public static string Describe(IEnumerable<LinkedMoney> money, string verb) =>
        string.Join("; ", money.Select(m =>
            $"₹{m.Amount:N2} {verb} on {m.Date.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)} ({m.Number})"));

    // ---- dashboard "where's my money" lookups --------------------------
    // Read-only views over the same EF model the Receipt/Payment FIFO
    // allocation above builds on (InvoiceSettlement) — no new ledger
    // semantics, no AccountingEngine change. Every money value shown
    // together here is a projection of that engine's existing per-party
    // balance (see <see cref="OutstandingOfParty"/>), not a separately
    // posted ledger amount; nothing in this section writes.

    /// <summary>
    /// Total of every receipt (Receipt or SalesReturn) ever allocated
    /// against a sales invoice — the "Received ₹" half of an outstanding
    /// row's received-vs-outstanding split.
    /// </summary>
    public decimal ReceivedAgainstSale(int invoiceId)
    {
        // Sums every settlement row for this sales bill, of any settling type. PaidNowAmount is
        // not included here, unlike the Paid column of the outstanding rows.
        using var db = _factory.CreateDbContext();
        // The amounts are fetched and summed in memory, which keeps the decimal aggregate out of
        // SQL; the SQLite provider does not translate it.
        return db.InvoiceSettlements.AsNoTracking()
            .Where(s => s.InvoiceType == VoucherType.SalesInvoice && s.InvoiceId == invoiceId)
            .Select(s => s.Amount)
            .ToList()
            .Sum();
    }

    /// <summary>
    /// One sales invoice's still-open amount, straight off the same bill
    /// that <see cref="OutstandingSales"/> lists — computed on demand
    /// rather than read out of the cached <see cref="OutstandingRow"/>,
    /// for surfaces like the Receipts-and-returns widgets' linked-bill
    /// warning that need the number to be the current truth as of the
    /// moment it's read, not as of the last Refresh.
    /// 0 when the bill is settled in full, already paid at posting, no
    /// longer finalized, or not found.
    /// </summary>
    public decimal SalesAmountDue(int invoiceId)
    {
        // Reads with a fresh context, so the figure reflects what is committed at the moment of
        // the call.
        using var db = _factory.CreateDbContext();
        var inv = db.SalesInvoices.AsNoTracking()
            .Where(i => i.Id == invoiceId && i.Status == InvoiceStatus.Active)
            .Select(i => new { i.GrandTotal, i.PaidNowAmount, i.IsCredit })
            .FirstOrDefault();
        // A null result covers a bill that was not found or is not finalized. Together with the
        // cash case, these all return 0.
        if (inv is null || !inv.IsCredit) return 0m;   // cash sale — no open bill

        var settled = db.InvoiceSettlements.AsNoTracking()
            .Where(s => s.InvoiceType == VoucherType.SalesInvoice && s.InvoiceId == invoiceId)
            .Select(s => s.Amount)
            .ToList()
            .Sum();
        // Clamped at zero, so an overpaid bill reads 0 instead of a negative. For example, 5000 -
        // 1000 - 4500 gives -500, shown as 0.
        return Math.Max(0, inv.GrandTotal - inv.PaidNowAmount - settled);
    }

    /// <summary>
    /// Every finalized, unsettled sales invoice across all parties — the
    /// "Outstanding to Collect" view — with its received-vs-outstanding
    /// split and how long it's been late (DueDate = InvoiceDate +
    /// CreditDays, the per-invoice override already applied by the
    /// caller's persistence path; this only reads the stored value).
    /// Ordered oldest-first, the same bill ordering OpenSalesOf uses.
    /// </summary>
    public List<OutstandingRow> OutstandingSales()
    {
        // Unlike OpenSalesOf, this list spans all parties. It includes the Party entity so each
        // row can carry the name, the fallback credit days and the ledger id.
        using var db = _factory.CreateDbContext();
        // The Paid column is PaidNowAmount plus settled, and the balance is the same formula as
        // OpenSalesOf. The due date uses the bill's CreditDays, else the party's, else 0. A bill
        // with no CreditDays and a party set to 30 falls due 30 days after InvoiceDate.
        var paid = PaidByInvoice(db, VoucherType.SalesInvoice);
        // A bill with no party gets a blank name and ledger id 0.
        return db.SalesInvoices.AsNoTracking().Include(i => i.Party)
            .Where(i => i.Status == InvoiceStatus.Active && i.IsCredit)
            .OrderBy(i => i.InvoiceDate).ThenBy(i => i.Id)
            .AsEnumerable()
            .Select(i => new OutstandingRow(
                i.InvoiceNumber, i.InvoiceDate, i.Party?.Name ?? "",
                i.GrandTotal, i.PaidNowAmount + paid.GetValueOrDefault(i.Id),
                i.GrandTotal - i.PaidNowAmount - paid.GetValueOrDefault(i.Id),
                i.InvoiceDate.AddDays(i.CreditDays ?? i.Party?.CreditDays ?? 0),
                i.Party?.LedgerId ?? 0,
                i.Id))
            .Where(r => r.Balance > 0.005m)
            .ToList();
    }

    /// <summary>
    /// Purchase-side mirror of <see cref="OutstandingSales"/> — finalized,
    /// unsettled purchase bills across all parties, for the tileballs'
    /// `Outstanding BILLS` count, Reports > Outstanding Invoices
    /// (`GetOutstandingPurchaseInvoices`), and the Transaction History
    /// screen's on-account/settlement/purchase-invoice reference buttons.
    /// DueDate here is InvoiceDate + the bill's own
    /// CreditDays, falling back to Party.CreditDays when the bill has none.
    /// </summary>
    public List<OutstandingRow> OutstandingPurchases()
    {
        // Same shape as OutstandingSales over purchase bills, including the credit-days fallback
        // chain and the 0.005 balance threshold.
        using var db = _factory.CreateDbContext();
        var paid = PaidByInvoice(db, VoucherType.Purchase);
        return db.PurchaseInvoices.AsNoTracking().Include(i => i.Party)
            .Where(i => i.Status == InvoiceStatus.Active && i.IsCredit)
            .OrderBy(i => i.InvoiceDate).ThenBy(i => i.Id)
            .AsEnumerable()
            .Select(i => new OutstandingRow(
                i.InvoiceNumber, i.InvoiceDate, i.Party?.Name ?? "",
                i.GrandTotal, i.PaidNowAmount + paid.GetValueOrDefault(i.Id),
                i.GrandTotal - i.PaidNowAmount - paid.GetValueOrDefault(i.Id),
                i.InvoiceDate.AddDays(i.CreditDays ?? i.Party?.CreditDays ?? 0),
                i.Party?.LedgerId ?? 0,
                i.Id))
            .Where(r => r.Balance > 0.005m)
            .ToList();
    }

    /// <summary>
    /// Open sales invoices for one party only — the Missing Confirmations
    /// widget's "why the same old check shows up" list:
    /// it needs the oldest open invoice, not the
    /// whole open book. Same received-vs-outstanding/late shape as
    /// <see cref="OutstandingSales"/>, filtered to one PartyId, ordered
    /// oldest invoice date first — FIFO allocation order, the same order
    /// the settlement picker uses.
    /// </summary>
    public List<OutstandingRow> OutstandingOfParty(int partyId)
    {
        // Filtered to one party. The name field is passed as "" because every row would repeat the
        // same party.
        using var db = _factory.CreateDbContext();
        // The due date and balance follow the same rules as OutstandingSales, so one bill shows
        // the same figures in both lists.
        var paid = PaidByInvoice(db, VoucherType.SalesInvoice);
        return db.SalesInvoices.AsNoTracking().Include(i => i.Party)
            .Where(i => i.PartyId == partyId && i.Status == InvoiceStatus.Active && i.IsCredit)
            .OrderBy(i => i.InvoiceDate).ThenBy(i => i.Id)
            .AsEnumerable()
            .Select(i => new OutstandingRow(
                i.InvoiceNumber, i.InvoiceDate, "",
                i.GrandTotal, i.PaidNowAmount + paid.GetValueOrDefault(i.Id),
                i.GrandTotal - i.PaidNowAmount - paid.GetValueOrDefault(i.Id),
                i.InvoiceDate.AddDays(i.CreditDays ?? i.Party?.CreditDays ?? 0),
                i.Party?.LedgerId ?? 0,
                i.Id))
            .Where(r => r.Balance > 0.005m)
            .ToList();
    }

    /// <summary>
    /// Purchase-side analog of <see cref="OutstandingOfParty"/> — open
    /// purchase invoices for one party only, for the customer detail
    /// window's Purchase Invoice grid.
    /// DueDate here is InvoiceDate +
    /// the bill's own CreditDays, falling back to Party.CreditDays, the
    /// same rule as <see cref="OutstandingPurchases"/>.
    /// </summary>
    public List<OutstandingRow> OutstandingPurchasesOfParty(int partyId)
    {
        // Purchase mirror of OutstandingOfParty, also with a blank name column and the same
        // filters, ordering and threshold.
        using var db = _factory.CreateDbContext();
        var paid = PaidByInvoice(db, VoucherType.Purchase);
        return db.PurchaseInvoices.AsNoTracking().Include(i => i.Party)
            .Where(i => i.PartyId == partyId && i.Status == InvoiceStatus.Active && i.IsCredit)
            .OrderBy(i => i.InvoiceDate).ThenBy(i => i.Id)
            .AsEnumerable()
            .Select(i => new OutstandingRow(
                i.InvoiceNumber, i.InvoiceDate, "",
                i.GrandTotal, i.PaidNowAmount + paid.GetValueOrDefault(i.Id),
                i.GrandTotal - i.PaidNowAmount - paid.GetValueOrDefault(i.Id),
                i.InvoiceDate.AddDays(i.CreditDays ?? i.Party?.CreditDays ?? 0),
                i.Party?.LedgerId ?? 0,
                i.Id))
            .Where(r => r.Balance > 0.005m)
            .ToList();
    }

    /// <summary>
    /// Ledger-tree drill variant of <see cref="OutstandingSalesOfLedger"/>
    /// for the debtor list's purchase counterpart — resolves a chart
    /// ledger to at most one party (`Party.LedgerId` is optional and never
    /// unique by constraint: `SpineRepository.GetPartyOfLedger`'s own
    /// comment notes the old reference app allowed the same ledger on two
    /// parties, Tally's model doesn't) and reuses
    /// <see cref="OutstandingPurchasesOfParty"/>.
    /// </summary>
    public List<OutstandingRow> OutstandingPurchasesOfLedger(int ledgerId)
    {
        // The party lookup has no ordering, so a ledger shared by several parties resolves to
        // whichever row comes first.
        using var db = _factory.CreateDbContext();
        // This context stays open while OutstandingPurchasesOfParty opens a second one of its own.
        var partyId = db.Parties
            .Where(p => p.LedgerId == ledgerId)
            .Select(p => (int?)p.Id)
            .FirstOrDefault();
        // A ledger with no party returns an empty list rather than a row of zeros.
        return partyId is int id ? OutstandingPurchasesOfParty(id) : [];
    }

    /// <summary>
    /// Ledger-tree drill variant of <see cref="OutstandingOfParty"/> (the
    /// dashboard's Missing Confirmations consumer is per-party, already
    /// resolved from a drag; this wrapper lets the same per-party view run
    /// off a ledger node instead, which the chart has no Party-shaped
    /// concept for). Resolves the ledger to its linked party (Party.
    /// LedgerId — the optional party<->ledger link) and reuses
    /// <see cref="OutstandingOfParty"/>. A ledger with no linked party
    /// (every tax head, bank account, most ledgers) yields an empty list —
    /// same "honest empty rather than zeros" convention as every other
    /// widget here.
    /// </summary>
    public List<OutstandingRow> OutstandingSalesOfLedger(int ledgerId)
    {
        // Same resolution as the purchase variant: at most one party, with no ordering among
        // several.
        using var db = _factory.CreateDbContext();
        var partyId = db.Parties
            .Where(p => p.LedgerId == ledgerId)
            .Select(p => (int?)p.Id)
            .FirstOrDefault();
        // With a party, this returns exactly OutstandingOfParty's rows; without one, an empty
        // list.
        return partyId is int id ? OutstandingOfParty(id) : [];
    }

    /// <summary>
    /// Total still-receivable amount for a party-linked ledger, projected
    /// from the same open-invoice balances <see cref="OutstandingSalesOfLedger"/>
    /// lists (GrandTotal - PaidNowAmount - settlement) so the number is
    /// always the sum of the same bills, never a re-derived figure that
    /// could drift from the list above it.
    /// </summary>
    public decimal ReceivableOfLedger(int ledgerId)
    {
        // Resolves the ledger the same way as OutstandingSalesOfLedger, so the total matches the
        // rows that list shows.
        using var db = _factory.CreateDbContext();
        var party = db.Parties.FirstOrDefault(p => p.LedgerId == ledgerId);
        // The total sums only the open balances above 0.005, so an overpaid bill adds nothing and
        // never lowers it. A ledger with no party gives 0.
        return party is null ? 0m : OpenSalesOf(db, party.Id).Sum(t => t.Balance);
    }

    /// <summary>Purchase-side mirror of <see cref="ReceivableOfLedger"/>.</summary>
    public decimal PayableOfLedger(int ledgerId)
    {
        // Payable mirror: the same ledger resolution, summed over OpenPurchasesOf's balances, and
        // 0 when there is no party.
        using var db = _factory.CreateDbContext();
        var party = db.Parties.FirstOrDefault(p => p.LedgerId == ledgerId);
        return party is null ? 0m : OpenPurchasesOf(db, party.Id).Sum(t => t.Balance);
    }
}
