/*
 * Holds the working state of a partial Blazor component that also implements IDisposable. Its
 * fields cover the selected party and cursor, bill header text, GST and payment totals, and
 * nullable values and boolean flags behind its popups, quick-add forms and review panels.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Blazor;

public partial class PurchaseEntry : ComponentBase, IDisposable
{
    ExpiryClash? _expiryClash;
    ElementReference _root;
    int _partyId;
    int _cur;
    /// <summary>
    /// Both start as empty strings rather than null, so reading them needs no null check.
    /// </summary>
    string _supplierBillNo = "", _narration = "";
    bool _searchFocused;
    bool _editingCell;
    bool _paidNowDirty;
    bool _reverseCharge;
    int? _correctingId;
    string? _correctingNumber;
    int? _orderId;
    string? _orderNumber;
    string? _challanNumber;
    DateTime? _challanDate;
    /// <summary>
    /// New instances start on PaymentMode.Cash, as Reset leaves a fresh bill.
    /// </summary>
    PaymentMode _mode = PaymentMode.Cash;
    /// <summary>
    /// Every total begins at zero, so an empty bill shows zero amounts.
    /// </summary>
    decimal _taxable = 0, _cgst = 0, _sgst = 0, _igst = 0, _cess = 0, _gst = 0, _grand = 0, _roundOff = 0;
    decimal _paidNow = 0;
    /// <summary>
    /// Starts as null, which stays distinct from a zero percent.
    /// </summary>
    decimal? _defaultLineDiscountPct;
    string? _notify, _okMsg, _focusAfterRender;
    string? _popupFocusId;
    bool _supplierSearchFocused;
    bool _showAddSupplier;
    string? _addSupplierError;
    bool _showAddItem;
    int _editItemId;
    Item? _editItem;
    ItemEntryChoiceLists? _entryLists;
    string? _quickItemError;
    string? _quickFieldHelp;
    ProductSuggestionIndex? _quickProductIndex;
    CatalogueSuggestion? _quickCatalogue;
    string? _quickCatalogueAppliedAlias;
    bool _quickNameSuggestOpen;
    bool _quickChoiceError;
    int _quickNameFocusVersion;
    PendingBillPreview? _pendingBillPreview;
    AiReview? _aiReview;
    string? _aiDuplicate;
    bool _aiReading;
    string? _aiInfo;
    Guid? _draftAiInboxId;
    string? _purchasePlaceOfSupply;
    bool _showAiInbox;
    bool _aiInboxLoading;
    string? _aiInboxError;
    AiReviewLine? _aiQuickTarget;
    bool _addingAiSupplier;
    int _creditDays;
    bool _creditDaysTouched;
    bool _splitMode;
    bool _showSplitPayment;
    int? _upiBankId;
    bool _loadingCorrection;
    bool _correctionDirty;
    int? _serialLine;
    bool _saving;
}
