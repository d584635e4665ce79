/*
 * Builds and sends a WhatsApp message for a saved business document, as the messaging settings
 * allow. SendAsync loads the document through the invoice, note and order services or a fresh
 * database context and turns it into a PreparedMessage holding the party, phone and template
 * values. It then renders the template, can write a PDF or a PNG of the bill's first page to a
 * temporary file, and queues the request. It dispatches at once only when the bridge was last known
 * to be connected. Every path returns a TransactionMessageSendResult whose state says whether the
 * message was sent, skipped, failed before queueing or kept for retry, and the temporary file is
 * deleted in a finally block.
 */
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Common;

public sealed class TransactionMessageSender
{
    private readonly WhatsAppMessagingService _messaging;
    private readonly InvoiceService _invoices;
    private readonly CreditNoteService _creditNotes;
    private readonly DebitNoteService _debitNotes;
    private readonly OrderService _orders;
    /// <summary>
    /// Voucher and order lookups each create and dispose their own context from this factory and
    /// read with AsNoTracking.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly AppSession _session;

    public TransactionMessageSender(WhatsAppMessagingService messaging, InvoiceService invoices, CreditNoteService creditNotes, DebitNoteService debitNotes, OrderService orders, IDbContextFactory<BillingDbContext> factory, AppSession session)
    {
        _messaging = messaging; _invoices = invoices; _creditNotes = creditNotes; _debitNotes = debitNotes; _orders = orders; _factory = factory; _session = session;
    }

    /// <summary>
    /// onSending runs at most once, after the phone is accepted and before rendering. The
    /// cancellation token reaches only the dispatch and connection-status calls.
    /// </summary>
    public async Task<TransactionMessageSendResult> SendAsync(WhatsAppDocumentType documentType, int documentId, Action? onSending = null, CancellationToken cancellationToken = default)
    {
        var settings = _messaging.GetSettings();
        var template = settings.Templates.FirstOrDefault(x => x.DocumentType == documentType);
        // A send mode other than automatic, a missing template for this document type, or a
        // disabled template all give Skipped with an empty message, not a failure.
        if (settings.SendMode != WhatsAppSendMode.AutoAttachConfiguredPdf || template is null || !template.Enabled) return TransactionMessageSender.Skipped();
        if (_session.CurrentCompany is not { } company) return TransactionMessageSender.Failed("Company setup is not available.");

        PreparedMessage? prepared = null;
        string? tempFile = null;
        // Set once the outbox holds the request, so the catch block reports an exception after
        // that point as kept for retry rather than failed.
        var queued = false;
        try
        {
            prepared = Prepare(documentType, documentId, company);
            if (prepared is null) return TransactionMessageSender.Failed("The saved transaction could not be found.");
            // A document with no usable phone is skipped quietly, because there is nobody to
            // message.
            if (string.IsNullOrWhiteSpace(prepared.Phone)) return TransactionMessageSender.Skipped();
            // Consent is recorded as given for this phone and party, and a failed result there is
            // reported to the user as an invalid mobile number.
            if (!_messaging.RecordConsent(prepared.Phone, true, prepared.PartyId, "Saved mobile number").Success) return TransactionMessageSender.Failed($"{prepared.Number} saved; mobile number is not valid.");
            // Errors from the caller's callback are swallowed so progress feedback can never stop
            // the send.
            try { onSending?.Invoke(); } catch { }
            var rendered = WhatsAppMessagingService.RenderTemplate(template.Body, prepared.Values);
            if (!rendered.Success) return TransactionMessageSender.Failed($"{prepared.Number} saved; message wording needs correction.");
            if (template.AttachmentMode is WhatsAppAttachmentMode.Pdf or WhatsAppAttachmentMode.Image)
            {
                var folder = Path.GetTempPath();
                var image = template.AttachmentMode == WhatsAppAttachmentMode.Image;
                // The name joins a fixed prefix, the document number with unsafe characters
                // replaced, and a 32-digit GUID. For example, on Windows "INV/12" becomes
                // "INV-12", and two sends of the same number never share a file.
                tempFile = Path.Combine(folder, $"Dalrovio_{SafeFileName(prepared.Number)}_{Guid.NewGuid():N}{(image ? ".png" : ".pdf")}");
                if (image && !GenerateImage(documentType, documentId, company, tempFile)) return TransactionMessageSender.Failed($"{prepared.Number} saved; bill image could not be prepared.");
                if (!image && !GeneratePdf(documentType, documentId, company, tempFile)) return TransactionMessageSender.Failed($"{prepared.Number} saved; PDF could not be prepared.");
            }
            // The request id depends only on document type and id, so saving the same document
            // again always produces the same id.
            var queuedResult = _messaging.Queue(new WhatsAppQueueRequest(StableRequestId(documentType, documentId), documentType, documentId, prepared.Number, prepared.PartyId, prepared.Phone, rendered.Value, template.AttachmentMode, tempFile));
            if (!queuedResult.Success) return TransactionMessageSender.FailedBeforeQueue($"{prepared.Number} saved; message was not queued.");
            // The queue may already report the message as Sent, and then no dispatch is attempted.
            queued = true; if (queuedResult.Value.Status == WhatsAppOutboxStatus.Sent) return TransactionMessageSender.Sent(prepared.Number);
            if (queuedResult.Value.Status == WhatsAppOutboxStatus.SkippedNoConsent) return TransactionMessageSender.QueuedForRetry($"{prepared.Number} saved; message was not sent.");
            // This reads the cached status without a network call. A null status counts as
            // disconnected and leaves the message queued.
            var bridgeStatus = _messaging.LastKnownConnectionStatus;
            if (bridgeStatus is null || bridgeStatus.State != WhatsAppConnectionState.Connected)
            {
                return TransactionMessageSender.QueuedForRetry($"{prepared.Number} saved; WhatsApp is disconnected. Message kept for retry.");
            }
            var dispatched = await _messaging.DispatchAsync(queuedResult.Value.Id, cancellationToken);
            if (dispatched.Success) return TransactionMessageSender.Sent(prepared.Number);
            WhatsAppBridgeStatus? connection = null;
            // After a failed dispatch, a fresh status check only chooses the wording. If the check
            // throws, connection stays null and the disconnected wording is used.
            try { connection = await _messaging.ConnectionStatusAsync(cancellationToken); } catch { }
            return connection?.State == WhatsAppConnectionState.Connected
                ? TransactionMessageSender.QueuedForRetry($"{prepared.Number} saved; message kept in History for retry.")
                : TransactionMessageSender.QueuedForRetry($"{prepared.Number} saved; WhatsApp is disconnected. Message kept for retry.");
        }
        catch (Exception)
        {
            // prepared can still be null here if Prepare itself threw, hence the generic fallback
            // word.
            var message = $"{prepared?.Number ?? "Transaction"} saved; message was not sent.";
            return queued ? TransactionMessageSender.QueuedForRetry(message) : TransactionMessageSender.FailedBeforeQueue(message);
        }
        finally
        {
            // The file is removed on every exit, including after queueing for retry, and delete
            // errors are ignored.
            if (!string.IsNullOrWhiteSpace(tempFile)) { try { File.Delete(tempFile); } catch { } }
        }
    }

