/*
 * Drives plain-language questions through AskQuestionFlow.AskAsync against freshly built books and
 * checks the one answer step that comes back: its dataset, status, totals, rows or choices.
 * SaveItem, SaveParty and CreditSale go through the program's own services and fail the test at
 * once if a save is refused. Shop combines them into the stock, customers and bills that most
 * tests start from. Ask grants every module, so only the test that passes its own permission check
 * sees a refusal. One test builds an AskOrchestrator directly with two fixed-plan interpreters to
 * see which plan is accepted.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.Services.Ask;
using Meltedex.Billing.Services.Knowledge;
using Microsoft.EntityFrameworkCore;

namespace Meltedex.Billing.Tests;

/// <summary>
/// Ask: questions in plain words, through AskQuestionFlow as the command search asks them, on a
/// shop with two items in stock, two customers both called Ramesh and a few credit sales.
/// </summary>
[Collection("LicenseRuntime")]
public sealed class AskTests
{
    /// <summary>
    /// Saves an active item on the 5% IGST slab and the first unit, at sale rate 100 and purchase
    /// rate 80, so an opening stock of 50 is valued at 50 × 80 = 4,000; the id is read back by
    /// code.
    /// </summary>
    internal static int SaveItem(TestBooks books, string code, string name, decimal opening)
    {
        // The context is disposed before the id is read back through the service.
        using (var db = books.Db())
        {
            var item = new Item
            {
                ItemCode = code, ItemName = name, TaxSlabId = db.TaxSlabs.First(s => s.IgstRate == 5m).Id,
                PrimaryUnitId = db.Units.First().Id, SaleRate = 100m, PurchaseRate = 80m,
                OpeningStockQty = opening, OpeningStockValue = opening * 80m, IsActive = true
            };
            var saved = books.Get<MasterDataService>().SaveItem(item);
            Assert.True(saved.Success, saved.Error);
        }
        // Single() fails the test if the code matches no item or several.
        return books.Get<MasterDataService>().Items(code).Single().Id;
    }

    /// <summary>
    /// Saves a party in state code 27 and reads it back by exact name, so names must be unique
    /// within a test.
    /// </summary>
    internal static Party SaveParty(TestBooks books, string name, PartyType type)
    {
        var saved = books.Get<MasterDataService>().SaveParty(new Party { Name = name, PartyType = type, StateCode = "27", IsActive = true });
        Assert.True(saved.Success, saved.Error);
        using var db = books.Db();
        return db.Parties.Single(p => p.Name == name);
    }

    /// <summary>
    /// Credit sale of one line at rate 100 with no payment parts; the saved invoice is returned so
    /// tests can sum its GrandTotal.
    /// </summary>
    internal static SalesInvoice CreditSale(TestBooks books, int partyId, int itemId, decimal qty)
    {
        var sale = books.Get<InvoiceService>().CreateSalesInvoice(new SalesInvoiceRequest
        {
            PartyId = partyId, IsCredit = true, PaymentMode = PaymentMode.Credit, PaymentParts = [],
            Lines = [new InvoiceLineInput { ItemId = itemId, Quantity = qty, Rate = 100m }]
        });
        Assert.True(sale.Success, sale.Error);
        return sale.Value!;
    }

    /// <summary>Dal sold first (1), rice after (3), both to Ramesh Kumar; Ramesh Stores buys nothing.</summary>
    private static (Party Ramesh, SalesInvoice[] Sales) Shop(TestBooks books)
    {
        // Rice opens at 50 and dal at 30; after the sales below, rice stands at 50 − 3 = 47.
        var rice = SaveItem(books, "RICE1", "Basmati Rice", 50);
        var dal = SaveItem(books, "DAL1", "Toor Dal", 30);
        var ramesh = SaveParty(books, "Ramesh Kumar", PartyType.Customer);
        // The second customer shares the first one's first name, which makes the short name
        // ambiguous; it has no sales.
        SaveParty(books, "Ramesh Stores", PartyType.Customer);
        // Dal is sold before rice, so ranking by time would put dal first, while ranking by value
        // puts rice (300) ahead of dal (100).
        return (ramesh, [CreditSale(books, ramesh.Id, dal, 1), CreditSale(books, ramesh.Id, rice, 3)]);
    }

    /// <summary>
    /// The permission predicate grants every module.
    /// </summary>
    private static Task<AskFlowResult> Ask(TestBooks books, string question) =>
        books.Get<AskQuestionFlow>().AskAsync(question, _ => true);

    /// <summary>
    /// Fails unless the answer kind is "answer" with exactly one step, and returns that step.
    /// </summary>
    private static AskStepResult Step(AskFlowResult asked)
    {
        Assert.Equal("answer", asked.Answer.Kind);
        return Assert.Single(asked.Answer.Run!.Steps);
    }

    [Fact]
    public async Task Sales_this_month_is_answered_with_the_net_the_books_hold()
    {
        using var books = new TestBooks();
        var (_, sales) = Shop(books);

        var asked = await Ask(books, "sales this month");

        var step = Step(asked);
        Assert.Equal(("sales", AskStepStatus.Ok), (step.Dataset, step.Status));
        // Net amount is the two bills' grand totals added; Route stays null because a figure, not
        // a how-to, was asked.
        Assert.Equal(sales.Sum(s => s.GrandTotal), step.Totals!["netAmount"]);
        Assert.Equal(2m, step.Totals["billCount"]);
        Assert.Null(asked.Route);
    }

    [Fact]
    public async Task Sales_above_an_amount_written_with_a_grouping_comma_count_only_the_bills_above_it()
    {
        using var books = new TestBooks();
        var (ramesh, _) = Shop(books);
        // Twelve rice at 100 is 1,200 before tax, while the earlier bills are 100 and 300 before
        // tax, so only this bill passes "above 1,000", showing the comma is read as grouping.
        var big = CreditSale(books, ramesh.Id, books.Get<MasterDataService>().Items("RICE1").Single().Id, 12);

        var step = Step(await Ask(books, "sales this month above 1,000"));

        Assert.Equal(("sales", AskStepStatus.Ok), (step.Dataset, step.Status));
        Assert.Equal((big.GrandTotal, 1m), (step.Totals!["netAmount"], step.Totals["billCount"]));
    }

    [Fact]
    public async Task What_a_party_owes_is_its_balance_after_money_received()
    {
        using var books = new TestBooks();
        var (ramesh, sales) = Shop(books);
        // A 100 cash receipt against the customer's ledger, so the balance is both credit bills'
        // totals less 100.
        var receipt = books.Get<VoucherService>().CreateReceipt(new ReceiptVoucher
        {
            VoucherDate = DateTime.Today, AgainstLedgerId = ramesh.LedgerId, Amount = 100m, PaymentMode = PaymentMode.Cash,
            BankCashLedgerId = books.Db().Ledgers.First(l => l.Name == "Cash").Id
        });
        Assert.True(receipt.Success, receipt.Error);

        var step = Step(await Ask(books, "how much does ramesh kumar owe"));

        Assert.Equal(("party", AskStepStatus.Ok), (step.Dataset, step.Status));
        Assert.Equal(sales.Sum(s => s.GrandTotal) - 100m, step.Totals!["balance"]);
    }

    [Fact]
    public async Task Stock_of_an_item_is_its_opening_less_what_was_sold()
    {
        using var books = new TestBooks();
        Shop(books);

        var step = Step(await Ask(books, "stock of basmati rice"));

        Assert.Equal(("item", AskStepStatus.Ok), (step.Dataset, step.Status));
        // 50 opening less the 3 sold.
        Assert.Equal(47m, step.Totals!["stock"]);
    }

    [Fact]
    public async Task Top_items_by_sales_are_ranked_by_value_not_by_when_they_sold()
    {
        using var books = new TestBooks();
        Shop(books);

        var step = Step(await Ask(books, "top 5 items by sales this month"));

        Assert.Equal(("salesLines", AskStepStatus.Ok), (step.Dataset, step.Status));
        // Rice first and dal second; the taxable value 400 is 1 × 100 + 3 × 100.
        Assert.Equal(["Basmati Rice", "Toor Dal"], step.Rows!.Select(r => r.Labels.Values.First()));
        Assert.Equal(400m, step.Totals!["taxableValue"]);
    }

    [Fact]
    public async Task A_name_two_parties_share_asks_which_and_an_unknown_name_gives_no_figure()
    {
        using var books = new TestBooks();
        Shop(books);

        // The first name alone matches both customers, so the step asks for a choice and gives no
        // totals.
        var shared = Step(await Ask(books, "how much does ramesh owe"));
        Assert.Equal(AskStepStatus.NeedsChoice, shared.Status);
        Assert.Null(shared.Totals);
        Assert.Equal(["Ramesh Kumar", "Ramesh Stores"], Assert.Single(shared.Choices!).Candidates.Select(c => c.Name).Order());

        // A name the books don't hold is never dropped silently into a shop-wide figure.
        var unknown = await Ask(books, "sales to suresh this month");
        // An unknown name makes the flow ask for confirmation, with no run and a line naming what
        // it did not find.
        Assert.Equal("confirm", unknown.Answer.Kind);
        Assert.Null(unknown.Answer.Run);
        Assert.Contains(unknown.Answer.Lines, l => l.Contains("suresh"));
    }

    [Fact]
    public async Task A_period_the_books_do_not_cover_or_a_figure_left_unused_gives_no_answer()
    {
        using var books = new TestBooks();
        Shop(books);

        var lastYear = Step(await Ask(books, "sales last year"));
        // The books hold no year before this one, so the step is Unavailable with code "no_books"
        // and carries no totals.
        Assert.Equal((AskStepStatus.Unavailable, "no_books"), (lastYear.Status, lastYear.Code));
        Assert.Null(lastYear.Totals);

        // The 500 attaches to no filter, so the flow asks to confirm and lists the number as not
        // used instead of running.
        var stray = await Ask(books, "sales this month 500");
        Assert.Equal("confirm", stray.Answer.Kind);
        Assert.Null(stray.Answer.Run);
        Assert.Contains(stray.Answer.Lines, l => l.Contains("Not used") && l.Contains("500"));
    }

    [Fact]
    public async Task A_login_that_may_not_see_sales_is_told_so_instead_of_the_figure()
    {
        using var books = new TestBooks();
        Shop(books);

        // Only the sales invoice module is refused; the step comes back Denied with no totals.
        var asked = await books.Get<AskQuestionFlow>().AskAsync("sales this month", module => module != "SalesInvoice");

        var step = Step(asked);
        Assert.Equal(AskStepStatus.Denied, step.Status);
        Assert.Null(step.Totals);
    }

    /// <summary>An on-device interpreter that hands back a fixed plan.</summary>
    private sealed class FixedInterpreter(string source, AskPlan plan) : IAskPlanInterpreter
    {
        /// <summary>
        /// Counts InterpretAsync calls so the test can see which interpreters were asked.
        /// </summary>
        public int Calls;
        public string Source => source;
        public bool Available => true;
        /// <summary>
        /// Reports the interpreter as on-device.
        /// </summary>
        public bool LeavesDevice => false;
        public Task<AskInterpreterResult> InterpretAsync(AskInterpreterInput input, CancellationToken ct)
        {
            Calls++;
            return Task.FromResult(new AskInterpreterResult(plan, source));
        }
    }

    [Fact]
    public async Task An_interpreted_plan_holding_a_number_the_question_never_said_is_refused()
    {
        using var books = new TestBooks();
        Shop(books);
        // One-step plan: this month's sales with gross amount greater than the given value, passed
        // as a JSON element in the filter.
        static AskPlan Above(decimal amount) => new(1, "report",
        [
            new AskStep("s1", "sales", ["default"], Period: new AskPeriod("this_month"),
                Filters: [new AskFilter("grossAmount", "gt", Value: System.Text.Json.JsonSerializer.SerializeToElement(amount))])
        ]);
        // 50,000 never appears in the question, while 500 does.
        var invented = new FixedInterpreter("invented", Above(50000m));
        var grounded = new FixedInterpreter("grounded", Above(500m));
        var orchestrator = new AskOrchestrator(books.Get<IDbContextFactory<BillingDbContext>>(), books.Get<IBusinessClock>(), [invented, grounded]);

        // "zorblax" leaves the rules unsure, so the interpreters are asked in order.
        var answer = await orchestrator.AskAsync("sales this month above 500 zorblax", _ => true);

        // Each interpreter was asked once: the first plan was refused for its number, and the
        // second, grounded in the question's 500, gave the answer.
        Assert.Equal((1, 1), (invented.Calls, grounded.Calls));
        Assert.Equal("grounded", answer.Source);
        Assert.Equal("answer", answer.Kind);
    }

    [Fact]
    public async Task A_how_to_question_is_routed_to_its_help_article()
    {
        using var books = new TestBooks();

        // No shop is set up; a how-to question needs no data from the books.
        var asked = await Ask(books, "how do i make a debit note");

        Assert.Equal(AskMeltedexCapability.HowTo, asked.Route!.Capability);
        // The route's topic is looked up in the knowledge base; the ! makes a missing topic fail
        // the test with an exception.
        var article = books.Get<KnowledgeBase>().Find(asked.Route.HowToTopic)!.Article;
        Assert.Equal(("debit-note", "purchasereturn"), (article.Id, article.NavKey));
    }
}
