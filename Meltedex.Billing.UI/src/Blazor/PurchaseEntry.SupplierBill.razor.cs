/*
 * Handles the supplier-bill side of purchase entry. It adds a supplier inline, optionally
 * prefilled from an AI review. It attaches bill files and previews one in an immersive overlay,
 * and it hands bills to the inbox for background AI reading. Imports go through BillInbox; waiting
 * entries are queued on BackgroundReader, and _aiInbox is reloaded afterwards. Opening an entry
 * builds _aiReview, which later feeds supplier creation. Every dialog open traps focus through JS
 * and every close releases it, returning focus to the review or to the supplier selector; the
 * sample methods fill the same fields with made-up rows.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services.LocalAi;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

public partial class PurchaseEntry
{
    /// <summary>
    /// Prefills the add-supplier form from the open AI review. The _addingAiSupplier flag set here
    /// makes SaveNewSupplier and CancelAddSupplier return to the review instead of the supplier
    /// selector.
    /// </summary>
    private void OpenAiAddSupplier()
    {
        if (_aiReview is null)
            return;

        _addingAiSupplier = true;
        _supplierQuery = _aiReview.SuggestedSupplierName;
        OpenAddSupplier();

        // The cleaned GSTIN is kept in one variable because it is used three times: stored on the
        // party, used as the PAN fallback, and used to derive the state.
        var gstin = CleanAiOptional(_aiReview.SuggestedSupplierGstin);
        _newParty.Gstin = gstin;
        _newParty.Address = CleanAiOptional(_aiReview.OriginalBill.SupplierAddress);
        _newParty.City = CleanAiOptional(_aiReview.OriginalBill.SupplierCity);
        _newParty.Pincode = CleanAiOptional(_aiReview.OriginalBill.SupplierPincode);
        _newParty.ContactPerson = CleanAiOptional(_aiReview.OriginalBill.SupplierContactPerson);
        _newParty.Phone = CleanAiOptional(_aiReview.OriginalBill.SupplierPhone);
        _newParty.Email = CleanAiOptional(_aiReview.OriginalBill.SupplierEmail);
        // A PAN printed on the bill wins. Otherwise it comes from the GSTIN, which yields null
        // unless the GSTIN is a valid 15-character one.
        _newParty.Pan = CleanAiOptional(_aiReview.OriginalBill.SupplierPan)
                        ?? PanFromGstin(gstin);

        // A state code derived from a valid GSTIN takes precedence, and the early return skips the
        // bill's own state code. The bill's code applies only when the GSTIN is missing, malformed
        // or gives no state. If that code is also null, StateCode is left as it was.
        if (gstin is not null && Gstin.IsValidFormat(gstin))
        {
            var derived = Gstin.StateCodeOf(gstin);
            if (derived is not null)
            {
                _newParty.StateCode = derived;
                return;
            }
        }

        var stateCode = CleanAiOptional(_aiReview.OriginalBill.SupplierStateCode);
        if (stateCode is not null)
            _newParty.StateCode = stateCode;
    }

    /// <summary>
    /// For a valid 15-character GSTIN, Substring(2, 10) drops the first two and the last three
    /// characters and returns the ten in between. Any other input gives null.
    /// </summary>
    private static string PanFromGstin(string gstin)
        => gstin is { Length: 15 } && Gstin.IsValidFormat(gstin)
            ? gstin.Substring(2, 10)
            : null;

    /// <summary>
    /// The flag is read before it is cleared so the focus target can still be chosen. A supplier
    /// started from the AI review goes back into the review's focus trap; otherwise focus returns
    /// to the supplier selector. The JS calls are not awaited.
    /// </summary>
    private void CancelAddSupplier()
    {
        var addedFromReview = _addingAiSupplier;
        _addingAiSupplier = false;
        _showAddSupplier = false;
        _ = JS.InvokeVoidAsync("dalrovioReleaseTrap");
        if (addedFromReview)
            _ = JS.InvokeVoidAsync("dalrovioTrapFocus", ".aireview");
        else
            _ = JS.InvokeVoidAsync("dalrovioFocus", "supplierSel");
    }

    private void SaveNewSupplier()
    {
        // A null name becomes an empty string before saving. Rejecting it is left to SaveParty,
        // whose failure message lands in _addSupplierError while the dialog stays open.
        _newParty.Name = (_newParty.Name ?? "").Trim();
        Result r;
        // A thrown exception is reported the same way and also leaves the dialog open with the
        // form intact.
        try { r = Data.SaveParty(_newParty); }
        catch (Exception ex) { _addSupplierError = UiErrorReporter.Report(ex, "Could not save"); return; }
        if (!r.Success) { _addSupplierError = r.Error; return; }
        // The supplier list is reloaded, capped at 2000 parties, so the new supplier appears in
        // it.
        _suppliers = Data.Parties(null, PartyType.Supplier, 2000);
        _showAddSupplier = false;
        _ = JS.InvokeVoidAsync("dalrovioReleaseTrap");
        // When adding from the review, the new party is attached to the review through SupplierId
        // instead of being selected on the purchase bill itself.
        if (_addingAiSupplier && _aiReview is not null)
        {
            _addingAiSupplier = false;
            _aiReview.SupplierId = _newParty.Id;
            _ = JS.InvokeVoidAsync("dalrovioTrapFocus", ".aireview");
        }
        else
        {
            SelectSupplier(_newParty);
        }
        // The success message is set on both paths, after the dialog has closed.
        _okMsg = "✓ Supplier \"" + _newParty.Name + "\" saved";
    }

    /// <summary>
    /// Merges the picked paths into _pendingDocs, skipping any already present when compared
    /// ignoring case. A null result, from a missing host or a picker that returned nothing, changes
    /// nothing.
    /// </summary>
    private void PickBills()
    {
        var picked = Host?.PickPurchaseBills?.Invoke();
        if (picked is null) return;
        foreach (var p in picked)
            if (!_pendingDocs.Contains(p, StringComparer.OrdinalIgnoreCase))
                _pendingDocs.Add(p);
        SyncDirty();
    }

    // Open a dirty pending bill in-app against its own temporary review
    // architecture. It never participates in, creates, or kills an inbox run.
    private async Task OpenPendingBillPreview(string path)
    {
        if (!_pendingDocs.Contains(path, StringComparer.OrdinalIgnoreCase))
            return;

        // A fresh preview object acts as a token for this request. If the user closes it or opens
        // another preview while page 1 loads, _pendingBillPreview no longer refers to it and the
        // focus trap is skipped.
        var preview = new PendingBillPreview { Path = path };
        _pendingBillPreview = preview;
        Host?.RequestImmersive(true);
        await LoadPendingBillPreviewPage(1);
        if (ReferenceEquals(_pendingBillPreview, preview))
            await JS.InvokeVoidAsync("dalrovioTrapFocus", ".pendingbillpreview");
    }

    /// <summary>
    /// Page numbers below 1 are rejected. A page beyond PageCount is rejected only once PageCount
    /// is above 1. For example, PageCount 3 with page 4 returns at once, while PageCount 1 lets any
    /// page through to the reader, whose PageNumber and PageCount then replace the stored values.
    /// </summary>
    private async Task LoadPendingBillPreviewPage(int page)
    {
        var preview = _pendingBillPreview;
        if (preview is null || page < 1 || (preview.PageCount > 1 && page > preview.PageCount))
            return;

        preview.Loading = true;
        preview.Error = null;
        try
        {
            var rendered = await BillReader.LoadReviewPageAsync(preview.Path, page);
            // Results that arrive after the preview was closed or replaced are dropped, so a stale
            // page never overwrites a newer preview.
            if (!ReferenceEquals(_pendingBillPreview, preview))
                return;

            preview.Page = rendered.PageNumber;
            preview.PageCount = rendered.PageCount;
            // The rendered bytes are embedded as a data URL built from the media type and the
            // base64 text, so no file path reaches the page.
            preview.DataUrl = $"data:{rendered.MediaType};base64,{Convert.ToBase64String(rendered.Bytes)}";
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(_pendingBillPreview, preview))
            {
                preview.DataUrl = null;
                preview.Error = UiErrorReporter.Report(ex, "Could not preview supplier bill");
            }
        }
        finally
        {
            // Loading is cleared only on the current preview. A re-render is always requested
            // through InvokeAsync so it runs on the renderer's context after the awaited load.
            if (ReferenceEquals(_pendingBillPreview, preview))
                preview.Loading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private void RotatePendingBillPreview()
    {
        var preview = _pendingBillPreview;
        // Rotation steps through 0, 90, 180 and 270, then wraps back to 0.
        if (preview is not null)
            preview.Rotation = (preview.Rotation + 90) % 360;
    }

    /// <summary>
    /// Zoom is applied as a percentage width and rotation as a CSS transform on the preview image.
    /// </summary>
    private static string PendingBillPreviewStyle(PendingBillPreview preview)
        => $"width:{preview.Zoom}%;transform:rotate({preview.Rotation}deg);";

    private void ClosePendingBillPreview()
    {
        // Clearing the field also makes any in-flight page load discard its result.
        _pendingBillPreview = null;
        Host?.RequestImmersive(false);
        _ = JS.InvokeVoidAsync("dalrovioReleaseTrap");
    }

    private async Task ReadBillWithAi()
    {
        // _aiReading blocks a second start while an import is running. It is reset in finally, so
        // a failure cannot leave it stuck.
        if (_aiReading)
            return;

        // Reading requires an empty bill: no lines, no supplier and no supplier bill number.
        if (_lines.Count > 0 || _partyId > 0 || !string.IsNullOrWhiteSpace(_supplierBillNo))
        {
            _notify = "Start from an empty Purchase Bill before reading a supplier bill.";
            return;
        }

        var picked = Host?.PickPurchaseBills?.Invoke();
        if (picked is null || picked.Count == 0)
            return;

        // Only a single file is accepted here; several files are refused with a message rather
        // than partly imported.
        if (picked.Count != 1)
        {
            _notify = "Choose one bill for AI reading. Use Attach for multiple files.";
            return;
        }

        var path = picked[0];
        _notify = null;
        _aiInfo = null;
        _aiReading = true;
        try
        {
            var entry = await BillInbox.ImportFileAsync(path);
            // A duplicate is not queued. It shows the entry's detail, or a default message, and
            // still refreshes the inbox list.
            if (entry.Status == PurchaseBillInboxStatus.Duplicate)
            {
                _aiInfo = entry.Detail ?? "This exact bill is already imported.";
                await RefreshAiInboxCount();
                return;
            }
            // The entry is queued before the list is refreshed, so the inbox count includes it.
            // Reading continues in the background after this method returns.
            BackgroundReader.Enqueue(entry.Id);
            await RefreshAiInboxCount();
            _aiInfo = L("BI_ReadingBg");
        }
        catch (Exception ex)
        {
            _notify = UiErrorReporter.Report(ex, "Could not start reading this bill");
        }
        finally
        {
            _aiReading = false;
        }
    }

    private async Task ReadBillFolderWithAi()
    {
        if (_aiReading)
            return;

        if (_lines.Count > 0 || _partyId > 0 || !string.IsNullOrWhiteSpace(_supplierBillNo))
        {
            _notify = "Start from an empty Purchase Bill before reading a bill folder.";
            return;
        }

        var folderPath = Host?.PickPurchaseBillFolder?.Invoke();
        if (string.IsNullOrWhiteSpace(folderPath))
            return;

        _notify = null;
        _aiInfo = null;
        _aiReading = true;
        try
        {
            var import = await BillInbox.ImportFolderAsync(folderPath);

            var queued = 0;
            // Only entries in Waiting status are queued; entries with any other status from the
            // folder import are left alone.
            foreach (var entry in import.Entries.Where(x => x.Status == PurchaseBillInboxStatus.Waiting))
            {
                BackgroundReader.Enqueue(entry.Id);
                queued++;
            }

            await RefreshAiInboxCount();
            // For example, 3 queued with 2 duplicates gives "3 × " plus the reading text, then "
            // (2 already imported)".
            _aiInfo = queued == 0
                ? import.Duplicates > 0
                    ? "Those bills are already imported."
                    : "No new supported bills were found."
                : queued + " × " + L("BI_ReadingBg")
                  + (import.Duplicates > 0 ? $" ({import.Duplicates} already imported)" : "");
        }
        catch (Exception ex)
        {
            _notify = UiErrorReporter.Report(ex, "Could not read this folder");
        }
        finally
        {
            _aiReading = false;
        }
    }

    private async Task OpenAiInbox()
    {
        _showAiInbox = true;
        // The retention setting is reread on every open. Task.Yield lets the dialog render before
        // the focus trap looks for it. Opening the inbox also starts the day's retention sweep.
        _retentionDays = Retention.RetentionDays;
        Retention.RunDailyInBackground();
        await RefreshAiInbox();
        await Task.Yield();
        await JS.InvokeVoidAsync("dalrovioTrapFocus", ".aiinboxdialog");
    }

    private void OnRetentionChange(ChangeEventArgs e)
    {
        // Only values listed in AllowedDays are saved. Anything else, including unparsable input,
        // is ignored and _retentionDays keeps its old value.
        if (int.TryParse(e.Value?.ToString(), out var d)
            && PurchaseBillRetentionService.AllowedDays.Contains(d))
        {
            Retention.SetRetentionDays(d);
            _retentionDays = d;
        }
    }

    private void OpenInboxFolder() => Host?.OpenFolder?.Invoke(BillInbox.SourceFolderPath);

    private async Task DeleteInboxSource(Guid id)
    {
        _aiInboxError = null;
        try
        {
            // A false result means deletion was refused. The list is refreshed either way unless
            // an exception is thrown, before the refusal is shown, since the refresh clears it.
            var deleted = await Retention.DeleteSourceNowAsync(id);
            await RefreshAiInbox();
            if (!deleted)
                _aiInboxError = "Could not delete: the purchase must have its own attached copy first.";
        }
        catch (Exception ex)
        {
            _aiInboxError = UiErrorReporter.Report(ex, "Could not delete the source file");
        }
    }

    private async Task RefreshAiInbox()
    {
        _aiInboxLoading = true;
        _aiInboxError = null;
        try
        {
            var rows = await BillInbox.ListAsync();
            _aiInbox = rows.ToList();
        }
        catch (Exception ex)
        {
            _aiInboxError = UiErrorReporter.Report(ex, "Could not open the bill inbox");
        }
        finally
        {
            _aiInboxLoading = false;
        }
    }

    /// <summary>
    /// Loads the same list as RefreshAiInbox but without the loading flag, and it swallows errors.
    /// It calls StateHasChanged itself because it runs after the import paths have already updated
    /// their messages.
    /// </summary>
    private async Task RefreshAiInboxCount()
    {
        try
        {
            var rows = await BillInbox.ListAsync();
            _aiInbox = rows.ToList();
            StateHasChanged();
        }
        catch { }
    }

    private void CloseAiInbox()
    {
        _showAiInbox = false;
        _ = JS.InvokeVoidAsync("dalrovioReleaseTrap");
        _ = JS.InvokeVoidAsync("dalrovioFocus", "supplierSel");
    }

    private async Task RetryAiInbox(Guid id)
    {
        _aiInboxError = null;
        // The entry is re-queued first, then the list is reloaded so its new status shows.
        BackgroundReader.Enqueue(id);
        await RefreshAiInbox();
    }

    private async Task ReviewAiInbox(Guid id)
    {
        _aiInboxLoading = true;
        _aiInboxError = null;
        try
        {
            var result = await BillReader.OpenInboxEntryAsync(id);
            // A result with no bill shows its error and keeps the inbox open. Otherwise the inbox
            // closes before the review opens, and the yield lets the review render before focus is
            // trapped in it.
            if (result.Bill is null)
            {
                _aiInboxError = result.Error;
                return;
            }

            _showAiInbox = false;
            OpenAiResult(result);
            await Task.Yield();
            await JS.InvokeVoidAsync("dalrovioTrapFocus", ".aireview");
        }
        catch (Exception ex)
        {
            _aiInboxError = UiErrorReporter.Report(ex, "Could not open this bill");
        }
        finally
        {
            _aiInboxLoading = false;
        }
    }

    /// <summary>
    /// Any status not listed, including Unsupported, falls through to the unsupported label.
    /// </summary>
    private static string AiStatusText(PurchaseBillInboxStatus status)
        => status switch
        {
            PurchaseBillInboxStatus.Waiting => L("BI_StWaiting"),
            PurchaseBillInboxStatus.Reading => L("BI_StReading"),
            PurchaseBillInboxStatus.NeedsReview => L("BI_StNeedsReview"),
            PurchaseBillInboxStatus.Ready => L("BI_StReady"),
            PurchaseBillInboxStatus.Applied => L("BI_StApplied"),
            PurchaseBillInboxStatus.Duplicate => L("BI_StDuplicate"),
            PurchaseBillInboxStatus.Failed => L("BI_StFailed"),
            _ => L("BI_StUnsupported")
        };

    /// <summary>
    /// Groups the statuses into four CSS classes: review, done, failed, and waiting for the rest.
    /// </summary>
    private static string AiStatusClass(PurchaseBillInboxStatus status)
        => status switch
        {
            PurchaseBillInboxStatus.NeedsReview or PurchaseBillInboxStatus.Ready => "review",
            PurchaseBillInboxStatus.Applied => "done",
            PurchaseBillInboxStatus.Failed or PurchaseBillInboxStatus.Unsupported => "failed",
            _ => "waiting"
        };

    /// <summary>
    /// Sizes below 1 MiB are shown in KB with a floor of 1. For example, 300 bytes gives "1 KB" and
    /// 242000 gives "236 KB", while 1572864 gives "1.5 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
        => bytes < 1024 * 1024
            ? $"{Math.Max(1, bytes / 1024d):0} KB"
            : $"{bytes / 1024d / 1024d:0.0} MB";

    /// <summary>
    /// Builds a review from the first supplier and the first two non-service items. Fixed fallback
    /// names and values fill in whatever is missing, so the screen works on an empty database.
    /// </summary>
    private void OpenSampleReview()
    {
        var supplier = _suppliers.FirstOrDefault();
        var pharmaItems = Data.Items(null, true, 2000)
            .Where(x => !x.IsService).Take(2).ToArray();
        var raw = new ExtractedPurchaseBill
        {
            SupplierName = supplier?.Name ?? "Apex Pharma Distributors",
            SupplierGstin = supplier?.Gstin ?? "07AAAAA0000A1Z5",
            SupplierStateCode = supplier?.StateCode ?? "07",
            InvoiceNumber = "PB-2026-1086",
            InvoiceDate = DateTime.Today.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture)
        };
        var known = pharmaItems.ElementAtOrDefault(0);
        var second = pharmaItems.ElementAtOrDefault(1);

        _aiReview = new AiReview
        {
            OriginalBill = raw,
            SuggestedSupplierName = raw.SupplierName,
            SuggestedSupplierGstin = raw.SupplierGstin,
            SupplierId = supplier?.Id ?? 0,
            InvoiceNumber = raw.InvoiceNumber,
            InvoiceDate = raw.InvoiceDate,
            SourcePageCount = 2,
            ReviewPage = 1,
            ActiveEvidence = known?.ItemName ?? "Povidone iodine Solution 100ml",
            Lines = new List<AiReviewLine>
            {
                Sample(known?.ItemName ?? "Povidone iodine Solution 100ml", "39", "38.00", "1482.00",
                    "CE3471", "12/2027", "120.00", known, known is not null, false),
                Sample((second?.ItemName ?? "Cetirizine 10mg Tablets") + " pack",
                    "50", "18.00", "900.00",
                    "GC7797", "09/2027", "95.00", second, second is not null, second is not null),
                Sample("New supplier item 100ml",
                    "31", "210.00", "6510.00", "BG7883", "10/2027", "260.00", null, false, false)
            }
        };
        // The third line's evidence is moved to page 2, and the first line's expected taxable
        // value is cleared.
        _aiReview.Lines[^1].EvidencePage = 2;
        _aiReview.Lines[0].ExpectedTaxable = "";
        // The first line's GST rate is set to 18 when the item's slab IGST rate is 12, and to 12
        // otherwise. It therefore always differs from the slab's rate.
        if (known is not null && _slabs.TryGetValue(known.TaxSlabId, out var slab))
        {
            var alternate = slab.IgstRate == 12m ? "18" : "12";
            _aiReview.Lines[0].GstRate = alternate;
            _aiReview.Lines[0].OriginalGstRate = alternate;
            _aiReview.Lines[0].GstSplit = "IGST " + alternate + "%";
        }
    }

    /// <summary>
    /// Shows four fixed rows covering the NeedsReview, Imported, Reading and Failed statuses. The
    /// retention value shown is set to 30 locally and never saved through Retention.
    /// </summary>
    private void OpenSampleInbox()
    {
        var now = DateTimeOffset.Now;
        _retentionDays = 30;
        _aiInbox = new List<PurchaseBillInboxEntry>
        {
            new(Guid.NewGuid(), "apex-pharma-bill.pdf", "a.pdf", null, 242000, "a1",
                PurchaseBillInboxStatus.NeedsReview, now, now, null, null, null, null, null, null, null),
            new(Guid.NewGuid(), "supplier-invoice.pdf", "b.pdf", null, 181000, "b2",
                PurchaseBillInboxStatus.Applied, now, now, null, null, "PB-2025-1", null,
                null, Guid.NewGuid(), Guid.NewGuid()),
            new(Guid.NewGuid(), "reading-now.jpg", "c.jpg", null, 96000, "c3",
                PurchaseBillInboxStatus.Reading, now, now, null, null, null, null, null, null, null),
            new(Guid.NewGuid(), "failed-scan.pdf", "d.pdf", null, 52000, "d4",
                PurchaseBillInboxStatus.Failed, now, now, null, "Could not read this bill.", null, null, null,
                null, null)
        };
        _showAiInbox = true;
    }

    private void OpenAiResult(PurchaseBillExtractionResult result)
    {
        if (result.Bill is null)
            return;

        // Builds the review from the extracted bill and its validation, then links it to the inbox
        // entry's id and source path. It checks for duplicates, enters immersive mode and loads
        // the first source page.
        _aiReview = BuildAiReview(result.Bill, result.Validation);
        _aiReview.InboxId = result.InboxEntry.Id;
        _aiReview.SourcePath = result.InboxEntry.SourcePath;
        CheckAiDuplicate();
        Host?.RequestImmersive(true);
        LoadAiSourcePage(1);
    }

}