    private sealed record PreparedMessage(string Number, int? PartyId, string PartyName, string? Phone, WhatsAppTemplateValues Values);
    /// <summary>
    /// Invoices get their balance as total minus paid, floored at zero: a total of 1000 with 1200
    /// paid gives 0. Notes and vouchers count the whole total as paid with zero balance. A sale
    /// prefers the invoice's customer phone over the party phone. An unhandled type gives null,
    /// which SendAsync reports as not found.
    /// </summary>
    private PreparedMessage? Prepare(WhatsAppDocumentType type, int id, Company company) => type switch
    {
        WhatsAppDocumentType.SalesInvoice => _invoices.GetSalesInvoice(id) is { } x ? Build(x.InvoiceNumber, x.PartyId, x.Party?.Name, x.CustomerPhone ?? x.Party?.Phone, "Sales invoice", x.InvoiceDate, x.GrandTotal, x.PaidNowAmount, Math.Max(0, x.GrandTotal - x.PaidNowAmount), company) : null,
        WhatsAppDocumentType.PurchaseInvoice => _invoices.GetPurchaseInvoice(id) is { } x ? Build(x.InvoiceNumber, x.PartyId, x.Party?.Name, x.Party?.Phone, "Purchase invoice", x.InvoiceDate, x.GrandTotal, x.PaidNowAmount, Math.Max(0, x.GrandTotal - x.PaidNowAmount), company) : null,
        WhatsAppDocumentType.SalesReturn => _creditNotes.Get(id) is { } x ? Build(x.NoteNumber, x.PartyId, x.Party?.Name, x.Party?.Phone, "Sales return", x.NoteDate, x.GrandTotal, x.GrandTotal, 0, company) : null,
        WhatsAppDocumentType.PurchaseReturn => _debitNotes.Get(id) is { } x ? Build(x.NoteNumber, x.PartyId, x.Party?.Name, x.Party?.Phone, "Purchase return", x.NoteDate, x.GrandTotal, x.GrandTotal, 0, company) : null,
        WhatsAppDocumentType.Receipt => ReceiptPreview(id, company),
        WhatsAppDocumentType.Payment => PaymentPreview(id, company),
        WhatsAppDocumentType.Quotation => OrderPreview(id, WhatsAppDocumentType.Quotation, company),
        WhatsAppDocumentType.SalesOrder => OrderPreview(id, WhatsAppDocumentType.SalesOrder, company),
        WhatsAppDocumentType.DeliveryChallan => OrderPreview(id, WhatsAppDocumentType.DeliveryChallan, company),
        _ => null
    };

