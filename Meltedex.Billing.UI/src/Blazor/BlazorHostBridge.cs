/*
 * Carries traffic both ways between the Blazor pages and the WinForms host through one shared
 * object. Page code calls the Request methods, which raise events the host has subscribed to. The
 * host fills the Func and Action properties so pages can ask it for files, prints and imports and
 * get an answer back. Before showing a page, the host leaves one-time start-up hints through the
 * Start methods, and the page reads the matching Initial properties when it opens. Results go back
 * the other way through the Raise and Notify methods, such as print outcomes, test-print verdicts
 * and reload or close signals.
 */
using Meltedex.Billing.Services;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.UI.Blazor;

public sealed class BlazorHostBridge
{
    /// <summary>True when the wired WinForms page has a half-filled, unsaved draft (new item / new
    /// party / transaction) — the host asks before treading on it.</summary>
    public bool HasUnsavedChanges { get; private set; }

    // Sales cockpit → WinForms (fire-and-forget from JS; the host raises the CRUD)
    public event Action<int>? ViewRequested;
    /// <summary>"Correct" from an invoice: load it into a fresh bill, void the original on save.</summary>
    public event Action<int>? CorrectRequested;
    /// <summary>
    /// Written only through StartCorrection, so pages can read which record is being corrected
    /// while only the host side can set it.
    /// </summary>
    public int? CorrectingRecordId { get; private set; }
    /// <summary>
    /// Raised by RequestPrintA4 and RequestPrintThermal with the record id. The host answers
    /// through RaisePrintOutcome with that same id, which lets the shell tie the outcome to the
    /// bill it asked about.
    /// </summary>
    public event Action<int>? PrintA4Requested;
    public event Action<int>? PrintThermalRequested;
    /// <summary>The one-off "what if it were A4?" print — A4 size for this bill only, nothing saved
    /// (raised only on the Sales page, where the shortcut exists).</summary>
    public event Action<int>? PrintA4OnceRequested;
    /// <summary>The same one-off, thermal size — "what if it came out on plain paper?".</summary>
    public event Action<int>? PrintThermalOnceRequested;
    public event Action<int>? WhatsAppAfterSaveRequested;
    /// <summary>
    /// Carries the document type next to the id, so one handler can tell the kinds of document
    /// apart instead of needing one event per kind.
    /// </summary>
    public event Action<WhatsAppDocumentType, int>? TransactionMessageRequested;
    public event Action<int>? CancelRequested;
    public event Action<int>? PurchaseDocumentsRequested;
    /// <summary>
    /// Fire-and-forget with no answer. TryExport goes through ExportWithResult instead and gets
    /// back whether the file was written.
    /// </summary>
    public event Action<SalesExportRequest>? ExportRequested;

    // Blazor → WinForms: navigation (the sidebar lives in WinForms)
    public event Action<string>? NavigateRequested;
    /// <summary>
    /// Passes RequestOpenRecord's key and target through unchanged.
    /// </summary>
    public event Action<string, DocumentTarget>? OpenRecordRequested;

    // Blazor → WinForms: adjustments are CRUD the WinForms page owns end to end
    public event Action<StockAdjustmentPrefill>? StockAdjustmentRequested;
    /// <summary>
    /// The bool is the moneyIn flag from RequestMoneyEntry and travels beside the prefill rather
    /// than inside it. The prefill itself holds only ledger, amount and invoice, so StartMoneyEntry
    /// carries no direction.
    /// </summary>
    public event Action<bool, MoneyEntryPrefill>? MoneyEntryRequested;
    public event Action<BulkPurchasePrefill>? BulkPurchaseRequested;
    public event Action<PurchaseBillPrefill>? PurchaseBillFromOrderRequested;
    public event Action<int>? SalesReturnRequested;
    public event Action<int>? PurchaseReturnRequested;

    /// <summary>Printer setup → host: run this device's sales format test print(s).</summary>
    public event Action<TestPrintRequest>? TestPrintRequested;
    /// <summary>Settings → host: the display language changed. The shell live-applies every piece of its
    /// own canvas on the spot; this carries the message to the wired WinForms page (its labels load at
    /// construction, so they need a rebuild) and the floating tour cards, which hold the value they were
    /// built with.</summary>
    public event Action? LanguageChanged;
    /// <summary>
    /// No payload is sent, so each handler has to look up the current language on its own.
    /// </summary>
    public void NotifyLanguageChanged() => LanguageChanged?.Invoke();
    public event Action<bool>? ImmersiveModeRequested;

