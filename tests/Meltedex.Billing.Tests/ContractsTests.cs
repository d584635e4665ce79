using System.Text.Json;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Contracts.Json;

namespace Meltedex.Billing.Tests;

public class ContractsTests
{
    private static DecimalText D(string value) => DecimalText.Parse(value);

    [Fact]
    public void A_sales_invoice_command_goes_to_its_wire_form_and_comes_back_equal()
    {
        var line = new SalesInvoiceLineV1(1, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "B-7",
            new DateOnly(2026, 3, 31), "3004", D("2"), D("112.50"), 1, D("0"), D("0"), D("5"),
            D("2"), "Strip", D("112.5"), D("130"), D("1"), D("220"), D("6"), D("6"), D("0"), D("0"),
            D("13.2"), D("13.2"), D("0"), D("0"), D("0"), D("246.4"));
        var command = new SalesInvoiceCommandV1(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(),
            Guid.NewGuid(), "INV-0042", new DateOnly(2025, 11, 5), Guid.NewGuid(), Guid.NewGuid(), "27",
            1, 0, 0, "counter sale", "+919800000000", null, null, false, null, 1, D("5"), D("220"),
            D("13.2"), D("13.2"), D("0"), D("0"), D("-0.4"), D("246"), D("246"), D("0"), D("0"),
            D("0"), [line],
            [new SalesInvoicePaymentV1(1, D("200")), new SalesInvoicePaymentV1(2, D("46"), Guid.NewGuid())],
            FirmGstinSnapshot: "27ABCDE1234F1Z5");

        var json = JsonSerializer.Serialize(command, SyncJson.Options);
        var back = JsonSerializer.Deserialize<SalesInvoiceCommandV1>(json, SyncJson.Options)!;

        // Amounts travel as exact text, dates as calendar dates.
        Assert.Contains("\"rate\":\"112.5\"", json);
        Assert.Contains("\"roundOff\":\"-0.4\"", json);
        Assert.Contains("\"invoiceDate\":\"2025-11-05\"", json);
        Assert.Equal(command.Lines, back.Lines);
        Assert.Equal(command.Payments, back.Payments);
        Assert.Equal(command, back with { Lines = command.Lines, Payments = command.Payments });
    }

    [Fact]
    public void A_settlement_voucher_command_goes_to_its_short_keyed_wire_form_and_comes_back_equal()
    {
        var invoice = Guid.NewGuid();
        var command = new SettlementVoucherCommandV1(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(),
            Guid.NewGuid(), 4, "RV-0007", new DateOnly(2025, 12, 1), Guid.NewGuid(), Guid.NewGuid(), null,
            D("1250.50"), 1, "UTR1", "part payment",
            [new SettlementPaymentPartV1(Guid.NewGuid(), 1, D("1000")), new SettlementPaymentPartV1(Guid.NewGuid(), 3, D("250.5"))],
            [new SettlementAllocationV1(invoice, D("1250.5"))]);

        var json = JsonSerializer.Serialize(command, SyncJson.Options);
        var back = JsonSerializer.Deserialize<SettlementVoucherCommandV1>(json, SyncJson.Options)!;

        Assert.Contains("\"vn\":\"RV-0007\"", json);
        Assert.Contains("\"a\":\"1250.5\"", json);
        Assert.Contains("\"p\":null", json);
        Assert.Equal(command.PaymentParts, back.PaymentParts);
        Assert.Equal(command.Allocations, back.Allocations);
        Assert.Equal(command, back with { PaymentParts = command.PaymentParts, Allocations = command.Allocations });
    }