    private PreparedMessage? ReceiptPreview(int id, Company company)
    {
        using var db = _factory.CreateDbContext();
        var x = db.ReceiptVouchers.AsNoTracking().Include(v => v.Party).SingleOrDefault(v => v.Id == id); if (x is null) return null;
        return Build(x.VoucherNumber, x.PartyId, x.Party?.Name, x.Party?.Phone, "Money received", x.VoucherDate, x.Amount, x.Amount, 0, company);
    }
    private PreparedMessage? PaymentPreview(int id, Company company)
    {
        using var db = _factory.CreateDbContext();
        var x = db.PaymentVouchers.AsNoTracking().Include(v => v.Party).SingleOrDefault(v => v.Id == id); if (x is null) return null;
        return Build(x.VoucherNumber, x.PartyId, x.Party?.Name, x.Party?.Phone, "Payment", x.VoucherDate, x.Amount, x.Amount, 0, company);
    }
    private PreparedMessage? OrderPreview(int id, WhatsAppDocumentType expected, Company company)
    {
        using var db = _factory.CreateDbContext();
        var x = db.SalesOrders.AsNoTracking().Include(o => o.Party).Include(o => o.Items).SingleOrDefault(o => o.Id == id); if (x is null) return null;
        // Display quantity and rate are used when positive, otherwise the stored ones. A line with
        // display quantity 0, quantity 2, display rate 50 and rate 45 adds 2 × 50 = 100.
        var value = x.Items.Sum(l => (l.DisplayQuantity > 0 ? l.DisplayQuantity : l.Quantity) * (l.DisplayRate > 0 ? l.DisplayRate : l.Rate));
        // Nothing counts as paid. The balance equals the value only when a sales order was
        // requested and is 0 for quotations. The type word comes from the stored order kind, not
        // from the requested type.
        return Build(x.OrderNumber, x.PartyId, x.Party?.Name, x.Party?.Phone, DocumentWord(x.Kind), x.OrderDate, value, 0, expected == WhatsAppDocumentType.SalesOrder ? value : 0, company);
    }
    private static string DocumentWord(SalesOrderKind kind) => kind switch { SalesOrderKind.Quotation => "Quotation", SalesOrderKind.DeliveryChallan => "Delivery challan", _ => "Sales order" };
    /// <summary>
    /// For types loaded through the services, success means the generator returned a non-empty
    /// result. For the vouchers and the sales order, success means the generation call finished.
    /// Any other type returns false.
    /// </summary>
    private bool GeneratePdf(WhatsAppDocumentType type, int id, Company company, string path)
    {
        switch (type)
        {
            case WhatsAppDocumentType.SalesInvoice:
                var sale = _invoices.GetSalesInvoice(id); return sale is not null && InvoicePdf.Generate(sale, company, path).Length > 0;
            case WhatsAppDocumentType.PurchaseInvoice:
                var purchase = _invoices.GetPurchaseInvoice(id); return purchase is not null && InvoicePdf.GeneratePurchase(purchase, company, path).Length > 0;
            case WhatsAppDocumentType.SalesReturn:
                var credit = _creditNotes.Get(id); return credit is not null && InvoicePdf.GenerateCreditNote(credit, company, path).Length > 0;
            case WhatsAppDocumentType.Quotation:
            case WhatsAppDocumentType.DeliveryChallan:
                var order = _orders.Get(id); return order is not null && InvoicePdf.GenerateSalesOrder(order, company, path).Length > 0;
            case WhatsAppDocumentType.PurchaseReturn:
                var debit = _debitNotes.Get(id); return debit is not null && InvoicePdf.GenerateDebitNote(debit, company, path).Length > 0;
            case WhatsAppDocumentType.Receipt:
                using (var db = _factory.CreateDbContext()) { var v = db.ReceiptVouchers.AsNoTracking().Include(x => x.Party).SingleOrDefault(x => x.Id == id); if (v is null) return false; InvoicePdf.GenerateVoucher("RECEIPT · रसीद", company, v.VoucherNumber, v.VoucherDate, v.Party?.Name ?? string.Empty, v.Amount, v.PaymentMode.ToString(), v.RefNumber, v.Narration, path); return true; }
            case WhatsAppDocumentType.Payment:
                using (var db = _factory.CreateDbContext()) { var v = db.PaymentVouchers.AsNoTracking().Include(x => x.Party).SingleOrDefault(x => x.Id == id); if (v is null) return false; InvoicePdf.GenerateVoucher("PAYMENT VOUCHER · भुगतान", company, v.VoucherNumber, v.VoucherDate, v.Party?.Name ?? string.Empty, v.Amount, v.PaymentMode.ToString(), v.RefNumber, v.Narration, path); return true; }
            case WhatsAppDocumentType.SalesOrder:
                // Items are loaded with their item and tax slab, which the order PDF is given
                // here.
                using (var db = _factory.CreateDbContext()) { var o = db.SalesOrders.AsNoTracking().Include(x => x.Party).Include(x => x.Items).ThenInclude(i => i.Item).ThenInclude(i => i.TaxSlab).SingleOrDefault(x => x.Id == id); if (o is null) return false; InvoicePdf.GenerateSalesOrder(o, company, path); return true; }
        }
        return false;
    }
    /// <summary>
    /// Writes the first page of the same document's preview (PNG, 144 DPI). Receipts and payments
    /// have no preview, so they return false like any other type.
    /// </summary>
    private bool GenerateImage(WhatsAppDocumentType type, int id, Company company, string path)
    {
        var pages = type switch
        {
            WhatsAppDocumentType.SalesInvoice => _invoices.GetSalesInvoice(id) is { } sale ? InvoicePdf.RenderSalesPreview(sale, company) : null,
            WhatsAppDocumentType.PurchaseInvoice => _invoices.GetPurchaseInvoice(id) is { } purchase ? InvoicePdf.RenderPurchasePreview(purchase, company) : null,
            WhatsAppDocumentType.SalesReturn => _creditNotes.Get(id) is { } credit ? InvoicePdf.RenderCreditNotePreview(credit, company) : null,
            WhatsAppDocumentType.PurchaseReturn => _debitNotes.Get(id) is { } debit ? InvoicePdf.RenderDebitNotePreview(debit, company) : null,
            WhatsAppDocumentType.Quotation or WhatsAppDocumentType.SalesOrder or WhatsAppDocumentType.DeliveryChallan => _orders.Get(id) is { } order ? InvoicePdf.RenderSalesOrderPreview(order, company) : null,
            _ => null
        };
        if (pages is not { Count: > 0 }) return false;
        File.WriteAllBytes(path, pages[0]); return true;
    }
    /// <summary>
    /// A missing party name becomes an empty string in both the record and the template values,
    /// while the phone keeps its null.
    /// </summary>
    private static PreparedMessage Build(string number, int? partyId, string? partyName, string? phone, string type, DateTime date, decimal total, decimal paid, decimal balance, Company company) => new(number, partyId, partyName ?? string.Empty, phone, new WhatsAppTemplateValues(company.Name, partyName ?? string.Empty, type, number, date, total, paid, balance));
    private static TransactionMessageSendResult Sent(string number) => new(TransactionMessageDeliveryState.Sent, $"{number} sent on WhatsApp · संदेश भेजा");
    private static TransactionMessageSendResult Skipped() => new(TransactionMessageDeliveryState.Skipped, string.Empty);
    /// <summary>
    /// Failed and FailedBeforeQueue produce identical results.
    /// </summary>
    private static TransactionMessageSendResult Failed(string message) => TransactionMessageSender.FailedBeforeQueue(message);
    /// <summary>
    /// Both non-success results append the same fixed suffix to the caller's message.
    /// </summary>
    private static TransactionMessageSendResult FailedBeforeQueue(string message) => new(TransactionMessageDeliveryState.FailedBeforeQueue, $"{message} · संदेश अभी नहीं गया");
    private static TransactionMessageSendResult QueuedForRetry(string message) => new(TransactionMessageDeliveryState.QueuedForRetry, $"{message} · संदेश अभी नहीं गया");
    private static Guid StableRequestId(WhatsAppDocumentType type, int id)
    {
        // The SHA-256 hash of a fixed prefix, the numeric document type and the id is cut to its
        // first 16 bytes, so equal inputs always give an equal GUID.
        var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"DalrovioBilling:{(int)type}:{id}"));
        return new Guid(bytes.AsSpan(0, 16));
    }
    private static string SafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character invalid in a file name is replaced with '-', and the rest are kept in
        // order.
        return new([.. value.Select(c => invalid.Contains(c) ? '-' : c)]);
    }
}