    /// <summary>Open item/order import just finished and changed master data the WEB side caches per
    /// page (its own item lookups) — unlike a saved record, which gets a payload event
    /// (DOCUMENT_SAVED), an import carries none. The host relays it to a marker every open SPA page
    /// listens for: each one invalidates its caches and reloads, so an imported product is typeable
    /// the moment the bill page is next opened.</summary>
    public event Action? ImportCompleted;
    /// <summary>
    /// Payload-free like NotifyLanguageChanged: subscribers learn only that an import finished, not
    /// what it changed.
    /// </summary>
    public void NotifyImportCompleted() => ImportCompleted?.Invoke();
    public event Action? ReloadRequested;

    // Reported by WinForms after a Print A4 / Print thermal attempt, so the shell can drop its
    // "preparing…" paper state back to idle.
    /// <summary>Reported by the host after a Print A4 / Print thermal attempt — the shell uses it to
    /// drop its "preparing…" state and SHOW why nothing printed (how an empty layout stopped reading
    /// as a mystery).</summary>
    public event Action<int, bool, string>? PrintOutcome;
    /// <summary>
    /// Raised only by RaiseClose.
    /// </summary>
    public event Action? CloseRequested;
    /// <summary>A per-device printer test print finished, with the host's own verdict (printed "page 1 of 3",
    /// queued 3 jobs, no default printer, …) — so a test page never says nothing at all.</summary>
    public event Action<Meltedex.Billing.UI.Common.PrinterTestKind, bool, string>? TestPrintCompleted;
    /// <summary>
    /// The host calls this after running a test print asked for through RequestTestPrint. It passes
    /// back the same kind so the shell can match the verdict to the test that was asked for.
    /// </summary>
    public void RaiseTestPrintCompleted(Meltedex.Billing.UI.Common.PrinterTestKind kind, bool success, string message)
        => TestPrintCompleted?.Invoke(kind, success, message);
    /// <summary>
    /// The company is copied through Snapshot at request time, so a handler that runs later sees
    /// the fields as they were when the test was asked for, even if the editor keeps changing the
    /// original object; setup defaults to false.
    /// </summary>
    public void RequestTestPrint(Meltedex.Billing.UI.Common.PrinterTestKind kind, Meltedex.Billing.Domain.Company company, bool setup = false)
        => TestPrintRequested?.Invoke(new TestPrintRequest(kind, Snapshot(company), setup));

