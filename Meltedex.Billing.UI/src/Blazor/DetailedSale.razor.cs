/*
 * Declares the state fields of an asynchronously disposable Blazor component. They hold the chosen
 * party, payment mode and credit flags, and the tax and total amounts. Other fields keep values
 * from a bill under correction, and flags and messages for the dialogs and warnings shown while a
 * bill is built and saved.
 */
using System.Drawing.Printing;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Blazor;

public partial class DetailedSale : Microsoft.AspNetCore.Components.ComponentBase, System.IAsyncDisposable
{
    Microsoft.AspNetCore.Components.ElementReference _root;

    Microsoft.JSInterop.DotNetObjectReference<DetailedSale> _barcodeSelf;
    bool _showDetailColumns;

    int _partyId;
    int _cur;
    string? _pos;
    string? _narration;
    bool _searchFocused;
    bool _editingCell;
    bool _credit;
    bool _paidNowDirty;
    /// <summary>
    /// Starts as Cash, the mode the new-bill reset gives a fresh bill.
    /// </summary>
    Meltedex.Billing.Core.PaymentMode _mode = Meltedex.Billing.Core.PaymentMode.Cash;

    decimal _billDiscount;

    bool _loadingCorrection;
    bool _correctionDirty;
    bool _splitMode;
    bool _showSplitPayment;
    int? _correctingId;
    string? _correctingNumber;
    /// <summary>
    /// These fields keep the corrected bill's original amounts, apart from the live totals in
    /// _grand and _paidNow.
    /// </summary>
    decimal _originalGrand;
    decimal _origPaidNow;
    decimal _origSettled;
    decimal _collectExtra;
    bool _collectExtraSet;
    bool _manualSplit;
    bool _collectModeChosen;
    Meltedex.Billing.Services.CorrectionPayment.Plan _corrPlan;
    int _origPartyId;
    bool _origPartySystem;
    Meltedex.Billing.Services.ReceiptMoveKind? _counterChoice;
    string? _acctId;
    string? _acctKeepName;
    /// <summary>
    /// The tax components are kept as separate amounts next to the grand total and its round-off.
    /// </summary>
    decimal _taxable, _cgst, _sgst, _igst, _cess, _gst, _grand, _roundOff;
    decimal _partyBalance = 0m;
    decimal _paidNow;
    decimal _subtotal;
    string? _planSignature;

    string? _notify;
    string? _okMsg;
    string _balanceLine = "";
    string? _batchNote;
    string? _focusAfterRender;
    string? _taxHint, _stockHint;
    bool _stockShort;
    SavedBill? _lastSaved;

    bool _billsOpen;
    int _billsVersion;
    int _todayCount;

    bool _partySearchFocused;
    bool _showAddCustomer;
    string? _addCustomerError;
    string? _popupFocusId;
    decimal _opdFee;
    int? _opdItemId;
    int _creditDays = 0;
    int? _serialLine;
    bool _showConfirm;

    /// <summary>
    /// Starts as None until another after-save action is set.
    /// </summary>
    AfterSave _pendingAfterSave = AfterSave.None;
    string? _creditWarning;
    bool _showZeroConfirm;
    bool _zeroAcknowledged;
    bool _showMrpOverride;
    string _mrpOverrideMsg;
    SalesInvoiceRequest? _pendingSaleReq;
    bool _showCost;
}
