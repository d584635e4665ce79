/*
 * Holds the per-screen state of a Blazor component for adding and editing catalogue items,
 * declared as a partial class over ComponentBase and implementing IDisposable. The fields fall
 * into groups: keyboard focus targets, name and catalogue suggestion state, flags that pin a
 * user's chosen list values, opening stock and saved revision, serial panel data, barcode linking,
 * lifecycle confirmation, form mode, and the local message tray. Most fields start at their C#
 * defaults (false, zero or null), so a fresh component has nothing pinned, open or pending.
 */
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Web.WebView2.WinForms;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using QuestPDF.Helpers;
using UiColor = System.Drawing.Color;

namespace Meltedex.Billing.UI.Blazor;

public partial class ItemMaster : ComponentBase, IDisposable
{
    private Microsoft.AspNetCore.Components.ElementReference _root;
    private string _focusTop = "";        // where keyboard focus goes when this workspace loads
    private bool _focusRootAfterPanel;            // after Save&New in tracking_details, focus returns to this workspace's first date

    // ── catalogue card / Name autocomplete state ──
    // Which item choices the optional HSN / Category / Unit / Dosage pickers may show —
    // built once per load from what's already saved. Frozen while a card mutation is in flight
    // (provisioning a choice re-values the CHANGE TRACKER, and a lookup's effect would stomp what the
    // user is typing into the card's name box). A choice is implemented, not dumped in a list.
    private ItemEntryChoiceLists _entryLists = ItemEntryChoiceLists.Empty;

    // The Item Details checklist's product candidates — scanning either Name box is ONE indexed lookup
    // against this (SQLite FTS5), instead of re-querying every item on each keystroke. Rebuilt per load,
    // and provisioned through the same TryCreate* paths as everything else, so it never offers a choice
    // the Settings & Tools Lists hasn't got yet.
    private ProductSuggestionIndex _productIndex = ProductSuggestionIndex.Empty;
    /// <summary>
    /// Starts at CatalogueSuggestion.None, so no catalogue suggestion is offered until one is
    /// assigned.
    /// </summary>
    private Meltedex.Billing.Services.CatalogueSuggestion _catalogueSuggestion = Meltedex.Billing.Services.CatalogueSuggestion.None;
    /// <summary>
    /// Null until an alias is applied from a catalogue suggestion.
    /// </summary>
    private string? _catalogueAppliedAlias;

    // The UI's open/closed state for the Name suggestion list — the list shows for any typed name with
    // suggestions. Closed when a suggestion is applied, on Escape, when there's nothing to show, or when
    // the Name is re-measured as the exact item being edited. Each edit reopens it (rather than leaving
    // it open forever once closed). Mouse-driven: no active suggestion is ever applied implicitly — only
    // by the user clicking one.
    private bool _nameSuggestOpen;

    // ── Add-a-choice state ──
    // A typed value matching nothing offers "create it here". A card field's new-choice row provisions
    // its list (one transaction) and fills that field; these remember a field the user chose is
    // fixed in its list, so a later lookup can't overrule the pick. The row's own message ("Add the new
    // choice first…", naming what's being added — architecture rule 6) lives in _categoryError.
    private bool _categoryExplicit;

    // ── Expiry pan-fix (see ExpiryFixRequest) — the one batch row opened from the Expiry report for an
    //    expiry correction. The `expiry` bit is NOT "a fix field is typed": "Stored in batch" rows have a
    //    (displayed) date blank, so a typed-value check mis-used the WRONG date column once a batch row
    //    could nest all fields together. The request names the kind. ──
    private BatchCardRow? _expiryFix;
    /// <summary>
    /// False by default, so the batch view starts without depleted batches.
    /// </summary>
    private bool _batchIncludeDepleted;
    private bool _hsnFinder;

    /// <summary>
    /// Like _categoryExplicit, these flags start false, so no unit, pack or dosage form choice is
    /// pinned until the user fixes one.
    /// </summary>
    private bool _unitExplicit;
    private bool _packExplicit;
    private bool _dosageFormExplicit;

    // ── Context-transition guard state ──
    private int _total, _cur;

    // Undo path: which field an unparsed head toast (or a new-choice failure) is about.
    private string? _choiceErrorField;

    // Invalid-field cue for the item form: arrow-key Save shows it, Help & Hints clears it, show errors lights the fields on.
    private bool _showFieldErrors;
    /// <summary>
    /// Holds a field name rather than an element reference. It stays null when no invalid field is
    /// waiting for focus.
    /// </summary>
    private string? _focusInvalidField;

    // ── F5/F2 protocol — this workspace's part (the section controller owns discard-confirm /
    //    select-anyway; the host/workspace-local architecture). ──
    private bool _addingCategory;
    private string? _categoryError;
    /// <summary>
    /// A constant hint in English and Hindi that points the user to Settings &amp; Tools → Item
    /// Entry Lists for adding new choices. Because it is const, the text is fixed at compile time.
    /// </summary>
    private const string ChoiceHint = "Choose a saved value. Add a new choice in Settings & Tools → Item Entry Lists. · सेव की हुई वैल्यू चुनें; नई वैल्यू सेटिंग्स में जोड़ें।";

