/*
 * Offers an online item lookup for the item form and shows its outcome in a modal. Outside barcode
 * mode, and only for pharma sessions, a button searches medicines by the typed query. A caller can
 * also pass a barcode to the public Open; in barcode mode it checks local items for an exact match
 * before asking the lookup service. Each lookup owns a CancellationTokenSource in _request, so a
 * new lookup, closing or disposal cancels the old one, and only the newest lookup may store
 * results or clear the busy flag. Choosing a row queues it with the service and raises Selected;
 * an existing match raises ExistingSelected with its id.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.Services.CatalogLookup;

namespace Meltedex.Billing.UI.Blazor;

public class CatalogOnlinePicker : ComponentBase, IDisposable
{
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public string Query { get; set; } = "";
    [Parameter] public string CurrentName { get; set; } = "";
    [Parameter] public bool BarcodeMode { get; set; }
    [Parameter] public EventCallback<int> ExistingSelected { get; set; }
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] public MasterDataService Data { get; set; } = null!;
    [Inject] private DesktopCatalogLookup Lookup { get; set; } = null!;
    [Parameter] public EventCallback<CatalogLookupItem> Selected { get; set; }
    /// <summary>
    /// _existing is set only when a barcode matches a local item; Open then returns before any
    /// service call, so _result stays null.
    /// </summary>
    private Item? _existing;
    private bool _open;
    private bool _busy;
    private string? _error;
    /// <summary>
    /// _query is the text actually searched, a passed barcode or else Query, and is what the busy
    /// message shows.
    /// </summary>
    private string _query = "";
    private CatalogLookupResult? _result;
    /// <summary>
    /// The source of the lookup in flight, or null when none is running; Open compares against it
    /// to tell whether its own request is still current.
    /// </summary>
    private CancellationTokenSource? _request;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!BarcodeMode && Session.IsPharma)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "id", "itemSearchOnline");
            builder.AddAttribute(3, "class", "catalog-online");
            // The button needs at least three characters after trimming: "ab " trims to length 2
            // and stays disabled. The whitespace check runs first, so Trim never runs on a null
            // Query.
            builder.AddAttribute(4, "disabled", Disabled || string.IsNullOrWhiteSpace(Query) || Query.Trim().Length < 3);
            // The button always searches the Query parameter without forcing a refresh.
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(null, false)));
            builder.AddMarkupContent(6, "🌐 Check online");
            builder.CloseElement();
        }

        if (_open)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "scrim");
            // Key events inside the dialog are handled at the scrim and kept from reaching the
            // page behind it; only Escape does anything.
            builder.AddEventStopPropagationAttribute(9, "onkeydown", true);
            builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, Key));
            builder.OpenElement(11, "section");
            builder.AddAttribute(12, "class", "dlg catalog-dialog");
            builder.AddAttribute(13, "role", "dialog");
            builder.AddAttribute(14, "aria-modal", "true");
            builder.AddAttribute(15, "aria-label", "Online catalogue search");
            builder.AddAttribute(16, "style", "width:min(960px,95vw);height:auto;max-height:78vh;overflow:auto;text-align:left");

            builder.OpenElement(17, "header");
            builder.AddAttribute(18, "class", "catalog-head");
            builder.AddMarkupContent(19, "<h2>Choose an item</h2>");
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "type", "button");
            builder.AddAttribute(22, "data-modal-close");
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddAttribute(24, "aria-label", "Close catalogue search");
            builder.AddContent(25, "Cancel");
            builder.CloseElement();
            builder.CloseElement();

            // While a lookup runs, the searched text is shown with a status line; no rows appear
            // then because Open clears _result before starting.
            if (_busy)
            {
                builder.OpenElement(26, "p");
                builder.AddAttribute(27, "data-i18n-business-data");
                builder.AddContent(28, _query);
                builder.CloseElement();
                builder.AddMarkupContent(29, "<p role=\"status\">Finding items…</p>");
            }

            if (_error is not null)
            {
                builder.OpenElement(30, "p");
                builder.AddAttribute(31, "role", "alert");
                builder.AddContent(32, _error);
                builder.CloseElement();
            }

            if (_existing is not null)
            {
                builder.OpenElement(33, "p");
                builder.AddContent(34, "This barcode belongs to ");
                builder.OpenElement(35, "strong");
                builder.AddContent(36, _existing.ItemName);
                builder.CloseElement();
                builder.AddContent(37, ".");
                builder.CloseElement();
                builder.OpenElement(39, "button");
                builder.AddAttribute(40, "type", "button");
                builder.AddAttribute(41, "data-modal-default");
                builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenExisting));
                builder.AddContent(43, "Open existing item");
                builder.CloseElement();
            }

            if (_result is not null)
            {
                // Only cached results offer Search more, which repeats the query with forceRefresh
                // set; barcode lookups never show it.
                if (!BarcodeMode && _result.FromCache)
                {
                    builder.OpenElement(44, "button");
                    builder.AddAttribute(45, "type", "button");
                    builder.AddAttribute(46, "id", "catalogSearchMore");
                    builder.AddAttribute(47, "disabled", _busy);
                    builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(null, true)));
                    builder.AddContent(49, "Search more");
                    builder.CloseElement();
                }

                // A warning takes the place of the empty-result message. Only the exact
                // unavailable-lookup text gets its own wording; any other warning is shown as a
                // generic retry message. Rows are still listed below if the result has any.
                if (_result.Warning is not null)
                {
                    builder.OpenElement(50, "p");
                    builder.AddAttribute(51, "role", "alert");
                    builder.AddContent(52, _result.Warning == "Online medicine lookup is not available."
                        ? "Medicine search is not enabled in this app."
                        : "Couldn’t check online. Try again later.");
                    builder.CloseElement();
                }
                else if (_result.Items.Count == 0)
                {
                    builder.AddMarkupContent(53, "<p role=\"status\">Item not found. Enter details in the item form.</p>");
                }

                if (_result.Items.Count > 0)
                {
                    builder.OpenElement(54, "table");
                    builder.AddAttribute(55, "class", "catalog-table");
                    builder.AddMarkupContent(56, "<thead><tr><th>Item</th><th>Brand / Pack</th><th class=\"catalog-price\">MRP ₹</th><th></th></tr></thead>");
                    builder.OpenElement(57, "tbody");
                    foreach (var item in _result.Items)
                    {
                        builder.OpenElement(58, "tr");
                        builder.AddAttribute(59, "class", "catalog-result");

                        builder.OpenElement(60, "td");
                        builder.OpenElement(61, "span");
                        builder.AddAttribute(62, "class", "catalog-name");
                        builder.AddAttribute(63, "data-i18n-business-data");
                        builder.AddContent(64, item.ItemName);
                        builder.CloseElement();
                        // In barcode mode each row notes the name it would replace, but only when
                        // the form already holds a name that differs from the row's.
                        if (BarcodeMode && !string.IsNullOrWhiteSpace(CurrentName) && CurrentName != item.ItemName)
                        {
                            builder.OpenElement(65, "p");
                            builder.AddAttribute(66, "class", "catalog-change");
                            builder.AddContent(67, "Replaces: ");
                            builder.AddContent(68, CurrentName);
                            builder.CloseElement();
                        }
                        if (!string.IsNullOrWhiteSpace(item.Composition))
                        {
                            builder.OpenElement(69, "small");
                            builder.AddAttribute(70, "data-i18n-business-data");
                            builder.AddContent(71, item.Composition);
                            builder.CloseElement();
                        }
                        builder.CloseElement();

                        builder.OpenElement(73, "td");
                        builder.AddAttribute(74, "data-i18n-business-data");
                        builder.AddContent(75, item.Brand);
                        builder.AddMarkupContent(76, "<br>");
                        // A pack label of exactly "1" is left blank, so single units show only the
                        // brand.
                        builder.AddContent(77, item.PackLabel == "1" ? "" : item.PackLabel);
                        builder.CloseElement();

                        builder.OpenElement(79, "td");
                        builder.AddAttribute(80, "class", "catalog-price");
                        // A missing MRP shows a dash; otherwise it has two decimals, e.g. 12.5
                        // shows as 12.50.
                        builder.AddContent(81, item.Mrp?.ToString("0.00") ?? "—");
                        builder.CloseElement();

                        builder.OpenElement(83, "td");
                        builder.OpenElement(84, "button");
                        builder.AddAttribute(85, "type", "button");
                        builder.AddAttribute(86, "disabled", _busy);
                        // Only a lone result is marked as the default action; with a false value
                        // Blazor leaves the attribute out, so when there are several rows none is
                        // the default.
                        builder.AddAttribute(87, "data-modal-default", _result.Items.Count == 1);
                        builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Choose(item)));
                        builder.AddContent(89, "Use");
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(90, """
            <style>
             button.catalog-online { background:#1455c7;color:#fff;border:0;border-radius:6px;padding:3px 9px;margin-top:3px;font:inherit;font-size:13px;font-weight:600;line-height:20px;min-height:26px;height:26px;cursor:pointer; }
             .catalog-online:disabled { opacity:.5;cursor:default; }
             .catalog-change { background:#e8f1ff;color:#123b75;padding:6px;border-radius:5px; }
             .catalog-dialog { font-size:14px;line-height:1.35;padding:16px!important; }
             .catalog-dialog button { min-height:28px;height:28px;padding:3px 10px;border:1px solid var(--edge);border-radius:5px;background:var(--bg);color:inherit;font:inherit;font-size:13px;cursor:pointer; }
             .catalog-dialog button:disabled { opacity:.55;cursor:default; }
             .catalog-result button { background:#1455c7;color:white;border-color:#1455c7;flex-shrink:0; }
             .catalog-head { display:flex;align-items:center;justify-content:space-between;gap:12px; }
             .catalog-head h2 { margin:0;font-size:18px;font-weight:600; }
             .catalog-head { margin-bottom:12px; }
             .catalog-table { width:100%;border-collapse:collapse;table-layout:fixed; }
             .catalog-table th { text-align:left;font-size:12px;font-weight:600;padding:7px 8px;background:var(--bg);border-bottom:1px solid var(--edge); }
             .catalog-table th:first-child { width:50%; }
             .catalog-table th:nth-child(2) { width:28%; }
             .catalog-table th:nth-child(3) { width:12%; }
             .catalog-table th:last-child { width:10%; }
             .catalog-table td { padding:8px;vertical-align:top;text-align:left;border-bottom:1px solid var(--edge);overflow-wrap:anywhere; }
             .catalog-name { font-weight:600; }
             .catalog-table .catalog-price { text-align:right;white-space:nowrap; }
             .catalog-result p { margin:3px 0; }
             .catalog-result small { display:block;font-size:11px;line-height:1.3;opacity:.8; }
             @media(max-width:520px) { .catalog-dialog { font-size:12px; } .catalog-table td { padding:6px 4px; } }
            </style>
            """);
    }

    /// <summary>
    /// Without a barcode, the Query parameter is searched. forceRefresh is passed only to the
    /// medicine search.
    /// </summary>
    public async Task Open(string? barcode = null, bool forceRefresh = false)
    {
        // A disabled picker ignores the call and leaves any open dialog as it is.
        if (Disabled) return;
        // The previous source is cancelled first, so an older lookup still awaiting the service
        // sees cancellation and can't overwrite what this one shows.
        _request?.Cancel();
        _query = barcode ?? Query;
        _result = null;
        _error = null;
        _existing = null;
        _open = true;
        _busy = true;
        // The local copy lets the later checks tell this request apart from a newer one that may
        // replace _request while the await is pending.
        var request = _request = new CancellationTokenSource();
        try
        {
            // An exact local match ends the lookup without contacting the service; the finally
            // block still clears the busy flag and re-renders.
            if (BarcodeMode && Data.FindItemExact(null, _query) is { } existing)
            {
                _existing = existing;
                return;
            }
            // Barcode lookups pass the current company's business type, or General when no company
            // is set; other lookups run the medicine search with the optional refresh.
            var result = BarcodeMode
                ? await Lookup.Service.FindItemAsync(_query, Session.CurrentCompany?.BusinessType
                    ?? BusinessType.Retail, request.Token)
                : await Lookup.Service.CheckMedicinesOnlineAsync(
                    _query, request.Token, forceRefresh);
            // A result arriving after cancellation is dropped, so a closed or superseded lookup
            // leaves the dialog untouched.
            if (!request.IsCancellationRequested) _result = result;
        }
        catch (OperationCanceledException) { }
        catch (ArgumentException)
        {
            // Any ArgumentException from the lookup is reported to the user as the 3 to 160
            // character rule.
            _error = "Enter between 3 and 160 characters.";
        }
        catch (Exception ex) when (
            ex is System.IO.IOException or UnauthorizedAccessException or
                System.Text.Json.JsonException or
                InvalidOperationException or
                Microsoft.Data.Sqlite.SqliteException)
        {
            // Only the listed I/O, access, JSON, invalid-operation and SQLite failures become this
            // message, and not after cancellation. Any other exception propagates to the caller of
            // Open after the finally block runs.
            if (!request.IsCancellationRequested)
                _error = "Couldn’t find item details. You can enter them in the item form.";
        }
        finally
        {
            // Only the current request resets the busy state. Example: lookup A is running when
            // lookup B starts; when A finishes, _request is B, so A leaves _busy true and B clears
            // it later.
            if (ReferenceEquals(_request, request))
            {
                _busy = false;
                _request = null;
            }
            // The source is disposed in every case once this call no longer needs its token.
            request.Dispose();
            // Re-rendering through InvokeAsync puts the update on the renderer's context, which is
            // needed when Open is called from outside a UI event.
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task OpenExisting()
    {
        // The id is raised before closing, and the dialog closes even if _existing is null.
        if (_existing is not null) await ExistingSelected.InvokeAsync(_existing.Id);
        Close();
    }

    private async Task Choose(CatalogLookupItem item)
    {
        // The row is queued with the service before Selected is raised. If queuing fails with one
        // of the listed errors, the dialog stays open with a message and Selected is not raised.
        try { Lookup.Service.QueueSelectedReference(item); }
        catch (Exception ex) when (
            ex is System.IO.IOException or UnauthorizedAccessException or
                Microsoft.Data.Sqlite.SqliteException)
        {
            _error = "Couldn’t use this suggestion. You can enter details in the item form.";
            return;
        }
        await Selected.InvokeAsync(item);
        Close();
    }

    /// <summary>
    /// Closing cancels any lookup in flight but keeps the last result and error; the next Open
    /// clears them before showing the dialog.
    /// </summary>
    private void Close() { _request?.Cancel(); _open = false; }
    private void Key(KeyboardEventArgs e) { if (e.Key == "Escape") Close(); }
    /// <summary>
    /// Disposal only cancels the pending lookup; the Open call that created the source disposes it
    /// in its finally block.
    /// </summary>
    public void Dispose() => _request?.Cancel();
}
