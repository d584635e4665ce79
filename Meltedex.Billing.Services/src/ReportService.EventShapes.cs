/*
 * Defines the private shapes ReportService uses to build day-book and ledger-card reports. Ledger
 * posting rows of one voucher are grouped into an Event by
 * ForMoney, which sums their debits and credits on cash and bank ledgers into money in and out.
 * Stock movement rows become an Event through ForStock, always marked Posted and carrying no money
 * amounts. A Basis pairs a BasisKey (database, period, accounts, and the max id and count of
 * ledger and stock rows) with its rows, events and the cash balance before the period.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Contracts;
using Microsoft.EntityFrameworkCore;
namespace Meltedex.Billing.Services
{
    /// <summary>Reports and dashboard.</summary>
    public partial class ReportService
    {
        /// <summary>
        /// A combined Day Book event — a money voucher or a stock act,
        /// ordered by its date and its place in the day's book, not bucketed by
        /// type.
        /// </summary>
        private sealed class Event
        {
            /// <summary>
            /// Both factories read the first row for this and the other header fields, so they need
            /// a non-empty list; an empty one makes rows[0] throw.
            /// </summary>
            public VoucherType Type { get; init; }
            /// <summary>
            /// For a money event this is the voucher's document id; for a stock event it is the
            /// first stock row's own Id.
            /// </summary>
            public int DocumentId { get; init; }
            /// <summary>
            /// Stock events get a number only for a stock take, taken from its Reference or left
            /// empty when that is null.
            /// </summary>
            public string Number { get; init; } = "";
            /// <summary>The bill / document date, as a <i>day</i> (time stripped).</summary>
            public DateTime Date { get; init; }
            /// <summary>
            /// The earliest CreatedAt over all the event's rows, so a voucher whose rows were saved
            /// at different times takes its first row's time.
            /// </summary>
            public DateTime OrderAt { get; init; }
            /// <summary>
            /// The first row's Id, a further value to tell apart events with equal Date and
            /// OrderAt.
            /// </summary>
            public int Tie { get; init; }
            /// <summary>
            /// Left empty for stock events, which fill Stock instead.
            /// </summary>
            public List<Row> Rows { get; init; } = [];
            /// <summary>
            /// Stock-moving rows of a stock event.
            /// </summary>
            public List<StockRow> Stock { get; init; } = [];
            /// <summary>
            /// The register status.
            /// </summary>
            public DayBookStatus Status { get; init; }
            /// <summary>
            /// A referenced voucher number and date, when any.
            /// </summary>
            public string LinkNumber { get; init; }
            /// <summary>
            /// Null when the voucher references nothing; ForStock never sets it.
            /// </summary>
            public DateTime? LinkDate { get; init; }
            /// <summary>
            /// <c>CashIn</c> / <c>CashOut</c> count only the cash side, <c>BankIn</c>
            /// / <c>BankOut</c> only the bank account, of a cash/bank-touching
            /// voucher. <c>MoneyIn</c> / <c>MoneyOut</c> are both kinds combined.
            /// </summary>
            public decimal CashIn { get; init; }
            /// <summary>
            /// Debits on cash or bank ledgers are money coming in and credits money going out. For
            /// rows Dr Cash 300, Dr Bank 200, Cr Customer 500: CashIn 300, BankIn 200, MoneyIn 500,
            /// both outs 0.
            /// </summary>
            public decimal BankIn { get; init; }
            public decimal CashOut { get; init; }
            public decimal BankOut { get; init; }
            /// <summary>
            /// Adds the parts after each was rounded on its own.
            /// </summary>
            public decimal MoneyIn => CashIn + BankIn;
            public decimal MoneyOut => CashOut + BankOut;
            /// <summary>
            /// Whether the event counts toward the day's money total.
            /// </summary>
            public bool Counts => Status is not (DayBookStatus.Cancelled or DayBookStatus.ReplacedBy);

            /// <summary>True when the event carries stock rows.</summary>
            public bool StockOnly => Stock.Count > 0;

            /// <summary>
            /// Neither factory sets this, so events they build have it null.
            /// </summary>
            public List<Event> Members { get; init; }

            /// <summary>
            /// The rows are all ledger rows of one voucher; cash and bank hold the ledger ids
            /// counted as cash and as bank.
            /// </summary>
            public static Event ForMoney(List<Row> rows, DayBookStatus status, string linkNumber, DateTime? linkDate,
                HashSet<int> cash, HashSet<int> bank) => new()
            {
                Type = rows[0].Type,
                DocumentId = rows[0].DocumentId,
                Number = rows[0].Number,
                Date = rows[0].Date.Date,
                OrderAt = rows.Min(r => r.CreatedAt),
                Tie = rows[0].Id,
                Rows = rows,
                Status = status,
                LinkNumber = linkNumber,
                LinkDate = linkDate,
                CashIn = Rounding.Money(rows.Where(r => cash.Contains(r.LedgerId)).Sum(r => r.Debit)),
                BankIn = Rounding.Money(rows.Where(r => bank.Contains(r.LedgerId)).Sum(r => r.Debit)),
                CashOut = Rounding.Money(rows.Where(r => cash.Contains(r.LedgerId)).Sum(r => r.Credit)),
                BankOut = Rounding.Money(rows.Where(r => bank.Contains(r.LedgerId)).Sum(r => r.Credit)),
            };

            /// <summary>
            /// Money amounts stay zero here, so a stock event adds nothing to cash or bank totals.
            /// </summary>
            public static Event ForStock(List<StockRow> rows)
            => new()
            {
                Type = rows[0].Type,
                DocumentId = rows[0].Id,
                Number = rows[0].Type == VoucherType.StockAdjustment ? rows[0].Reference ?? "" : "",
                Date = rows[0].Date.Date,
                OrderAt = rows.Min(r => r.CreatedAt),
                Tie = rows[0].Id,
                Stock = rows,
                Status = DayBookStatus.Posted,
            };
        }

        /// <summary>
        /// One ledger posting line of a voucher, with either side amount in Debit or Credit.
        /// </summary>
        private sealed record Row(
            int Id,
            int LedgerId,
            VoucherType Type,
            int DocumentId,
            string Number,
            DateTime Date,
            decimal Debit,
            decimal Credit,
            string Narration,
            DateTime CreatedAt);

        /// <summary>
        /// One stock movement line with quantities In and Out, a Rate, and the matching values
        /// ValueIn and ValueOut.
        /// </summary>
        private sealed record StockRow(
            int Id,
            int ItemId,
            VoucherType Type,
            string Reference,
            DateTime Date,
            decimal In,
            decimal Out,
            decimal Rate,
            decimal ValueIn,
            decimal ValueOut,
            DateTime CreatedAt);

        /// <summary>
        /// The key of a period's money / stock movements for a set of ledgers.
        /// </summary>
        private sealed record BasisKey(string Database, DateTime From, DateTime To, string Accounts, int LedgerMax, int LedgerCount, int StockMax, int StockCount);

        /// <summary>
        /// A period's rows and events, with the cash balance just before the period.
        /// </summary>
        private sealed record Basis(BasisKey Key, List<Row> Rows, List<Event> Events, decimal CashBefore);
    }
}
