using Bunit;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI;
using Meltedex.Billing.UI.Blazor;
using Microsoft.Extensions.DependencyInjection;

namespace Meltedex.Billing.Tests;

/// <summary>
/// The message history as WhatsAppOutboxBlazorForm hosts it, over messages queued in the firm's
/// books; the firm's container has no WhatsApp connector running.
/// </summary>
[Collection("LicenseRuntime")]
public class MessagingScreenTests
{
    private static IRenderedComponent<WhatsAppOutbox> OpenHistory(TestBooks books, BunitContext ui, WhatsAppDocumentType type)
    {
        var sale = ShellTests.SaveCashSale(books, 100m);
        var messaging = books.Get<WhatsAppMessagingService>();
        Assert.True(messaging.RecordConsent("9876543210", true).Success);
        Assert.True(messaging.Queue(new WhatsAppQueueRequest(Guid.NewGuid(), type, sale.Id, "DOC-1", null, "9876543210", "Hello")).Success);
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        ui.Services.AddFallbackServiceProvider(books.Services);
        return ui.Render<WhatsAppOutbox>(p => p.Add(x => x.Host, new BlazorHostBridge()));
    }

    [Fact]
    public void Send_now_on_a_waiting_message_marks_it_not_sent_and_says_why()
    {
        using var books = new TestBooks();
        using var ui = new BunitContext();
        var page = OpenHistory(books, ui, WhatsAppDocumentType.SalesInvoice);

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

        Assert.Equal("DOC-1Money paid · पैसा गया", page.Find("tbody td:nth-child(3)").TextContent);
    }
}
