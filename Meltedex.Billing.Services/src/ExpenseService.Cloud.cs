/*
 * Applies expense documents, supplier payments and their cancellations that arrive from the firm's
 * cloud copy, each inside a transaction the caller has already opened. Every method first refuses
 * a repeated document identity or a reference whose row is missing locally, and returns a refusal
 * outcome instead of throwing; it throws only when no transaction is open. An accepted document is
 * saved first so its generated Id can serve as the voucher id. Balanced rows are then posted
 * through LedgerPoster, and cancellations add swapped rows through ReverseLedger. Amounts, tax
 * splits and numbers are taken from the command as sent and are not recomputed.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services
{
    public partial class ExpenseService
    {
        /// <summary>
        /// Replays an expense create. It checks the GST snapshot, then resolves the year, the
        /// expense ledger, the optional party and the payment accounts by sync id. It then saves
        /// the entry and posts the same lines that the local Create posts, and returns the new
        /// expense Id.
        /// </summary>
        internal CloudSettlementReplayOutcome ApplyReplicatedExpenseInCurrentTransaction(
            BillingDbContext db,
            ExpenseCreateCommandV1 command)
        {
            // A scheme number that is not a defined GstScheme member, or a firm GSTIN snapshot
            // that FirmGstIdentity rejects, marks the whole document Malformed before any table is
            // read.
            if (!FirmGstIdentity.IsSafeSnapshot(command.FirmGstinSnapshot) ||
                command.GstSchemeSnapshot is { } scheme && !Enum.IsDefined(typeof(GstScheme), scheme))
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.Malformed, "Invalid expense GST identity.");
            // The method saves twice, and only an outer transaction keeps the saved entry and its
            // ledger rows together if a later step throws.
            if (db.Database.CurrentTransaction is null)
                throw new InvalidOperationException("A replicated expense must be applied inside its transaction.");
            // This runs before the lookups, so a second delivery of the same expense is reported
            // as a used identity and not as a missing master.
            if (db.ExpenseEntries.AsNoTracking().Any(x => x.CloudDocumentSyncId == command.ExpenseSyncId))
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.DocumentIdentityAlreadyUsed, "Expense entry already exists.");
            // The year comes from the sender's sync id, not from the expense date.
            var year = db.FinancialYears.FirstOrDefault(x => x.SyncId == command.FinancialYearSyncId);
            if (year is null)
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.MasterUnknown, "Financial year has not arrived here yet.");
            var expenseLedger = db.Ledgers.FirstOrDefault(x => x.SyncId == command.ExpenseLedgerSyncId);
            if (expenseLedger is null)
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.MasterUnknown, "Expense ledger has not arrived here yet.");
            // A party is optional, but when a party sync id is sent it must exist here, so the
            // expense is never posted without the supplier the sender named.
            Party? party = null;
            if (command.PartySyncId is { } partySyncId)
            {
                party = db.Parties.FirstOrDefault(x => x.SyncId == partySyncId);
                if (party is null)
                    return CloudSettlementReplayOutcome.Refuse(
                        CloudPostingRefusal.MasterUnknown, "Party has not arrived here yet.");
            }
            Ledger? paidFrom = null;
            var paymentParts = new List<AccountPaymentPart>();
            // Payment accounts are resolved only when something was paid now. With a zero paid-now
            // amount, any sent parts are ignored and the whole total is owed.
            if (command.PaidNowAmount.Value > 0)
            {
                // Split tender parts take precedence over the single paid-from ledger.
                if (command.PaymentParts.Count > 0)
                {
                    var partSyncIds = command.PaymentParts.Select(p => p.LedgerSyncId).ToList();
                    var partLedgers = db.Ledgers.Where(x => partSyncIds.Contains(x.SyncId))
                        .ToDictionary(x => x.SyncId);
                    // The dictionary holds one entry per distinct ledger, so a missing ledger, or
                    // the same ledger named in two parts, makes the counts differ and refuses the
                    // replay.
                    if (partLedgers.Count != partSyncIds.Count)
                        return CloudSettlementReplayOutcome.Refuse(
                            CloudPostingRefusal.MasterUnknown, "Payment account has not arrived here yet.");
                    // One non-cash, non-bank account refuses the whole document.
                    if (partLedgers.Values.Any(x => !x.IsBankCash))
                        return CloudSettlementReplayOutcome.Refuse(
                            CloudPostingRefusal.Malformed, "Payment account is not a cash or bank ledger.");
                    foreach (var part in command.PaymentParts)
                        paymentParts.Add(new AccountPaymentPart
                        {
                            LedgerId = partLedgers[part.LedgerSyncId].Id,
                            PaymentMode = (PaymentMode)part.PaymentMode,
                            Amount = part.Amount.Value
                        });
                    // This is only the summary paid-from ledger stored on the entry; the part rows
                    // carry the detail.
                    paidFrom = partLedgers.Values.FirstOrDefault();
                }
                else if (command.PaidFromLedgerSyncId is { } paidFromSyncId)
                {
                    paidFrom = db.Ledgers.FirstOrDefault(x => x.SyncId == paidFromSyncId);
                    if (paidFrom is null)
                        return CloudSettlementReplayOutcome.Refuse(
                            CloudPostingRefusal.MasterUnknown, "Paid-from ledger has not arrived here yet.");
                    if (!paidFrom.IsBankCash)
                        return CloudSettlementReplayOutcome.Refuse(
                            CloudPostingRefusal.Malformed, "Paid-from account is not a cash or bank ledger.");
                    // A single-account payment becomes one part for the full paid-now amount, so
                    // the posting loop below handles both shapes the same way.
                    paymentParts.Add(new AccountPaymentPart
                    {
                        LedgerId = paidFrom.Id,
                        PaymentMode = (PaymentMode)command.PaymentMode,
                        Amount = command.PaidNowAmount.Value
                    });
                }
            }
            // DateOnly values become midnight DateTime values, which matches the date-only values
            // Create stores.
            var expenseDate = command.ExpenseDate.ToDateTime(TimeOnly.MinValue);
            var company = db.Companies.First();
            // Without a party the tax type is intra-state; otherwise TaxRules compares the first
            // company row's state code with the party's.
            var taxType = party is null
                ? TaxType.IntraState
                : TaxRules.Determine(company.StateCode, party.StateCode);
            // Example: a total of 1180.00 with 1000.00 paid gives 180.00, which is credited to the
            // party ledger below. The 0.005 threshold there keeps a sub-paisa remainder from
            // creating a due line.
            var balance = command.TotalAmount.Value - command.PaidNowAmount.Value;
            // GstRate is forced to zero when no credit is claimed, and a missing scheme snapshot
            // is stored as Regular.
            var expense = new ExpenseEntry
            {
                CloudDocumentSyncId = command.ExpenseSyncId,
                ExpenseNumber = command.ExpenseNumber,
                ExpenseDate = expenseDate,
                FinancialYearId = year.Id,
                ExpenseLedgerId = expenseLedger.Id,
                PartyId = party?.Id,
                SupplierBillNumber = command.SupplierBillNumber,
                SupplierBillDate = command.SupplierBillDate?.ToDateTime(TimeOnly.MinValue),
                DueDate = command.DueDate?.ToDateTime(TimeOnly.MinValue),
                ClaimInputTax = command.ClaimInputTax,
                GstRate = command.ClaimInputTax ? command.GstRate.Value : 0m,
                TaxType = taxType,
                GstSchemeSnapshot = (GstScheme)(command.GstSchemeSnapshot ?? (int)GstScheme.Regular),
                FirmGstinSnapshot = command.FirmGstinSnapshot,
                TaxableAmount = command.TaxableAmount.Value,
                CgstAmount = command.CgstAmount.Value,
                SgstAmount = command.SgstAmount.Value,
                IgstAmount = command.IgstAmount.Value,
                TotalAmount = command.TotalAmount.Value,
                PaidNowAmount = command.PaidNowAmount.Value,
                PaidFromLedgerId = paidFrom?.Id,
                PaymentMode = (PaymentMode)command.PaymentMode,
                Narration = command.Narration,
                Status = InvoiceStatus.Active,
                CreatedAt = DateTime.UtcNow,
                CreatedBy = "Cloud replication"
            };
            foreach (var part in paymentParts)
                expense.PaymentParts.Add(part);
            db.ExpenseEntries.Add(expense);
            // The first save assigns expense.Id, which the poster uses as the voucher id.
            db.SaveChanges();
            var poster = new LedgerPoster(
                db, VoucherType.Expense, expense.Id, expense.ExpenseNumber, expense.ExpenseDate, year.Id);
            // The debits are the taxable amount plus each non-zero input tax head. The credits are
            // each paid part plus the unpaid balance, so the voucher balances when the parts add
            // up to the paid-now amount and the taxable amount plus tax equals the total.
            poster.Debit(expense.ExpenseLedgerId, expense.TaxableAmount,
                expense.Narration ?? "Expense");
            // LedgerId uses First, so a missing input tax ledger throws out of this method and
            // into the caller's transaction.
            if (expense.CgstAmount > 0)
                poster.Debit(LedgerId(db, "Input CGST"), expense.CgstAmount, "Input CGST");
            if (expense.SgstAmount > 0)
                poster.Debit(LedgerId(db, "Input SGST"), expense.SgstAmount, "Input SGST");
            if (expense.IgstAmount > 0)
                poster.Debit(LedgerId(db, "Input IGST"), expense.IgstAmount, "Input IGST");
            foreach (var part in paymentParts)
                poster.Credit(part.LedgerId, part.Amount,
                    $"Paid now · {part.PaymentMode} · {expense.ExpenseNumber}");
            if (balance > 0.005m && party is not null)
                poster.Credit(party.LedgerId, balance,
                    "Expense due · " + expense.ExpenseNumber);
            // Runs before the second save, which writes the posted ledger rows.
            poster.AssertBalanced();
            db.SaveChanges();
            return new CloudSettlementReplayOutcome(CloudPostingRefusal.None, null, expense.Id);
        }

        /// <summary>
        /// Replays a cancel found by sync id. It reverses the expense voucher's ledger rows and
        /// marks the entry Cancelled, dating the reversal on the command's cancel date or on
        /// appliedOn when none was sent.
        /// </summary>
        internal CloudSettlementReplayOutcome ApplyReplicatedExpenseCancelInCurrentTransaction(
            BillingDbContext db,
            ExpenseCancelCommandV1 command,
            DateTime appliedOn)
        {
            if (db.Database.CurrentTransaction is null)
                throw new InvalidOperationException(
                    "A replicated expense cancel must be applied inside its transaction.");
            // The expense is looked up by its cloud sync id, not its local Id.
            var expense = db.ExpenseEntries.Include(x => x.Payments)
                .FirstOrDefault(x => x.CloudDocumentSyncId == command.ExpenseSyncId);
            if (expense is null)
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.MasterUnknown, "Target expense has not arrived here yet.");
            // An already cancelled expense returns success with its Id, so a repeated cancel never
            // reverses the ledger a second time.
            if (expense.Status == InvoiceStatus.Cancelled)
                return new CloudSettlementReplayOutcome(CloudPostingRefusal.None, null, expense.Id);
            // Posted payments must be cancelled before the expense itself is reversed.
            if (expense.Payments.Any(p => p.Status == InvoiceStatus.Active))
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.MasterUnknown, "Payment cancels for this expense have not arrived here yet.");
            ReverseLedger(db, VoucherType.Expense, expense.Id, expense.ExpenseNumber,
                expense.FinancialYearId, command.CancelledOn?.ToDateTime(TimeOnly.MinValue) ?? appliedOn);
            expense.Status = InvoiceStatus.Cancelled;
            expense.ModifiedAt = DateTime.UtcNow;
            expense.ModifiedBy = "Cloud replication";
            db.SaveChanges();
            return new CloudSettlementReplayOutcome(CloudPostingRefusal.None, null, expense.Id);
        }

        /// <summary>
        /// Replays a later supplier payment against an expense found by sync id. It debits the
        /// supplier's ledger with the payment amount, credits each cash or bank part, and returns
        /// the payment Id.
        /// </summary>
        internal CloudSettlementReplayOutcome ApplyReplicatedExpensePaymentInCurrentTransaction(
            BillingDbContext db,
            ExpensePaymentCommandV1 command)
        {
            if (db.Database.CurrentTransaction is null)
                throw new InvalidOperationException("A replicated expense payment must be applied inside its transaction.");
            // A duplicate payment identity is refused before any lookup, as in the expense replay.
            if (db.ExpensePayments.AsNoTracking().Any(x => x.CloudDocumentSyncId == command.PaymentSyncId))
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.DocumentIdentityAlreadyUsed, "Expense payment already exists.");
            var expense = db.ExpenseEntries.Include(x => x.Party)
                .FirstOrDefault(x => x.CloudDocumentSyncId == command.ExpenseSyncId);
            // Refuses when the expense is missing or has no party, because the debit below goes to
            // the party's ledger.
            if (expense?.Party is null)
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.MasterUnknown, "Target expense has not arrived here yet.");
            if (expense.Status == InvoiceStatus.Cancelled)
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.Malformed, "Target expense is cancelled.");
            var paymentOn = command.PaymentDate.ToDateTime(TimeOnly.MinValue);
            // Unlike the expense replay, the year is chosen by which stored year's start and end
            // dates, compared by date only, contain the payment date. The year ranges are read
            // into memory and the first match wins; with no covering year the payment is refused.
            var year = db.FinancialYears.AsNoTracking()
                .Select(x => new { x.Id, x.StartDate, x.EndDate })
                .ToList()
                .FirstOrDefault(x => paymentOn >= x.StartDate.Date && paymentOn <= x.EndDate.Date);
            if (year is null)
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.MasterUnknown, "Financial year has not arrived here yet.");
            Ledger? paidFrom = null;
            var paymentParts = new List<AccountPaymentPart>();
            // There is no paid-now guard here, so either the parts or PaidFromLedgerSyncId must
            // name valid cash or bank ledgers. The single ledger becomes one part for the full
            // amount.
            if (command.PaymentParts.Count > 0)
            {
                var partSyncIds = command.PaymentParts.Select(p => p.LedgerSyncId).ToList();
                var partLedgers = db.Ledgers.Where(x => partSyncIds.Contains(x.SyncId))
                    .ToDictionary(x => x.SyncId);
                if (partLedgers.Count != partSyncIds.Count)
                    return CloudSettlementReplayOutcome.Refuse(
                        CloudPostingRefusal.MasterUnknown, "Payment account has not arrived here yet.");
                if (partLedgers.Values.Any(x => !x.IsBankCash))
                    return CloudSettlementReplayOutcome.Refuse(
                        CloudPostingRefusal.Malformed, "Payment account is not a cash or bank ledger.");
                foreach (var part in command.PaymentParts)
                    paymentParts.Add(new AccountPaymentPart
                    {
                        LedgerId = partLedgers[part.LedgerSyncId].Id,
                        PaymentMode = (PaymentMode)part.PaymentMode,
                        Amount = part.Amount.Value
                    });
                // This cannot be null, because the count check passed against a non-empty id list;
                // that is what the null-forgiving use below relies on.
                paidFrom = partLedgers.Values.FirstOrDefault();
            }
            else
            {
                paidFrom = db.Ledgers.FirstOrDefault(x => x.SyncId == command.PaidFromLedgerSyncId);
                if (paidFrom is null)
                    return CloudSettlementReplayOutcome.Refuse(
                        CloudPostingRefusal.MasterUnknown, "Paid-from ledger has not arrived here yet.");
                if (!paidFrom.IsBankCash)
                    return CloudSettlementReplayOutcome.Refuse(
                        CloudPostingRefusal.Malformed, "Paid-from account is not a cash or bank ledger.");
                paymentParts.Add(new AccountPaymentPart
                {
                    LedgerId = paidFrom.Id,
                    PaymentMode = (PaymentMode)command.PaymentMode,
                    Amount = command.Amount.Value
                });
            }
            var paymentDate = command.PaymentDate.ToDateTime(TimeOnly.MinValue);
            var payment = new ExpensePayment
            {
                CloudDocumentSyncId = command.PaymentSyncId,
                PaymentNumber = command.PaymentNumber,
                PaymentDate = paymentDate,
                FinancialYearId = year.Id,
                ExpenseEntryId = expense.Id,
                PaidFromLedgerId = paidFrom!.Id,
                PaymentMode = (PaymentMode)command.PaymentMode,
                Amount = command.Amount.Value,
                Narration = command.Narration,
                Status = InvoiceStatus.Active,
                CreatedAt = DateTime.UtcNow,
                CreatedBy = "Cloud replication"
            };
            foreach (var part in paymentParts)
                payment.PaymentParts.Add(part);
            db.ExpensePayments.Add(payment);
            db.SaveChanges();
            var poster = new LedgerPoster(
                db, VoucherType.ExpensePayment, payment.Id, payment.PaymentNumber, payment.PaymentDate, year.Id);
            // The debit uses payment.Amount while the credits use the part amounts, so the voucher
            // balances only when the parts add up to the amount.
            poster.Debit(expense.Party.LedgerId, payment.Amount,
                "Expense payment · " + expense.ExpenseNumber);
            // A sent narration replaces the generated text on every credit line.
            foreach (var part in paymentParts)
                poster.Credit(part.LedgerId, part.Amount,
                    payment.Narration ?? $"Expense payment · {part.PaymentMode} · {expense.ExpenseNumber}");
            poster.AssertBalanced();
            db.SaveChanges();
            return new CloudSettlementReplayOutcome(CloudPostingRefusal.None, null, payment.Id);
        }

        /// <summary>
        /// Replays a payment cancel in the same way as the expense cancel, reversing the
        /// ExpensePayment voucher and marking it Cancelled. The expense's balance rises again,
        /// because only posted payments count as paid.
        /// </summary>
        internal CloudSettlementReplayOutcome ApplyReplicatedExpensePaymentCancelInCurrentTransaction(
            BillingDbContext db,
            ExpensePaymentCancelCommandV1 command,
            DateTime appliedOn)
        {
            if (db.Database.CurrentTransaction is null)
                throw new InvalidOperationException(
                    "A replicated expense payment cancel must be applied inside its transaction.");
            var payment = db.ExpensePayments.FirstOrDefault(x => x.CloudDocumentSyncId == command.PaymentSyncId);
            if (payment is null)
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.MasterUnknown, "Target expense payment has not arrived here yet.");
            // An already cancelled payment returns success without a second reversal.
            if (payment.Status == InvoiceStatus.Cancelled)
                return new CloudSettlementReplayOutcome(CloudPostingRefusal.None, null, payment.Id);
            ReverseLedger(db, VoucherType.ExpensePayment, payment.Id, payment.PaymentNumber,
                payment.FinancialYearId, command.CancelledOn?.ToDateTime(TimeOnly.MinValue) ?? appliedOn);
            payment.Status = InvoiceStatus.Cancelled;
            payment.ModifiedAt = DateTime.UtcNow;
            payment.ModifiedBy = "Cloud replication";
            db.SaveChanges();
            return new CloudSettlementReplayOutcome(CloudPostingRefusal.None, null, payment.Id);
        }
    }
}