    [Fact]
    public void The_wire_refuses_amounts_that_are_not_plain_decimal_text_and_dates_that_are_not_plain_dates()
    {
        const string part = "{{\"l\":\"8c1f5d2e-0000-0000-0000-000000000001\",\"m\":1,\"a\":{0}}}";
        // A JSON number would be read through floating point somewhere along the way.
        Assert.Throws<JsonException>(() =>
            JsonSerializer.Deserialize<SettlementPaymentPartV1>(string.Format(part, "12.5"), SyncJson.Options));
        Assert.Throws<JsonException>(() =>
            JsonSerializer.Deserialize<SettlementPaymentPartV1>(string.Format(part, "\"1e3\""), SyncJson.Options));
        Assert.Equal(D("12.5"), JsonSerializer.Deserialize<SettlementPaymentPartV1>(
            string.Format(part, "\"12.50\""), SyncJson.Options)!.Amount);

        var summary = new MobileDocumentSummary(Guid.NewGuid(), "SalesInvoice", "INV-1043",
            new DateOnly(2025, 4, 1), "Asha Stores", null, D("990"), "Submitted", true);
        var json = JsonSerializer.Serialize(summary);
        Assert.Contains("\"documentDate\":\"2025-04-01\"", json);
        Assert.Equal(summary, JsonSerializer.Deserialize<MobileDocumentSummary>(json));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<MobileDocumentSummary>(
            json.Replace("2025-04-01", "2025-04-01T00:00:00")));
    }

    private static SubscriptionPlanCatalogResponse Catalogue() => new(
        1, "2025.04", "INR", false, 1800, "annual", 14, 7, 7, "Meltedex support",
        [
            new("billing", "Billing", "Bills, returns and stock."),
            new("cloud-sync", "Cloud sync", "Books on every PC and the phone."),
            new("ai-reader", "AI bill reader", "Reads supplier bills."),
        ],
        [
            new("cloud-pro", "cloud-linked", "Cloud Pro", "Every device, one book", "Cloud books with AI.",
                null, 1, true, "self-service", "Buy", true, true, true, 5, 3,
                [new("annual", 1_400_000, false)], ["billing", "cloud-sync", "ai-reader"],
                ProductEntitlements: ["mobile-and-desktop"],
                DevicePrices:
                [
                    new("desktop", "annual", 600_000, 400_000, true),
                    new("mobile", "annual", 300_000, 200_000, true),
                ],
                IncludedFirms: 1,
                AdditionalFirmPrices: [new("annual", 100_000, true)],
                AnnualAiFeePaise: 50_000),
            new("offline-solo", "offline", "Offline Solo", "One PC", "Billing on one computer.",
                null, 2, true, "self-service", "Buy", true, false, true, 1, 1,
                [new("annual", 250_000, false)], ["billing"],
                DevicePrices:
                [
                    new("desktop", "annual", 250_000, null, true),
                    new("desktop", "monthly", 25_000, null, true),
                ]),
        ],
        new SubscriptionSupportContactResponse("+911234567890", "+911234567890", "help@example.com",
            WebsiteUrl: "https://example.com", RemoteSupportDownloadUrl: "https://anydesk.com/en/downloads"));

    [Fact]
    public void A_quote_prices_a_cloud_plan_and_an_offline_plan_from_the_catalogue()
    {
        var catalogue = Catalogue();
        Assert.Empty(SubscriptionPlanCatalogValidator.Validate(catalogue));

        var cloud = SubscriptionQuoteCalculator.Quote(catalogue, new("Cloud-Pro", "Annual", 2, 1, 2)).Quote!;
        Assert.Equal(
            new SubscriptionQuoteLine[]
            {
                new SubscriptionQuoteLine("desktop", "first", 1, 600_000, 600_000),
                new SubscriptionQuoteLine("desktop", "additional", 1, 400_000, 400_000),
                new SubscriptionQuoteLine("mobile", "additional", 1, 200_000, 200_000),
                new SubscriptionQuoteLine("firm", "additional", 1, 100_000, 100_000),
                new SubscriptionQuoteLine("ai", "included", 2, 50_000, 100_000),
            },
            cloud.Lines);
        Assert.Equal(
            (1_400_000L, 300_000L, 1_400_000L, 252_000L, 1_652_000L, 137_667L),
            (cloud.SubtotalPaise, cloud.SavingPaise, cloud.TaxablePaise, cloud.TaxPaise, cloud.TotalPaise, cloud.PerMonthPaise));

        // A tax-inclusive catalogue unwinds the same subtotal instead of adding tax on top.
        var inclusive = SubscriptionQuoteCalculator.Quote(catalogue with { PriceIncludesTax = true },
            new("cloud-pro", "annual", 2, 1, 2)).Quote!;
        Assert.Equal((1_186_441L, 213_559L, 1_400_000L, 116_667L),
            (inclusive.TaxablePaise, inclusive.TaxPaise, inclusive.TotalPaise, inclusive.PerMonthPaise));

        var offline = SubscriptionQuoteCalculator.Quote(catalogue, new("offline-solo", "monthly", 1, 0)).Quote!;
        Assert.Equal(new[] { new SubscriptionQuoteLine("desktop", "first", 1, 25_000, 25_000) }, offline.Lines);
        Assert.Equal((25_000L, 4_500L, 29_500L, 29_500L),
            (offline.SubtotalPaise, offline.TaxPaise, offline.TotalPaise, offline.PerMonthPaise));
    }

    [Theory]
    [InlineData("cloud-pro", "monthly", 1, 0, 1, SubscriptionQuoteProblems.PeriodNotAvailable)]
    [InlineData("offline-solo", "annual", 0, 1, 1, SubscriptionQuoteProblems.DeviceKindNotInPlan)]
    [InlineData("cloud-pro", "annual", 4, 2, 1, SubscriptionQuoteProblems.TooManyDevices)]
    [InlineData("cloud-pro", "annual", 1, 0, 4, SubscriptionQuoteProblems.FirmsOutOfRange)]
    [InlineData("cloud-pro", "weekly", 1, 0, 1, SubscriptionQuoteProblems.UnknownPeriod)]
    public void A_quote_the_page_did_not_price_is_refused_with_its_reason(
        string plan, string period, int desktops, int phones, int firms, string problem)
    {
        var result = SubscriptionQuoteCalculator.Quote(Catalogue(), new(plan, period, desktops, phones, firms));

        Assert.False(result.Succeeded);
        Assert.Equal(problem, result.Problem!.Code);
    }

    [Fact]
    public void The_catalogue_validator_refuses_a_bad_catalogue_and_names_every_fault()
    {
        var good = Catalogue();
        var cloud = good.Plans[0];
        var offline = good.Plans[1];
        var bad = good with
        {
            Currency = "inr",
            Support = good.Support! with { Phone = "09800000000", RemoteSupportDownloadUrl = "https://anydesk.com.example.net/get" },
            Plans =
            [
                cloud with
                {
                    FeatureCodes = ["billing", "ai-reader", "ai-reader"],
                    DevicePrices = [.. cloud.DevicePrices!, new("desktop", "monthly", 60_000, 40_000, true)],
                },
                offline with { Code = "Cloud-Pro", SortOrder = 1, FeatureCodes = ["billing", "cloud-sync", "gst-filing"] },
            ],
        };

        var errors = SubscriptionPlanCatalogValidator.Validate(bad);

        Assert.False(SubscriptionPlanCatalogValidator.IsValid(bad));
        Assert.Equal(
            new[]
            {
                "Currency must be INR.",
                "Support RemoteSupportDownloadUrl must be an official AnyDesk HTTPS page.",
                "Support Phone must be an international number such as +911234567890.",
                "Plan 'cloud-pro' repeats feature 'ai-reader'.",
                "Cloud plan 'cloud-pro' must include cloud-sync.",
                "AI plan 'cloud-pro' cannot offer monthly pricing.",
                "Plan code 'Cloud-Pro' must be a lowercase kebab-case value up to 64 characters.",
                "Duplicate plan code 'Cloud-Pro'.",
                "Duplicate plan SortOrder '1'.",
                "Plan 'Cloud-Pro' references unknown feature 'gst-filing'.",
                "Offline plan 'Cloud-Pro' cannot include cloud-sync.",
            },
            errors);
    }

    [Fact]
    public void Support_links_are_kept_only_as_plain_https_and_remote_support_only_from_anydesk()
    {
        Assert.True(SupportLinkPolicy.IsAllowedWebUrl("https://example.com/help"));
        Assert.False(SupportLinkPolicy.IsAllowedWebUrl("http://example.com/help"));
        Assert.False(SupportLinkPolicy.IsAllowedWebUrl("https://user:secret@example.com/"));
        Assert.False(SupportLinkPolicy.IsAllowedWebUrl("https://example.com/\nhelp"));
        Assert.False(SupportLinkPolicy.IsAllowedWebUrl("/help"));
        Assert.False(SupportLinkPolicy.IsAllowedWebUrl(null));

        Assert.True(SupportLinkPolicy.IsAllowedAnyDeskDownloadUrl("https://anydesk.com/en/downloads"));
        Assert.True(SupportLinkPolicy.IsAllowedAnyDeskDownloadUrl("https://WWW.AnyDesk.com/"));
        Assert.False(SupportLinkPolicy.IsAllowedAnyDeskDownloadUrl("https://download.anydesk.com/"));
        Assert.False(SupportLinkPolicy.IsAllowedAnyDeskDownloadUrl("https://anydesk.com.example.net/"));
        Assert.False(SupportLinkPolicy.IsAllowedAnyDeskDownloadUrl("http://anydesk.com/"));
    }
}
