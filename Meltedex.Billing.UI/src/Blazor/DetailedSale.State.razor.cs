/*
 * Holds the state and keyboard-facing handlers of the detailed sale component. It keeps the
 * injected services, the bill lines, cached batch snapshots, payment parts with their correction
 * copies, customer search state and print choices. Most handlers wrap a synchronous action and
 * return a completed Task, so every shortcut shares one async signature. Several handlers first
 * check bill state: save-or-print reprints the last saved bill when no lines are open, and opening
 * bills is skipped during a correction. Disposal unhooks the host events and detaches the barcode
 * listener registered under this instance's owner key.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

public partial class DetailedSale : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Key is the column id that _detailColumns and CompactDetailWidth both look up without regard
    /// to case; Label is the bilingual header text shown to the cashier.
    /// </summary>
    private static readonly (string Key, string Label)[] DetailColumnOptions =
    {
        ("Batch", "Batch"), ("Expiry", "Expiry"), ("Rack", "Rack/location · रैक/जगह"),
        ("Mrp", "MRP · एमआरपी"), ("Hsn", "HSN code · एचएसएन")
    };

    /// Payable modes offered at the counter for a walk-in (Cash / Card / UPI).
    private static readonly PaymentMode[] CounterModes =
    {
        PaymentMode.Cash, PaymentMode.Card, PaymentMode.Upi
    };

    /// <summary>
    /// Widths use the same keys as DetailColumnOptions, and the case-insensitive comparer makes
    /// "mrp" and "Mrp" hit the same entry.
    /// </summary>
    private static readonly Dictionary<string, int> CompactDetailWidth = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Batch"] = 84, ["Expiry"] = 66, ["Rack"] = 80, ["Mrp"] = 82, ["Hsn"] = 66
    };

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private ItemCostHintService CostHints { get; set; } = default!;
    [Inject] private SerialService Serials { get; set; } = default!;
    [Inject] private BatchService Batches { get; set; } = default!;
    [Inject] private BillPaymentAccountService BillAccounts { get; set; } = default!;
    [Inject] private SettlementService Settlements { get; set; } = default!;
    [Inject] private InvoiceService Invoices { get; set; } = default!;
    [Inject] private TaxCalculationService Tax { get; set; } = default!;
    [Inject] private MasterDataService Data { get; set; } = default!;

    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so each open screen gets its own owner
    /// name and detaching on dispose removes only this instance's barcode hook.
    /// </summary>
    private readonly string _barcodeOwner = $"detailed-{Guid.NewGuid():N}";
    private readonly HtmlShortcutCoach _shortcuts = new();
    private List<Party> _parties = new();
    private Dictionary<int, TaxSlab> _slabs = new();
    private List<Item> _matches = new();
    private readonly List<Line> _lines = new();
    /// <summary>
    /// Batch snapshots are cached under an int key, and each one carries its id, number, expiry,
    /// on-hand quantity and MRP.
    /// </summary>
    private readonly Dictionary<int, List<BatchSnapshot>> _batchInventory = new();
    private readonly HashSet<string> _detailColumns = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A value of -1 means no search match is selected, the same convention _partySel uses.
    /// </summary>
    private int _sel = -1;
    private string _search = "";
    private readonly List<PaymentPartInput> _paymentParts = new();
    private readonly List<PaymentPartInput> _origParts = new();
    private readonly List<PaymentPartInput> _earlierParts = new();
    private List<SettlementService.LinkedMoney> _linkedMoney = new();
    private string _origPartyName = "";
    private System.Collections.Generic.List<LinkedReceipt> _linkedReceipts = new();
    private readonly Dictionary<int, ReceiptMoveKind> _receiptChoice = new();
    private BillAccountChoice _acctChoice = BillAccountChoice.None;
    private DateTime _date = DateTime.Today;
    private BillPrintChoice _print = new(false, BillPrintPreference.A4, null);
    private string _partyQuery = "";
    private string _billingAddress = "";
    private System.Collections.Generic.List<Party> _partyMatches = new();
    private int _partySel = -1;
    private Party _newParty = new();
    private List<ExpiredBatchOnBill> _expiryFix = new();
    private System.Collections.Generic.Dictionary<int, string> _serialHits = new();
    private IReadOnlyList<SerialStockRow> _serialStock = System.Array.Empty<SerialStockRow>();
    private System.Collections.Generic.List<string> _zeroLines = new();
    private IReadOnlyDictionary<int, ItemCostHint> _costs = new Dictionary<int, ItemCostHint>();
    private IReadOnlyDictionary<int, SellableStock> _availability = new Dictionary<int, SellableStock>();

    /// <summary>
    /// A non-pack item shows up to two decimals and the unit symbol, so 2.5 becomes "2.5 kg".
    /// TrimEnd drops the trailing space when there is no unit, giving "3". Pack items go to
    /// PackConversionService, which falls back to "unit" when no symbol is set.
    /// </summary>
    private string StockUnits(Item item, decimal qty)
    {
        if (!IsPackItem(item))
            return $"{qty:0.##} {item.PrimaryUnit?.Symbol}".TrimEnd();
        return PackConversionService.StockText(qty, item.UnitsPerPack, item.PackName, item.PrimaryUnit?.Symbol ?? "unit");
    }

    /// <summary>
    /// Both host events are unsubscribed so the host stops calling into a disposed component. Any
    /// exception from the JS detach call is swallowed so that _barcodeSelf is still disposed
    /// afterwards.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Host is not null) Host.ReloadRequested -= OnHostReload;
        if (Host is not null) Host.PrintOutcome -= OnPrintOutcome;
        try { await JS.InvokeVoidAsync("dalrovioBarcodeWedge.detach", _barcodeOwner); }
        catch { }
        _barcodeSelf?.Dispose();
    }

    private bool IsSaving() => _saving;

    private Task FocusItemSearch()
    {
        return Microsoft.JSInterop.JSRuntimeExtensions.InvokeVoidAsync(JS, "dalrovioFocus", new object[]
        {
            "itemSearch"
        }).AsTask();
    }

    private Task OnCycleMode()
    {
        CycleMode();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Outside a money correction tender is always open. During one it opens only when
    /// CorrectionExtra exceeds 0.005, so 0.004 keeps it closed and 0.01 opens it.
    /// </summary>
    private bool IsTenderOpen() => !CorrectionMoney || CorrectionExtra > 0.005m;

    private bool IsBankTenderOpen() => !CorrectionMoney || CorrectionExtra > 0.005m;

    private bool NotCorrectingMoney() => !CorrectionMoney;

    private bool NotCorrectingMoneyAlt() => !CorrectionMoney;

    private Task FocusBillDiscount()
    {
        return Microsoft.JSInterop.JSRuntimeExtensions.InvokeVoidAsync(JS, "dalrovioFocus", new object[]
        {
            "billDiscount"
        }).AsTask();
    }

    private Task OnConvertPack()
    {
        ConvertPack();
        return Task.CompletedTask;
    }

    private bool CanConvertPackNow() => CanConvertPack;

    private Task OnSaveAfter()
    {
        RequestSave(SaveAfter);
        return Task.CompletedTask;
    }

    /// <summary>
    /// One key does two jobs: with lines on the bill it saves using the default print choice, and
    /// on an empty bill it prints the last saved bill instead.
    /// </summary>
    private Task OnSaveOrPrint()
    {
        if (_lines.Count > 0) RequestSave(DefaultPrintAfterSave);
        else PrintLastSaved();
        return Task.CompletedTask;
    }

    private Task OnWhatsApp()
    {
        // Sharing is offered only after a save has cleared the lines, and it asks the host to
        // share the last saved bill by its id.
        if (_lastSaved is { } saved && _lines.Count == 0) Host?.RequestWhatsAppAfterSave(saved.Id);
        return Task.CompletedTask;
    }

    private Task OnOpenBills()
    {
        // The bills list stays closed while a bill is being corrected.
        if (_correctingId is null) OpenBills();
        return Task.CompletedTask;
    }

    private Task OnSavePrintOnce()
    {
        RequestSave(AfterSave.PrintOnce);
        return Task.CompletedTask;
    }

    private Task OnRemoveLine()
    {
        Remove(_cur);
        return Task.CompletedTask;
    }

    private bool NotEditingCell() => !_editingCell;

    private bool NotCorrecting() => _correctingId is null;

    /// <summary>
    /// Registers the bottom coach and its keys on the handlers above, in the counter bill's order.
    /// Save, print and WhatsApp work from the keyboard only; the money keys follow the tender
    /// checks of a correction, and New Bill is offered only outside one.
    /// </summary>
    private void BuildShortcuts()
    {
        _shortcuts.Busy = IsSaving;
        _shortcuts.Add("F", true, "Item · माल", FocusItemSearch).Alias("F2");
        _shortcuts.Add("M", true, "Pay mode", OnCycleMode, enabled: IsTenderOpen, visible: NotCorrectingMoney).Alias("F4");
        _shortcuts.Add("M", true, "Split payment", OpenSplitPayment, enabled: IsBankTenderOpen, visible: NotCorrectingMoneyAlt, shift: true);
        _shortcuts.Add("D", true, "Disc.", FocusBillDiscount).Alias("F6");
        _shortcuts.Add("F8", false, "Pack / loose · पैक / खुली", OnConvertPack, visible: CanConvertPackNow);
        _shortcuts.Add("S", true, "Save", OnSaveAfter, visible: () => false).Alias("F9");
        _shortcuts.Add("P", true, "Print", OnSaveOrPrint, visible: () => false);
        _shortcuts.Add("P", true, "Choose printer for this print", OnSavePrintOnce, visible: () => false, shift: true);
        _shortcuts.Add("W", true, "WhatsApp the bill just saved", OnWhatsApp, visible: () => false);
        _shortcuts.Add("B", true, "Today's bills", OnOpenBills, visible: () => false);
        _shortcuts.Add("Delete", false, "Line · हटाएँ", OnRemoveLine, enabled: NotEditingCell);
        _shortcuts.Add("N", true, "New Bill", NewBill, "＋", visible: NotCorrecting);
    }

    /// <summary>
    /// A blank value never matches. Only the value is trimmed, so value "Ram " matches query "ram"
    /// but query " ram" does not.
    /// </summary>
    private static bool IsQueryMatch(string value, string query) => !string.IsNullOrWhiteSpace(value) && value.Trim().Equals(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// One bill row. The text fields keep what the cashier typed next to the parsed decimals, for
    /// example Qty 1 with QtyText "1", and EntryErrors holds entry problems under keys compared
    /// ordinally.
    /// </summary>
    private sealed class Line
    {
        public required Item Item { get; init; }
        public decimal Qty { get; set; } = 1;
        public string QtyText { get; set; } = "1";
        public string RateText { get; set; } = "";
        public string DiscText { get; set; } = "";
        public decimal Rate { get; set; }
        public decimal DiscPct { get; set; }
        public decimal? LastSuggested { get; set; }
        public bool Typed { get; set; }
        public bool KeepRate { get; set; }
        public decimal LineTotal { get; set; }
        public decimal ShownTotal { get; set; }
        public string? Note { get; set; }
        public bool LooseMode { get; set; }
        public string? BatchPreview { get; set; }
        public string? ExpiryPreview { get; set; }
        public string? FixedBatch { get; set; }
        public string? FixedExpiry { get; set; }
        public int? SalesTaxSlabOverrideId { get; set; }
        public System.Collections.Generic.List<string> Serials { get; set; } = new();
        public System.Collections.Generic.Dictionary<string, string> EntryErrors { get; } = new(System.StringComparer.Ordinal);
    }
    private sealed record BatchSnapshot(int Id, string Number, System.DateTime? Expiry, decimal Quantity, decimal Mrp);
    /// <summary>
    /// A bill counts as not yet printed, with no print target, unless Printed and PrintedOn are
    /// passed.
    /// </summary>
    private sealed record SavedBill(int Id, string Number, decimal Total, bool Printing, bool Printed = false, string? PrintedOn = null);
}