    // Request methods (Blazor → WinForms); wired by the hosting page/form.
    public Func<IReadOnlyList<string>>? PickPurchaseBills { get; set; }
    /// <summary>Choose a whole folder and take every bill inside it (one level, no sub-folders) — for a
    /// supplier's printed bills that are kept a month or two at a time rather than one by one.</summary>
    public Func<string?>? PickPurchaseBillFolder { get; set; }
    /// <summary>Open a path in the OS file manager — selecting a file when that is what was given.</summary>
    public Action<string>? OpenFolder { get; set; }
    /// <summary>Choose bill scans for an expense (any image or PDF — not limited to purchase bills).</summary>
    public Func<IReadOnlyList<string>>? PickExpenseBills { get; set; }
    /// <summary>Choose a payment screenshot for a sales/purchase money entry.</summary>
    public Func<string?>? PickMoneyProof { get; set; }
    /// <summary>
    /// Each delegate in this group is null until the hosting page wires it, so a page must check
    /// for null before calling.
    /// </summary>
    public Func<string?>? PickGstr2bJson { get; set; }
    public Func<ImportPickedFile?>? PickImportFile { get; set; }
    public Action<PaymentPrintInfo>? PrintPaymentVoucher { get; set; }
    public Action<PaymentPrintInfo>? PrintReceiptVoucher { get; set; }
    public Func<Meltedex.Billing.Domain.Item, PackPurchaseConversion>? ConvertPackPurchase { get; set; }
    public Func<bool>? ImportItems { get; set; }
    public Func<bool>? ImportParties { get; set; }
    public Action? OpenItemGstReview { get; set; }
    /// <summary>
    /// The Action argument is handed to the host along with the request; the bridge only passes it
    /// through and never calls it itself.
    /// </summary>
    public Action<Action>? OpenItemEntryLists { get; set; }
    public Action<string, Action>? OpenNewItemEntry { get; set; }
    public Action? CloseModalScreen { get; set; }
    /// <summary>
    /// Every Request method raises its event through ?.Invoke, so with no subscriber the call does
    /// nothing, and the page gets no sign that the host missed it.
    /// </summary>
    public void RequestView(int id) => ViewRequested?.Invoke(id);
    public void RequestCorrect(int id) => CorrectRequested?.Invoke(id);
    public void RequestPrintA4(int id) => PrintA4Requested?.Invoke(id);
    public void RequestPrintThermal(int id) => PrintThermalRequested?.Invoke(id);
    public void RequestPrintA4Once(int id) => PrintA4OnceRequested?.Invoke(id);
    public void RequestPrintThermalOnce(int id) => PrintThermalOnceRequested?.Invoke(id);
    public void RequestWhatsAppAfterSave(int id) => WhatsAppAfterSaveRequested?.Invoke(id);
    public void RequestTransactionMessage(WhatsAppDocumentType type, int id) => TransactionMessageRequested?.Invoke(type, id);
    public void RequestCancel(int id) => CancelRequested?.Invoke(id);
    public void RequestPurchaseDocuments(int id) => PurchaseDocumentsRequested?.Invoke(id);
    public void RequestExport(SalesExportRequest req) => ExportRequested?.Invoke(req);
    /// <summary>Export a format now: the host reports whether the file was written, the shell uses that
    /// to show the "do this once" setup panel when a printer path hasn't been saved yet.</summary>
    public Func<SalesExportRequest, bool>? ExportWithResult { get; set; }
    /// <summary>
    /// Returns true only when ExportWithResult is wired and itself returns true. When it is unwired
    /// the call yields null, and null == true is false, so a missing handler reads the same as a
    /// failed write.
    /// </summary>
    public bool TryExport(SalesExportRequest req) => ExportWithResult?.Invoke(req) == true;
    /// <summary>
    /// Raises the event without consulting CanNavigate, which is a separate delegate; a caller that
    /// must respect an unsaved tab has to ask it first.
    /// </summary>
    public void RequestNavigate(string key) => NavigateRequested?.Invoke(key);
    /// <summary>Whether leaving the current page is safe. False while it is the live page — a question
    /// is already up — and while a sales draft holds an unsaved extra tab (that tab parks inside the
    /// hosting WinForms form, so a page switch would silently drop it; the shell points at it instead).</summary>
    public Func<bool>? CanNavigate { get; set; }
    public void RequestOpenRecord(string key, DocumentTarget target) => OpenRecordRequested?.Invoke(key, target);
    /// <summary>
    /// Folds the loose arguments into one prefill value for the handler; batchId may be null and
    /// clearStock defaults to false.
    /// </summary>
    public void RequestStockAdjustment(int itemId, int? batchId, StockAdjustmentReason reason, bool clearStock = false)
        => StockAdjustmentRequested?.Invoke(new StockAdjustmentPrefill(itemId, batchId, reason, clearStock));
    /// <summary>
    /// suggestedAmount and invoiceId are optional and reach the prefill as null when left out.
    /// </summary>
    public void RequestMoneyEntry(bool moneyIn, int ledgerId, decimal? suggestedAmount = null, int? invoiceId = null)
        => MoneyEntryRequested?.Invoke(moneyIn, new MoneyEntryPrefill(ledgerId, suggestedAmount, invoiceId));
    public void RequestBulkPurchase(BulkPurchasePrefill prefill) => BulkPurchaseRequested?.Invoke(prefill);
    public void RequestPurchaseBillFromOrder(PurchaseBillPrefill prefill) => PurchaseBillFromOrderRequested?.Invoke(prefill);
    public void RequestSalesReturn(int invoiceId) => SalesReturnRequested?.Invoke(invoiceId);
    public void RequestPurchaseReturn(int invoiceId) => PurchaseReturnRequested?.Invoke(invoiceId);
    public void RequestImmersive(bool on) => ImmersiveModeRequested?.Invoke(on);

