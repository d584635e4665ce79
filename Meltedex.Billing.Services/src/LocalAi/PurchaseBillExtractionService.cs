/*
 * Reads queued inbox entries one at a time and reports each result. Ids go into an unbounded
 * single-reader channel, and one background task passes each id to the extraction service. It then
 * raises an event with the file name, whether a bill came out, and any error. A concurrent id set
 * and a pending counter stop a row from being queued twice while it waits or runs; both are
 * cleared once its read ends, whether it succeeded or failed. The evidence checker turns a bill
 * into JSON, marks each bill-level and line citation whose folded quote appears on its cited PDF
 * page, and reads the bill back.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services.LocalAi;

/// <summary>
/// Reads queued inbox entries one at a time on a background worker and raises
/// <see cref="BillRead"/> for each finished entry.
/// </summary>
public sealed class PurchaseBillBackgroundReader : IAsyncDisposable
{
    private readonly PurchaseBillExtractionService _extractor;
    /// <summary>
    /// Holds the loop started by the constructor, so DisposeAsync can wait for the rows still
    /// queued to finish.
    /// </summary>
    private readonly Task _worker;

    // What is waiting to be read.
    private readonly Channel<Guid> _queue = Channel.CreateUnbounded<Guid>(
        new UnboundedChannelOptions { SingleReader = true });

    // The same row can be queued again while it is already waiting or running — two
    // readings of it at once would race on what lands in the detail.
    private readonly ConcurrentDictionary<Guid, byte> _inFlight = new();
    /// <summary>
    /// Counts rows from Enqueue until their read ends. It is changed only through Interlocked and
    /// read through Volatile, because Enqueue callers and the worker touch it from different
    /// threads.
    /// </summary>
    private int _pending;

    public PurchaseBillBackgroundReader(PurchaseBillExtractionService extractor)
    {
        _extractor = extractor;
        // The loop runs until DisposeAsync completes the channel. Task.Run keeps it off the
        // caller's thread, so the constructor returns at once.
        _worker = Task.Run(WorkerLoopAsync);
    }

    /// <summary>How many rows are waiting or being read.</summary>
    public int Pending => Volatile.Read(ref _pending);

    // Raised on the worker thread; a subscriber dispatches to its own thread.
    public event Action<PurchaseBillReadEvent>? BillRead;

    public void Enqueue(Guid inboxId)
    {
        // TryAdd fails while the id is waiting or being read, so a second Enqueue of it is dropped
        // rather than queued behind it. After the worker removes the id, the same id can be queued
        // again.
        if (!_inFlight.TryAdd(inboxId, 0))
        {
            return;
        }

        // The count goes up before the write. If it went up after, the worker could read the id
        // and decrement first, and Pending would briefly drop below zero.
        Interlocked.Increment(ref _pending);
        if (!_queue.Writer.TryWrite(inboxId))
        {
            // The channel is unbounded and only completes on dispose, so this only happens
            // while the reader is being torn down — and a row left marked pending with
            // nothing behind it would be waited on forever.
            _inFlight.TryRemove(inboxId, out _);
            Interlocked.Decrement(ref _pending);
        }
    }

    private async Task WorkerLoopAsync()
    {
        // ReadAllAsync ends only after the writer is completed and the channel is drained. Rows
        // queued before disposal are therefore still read.
        await foreach (var id in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            PurchaseBillReadEvent ev;
            try
            {
                var result = await _extractor.RetryInboxEntryAsync(id).ConfigureAwait(false);
                ev = new PurchaseBillReadEvent(id, result.InboxEntry.SourceFileName,
                    result.Bill != null, result.Error);
            }
            catch (Exception ex)
            {
                // A row this cannot even open still has to finish, or the inbox waits on it
                // forever.
                ev = new PurchaseBillReadEvent(id, "", false, ex.Message);
            }
            finally
            {
                // These run before the event is raised. A subscriber that enqueues the same id
                // again from BillRead is then accepted, and Pending no longer counts this row.
                _inFlight.TryRemove(id, out _);
                Interlocked.Decrement(ref _pending);
            }

            try
            {
                BillRead?.Invoke(ev);
            }
            catch
            {
                // One subscriber failing must not stop the rows behind it being read.
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // After this, Enqueue's TryWrite fails. The worker drains what is left and exits. A second
        // call returns false and does nothing.
        _queue.Writer.TryComplete();
        try { await _worker.ConfigureAwait(false); } catch { }
    }
}

/// <summary>
/// Checks that each citation's quote really appears on the page it cites.
/// </summary>
/// <remarks>
/// For a PDF, the page text has to contain the quote. An image has no text layer, so its
/// citations are never marked verified.
/// </remarks>
internal static class PurchaseBillEvidenceVerifier
{
    /// <summary>
    /// Returns a new bill with every citation's flag recomputed, overwriting whatever it held. For
    /// a non-PDF the page map stays empty, so every lookup fails and each flag comes out false.
    /// Keys are PdfPig page numbers, which start at 1.
    /// </summary>
    internal static ExtractedPurchaseBill Check(
        ExtractedPurchaseBill bill, byte[] source, bool isPdf)
    {
        var text = new Dictionary<int, string>();
        if (isPdf)
        {
            using var document = UglyToad.PdfPig.PdfDocument.Open(source);
            foreach (var page in document.GetPages())
            {
                // Normalised the same way the quote is — whitespace folded — so a quote
                // spanning a wrapped line verifies instead of failing on its spacing.
                text[page.Number] = Normalize(
                    UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(page));
            }
        }

        // The JSON round trip lets Verify set the flag by property name on bill and line evidence
        // without rebuilding the immutable objects. It relies on SerializeBill writing "evidence",
        // "lines", "page", "exactText" and "sourceTextVerified".
        var node = JsonNode.Parse(PurchaseBillExtractionService.SerializeBill(bill))!;
        Verify(node, text);
        if (node["lines"] is JsonArray lines)
        {
            foreach (var line in lines)
            {
                Verify(line, text);
            }
        }

        return PurchaseBillExtractionService.DeserializeBill(node.ToJsonString())!;
    }

    /// <summary>
    /// Collapses every whitespace run, newlines included, to one space and trims the ends. For
    /// example, "Total\n   Rs 1,150 " becomes "Total Rs 1,150".
    /// </summary>
    private static string Normalize(string value) =>
        System.Text.RegularExpressions.Regex.Replace(value, @"\s+", " ").Trim();

    private static void Verify(JsonNode? owner, Dictionary<int, string> text)
    {
        if (owner?["evidence"] is not JsonArray evidence)
        {
            return;
        }

        foreach (var item in evidence.OfType<JsonObject>())
        {
            // A missing page becomes 0, which no page number matches, so that citation never
            // verifies.
            var page = item["page"]?.GetValue<int>() ?? 0;
            var quote = Normalize(item["exactText"]?.GetValue<string>() ?? "");
            // An empty quote never verifies. The match is ordinal, so case and punctuation must
            // agree exactly after folding. A quote that appears only on some other page still
            // fails.
            item["sourceTextVerified"] = quote.Length > 0
                && text.TryGetValue(page, out var original)
                && original.Contains(quote, StringComparison.Ordinal);
        }
    }
}

/// <summary>
/// What was read off one line of a purchase bill.
/// </summary>
/// <remarks>
/// Every line <i>may</i> carry its page and quote as evidence; an absent citation means the
/// value is uncited.
///
/// <para>Number-shaped values are kept as strings and parsed later, since the reader may
/// return a quantity as 115, 115.00 or "115".</para>
/// </remarks>
public sealed class ExtractedPurchaseLine
{
    public string? Serial { get; init; }
    /// <summary>
    /// <c>true</c> to take the row, <c>false</c> to leave it out, <c>null</c> when nothing
    /// was said.
    /// </summary>
    public bool? Included { get; init; }
    public string? Description { get; init; }
    public string? SupplierItemCode { get; init; }
    public string? HsnSac { get; init; }
    public string? Quantity { get; init; }
    public string? FreeQuantity { get; init; }
    /// <summary>
    /// The quantity in packs, as printed — e.g. "2 PKT@10 Pcs" is two packets of ten.
    /// </summary>
    public string? PackQuantity { get; init; }
    public string? PackUnit { get; init; }
    public string? LooseUnit { get; init; }
    public string? UnitsPerPack { get; init; }
    public string? Rate { get; init; }
    public string? DiscountPercent { get; init; }
    public string? DiscountAmount { get; init; }
    public string? TaxableValue { get; init; }
    public string? CgstRate { get; init; }
    public string? CgstAmount { get; init; }
    public string? SgstRate { get; init; }
    public string? SgstAmount { get; init; }
    public string? IgstRate { get; init; }
    public string? IgstAmount { get; init; }
    public string? CessAmount { get; init; }
    public string? LineTotal { get; init; }
    public string? BatchNumber { get; init; }
    public string? ManufacturingDate { get; init; }
    public string? ExpiryDate { get; init; }
    /// <summary>
    /// The price printed on the pack.
    /// </summary>
    public string? Mrp { get; init; }
    /// <summary>
    /// Defaults to an empty list when none is set, so code can loop over a line's citations without
    /// a null check.
    /// </summary>
    public IReadOnlyList<ExtractionEvidence> Evidence { get; init; } = [];
}

/// <summary>
/// Whole-bill values, kept as strings like the line values. Lines holds the item rows, and Evidence
/// holds the bill-level citations; the checker marks both.
/// </summary>
public sealed class ExtractedPurchaseBill
{
    public string? SupplierName { get; init; }
    public string? SupplierGstin { get; init; }
    public string? SupplierPan { get; init; }
    public string? SupplierAddress { get; init; }
    public string? SupplierCity { get; init; }
    public string? SupplierPincode { get; init; }
    public string? SupplierContactPerson { get; init; }
    public string? SupplierPhone { get; init; }
    public string? SupplierEmail { get; init; }
    public string? SupplierStateCode { get; init; }
    public string? InvoiceNumber { get; init; }
    public string? InvoiceDate { get; init; }
    public string? DueDate { get; init; }
    public string? PlaceOfSupplyStateCode { get; init; }
    public string? Currency { get; init; }
    /// <summary>
    /// Held as a string rather than a bool, so whatever the reader returned is kept as-is for later
    /// parsing.
    /// </summary>
    public string? IsReverseCharge { get; init; }
    public string? TaxableValue { get; init; }
    public string? InvoiceDiscount { get; init; }
    public string? OtherCharges { get; init; }
    public string? CgstRate { get; init; }
    public string? CgstAmount { get; init; }
    public string? SgstRate { get; init; }
    public string? SgstAmount { get; init; }
    public string? IgstRate { get; init; }
    public string? IgstAmount { get; init; }
    public string? CessAmount { get; init; }
    public string? RoundOff { get; init; }
    public string? GrandTotal { get; init; }
    public string? Irn { get; init; }
    public string? EwayBillNumber { get; init; }
    /// <summary>The source may hold more than one invoice.</summary>
    public bool MultipleInvoicesSuspected { get; init; }
    /// <summary>
    /// The item count printed on the bill.
    /// </summary>
    public string? PrintedItemCount { get; init; }
    /// <summary>What was read off each page and what read it.</summary>
    public IReadOnlyList<ExtractionPageStatus> Pages { get; init; } = [];
    public IReadOnlyList<ExtractedPurchaseLine> Lines { get; init; } = [];
    public IReadOnlyList<ExtractionEvidence> Evidence { get; init; } = [];
}

/// <summary>
/// Page is looked up against PdfPig page numbers, and ExactText is compared after whitespace
/// folding. SourceTextVerified defaults to false until the checker sets it.
/// </summary>
public sealed record ExtractionEvidence(int Page, string ExactText)
{
    /// <summary>Computed later by checking the citation against the source text.</summary>
    public bool SourceTextVerified { get; init; }
}

/// <summary>
/// Whether a page was read, and by what.
/// </summary>
public sealed record ExtractionPageStatus(int Page, string Kind, int LinesRead, string ReadBy)
{
    /// <summary>An image page nothing read.</summary>
    public bool NeedsReading => Kind == "image" && ReadBy == "none";
}

/// <summary>
/// A positional record, so two contexts holding the same four values compare equal.
/// </summary>
public sealed record PurchaseExtractionValidationContext(
    string CompanyStateCode,
    DateTime FinancialYearStart,
    DateTime FinancialYearEnd,
    BusinessType BusinessType);

/// <summary>
/// LineNumber and Detail default to null, so a bill-level issue needs only a code, a severity and a
/// field. A line issue also sets LineNumber.
/// </summary>
public sealed record ExtractionValidationIssue(
    string Code,
    ExtractionIssueSeverity Severity,
    string Field,
    int? LineNumber = null,
    string? Detail = null);
