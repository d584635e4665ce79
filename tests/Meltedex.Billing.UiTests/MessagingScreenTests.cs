/*
 * Renders the WhatsApp message history and settings components over the firm's books, with no
 * WhatsApp connector running. The tests check what a queued message shows, what Send now reports,
 * and how the sales bill's attach option affects messages queued afterwards. OpenHistory seeds one
 * message by saving a cash sale, recording consent for a number and queuing a request for that
 * sale. It then renders the history.
 */
using Bunit;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Microsoft.Extensions.DependencyInjection;

namespace Meltedex.Billing.Tests;

/// <summary>
/// The message history as WhatsAppOutboxBlazorForm hosts it, over messages queued in the firm's
/// books; the firm's container has no WhatsApp connector running.
/// </summary>
[Collection("LicenseRuntime")]
public class MessagingScreenTests
{
    /// <summary>
    /// Builds the outbox on the caller's bUnit context: it seeds one queued message, loosens JS
    /// interop and falls back to the firm's services before rendering.
    /// </summary>
    private static IRenderedComponent<WhatsAppOutbox> OpenHistory(TestBooks books, BunitContext ui, WhatsAppDocumentType type)
    {
        var sale = ShellTests.SaveCashSale(books, 100m);
        var messaging = books.Get<WhatsAppMessagingService>();
        // Consent for the number is recorded before the message is queued to it.
        Assert.True(messaging.RecordConsent("9876543210", true).Success);
        Assert.True(messaging.Queue(new WhatsAppQueueRequest(Guid.NewGuid(), type, sale.Id, "DOC-1", null, "9876543210", "Hello")).Success);
        // Loose mode lets the component's JS calls return defaults instead of failing for want of
        // a setup.
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        // Any service that bUnit does not hold itself is resolved from the firm's container.
        ui.Services.AddFallbackServiceProvider(books.Services);
        return ui.Render<WhatsAppOutbox>(p => p.Add(x => x.Host, new BlazorHostBridge()));
    }

    [Fact]
    public void Send_now_on_a_waiting_message_marks_it_not_sent_and_says_why()
    {
        using var books = new TestBooks();
        using var ui = new BunitContext();
        var page = OpenHistory(books, ui, WhatsAppDocumentType.SalesInvoice);

        // With no connector running, Send now cannot deliver, so the row turns to Not sent and the
        // notice gives the reason.
        page.FindAll("tbody button").Single(b => b.TextContent.StartsWith("Send now")).Click();

        Assert.Equal("Not sent · नहीं भेजा", page.Find(".wa-row-status").TextContent);
        Assert.Equal("The local WhatsApp connector is not running.", page.Find(".wa-notice.bad").TextContent);
    }

    [Fact]
    public void A_money_paid_message_is_named_in_words_in_the_history()
    {
        using var books = new TestBooks();
        using var ui = new BunitContext();
        var page = OpenHistory(books, ui, WhatsAppDocumentType.Payment);

        // The cell's text joins the document number and the type label with no separator, hence
        // "DOC-1" runs into the words.
        Assert.Equal("DOC-1Money paid · पैसा गया", page.Find("tbody td:nth-child(3)").TextContent);
    }

    [Fact]
    public async Task A_sales_bill_sent_with_its_image_shows_its_box_ticked_and_unticking_it_sends_the_next_bill_as_message_only()
    {
        using var books = new TestBooks();
        using var ui = ShellTests.Ui(books);
        var page = ui.Render<WhatsAppSettings>(p => p.Add(x => x.Host, new BlazorHostBridge()));
        // The checkbox is found again on every call because a re-render can replace the element.
        AngleSharp.Dom.IElement SalesBox() => page.FindAll(".tm-row").Single(r => r.TextContent.Contains("Sales bill")).QuerySelector("[title='Attach PDF'] input")!;
        var messaging = books.Get<WhatsAppMessagingService>();
        WhatsAppAttachmentMode SavedMode() => messaging.GetSettings().Templates.Single(t => t.DocumentType == WhatsAppDocumentType.SalesInvoice).AttachmentMode;

        Assert.True(SalesBox().HasAttribute("checked"));
        Assert.Contains("Bill attached", page.Find(".preview-file").TextContent);

        page.Find(".tm-switch input").Change(true);
        SalesBox().Change(false);
        // The bottom button saves the settings, and the saved template's AttachmentMode is read
        // straight from the service.
        page.Find(".transaction-bottom button").Click();
        Assert.Equal(WhatsAppAttachmentMode.None, SavedMode());
        Assert.Equal("Message only · केवल संदेश", page.Find(".tm-message-only").TextContent);

        // The walk-in customer is given a phone so that the cash sale has a number to queue a
        // message to.
        using (var db = books.Db())
        {
            db.Parties.Single(p => p.Name == Meltedex.Billing.Data.DbSeeder.WalkInCustomerName).Phone = "9876543210";
            db.SaveChanges();
        }
        var sale = ShellTests.SaveCashSale(books, 100m);
        // The sender is built from the books' services. The message it queues carries no
        // attachment mode and no path.
        await ActivatorUtilities.CreateInstance<TransactionMessageSender>(books.Services).SendAsync(WhatsAppDocumentType.SalesInvoice, sale.Id);
        using (var db = books.Db())
        {
            var queued = db.WhatsAppOutboxMessages.Single(m => m.DocumentId == sale.Id);
            Assert.Equal((WhatsAppAttachmentMode.None, (string?)null), (queued.AttachmentMode, queued.AttachmentPath));
        }

        // Ticking the box again and saving restores PDF attachment.
        SalesBox().Change(true);
        page.Find(".transaction-bottom button").Click();
        Assert.Equal(WhatsAppAttachmentMode.Pdf, SavedMode());
    }
}