    // Called from the host (WinForms) side by adapters.
    public void SetDirty(bool dirty) => HasUnsavedChanges = dirty;
    /// <summary>
    /// Overwrites any earlier id, so only one correction is tracked at a time.
    /// </summary>
    public void StartCorrection(int id) => CorrectingRecordId = id;
    /// <summary>
    /// These Initial values and flags are start-up hints: the host sets them through a Start method
    /// before showing a page, and the page reads them when it opens. Each has a private setter, so
    /// only the Start methods write them.
    /// </summary>
    public string? InitialStockItemCode { get; private set; }
    public int? InitialLedgerId { get; private set; }
    public Guid? InitialLedgerSyncId { get; private set; }
    /// <summary>
    /// Can only be switched on: StartCashBook sets it true and no member of this class sets it
    /// false.
    /// </summary>
    public bool CashBookMode { get; private set; }
    public int? InitialPartyId { get; private set; }
    /// <summary>Set by the page once its WinForms handlers are wired. The host checks it before
    /// navigating so the app never reaches for <see cref="RequestNavigate"/> and gets nothing back.</summary>
    public bool OpenRecordsWired { get; set; }
    /// <summary>Open the Integrations page straight on its Transaction-message history panel (the
    /// history strip in the divider's "More" menu that opens it). The page consumes this flag once.</summary>
    public bool OpenTransactionMessageHistory { get; private set; }
    /// <summary>
    /// Hold whole prefill records built the same way as the matching Request events, so a page
    /// opened fresh can start the same form a live page would get through the event.
    /// </summary>
    public StockAdjustmentPrefill? InitialStockAdjustment { get; private set; }
    public MoneyEntryPrefill? InitialMoneyEntry { get; private set; }
    public BulkPurchasePrefill? InitialBulkPurchase { get; private set; }
    public PurchaseBillPrefill? InitialPurchaseBill { get; private set; }
    /// <summary>Sales "Return": open the chosen bill straight into a credit note (the existing flow).</summary>
    public int? InitialReturnBillId { get; private set; }
    /// <summary>When not null, the return modal opens on just this one bill line (by its line number) —
    /// a single item coming back, not the whole bill.</summary>
    public string? InitialReturnPiece { get; private set; }
    /// <summary>The menubar's "Open new&hellip;" item: the stock-update page opens parked on this mode.</summary>
    public StockEntryMode? InitialStockEntryMode { get; private set; }
    /// <summary>The menubar's "Stock check&hellip;" assistant: opens the stock-update page straight on
    /// the plan it computed. Carries a <see cref="StockEntryMode"/> too, so the page resolves its modal
    /// exactly as it does for a manual mode change.</summary>
    public StockUpdateGuidePlan? InitialStockGuide { get; private set; }
    /// <summary>Start the item screen on the new-item modal (the only place an item is added — the items
    /// list itself is import-only). A suggested name may be carried along, so "new item" from a form
    /// that just failed to place an item hands over the line that was being typed.</summary>
    public string? InitialNewItemName { get; private set; }
    /// <summary>
    /// Written together by the StartAtRecord overloads. The single-argument form writes only the id
    /// and leaves kind and date as they were.
    /// </summary>
    public int? InitialRecordId { get; private set; }
    public string? InitialRecordKind { get; private set; }
    public DateTime? InitialRecordDate { get; private set; }
    /// <summary>Open the previous page on a specific record — how a person lands back on an invoice /
    /// bill / payment after editing one from its report.</summary>
    public void StartAtRecord(int id)
        => InitialRecordId = id > 0 ? id : (int?)null;

    /// <summary>Open the record through its own workspace instead of as a masked row. The kind decides
    /// which workspace opens it, and the date opens that page on the month the record is dated in — the
    /// page's own month selector is the only way to reach another month, and a view or edit of a record
    /// from another month is a success that opens a page with no trace of it.</summary>
    public void StartAtRecord(int id, string? kind, DateTime? date)
    {
        // Goes through the single-argument form, so the same rule applies: an id of 0 or less is
        // stored as null (0 gives null, 57 gives 57), while kind and date are still written.
        StartAtRecord(id);
        InitialRecordKind = kind;
        // Date drops the time of day, so a record stamped mid-afternoon is stored as midnight of
        // that day; a null date stays null.
        InitialRecordDate = date?.Date;
    }

