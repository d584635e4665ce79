/*
 * Builds the checks shown before the firm's own GST return is prepared, and posts the Composition
 * accrual adjustment for a quarter. Each public method first resolves the active company's GST
 * treatment for the period through GstFilingIdentity.Resolve, and that result chooses the path:
 * unregistered periods stop early, Composition periods get their own checks and the accrual
 * reconciliation, and all other periods get the full regular check list. Every method opens its
 * own short-lived context from the factory, so no tracked entities are shared between calls. The
 * reconciliation reads figures through ReportService, posts through VoucherService and logs
 * through AuditService. The posted journal's narration is the only record that a quarter has been
 * reconciled.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Shared GST-filing work for the firm's own return (GSTR-3B / CMP-08 / GSTR-4 packs).
/// </summary>
public class GstFilingService
{
    /// <summary>
    /// Contexts are created per call and disposed at the end of it, so this service keeps no
    /// database state between calls.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> _factory;
    /// <summary>
    /// Supplies CurrentCompany; a null company makes every filing method return a failure or a
    /// single failing check.
    /// </summary>
    private readonly IExecutionContext _session;
    private readonly ReportService _reports;
    private readonly VoucherService _vouchers;
    private readonly AuditService _audit;

    /// <summary>
    /// All collaborators are injected and stored unchanged; the only work done here is assigning
    /// them.
    /// </summary>
    public GstFilingService(IDbContextFactory<BillingDbContext> factory, IExecutionContext session, ReportService reports,
                            VoucherService vouchers, AuditService audit)
    {
        _factory = factory;
        _session = session;
        _reports = reports;
        _vouchers = vouchers;
        _audit = audit;
    }

    /// <summary>
    /// Wraps the report summary for the period and identity. ReconcileCompositionAccrual uses both
    /// its calculated figures, to decide whether a reason is required, and its provisional figures,
    /// to size the journal.
    /// </summary>
    public CompositionFilingWorking CompositionWorking(DateTime from, DateTime to, GstFilingIdentity? identity = null)
        => new(_reports.CompositionSummary(from, to, identity));

    /// <summary>
    /// Adjusts live output-GST ledgers to the confirmed CGST/SGST portal or CA-confirmed liability.
    /// One balanced voucher, dated at period end; no source invoice is edited, and re-posting is blocked for that filing.
    /// </summary>
    public Result ReconcileCompositionAccrual(DateTime from, DateTime to, decimal confirmedCgst, decimal confirmedSgst,
        string? overrideReason, GstFilingIdentity? identity = null)
    {
        // Fixed prefix of the duplicate-detection key. Changing this text would stop earlier
        // postings from being recognised and allow a second posting for the same quarter.
        const string operation = "Composition CMP-08 accrual reconciliation";
        Company? gstin = _session.CurrentCompany;
        if (gstin is null) return Result.Fail("No active firm.");
        // Returns null and sets gstError when no treatment can be found for this firm, period and
        // optional identity.
        var gstTreatment = GstFilingIdentity.Resolve(gstin, from, to, identity, out var gstError);
        if (gstTreatment is null) return Result.Fail(gstError);
        if (gstTreatment.Value.GstScheme != GstScheme.Composition)
            return Result.Fail("Composition accrual reconciliation is available only for a period the firm was in Composition.");
        // Both amounts must pass the sign check and the decimal check together. For example,
        // 1050.005 is rejected, while 1050.00 and 0 are accepted.
        if (confirmedCgst < 0m || confirmedSgst < 0m || NumericRules.HasMoreThan(confirmedCgst, 2) || NumericRules.HasMoreThan(confirmedSgst, 2))
            return Result.Fail("Confirmed CGST and SGST must be non-negative amounts with at most 2 decimals.");
        var calculated = CompositionWorking(from, to, identity);
        // A mismatch of more than half a paisa on either head needs a written reason. For example,
        // calculated CGST 1200.00 and confirmed 1250.00 differ by 50, so a blank reason fails;
        // confirmed 1200.004 passes without one.
        if ((Math.Abs(confirmedCgst - calculated.CalculatedCgst) > 0.005m ||
             Math.Abs(confirmedSgst - calculated.CalculatedSgst) > 0.005m) &&
            string.IsNullOrWhiteSpace(overrideReason))
            return Result.Fail("Explain why the confirmed portal/CA liability differs from the calculated working.");
        // Built from the operation name and the two dates in yyyyMMdd form. The GSTIN suffix is
        // added only when an explicit identity is given.
        var legacyKey = $"{operation} {from:yyyyMMdd}-{to:yyyyMMdd}";
        var key = legacyKey + (identity is null ? "" : " GSTIN:" + identity.Gstin);

        decimal deltaCgst, deltaSgst;
        int expenseId, cgstId, sgstId;
        string narration;
        JournalVoucher journal;
        Result<JournalVoucher> result;

        // The duplicate check uses a separate context that is disposed before any posting starts.
        using (var guard = _factory.CreateDbContext())
        {
            // Three narration shapes count as already reconciled: the full key with or without a
            // reason, the bare legacy key, and the legacy key followed by a reason. With no
            // identity, key equals legacyKey, so StartsWith(key) also matches postings made for
            // any GSTIN with the same dates. With an identity, a posting made under a different
            // GSTIN for the same dates does not match.
            bool already = guard.JournalVouchers.Any(v => v.Status == InvoiceStatus.Active && v.Narration != null &&
                (v.Narration.StartsWith(key) || v.Narration == legacyKey || v.Narration.StartsWith(legacyKey + " ·")));
            if (already) return Result.Fail("This quarter's Composition accrual has already been reconciled.");
        }

        // The journal moves the ledgers from the provisional accrual to the confirmed liability,
        // so the delta is measured against ProvisionalCgst and not CalculatedCgst. For example,
        // provisional 1000.00 and confirmed 1050.00 give +50.00.
        deltaCgst = Rounding.Money(confirmedCgst - calculated.ProvisionalCgst);
        deltaSgst = Rounding.Money(confirmedSgst - calculated.ProvisionalSgst);
        // When nothing needs to move, the method succeeds without posting or logging. No narration
        // is written, so a later call for the same quarter is not blocked.
        if (deltaCgst == 0m && deltaSgst == 0m)
            return Result.Ok();

        using var lookup = _factory.CreateDbContext();
        // Single throws when a ledger with this exact name is missing or duplicated, so all three
        // named ledgers must exist exactly once.
        int Id(string name) => lookup.Ledgers.Where(l => l.Name == name).Select(l => l.Id).Single();
        expenseId = Id("Composition GST Expense");
        cgstId = Id("Composition CGST Payable");
        sgstId = Id("Composition SGST Payable");
        // The reason follows a " · " separator. This separator is the shape the legacyKey + " ·"
        // test in the duplicate check looks for.
        narration = key +
                    (string.IsNullOrWhiteSpace(overrideReason) ? "" : " · " + overrideReason.Trim());
        // The voucher is dated on the last day of the period, with the time of day dropped.
        journal = new JournalVoucher
        {
            VoucherDate = to.Date,
            Narration = narration
        };
        // A zero delta on one head adds no lines for it, so the journal may carry only CGST lines
        // or only SGST lines. Because each head is debited and credited by the same amount, the
        // journal always balances.
        AddDelta(journal, expenseId, cgstId, deltaCgst, "CGST quarter reconciliation");
        AddDelta(journal, expenseId, sgstId, deltaSgst, "SGST quarter reconciliation");
        // Posting and numbering belong to VoucherService, and any failure it returns is passed on
        // unchanged.
        result = _vouchers.CreateJournal(journal);
        if (!result.Success) return Result.Fail(result.Error);
        // Audit logging happens only after a successful post. The format strings show the sign,
        // for example "+50.00" or "-20.00", and plain "0.00" for a head that did not move.
        _audit.Log("CompositionAccrualReconciled", "JournalVoucher", result.Value!.VoucherNumber,
            $"{from:dd-MM-yyyy} to {to:dd-MM-yyyy}; CGST {deltaCgst:+0.00;-0.00;0.00}; SGST {deltaSgst:+0.00;-0.00;0.00}");
        return Result.Ok();
    }

    /// <summary>
    /// Adds a debit and a credit of equal size for one tax head. An increase in liability debits
    /// the expense ledger and credits the payable ledger; a decrease reverses both sides.
    /// </summary>
    private static void AddDelta(JournalVoucher journal, int expenseId, int payableId, decimal delta, string narration)
    {
        if (delta > 0)
        {
            journal.Lines.Add(new JournalVoucherLine { LedgerId = expenseId, DebitAmount = delta, Narration = narration });
            journal.Lines.Add(new JournalVoucherLine { LedgerId = payableId, CreditAmount = delta, Narration = narration });
        }
        else if (delta < 0)
        {
            // A negative delta is negated so that both amounts are stored as positive. For
            // example, -20.00 becomes a debit of 20.00 to the payable ledger and a credit of 20.00
            // to the expense ledger.
            journal.Lines.Add(new JournalVoucherLine { LedgerId = payableId, DebitAmount = -delta, Narration = narration });
            journal.Lines.Add(new JournalVoucherLine { LedgerId = expenseId, CreditAmount = -delta, Narration = narration });
        }
    }

    /// <summary>
    /// Counts posted documents dated on or before <paramref name="to"/>: sales bills, purchase bills,
    /// credit plus debit notes, and receipt, payment and journal vouchers.
    /// </summary>
    public (int sales, int purchases, int notes, int vouchers) CountDocumentsUpTo(DateTime to)
    {
        // The counts have no start date and no GSTIN filter, so they cover every posted document
        // of these kinds up to the cut-off. The cut-off is compared as given, including any time
        // of day.
        using var db = _factory.CreateDbContext();
        int sales = db.SalesInvoices.Count(i => i.Status == InvoiceStatus.Active && i.InvoiceDate <= to);
        int purch = db.PurchaseInvoices.Count(i => i.Status == InvoiceStatus.Active && i.InvoiceDate <= to);
        // Credit notes and debit notes are added together into one count.
        int notes = db.CreditNotes.Count(n => n.Status == InvoiceStatus.Active && n.NoteDate <= to)
                  + db.DebitNotes.Count(n => n.Status == InvoiceStatus.Active && n.NoteDate <= to);
        // Receipt, payment and journal vouchers are added together into one count, including any
        // accrual journals posted by ReconcileCompositionAccrual.
        int vch = db.ReceiptVouchers.Count(v => v.Status == InvoiceStatus.Active && v.VoucherDate <= to)
                + db.PaymentVouchers.Count(v => v.Status == InvoiceStatus.Active && v.VoucherDate <= to)
                + db.JournalVouchers.Count(v => v.Status == InvoiceStatus.Active && v.VoucherDate <= to);
        return (sales, purch, notes, vch);
    }

    /// <summary>
    /// Checks worth presenting before a return is prepared.
    /// </summary>
    public List<GstCheck> PreFilingChecks(DateTime from, DateTime to, GstFilingIdentity? identity = null)
    {
        // Checks are added in the order they will be shown. Each GstCheck carries a pass flag, a
        // bilingual title and a message.
        var checks = new List<GstCheck>();
        var company = _session.CurrentCompany;
        using var db = _factory.CreateDbContext();
        // Without a firm, only one failing check is returned and no other query runs.
        if (company is null)
        {
            checks.Add(new GstCheck(false, "Firm · फर्म", "No active firm."));
            return checks;
        }
        var selectedTreatment = GstFilingIdentity.Resolve(company, from, to, identity, out var identityError);
        if (selectedTreatment is null)
        {
            checks.Add(new GstCheck(false, "GST period · अवधि", identityError));
            return checks;
        }
        // An unregistered period gets a single passing check, because no return is due for it.
        if (selectedTreatment.Value.GstScheme == GstScheme.Unregistered)
        {
            checks.Add(new GstCheck(true, "GST registration · पंजीकरण",
                "Not GST-registered in this period — no GSTR-1, GSTR-3B, CMP-08 or GSTR-4 is filed for it."));
            return checks;
        }
        // Composition periods skip every regular check below and use their own list.
        if (selectedTreatment.Value.GstScheme == GstScheme.Composition)
            return CompositionPreFilingChecks(db, selectedTreatment.Value, from, to, identity, company);
        string gstin = selectedTreatment.Value.Gstin;

        // Format and check digit are tested separately so the message can tell a badly shaped
        // GSTIN apart from one that is shaped correctly but has a wrong check digit.
        bool gstOk = Gstin.IsValidFormat(gstin);
        bool gstinComplete = gstOk && Gstin.IsChecksumValid(gstin);
        checks.Add(new GstCheck(gstinComplete, "Company GSTIN · अपना GSTIN",
            gstinComplete ? gstin
          : gstOk ? gstin + " — the check digit does not match, so this is not a real GSTIN. Compare it with your registration certificate.\nजाँच अंक मेल नहीं खाता — पंजीकरण प्रमाणपत्र से मिलाएँ।"
          : "Missing or invalid — fix it in Company Setup.\nकंपनी सेटअप में GSTIN ठीक करें।"));

        // Opening documents are left out both before and after the identity filter. Dates are
        // compared against the date parts of from and to, so both ends of the period are included.
        var sales = GstFilingIdentity.Filter(db.SalesInvoices.Where(i => !i.IsOpeningDocument), identity, company)
            .Where(i => i.Status == InvoiceStatus.Active && !i.IsOpeningDocument && i.InvoiceDate >= from.Date && i.InvoiceDate <= to.Date)
            .Include(i => i.Party).Include(i => i.Items).ThenInclude(l => l.Item)
            .ToList();
        // This check always passes and is informational. An empty period produces the reminder to
        // file a NIL return.
        checks.Add(new GstCheck(true, "Sales bills in period · बिल",
            sales.Count > 0 ? $"{sales.Count} posted bill(s), ₹{sales.Sum(b => b.GrandTotal):N2}"
                            : "No bills this month — file a NIL return on the portal.\nकोई बिल नहीं — पोर्टल पर NIL return भरें।"));

        // Kept as a query and not loaded, so the Contains below is evaluated by the database as a
        // sub-query on credit note ids.
        var notes = GstFilingIdentity.Filter(db.CreditNotes, identity, company)
            .Select(n => n.Id);

        // Evaluated lazily. A sale line with no linked item is reported as "?".
        var hsnItems = sales.SelectMany(b => b.Items).Where(l => !ValidHsn(l.HsnCode))
            .Select(l => l.Item?.ItemName ?? "?");
        // The posted status and the date range are filtered in the database. AsEnumerable then
        // moves the HSN test into memory, because ValidHsn cannot be translated to SQL.
        var cnLines = db.CreditNoteItems.Include(l => l.CreditNote).Include(l => l.Item)
            .Where(l => notes.Contains(l.CreditNoteId) && l.CreditNote.Status == InvoiceStatus.Active &&
                        l.CreditNote.NoteDate >= from.Date && l.CreditNote.NoteDate <= to.Date)
            .AsEnumerable()
            .Where(l => !ValidHsn(l.HsnCode))
            .Select(l => l.Item?.ItemName ?? "?");
        // Item names are made distinct across sales and credit note lines. The message lists the
        // first four and adds an ellipsis when there are more.
        var allHsn = hsnItems.Concat(cnLines).Distinct().ToList();
        checks.Add(new GstCheck(allHsn.Count == 0, "HSN/SAC on every item · HSN",
            allHsn.Count == 0 ? "All sale lines have a 4, 6 or 8 digit HSN/SAC snapshot."
            : $"{allHsn.Count} item(s) with missing/invalid HSN: {string.Join(", ", allHsn.Take(4))}{(allHsn.Count > 4 ? "…" : "")}" +
              " — fix and correct the bill before filing."));

        // Blank customer GSTINs are treated as unregistered and skipped. Only format failures are
        // counted here; check-digit failures are reported further down.
        var badGstin = sales.Where(b => !string.IsNullOrWhiteSpace(b.Party?.Gstin) && !Gstin.IsValidFormat(b.Party.Gstin))
            .Select(b => b.Party.Name).Distinct().ToList();
        checks.Add(new GstCheck(badGstin.Count == 0, "Customer GSTINs valid · ग्राहक GSTIN",
            badGstin.Count == 0 ? "All B2B customer GSTINs look valid."
            : "Invalid GSTIN on: " + string.Join(", ", badGstin.Take(4)) + " — fix in Parties.\nParties में सुधारें।"));

        // Loaded with Party so the direction check below can use the notes' tax totals.
        var cns = GstFilingIdentity.Filter(db.CreditNotes, identity, company).Include(n => n.Party).Where(n =>
            n.Status == InvoiceStatus.Active && n.NoteDate >= from.Date && n.NoteDate <= to.Date).ToList();
        checks.Add(new GstCheck(true, "Sales returns this month · वापसी",
            cns.Count > 0 ? $"{cns.Count} credit note(s), ₹{cns.Sum(n => n.GrandTotal):N2} — included in the JSON (CDNR for B2B, netted in B2CS for others).\nवापसी JSON में शामिल है।"
                          : "None."));

        // Uses the same exclusions and inclusive date range as the sales query. Purchases and
        // debit notes are loaded for the supplier, direction and RCM checks.
        var purchases = GstFilingIdentity.Filter(db.PurchaseInvoices.Where(i => !i.IsOpeningDocument), identity, company)
            .Where(i => i.Status == InvoiceStatus.Active && !i.IsOpeningDocument && i.InvoiceDate >= from.Date && i.InvoiceDate <= to.Date)
            .Include(i => i.Party).Include(i => i.Items)
            .ToList();
        var dns = GstFilingIdentity.Filter(db.DebitNotes, identity, company).Include(n => n.Items).Where(n =>
            n.Status == InvoiceStatus.Active && n.NoteDate >= from.Date && n.NoteDate <= to.Date).ToList();

        // A supplier fails when its GSTIN is badly shaped, or when the state code taken from the
        // GSTIN differs from the state stored on the party.
        var badPurchaseGstin = purchases.Where(i => !string.IsNullOrWhiteSpace(i.Party?.Gstin)
            && (!Gstin.IsValidFormat(i.Party.Gstin) || Gstin.StateCodeOf(i.Party.Gstin) != i.Party.StateCode))
            .Select(i => i.Party.Name).Distinct().ToList();
        checks.Add(new GstCheck(badPurchaseGstin.Count == 0, "Supplier GSTINs and states · सप्लायर GSTIN",
            badPurchaseGstin.Count == 0 ? "Registered suppliers have valid GSTIN/state details."
            : "GSTIN/state mismatch on: " + string.Join(", ", badPurchaseGstin.Take(4)) + " — correct the supplier before relying on ITC."));

        // Checks sales and purchase parties together. GstinHasInvalidChecksum ignores badly shaped
        // values, so each party appears under either the format checks or this one, never both.
        var badOutputGstin = sales.Where(b => GstinHasInvalidChecksum(b.Party?.Gstin)).Select(b => b.Party.Name)
            .Concat(purchases.Where(i => GstinHasInvalidChecksum(i.Party?.Gstin)).Select(i => i.Party.Name)).Distinct().ToList();
        checks.Add(new GstCheck(badOutputGstin.Count == 0, "GSTIN check digits · GSTIN जाँच अंक",
            badOutputGstin.Count == 0 ? "Every party GSTIN in this period passes its own check digit."
            : "Correctly shaped but not a real GSTIN: " + string.Join(", ", badOutputGstin.Take(4)) + (badOutputGstin.Count > 4 ? "…" : "") +
              " — the return uploads, then the other side cannot match it. Check each against the party's certificate.\nपार्टी के प्रमाणपत्र से GSTIN मिलाएँ।"));

        // Sales, credit notes, purchases and debit notes are projected into one tuple shape so
        // that a single rule can test them all. Numbers are made distinct, so identical numbers
        // from different document kinds show as one entry.
        var badDirection = sales
            .Select(i => (Number: i.InvoiceNumber, i.TaxType, Cgst: i.TotalCgst, Sgst: i.TotalSgst, Igst: i.TotalIgst, Pos: i.PlaceOfSupplyStateCode))
            .Concat(cns
                .Select(n => (Number: n.NoteNumber, n.TaxType, Cgst: n.TotalCgst, Sgst: n.TotalSgst, Igst: n.TotalIgst, Pos: n.PlaceOfSupplyStateCode)))
            .Concat(purchases
                .Select(i => (Number: i.InvoiceNumber, i.TaxType, Cgst: i.TotalCgst, Sgst: i.TotalSgst, Igst: i.TotalIgst, Pos: i.PlaceOfSupplyStateCode)))
            .Concat(dns
                .Select(n => (Number: n.NoteNumber, n.TaxType, Cgst: n.TotalCgst, Sgst: n.TotalSgst, Igst: n.TotalIgst, Pos: n.PlaceOfSupplyStateCode)))
            .Where(x => !GstStateCodes.IsValidCode(x.Pos) || (
                x.TaxType == TaxType.IntraState
                    ? Math.Abs(x.Igst) > 0.005m
                    : x.TaxType == TaxType.InterState && (Math.Abs(x.Cgst) > 0.005m || Math.Abs(x.Sgst) > 0.005m)))
            .Select(x => x.Number).Distinct().ToList();
        checks.Add(new GstCheck(badDirection.Count == 0, "Interstate/intrastate tax heads · GST दिशा",
            badDirection.Count == 0 ? "Stored POS and CGST/SGST/IGST heads are internally consistent."
            : "Wrong POS/tax-head combination on: " + string.Join(", ", badDirection.Take(6)) +
              ". Correct these documents before filing."));

        // Any reverse-charge purchase in the period makes this check fail; the first six invoice
        // numbers are listed.
        var reverseChargePurchases = purchases.Where(i => i.IsReverseCharge).Select(i => i.InvoiceNumber).ToList();
        checks.Add(new GstCheck(reverseChargePurchases.Count == 0, "Reverse-charge purchases · RCM",
            reverseChargePurchases.Count == 0
                ? "No unsupported reverse-charge purchase is present."
                : "RCM accounting is not implemented for: " + string.Join(", ", reverseChargePurchases.Take(6)) +
                  ". Do not use this generated GSTR-3B summary; have the entries corrected/reviewed by your accountant."));

        // There is no lower date bound, so pending reversals from earlier periods are counted too.
        // The GSTIN filter applies only when an identity is passed.
        int pendingReversals = db.ItcReversals.Count(r =>
            r.Status == ItcReversalStatus.Pending
            && (identity == null || r.GstRegistration == identity.Gstin)
            && r.AdjustmentDate <= to.Date);
        checks.Add(new GstCheck(pendingReversals == 0, "Pending ITC reversals · ITC वापसी",
            pendingReversals == 0 ? "No unconfirmed stock-loss/expiry GST credit reversal through this period."
                : $"GST credit to reverse on {pendingReversals} stock removal(s) - confirm it below."));
        // Always passes. It reminds the user that the ITC shown is provisional until reconciled
        // with GSTR-2B.
        checks.Add(new GstCheck(true, "GSTR-2B / blocked-credit reconciliation · ITC जाँच",
            "Purchase ITC shown by Meltedex Billing is provisional. Reconcile supplier documents with GSTR-2B and remove ineligible/blocked credits before filing GSTR-3B."));
        return checks;
    }

    /// <summary>Composition-return checks: GSTIN, category, snapshot scheme purity, interstate, RCM and provisional CMP-08 working.</summary>
    private static List<GstCheck> CompositionPreFilingChecks(BillingDbContext db, GstSchemePeriodPolicy.Treatment company,
                                                             DateTime from, DateTime to, GstFilingIdentity? identity = null,
                                                             Company? sourceCompany = null)
    {
        var checks = new List<GstCheck>();
        // Only the format is tested here; the check digit is not checked on this path.
        bool gstOk = Gstin.IsValidFormat(company.Gstin);
        checks.Add(new GstCheck(gstOk, "Company GSTIN · अपना GSTIN",
            gstOk ? company.Gstin : "Missing or invalid — fix it in Company Setup."));

        // An Unknown category fails the check, because the CMP-08 working depends on the category.
        bool category = company.CompositionCategory != CompositionCategory.None;
        checks.Add(new GstCheck(category, "Composition category · कम्पोज़िशन श्रेणी",
            category ? CompositionTaxPolicy.Label(company.CompositionCategory) + " — confirm against registration/CA."
                     : "No category selected. Company Setup must match the GST registration before preparing CMP-08."));

        // Loaded without tracking, since these documents are only read.
        var sales = GstFilingIdentity.Filter(db.SalesInvoices.Where(i => !i.IsOpeningDocument), identity, sourceCompany).AsNoTracking().Where(i =>
            i.Status == InvoiceStatus.Active && !i.IsOpeningDocument &&
            i.InvoiceDate >= from.Date && i.InvoiceDate <= to.Date)
            .ToList();
        var notes = GstFilingIdentity.Filter(db.CreditNotes, identity, sourceCompany).AsNoTracking().Where(n =>
            n.Status == InvoiceStatus.Active && n.NoteDate >= from.Date && n.NoteDate <= to.Date)
            .ToList();
        // A document posted under another scheme means the period spans a scheme change. At most
        // six numbers are gathered, from sales first and then notes.
        var otherScheme = sales.Where(i => i.GstSchemeSnapshot != GstScheme.Composition).Select(i => i.InvoiceNumber)
            .Concat(notes.Where(n => n.GstSchemeSnapshot != GstScheme.Composition).Select(n => n.NoteNumber)).Take(6).ToList();
        checks.Add(new GstCheck(otherScheme.Count == 0, "One GST treatment in the quarter · एक GST व्यवस्था",
            otherScheme.Count == 0
                ? $"{sales.Count} posted bill(s) and {notes.Count} sales return(s) use Composition snapshots."
                : "Documents under another scheme: " + string.Join(", ", otherScheme) + ". Split the period at the scheme change and have it reviewed."));

        // Any interstate sale or sales return fails this check; the first six numbers are listed.
        var interstate = sales.Where(i => i.TaxType == TaxType.InterState).Select(i => i.InvoiceNumber)
            .Concat(notes.Where(n => n.TaxType == TaxType.InterState).Select(n => n.NoteNumber)).Take(6).ToList();
        checks.Add(new GstCheck(interstate.Count == 0, "No interstate outward supply · अंतरराज्यीय बिक्री नहीं",
            interstate.Count == 0
                ? "No interstate outward document was found."
                : "Composition outward supply cannot be interstate. Review: " + string.Join(", ", interstate) + "."));

        // Take(6) runs in the database, so only the invoice numbers shown in the message are
        // loaded.
        var reverseCharge = GstFilingIdentity.Filter(db.PurchaseInvoices.Where(i => !i.IsOpeningDocument), identity, sourceCompany).AsNoTracking().Where(i =>
            i.Status == InvoiceStatus.Active && !i.IsOpeningDocument && i.IsReverseCharge &&
            i.InvoiceDate >= from.Date && i.InvoiceDate <= to.Date)
            .Select(i => i.InvoiceNumber).Take(6).ToList();
        checks.Add(new GstCheck(reverseCharge.Count == 0, "Reverse-charge purchases · RCM",
            reverseCharge.Count == 0
                ? "No unsupported reverse-charge purchase is present."
                : "RCM liability is not automated for: " + string.Join(", ", reverseCharge) + ". Accountant review is required."));
        // Always passes. It notes that the working still needs professional confirmation.
        checks.Add(new GstCheck(true, "CMP-08 working, not portal filing · समीक्षा आवश्यक",
            "Quarterly figures use exact stored turnover and aggregate rounding. Confirm the category, turnover treatment and final liability with a CA/GST practitioner; GSTR-4 remains annual."));
        return checks;
    }

    /// <summary>Mathematical warning only: a shaped value can still fail the GSTN-issued GSTIN checksum.</summary>
    internal static bool GstinHasInvalidChecksum(string? gstin) => !string.IsNullOrWhiteSpace(gstin) && Gstin.IsValidFormat(gstin) && !Gstin.IsChecksumValid(gstin);

    /// <summary>GST HSN/SAC is 4, 6 or 8 digits.</summary>
    private static bool ValidHsn(string? value)
    {
        // Null becomes empty and surrounding spaces are ignored. So " 1234 " is valid, while
        // "12345" and a null value are not.
        string t = (value ?? "").Trim();
        return (t.Length is 4 or 6 or 8) && t.All(char.IsDigit);
    }
}