    // Tracking & case-pack fields openly imply a quoted Qty — they show only when a Qty is already
    // typed, and, being optional, come down to clear blank (Qty 10 ⇒ Track stock, pack of 1).
    private decimal _startPacks;      // whole packs and cases typed behind /
    private decimal _startLoose;      // loose (bagged/bottled) amount behind /

    // This session's saved stock amount — what this page's Stock line is measuring (each
    // section reports its own status). One current quantity only: the Qty and history controls belong
    // to
    // Stock adjustments. _savedItemRevision is the row-level conflict token matching the Save
    // guard — a stale card freezes instead of value-checking.
    private decimal _savedStockQty;
    /// <summary>
    /// A long that starts at zero until a saved item's revision is recorded.
    /// </summary>
    private long _savedItemRevision;
    /// <summary>
    /// Null when no tracking correction problem is reported.
    /// </summary>
    private string? _trackingCorrectionProblem;

    /// <summary>
    /// Defaults to zero.
    /// </summary>
    private int _startingItemId;

    // ── Edit mode's fields ──
    private Item? _editing;

    // "Variant from this item" — the item a blank variant card was seeded from (see BeginVariantFromSelected). A
    // NEW item is saved onto the targets captured here, even when a YES was earned in a different summary
    // model or on another Item Master tab — the confirmation travels with the draft. Cleared when the
    // mode changes by any route.
    private int? _variantSource;

    // Whether the source CARD was opened grouped (mode 0) — under Hide markers a grouped source's
    // admin-consumed Tracked rows must be hidden by the seed too, not just on screen.
    private bool _variantSourceGrouped;

    // Set once the user types their own Name in a variant card — hands further Name work to them
    // instead of the card re-deriving one from the stock being entered.
    private bool _variantNameEdited;

    // ── Copy/paste settings for the item Master set the first time a card saves ──
    private ItemMaster.CopiedPrices? _copiedPrices;

    /// <summary>
    /// A nullable mode, so the serial panel has no mode until one is assigned.
    /// </summary>
    private SerialPanel.SerialPanelMode? _panel;
    private SerialStory _story;
    /// <summary>
    /// A named tuple that keeps history and archive serial counts side by side. Both start at zero.
    /// </summary>
    private (int History, int Archive) _serialCounts;

    // ── Tracker methodology guard: the tracking & pack fields show only when a Qty is already
    //    quoted (see the paragraph where these fields are declared). ──
    private bool _trackExplicit;

    private Item? _scanLinkItem;

    /// <summary>
    /// Has no access modifier, so C# makes it private like the other fields.
    /// </summary>
    decimal _scanLinkQty;
    /// <summary>
    /// Null until a lifecycle assessment is produced. _showLifecycleConfirm and _lifecycleAction
    /// below carry the pending confirmation and the action it applies to.
    /// </summary>
    private ItemLifecycleAssessment? _lifecycle;
    private bool _showLifecycleConfirm;
    /// <summary>
    /// Kept apart from _focusPurchaseCost, so an error can be shown without moving focus and focus
    /// can be moved without an error.
    /// </summary>
    private bool _purchaseCostError;
    private bool _focusPurchaseCost;
    private ItemLifecycleAction _lifecycleAction;

    // Barcode picker (chooser 4). The picker's Name is _checkedBarcode (named, NOT _barcode — that's the
    // item's saved barcode field), the link RESULT is _barcodeLinkResult.
    private CatalogOnlinePicker? _barcodePicker;
    private string? _checkedBarcode;
    /// <summary>
    /// Not nullable, so it always holds a value, which starts as the type's default.
    /// </summary>
    private ItemMaster.BarcodeLinkResult _barcodeLinkResult;
    private string? _barcodeLinkSerial;

    /// <summary>
    /// A new component opens on the list with a clean record state.
    /// </summary>
    private FormMode _mode = FormMode.List;
    private RecState _state = RecState.Clean;

    // The local message tray (design-system rule 5) — Info + Success kinds plus an inline
    // Error region; the Success kind carries the Build/Save confirmations the retir surface
    // put in the shared status message (the sanctioned Success reading),
    // and _okMsg keeps the "--OK--" label the chord tests measure on those footprints.
    private string? _notify, _okMsg, _confirm;
    /// <summary>
    /// Pairs with _confirm: the message text sits in one field and the callback to run on
    /// confirmation in this one. It is null when nothing is pending.
    /// </summary>
    private Action? _confirmNext;
    /// <summary>
    /// Starts at zero and holds the last inbound sequence number recorded.
    /// </summary>
    private long _lastInboundSequence;
    /// <summary>
    /// Starts false and marks whether Dispose has run for this component.
    /// </summary>
    private bool _disposed;
}