    /// <summary>The "Print ready?" card's readiness summary, given one shape by the builder path and
    /// another by the thermal path — set before the shell's next read of it.</summary>
    public string? ReceiptSummary { get; private set; }
    /// <summary>
    /// Replaces the whole summary on each call, and null is accepted.
    /// </summary>
    public void SetReceiptSummary(string? summary) => ReceiptSummary = summary;
    public void StartStockLedger(string itemCode) => InitialStockItemCode = itemCode;
    public void StartLedgerStatement(int ledgerId) => InitialLedgerId = ledgerId;
    public void StartLedgerEdit(Guid ledgerSyncId) => InitialLedgerSyncId = ledgerSyncId;
    public void StartCashBook() => CashBookMode = true;
    public void StartPartyEdit(int partyId) => InitialPartyId = partyId;
    public void StartTransactionMessageHistory() => OpenTransactionMessageHistory = true;
    public void StartStockAdjustment(int itemId, int? batchId, StockAdjustmentReason reason, bool clearStock = false)
        => InitialStockAdjustment = new StockAdjustmentPrefill(itemId, batchId, reason, clearStock);
    public void StartMoneyEntry(int ledgerId, decimal? suggestedAmount = null, int? invoiceId = null)
        => InitialMoneyEntry = new MoneyEntryPrefill(ledgerId, suggestedAmount, invoiceId);
    public void StartBulkPurchase(BulkPurchasePrefill prefill) => InitialBulkPurchase = prefill;
    public void StartPurchaseBillFromOrder(PurchaseBillPrefill prefill) => InitialPurchaseBill = prefill;
    /// <summary>
    /// piece defaults to null, so a call without it also clears any line left by an earlier call,
    /// and the modal then opens on the whole bill.
    /// </summary>
    public void StartReturnFor(int billId, string? piece = null)
    {
        InitialReturnBillId = billId;
        InitialReturnPiece = piece;
    }
    public void StartStockEntry(StockEntryMode mode) => InitialStockEntryMode = mode;
    /// <summary>
    /// Also sets the mode from the plan, so the page sees the same InitialStockEntryMode it would
    /// get from StartStockEntry. A later StartStockEntry overwrites that mode but leaves the plan
    /// in place.
    /// </summary>
    public void StartStockGuide(StockUpdateGuidePlan plan) { InitialStockGuide = plan; InitialStockEntryMode = plan.Mode; }
    /// <summary>
    /// Trims surrounding spaces from the suggested name, so "  Rice bag " becomes "Rice bag"; null
    /// stays null.
    /// </summary>
    public void StartNewItem(string? suggestedName)
        => InitialNewItemName = suggestedName?.Trim();

    /// <summary>Start-up migration failed after login, so the WinForms host asks the SPA to reload.</summary>
    public void RaiseReload() => ReloadRequested?.Invoke();
    /// <summary>Called by the WinForms host once a Print A4 / Print thermal attempt has finished.</summary>
    public void RaisePrintOutcome(int id, bool printed, string printer) => PrintOutcome?.Invoke(id, printed, printer);
    public void RaiseClose() => CloseRequested?.Invoke();

    /// <summary>A frozen copy of the host's Company row, so a test print while IT is open shows the
    /// mapping being set up now — not the slot the editor opened with.</summary>
    private static Meltedex.Billing.Domain.Company Snapshot(Meltedex.Billing.Domain.Company c) => new()
    {
        Id = c.Id, Name = c.Name, Address = c.Address, City = c.City, Pincode = c.Pincode, StateCode = c.StateCode,
        Gstin = c.Gstin, Pan = c.Pan, Email = c.Email, Phone = c.Phone, LogoPath = c.LogoPath,
        InvoiceTerms = c.InvoiceTerms, GstScheme = c.GstScheme, CompositionCategory = c.CompositionCategory,
        BusinessType = c.BusinessType, SecondaryLanguageCode = c.SecondaryLanguageCode, InvoiceTemplateJson = c.InvoiceTemplateJson,
    };
}
