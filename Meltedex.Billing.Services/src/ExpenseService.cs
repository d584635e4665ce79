/*
 * Records business expenses and later supplier payments for the current company, posts them as
 * balanced ledger vouchers, cancels them with dated reversal rows, and lists, counts, totals and
 * loads entries. Each write validates the request, opens its own context and transaction, saves
 * the document to get its Id, posts through LedgerPoster and then commits. Any early return or
 * exception leaves the transaction uncommitted. When CloudMode reports an active cloud firm, the
 * document gets a new sync Guid and the matching cloud posting is queued in the same transaction,
 * so a failed enqueue undoes the local write as well. An expense can be cancelled only after its
 * later payments are cancelled, and audit entries are written only after a commit.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services
{
    public partial class ExpenseService
    {
        private readonly IDbContextFactory<BillingDbContext> _factory;
        private readonly NumberSeriesService _numbers;
        private readonly TaxCalculationService _tax;
        private readonly IExecutionContext _session;
        private readonly AuditService _audit;
        /// <summary>
        /// When no cloud posting is supplied, the constructor puts a StandaloneExpensePosting here,
        /// so calls on this field never meet null.
        /// </summary>
        private readonly ICloudExpensePosting _cloud;
        /// <summary>
        /// With a credit claim the rate must be in this list and above zero, so 0 is listed but
        /// still refused for a claim.
        /// </summary>
        private static readonly decimal[] AllowedGstRates = [0, 5, 12, 18, 28];

        public ExpenseService(IDbContextFactory<BillingDbContext> factory,
            NumberSeriesService numbers, TaxCalculationService tax, IExecutionContext session,
            AuditService audit, ICloudExpensePosting? cloud = null)
        {
            _factory = factory; _numbers = numbers; _tax = tax;
            _session = session; _audit = audit;
            _cloud = cloud ?? new StandaloneExpensePosting();
        }

        /// <summary>
        /// Has three outcomes. Ok(false) means the firm is not an operational cloud firm and posts
        /// only locally. Ok(true) means cloud posting is active, so sync ids are assigned and
        /// postings are queued. A failure carrying CloudWriteSafety's unsupported-write error means
        /// a cloud firm whose expense posting is not active.
        /// </summary>
        private Result<bool> CloudMode(BillingDbContext db)
        {
            if (!CloudWriteSafety.IsOperationalCloudFirm(db)) return Result<bool>.Ok(false);
            return _cloud.IsActive(db)
                ? Result<bool>.Ok(true)
                : Result<bool>.Fail(CloudWriteSafety.EnsureSupported(
                    db, CloudUnsupportedWrite.Expense).Error!);
        }

        /// <summary>
        /// Lists the ledgers offered as expense types: active, not party or system ledgers, and in
        /// an Expense-nature group, sorted by name.
        /// </summary>
        public List<Ledger> ExpenseLedgers()
        {
            using var db = _factory.CreateDbContext();
            return db.Ledgers.Include(x => x.LedgerGroup)
                .Where(x => x.IsActive && !x.IsPartyLedger && !x.IsSystem &&
                            x.LedgerGroup.Nature == LedgerNature.Expense)
                .OrderBy(x => x.Name).ToList();
        }

        /// <summary>
        /// Choosing a known expense type again returns the existing non-party expense ledger and
        /// creates nothing. A name already used by any other kind of account is refused.
        /// </summary>
        public Result<Ledger> CreateExpenseLedger(string name, bool direct)
        {
            name = (name ?? string.Empty).Trim();
            // After trimming, a name under two characters is refused; this covers null and blank
            // input.
            if (name.Length < 2)
                return Result<Ledger>.Fail("Enter an expense type, for example Electricity or Shop Rent.\nखर्च का नाम लिखें, जैसे बिजली या दुकान किराया।");
            using var db = _factory.CreateDbContext();
            var existing = db.Ledgers.Include(x => x.LedgerGroup).FirstOrDefault(x => x.Name == name);
            if (existing is not null)
            {
                if (existing.LedgerGroup?.Nature != LedgerNature.Expense || existing.IsPartyLedger)
                    return Result<Ledger>.Fail("That name already belongs to a non-expense account.\nयह नाम किसी दूसरे खाते में पहले से है।");
                return Result<Ledger>.Ok(existing);
            }
            // The direct flag picks the preset group name, and that group must already exist.
            var groupName = ExpenseTypePresets.GroupFor(direct);
            var group = db.LedgerGroups.FirstOrDefault(x => x.Name == groupName);
            if (group is null)
                return Result<Ledger>.Fail("Expense account group is missing. Run database setup again.");
            var ledger = new Ledger { Name = name, LedgerGroupId = group.Id, IsActive = true,
                CreatedAt = DateTime.Now, CreatedBy = _session.CurrentUser?.Username };
            db.Ledgers.Add(ledger);
            db.SaveChanges();
            // Only newly created ledgers are audited; returning an existing one logs nothing.
            _audit.Log("Create", "ExpenseLedger", ledger.Name, direct ? "Direct expense" : "Indirect expense");
            return Result<Ledger>.Ok(ledger);
        }

        /// <summary>
        /// Validates and posts a new expense in one transaction. The steps run in order: date and
        /// year, amounts, supplier and account checks, GST credit rules, numbering, tax split and
        /// ledger posting.
        /// </summary>
        public Result<ExpenseEntry> Create(ExpenseCreateRequest request)
        {
            // PostingYear resolves the year for the expense date and may refuse it. The GST scheme
            // period policy then decides whether a new document is allowed on that date, and which
            // scheme and GSTIN apply.
            var postingYear = PostingYear.For(_factory, _session, request.ExpenseDate);
            if (postingYear.Refusal is not null)
                return Result<ExpenseEntry>.Fail(postingYear.Refusal);
            var year = postingYear.Year;
            var company = _session.CurrentCompany;
            if (year is null || company is null)
                return Result<ExpenseEntry>.Fail("No active company or financial year.");
            var creationBoundary = GstSchemePeriodPolicy.NewDocumentError(company, request.ExpenseDate);
            if (creationBoundary != null) return Result<ExpenseEntry>.Fail(creationBoundary);
            var gstTreatment = GstSchemePeriodPolicy.ForDocument(company, request.ExpenseDate);
            // The date is checked against the year and the books-locked date before any database
            // work.
            var locked = FyGuard.Check(year, request.ExpenseDate, company.BooksLockedUpto);
            if (!locked.Success) return Result<ExpenseEntry>.Fail(locked.Error!);
            var amountError = NumericRules.ValidateMoney(request.TotalAmount, "Expense amount");
            if (amountError != null) return Result<ExpenseEntry>.Fail(amountError);
            var paidError = NumericRules.ValidateMoney(request.PaidNowAmount, "Paid-now amount", allowZero: true);
            if (paidError != null) return Result<ExpenseEntry>.Fail(paidError);
            // Parts with more than two decimals are refused before summing, so rounding the sum
            // cannot hide sub-paisa amounts.
            if (request.PaymentParts?.Any(p => NumericRules.HasMoreThan(p.Amount, 2)) == true)
                return Result<ExpenseEntry>.Fail("Payment amounts can have at most 2 decimal places.\nभुगतान में अधिकतम 2 दशमलव रखें।");
            request.TotalAmount = Rounding.Money(request.TotalAmount);
            // Multiple tender parts are authoritative. This compatibility field preserves older callers only.
            if (request.PaymentParts != null) request.PaidNowAmount = request.PaymentParts.Sum(x => x.Amount);
            request.PaidNowAmount = Rounding.Money(request.PaidNowAmount);
            if (request.TotalAmount <= 0)
                return Result<ExpenseEntry>.Fail("Expense amount must be greater than zero.\nखर्च की रकम शून्य से अधिक रखें।");
            // The 0.005 tolerance only absorbs rounding. Example: a total of 1000.00 with 1000.01
            // paid is refused because it exceeds 1000.005.
            if (request.PaidNowAmount < 0 || request.PaidNowAmount > request.TotalAmount + 0.005m)
                return Result<ExpenseEntry>.Fail("Paid now must be between zero and the total expense.\nअभी दी गई रकम शून्य और कुल खर्च के बीच रखें।");
            if (request.ClaimInputTax && (!AllowedGstRates.Contains(request.GstRate) || request.GstRate <= 0))
                return Result<ExpenseEntry>.Fail("Choose a valid GST rate before claiming GST credit.\nGST क्रेडिट के लिए सही GST दर चुनें।");

            using var db = _factory.CreateDbContext();
            // Cloud mode is decided before the transaction opens, so a failure here returns
            // without starting one.
            var cloud = CloudMode(db);
            if (!cloud.Success) return Result<ExpenseEntry>.Fail(cloud.Error!);
            // Returns inside the try dispose this transaction without committing it, which rolls
            // back anything already saved.
            using var trx = db.Database.BeginTransaction();
            try {
            var expenseLedger = db.Ledgers.Include(x => x.LedgerGroup)
                .FirstOrDefault(x => x.Id == request.ExpenseLedgerId && x.IsActive);
            // The expense type must be active, of Expense nature and not a party ledger.
            if (expenseLedger?.LedgerGroup?.Nature != LedgerNature.Expense || expenseLedger.IsPartyLedger)
                return Result<ExpenseEntry>.Fail("Choose a valid expense type.\nसही खर्च का प्रकार चुनें।");

            Party? party = null;
            // An inactive party, or one that is neither Supplier nor Both, leaves party null
            // instead of failing. The balance and GST checks below then refuse anything that needs
            // a supplier.
            if (request.PartyId is { } partyId)
                party = db.Parties.FirstOrDefault(x => x.Id == partyId && x.IsActive
                    && (x.PartyType == PartyType.Supplier || x.PartyType == PartyType.Both));
            // Only posted bills of the same supplier count, so a bill number can be entered again
            // once its earlier expense is cancelled.
            if (party is not null && !string.IsNullOrWhiteSpace(request.SupplierBillNumber))
            {
                var billNo = request.SupplierBillNumber.Trim();
                if (db.ExpenseEntries.Any(x => x.PartyId == party.Id && x.SupplierBillNumber == billNo
                        && x.Status == InvoiceStatus.Active))
                    return Result<ExpenseEntry>.Fail($"Supplier bill {billNo} is already recorded.\nसप्लायर बिल {billNo} पहले से दर्ज है।");
            }

            // Example: a total of 1180.00 with 500.00 paid gives 680.00 owed. That needs a
            // supplier and is credited to the supplier's ledger below.
            var balance = Rounding.Money(request.TotalAmount - request.PaidNowAmount);
            if (balance > 0 && party == null)
                return Result<ExpenseEntry>.Fail("Choose a supplier when any amount will be paid later.\nबाकी रकम होने पर सप्लायर चुनें।");
            if (balance > 0 && request.DueDate != null && request.DueDate.Value.Date < request.ExpenseDate.Date)
                return Result<ExpenseEntry>.Fail("Due date cannot be before the expense date.\nदेय तारीख खर्च की तारीख से पहले नहीं हो सकती।");

            // The resolver turns either split parts or one paid-from ledger and mode into a tender
            // list. Its first part's ledger becomes the summary paid-from ledger, and SummaryMode
            // picks the summary mode.
            var tenderResult = AccountPaymentResolver.Resolve(
                db, request.PaymentParts, request.PaidFromLedgerId,
                request.PaymentMode, request.PaidNowAmount);
            if (!tenderResult.Success)
                return Result<ExpenseEntry>.Fail(tenderResult.Error!);
            var tenderParts = tenderResult.Value!;
            request.PaidFromLedgerId = tenderParts.FirstOrDefault()?.LedgerId;
            request.PaymentMode = AccountPaymentResolver.SummaryMode(tenderParts, request.PaymentMode);

            Ledger? paidFrom = null;
            // The summary ledger is checked again to be active and cash or bank before it is
            // stored on the entry.
            if (request.PaidNowAmount > 0)
            {
                if (request.PaidFromLedgerId is not { } paidFromId)
                    return Result<ExpenseEntry>.Fail("Choose where the payment was made from.\nभुगतान किस खाते से किया, वह चुनें।");
                paidFrom = db.Ledgers.FirstOrDefault(x => x.Id == paidFromId && x.IsActive && x.IsBankCash);
                if (paidFrom == null)
                    return Result<ExpenseEntry>.Fail("Choose a valid Cash/Bank/UPI/Card account.\nसही नकद/बैंक/UPI/कार्ड खाता चुनें।");
            }

            // A credit claim needs the firm on the Regular scheme on that date, a supplier whose
            // GSTIN agrees with its state code, and a supplier bill number.
            if (request.ClaimInputTax)
            {
                if (gstTreatment.GstScheme != GstScheme.Regular)
                    return Result<ExpenseEntry>.Fail("GST credit is available only to a Regular GST business.\nGST क्रेडिट केवल Regular GST व्यापार के लिए है।");
                if (party == null || string.IsNullOrWhiteSpace(party.Gstin) || string.IsNullOrWhiteSpace(party.StateCode))
                    return Result<ExpenseEntry>.Fail("GST credit needs a GST-registered supplier with state details.\nGST क्रेडिट के लिए GSTIN और राज्य वाला सप्लायर चुनें।");
                var gstCheck = Gstin.ValidateAgainstState(party.Gstin, party.StateCode);
                if (!gstCheck.Success) return Result<ExpenseEntry>.Fail(gstCheck.Error!);
                if (string.IsNullOrWhiteSpace(request.SupplierBillNumber))
                    return Result<ExpenseEntry>.Fail("Enter the supplier bill number for GST credit.\nGST क्रेडिट के लिए सप्लायर बिल नंबर लिखें।");
            }

            var taxType = party == null ? TaxType.IntraState : TaxRules.Determine(company.StateCode, party.StateCode);
            // Intra-state splits the rate in half between CGST and SGST, and inter-state puts the
            // whole rate into IGST. Example: 18% intra-state passes 9 and 9, while inter-state
            // passes 0, 0 and 18. The total is what the bill asks, tax included, so a claim splits
            // the tax out of it (1180 at 18% gives 1000 taxable); without a claim, none is.
            var tax = request.ClaimInputTax
                ? _tax.ComputeLine(1, request.TotalAmount, 0, taxType,
                    taxType == TaxType.IntraState ? request.GstRate / 2 : 0,
                    taxType == TaxType.IntraState ? request.GstRate / 2 : 0,
                    taxType == TaxType.InterState ? request.GstRate : 0, 0, SalePriceTaxMode.Inclusive)
                : new LineTax(request.TotalAmount, 0, 0, 0, 0, 0, 0, 0, 0,
                    Rounding.Money(request.TotalAmount));

            // The sync id is set only in cloud mode, and a Composition firm stores an empty GSTIN
            // snapshot. A due date exists only when something is owed: it is the given date, or
            // the expense date plus the supplier's credit days (30 credit days puts it 30 days
            // after the expense date).
            var expense = new ExpenseEntry
            {
                CloudDocumentSyncId = cloud.Value ? Guid.NewGuid() : null,
                ExpenseNumber = _numbers.Next(db, year.Id, VoucherType.Expense, "EXP"),
                ExpenseDate = request.ExpenseDate.Date,
                FinancialYearId = year.Id,
                ExpenseLedgerId = expenseLedger.Id,
                PartyId = party?.Id,
                SupplierBillNumber = Clean(request.SupplierBillNumber),
                SupplierBillDate = request.SupplierBillDate?.Date,
                DueDate = balance > 0 ? request.DueDate?.Date ?? request.ExpenseDate.Date.AddDays(party?.CreditDays ?? 0) : null,
                ClaimInputTax = request.ClaimInputTax,
                GstRate = request.ClaimInputTax ? request.GstRate : 0,
                TaxType = taxType,
                GstSchemeSnapshot = gstTreatment.GstScheme,
                FirmGstinSnapshot = gstTreatment.GstScheme == GstScheme.Composition ? "" : gstTreatment.Gstin,
                TaxableAmount = tax.Taxable,
                CgstAmount = tax.CgstAmount,
                SgstAmount = tax.SgstAmount,
                IgstAmount = tax.IgstAmount,
                TotalAmount = request.TotalAmount,
                PaidNowAmount = request.PaidNowAmount,
                PaidFromLedgerId = paidFrom?.Id,
                PaymentMode = request.PaymentMode,
                Narration = Clean(request.Narration),
                Status = InvoiceStatus.Active,
                CreatedAt = DateTime.Now,
                CreatedBy = _session.CurrentUser?.Username
            };
            foreach (var part in tenderParts)
                expense.PaymentParts.Add(new AccountPaymentPart {
                    LedgerId = part.LedgerId, PaymentMode = part.PaymentMode, Amount = part.Amount });
            db.ExpenseEntries.Add(expense);
            // This save assigns expense.Id, which the poster uses as the voucher id.
            db.SaveChanges();

            var poster = new LedgerPoster(db, VoucherType.Expense, expense.Id,
                expense.ExpenseNumber, expense.ExpenseDate, year.Id);
            // The debits are the taxable amount and any input tax heads; the credits are the
            // tender parts and the owed balance, and these should net to the same total.
            poster.Debit(expense.ExpenseLedgerId, expense.TaxableAmount, expense.Narration ?? "Expense");
            if (expense.CgstAmount > 0) poster.Debit(LedgerId(db, "Input CGST"), expense.CgstAmount, "Input CGST");
            if (expense.SgstAmount > 0) poster.Debit(LedgerId(db, "Input SGST"), expense.SgstAmount, "Input SGST");
            if (expense.IgstAmount > 0) poster.Debit(LedgerId(db, "Input IGST"), expense.IgstAmount, "Input IGST");
            foreach (var part in tenderParts)
                poster.Credit(part.LedgerId, part.Amount,
                    $"Paid now · {part.PaymentMode} · {expense.ExpenseNumber}");
            // party cannot be null here, because a positive balance without a supplier was refused
            // earlier.
            if (balance > 0) poster.Credit(party!.LedgerId, balance, "Expense due · " + expense.ExpenseNumber);
            poster.AssertBalanced();
            db.SaveChanges();
            // The cloud posting is queued only after the ledger rows are saved, and a failed
            // enqueue rolls back the expense and its ledger rows together.
            if (cloud.Value)
            {
                var queued = _cloud.EnqueueExpenseCreate(db, expense, expense.PaymentParts.ToList());
                if (!queued.Success) { trx.Rollback(); return Result<ExpenseEntry>.Fail(queued.Error!); }
                db.SaveChanges();
            }
            trx.Commit();
            _audit.Log("Post", "Expense", expense.ExpenseNumber,
                $"₹{expense.TotalAmount:N2} · {expenseLedger.Name}" + (balance > 0 ? $" · Due ₹{balance:N2}" : ""));
            return Result<ExpenseEntry>.Ok(expense);
            }
            catch (Exception ex) { trx.Rollback(); return Result<ExpenseEntry>.Fail("Could not save expense: " + ex.Message); }
        }

        /// <summary>
        /// Records a later payment against a posted expense that has a supplier. The payment cannot
        /// exceed the remaining balance.
        /// </summary>
        public Result<ExpensePayment> Pay(ExpensePaymentRequest request)
        {
            if (request.PaymentParts?.Any(p => NumericRules.HasMoreThan(p.Amount, 2)) == true)
                return Result<ExpensePayment>.Fail("Payment amounts can have at most 2 decimal places.\nभुगतान में अधिकतम 2 दशमलव रखें।");
            // When parts are sent, their sum replaces the single amount before it is validated.
            if (request.PaymentParts != null) request.Amount = request.PaymentParts.Sum(x => x.Amount);
            var amountError = NumericRules.ValidateMoney(request.Amount, "Payment amount");
            if (amountError != null) return Result<ExpensePayment>.Fail(amountError);
            request.Amount = Rounding.Money(request.Amount);
            if (request.Amount <= 0) return Result<ExpensePayment>.Fail("Payment amount must be greater than zero.\nभुगतान की रकम शून्य से अधिक रखें।");
            var postingYear = PostingYear.For(_factory, _session, request.PaymentDate);
            if (postingYear.Refusal is not null) return Result<ExpensePayment>.Fail(postingYear.Refusal);
            var year = postingYear.Year;
            if (year is null) return Result<ExpensePayment>.Fail("No active financial year.");
            var locked = FyGuard.Check(year, request.PaymentDate, _session.CurrentCompany?.BooksLockedUpto);
            if (!locked.Success) return Result<ExpensePayment>.Fail(locked.Error!);
            using var db = _factory.CreateDbContext();
            var cloud = CloudMode(db);
            if (!cloud.Success) return Result<ExpensePayment>.Fail(cloud.Error!);
            using var trx = db.Database.BeginTransaction();
            try {
            var expense = db.ExpenseEntries.Include(x => x.Party).Include(x => x.Payments)
                .FirstOrDefault(x => x.Id == request.ExpenseEntryId);
            if (expense == null || expense.Status != InvoiceStatus.Active)
                return Result<ExpensePayment>.Fail("Expense bill not found or cancelled.\nखर्च का बिल नहीं मिला या रद्द है।");
            if (expense.Party == null)
                return Result<ExpensePayment>.Fail("This expense has no supplier balance to pay.");
            // Cancelled payments are not counted. Example: a total of 1000.00 with 400.00 paid now
            // and a posted payment of 300.00 leaves 300.00; a request for 300.01 is refused
            // because it exceeds 300.005.
            var paid = expense.PaidNowAmount + expense.Payments.Where(x => x.Status == InvoiceStatus.Active).Sum(x => x.Amount);
            var balance = Rounding.Money(expense.TotalAmount - paid);
            if (request.Amount > balance + 0.005m)
                return Result<ExpensePayment>.Fail($"Payment is more than the balance ₹{balance:N2}.\nभुगतान बाकी ₹{balance:N2} से अधिक है।");
            var tenderResult = AccountPaymentResolver.Resolve(
                db, request.PaymentParts, request.PaidFromLedgerId != 0 ? request.PaidFromLedgerId : null,
                request.PaymentMode, request.Amount);
            if (!tenderResult.Success) return Result<ExpensePayment>.Fail(tenderResult.Error!);
            var tenderParts = tenderResult.Value!;
            // The first part's ledger becomes the summary paid-from ledger, and it is checked
            // below to be active and cash or bank.
            request.PaidFromLedgerId = tenderParts[0].LedgerId;
            request.PaymentMode = AccountPaymentResolver.SummaryMode(
                tenderParts, request.PaymentMode);
            var paidFrom = db.Ledgers.FirstOrDefault(x => x.Id == request.PaidFromLedgerId && x.IsActive && x.IsBankCash);
            if (paidFrom == null) return Result<ExpensePayment>.Fail("Choose a valid Cash/Bank/UPI/Card account.");
            var payment = new ExpensePayment
            {
                CloudDocumentSyncId = cloud.Value ? Guid.NewGuid() : null,
                PaymentNumber = _numbers.Next(db, year.Id, VoucherType.ExpensePayment, "EPM"),
                PaymentDate = request.PaymentDate.Date,
                FinancialYearId = year.Id,
                ExpenseEntryId = expense.Id,
                PaidFromLedgerId = paidFrom.Id,
                PaymentMode = request.PaymentMode,
                Amount = request.Amount,
                RefNumber = Clean(request.RefNumber),
                Narration = Clean(request.Narration),
                Status = InvoiceStatus.Active,
                CreatedAt = DateTime.Now,
                CreatedBy = _session.CurrentUser?.Username
            };
            foreach (var part in tenderParts)
                payment.PaymentParts.Add(new AccountPaymentPart {
                    LedgerId = part.LedgerId, PaymentMode = part.PaymentMode, Amount = part.Amount });
            db.ExpensePayments.Add(payment);
            db.SaveChanges();
            var poster = new LedgerPoster(db, VoucherType.ExpensePayment, payment.Id,
                payment.PaymentNumber, payment.PaymentDate, year.Id);
            // One debit for the full amount is set against one credit per tender part.
            poster.Debit(expense.Party.LedgerId, payment.Amount, "Expense payment · " + expense.ExpenseNumber);
            foreach (var part in tenderParts)
                poster.Credit(part.LedgerId, part.Amount,
                    payment.Narration ?? $"Expense payment · {part.PaymentMode} · {expense.ExpenseNumber}");
            poster.AssertBalanced();
            db.SaveChanges();
            if (cloud.Value)
            {
                var queued = _cloud.EnqueueExpensePayment(db, payment, payment.PaymentParts.ToList());
                if (!queued.Success) { trx.Rollback(); return Result<ExpensePayment>.Fail(queued.Error!); }
                db.SaveChanges();
            }
            trx.Commit();
            _audit.Log("Post", "ExpensePayment", payment.PaymentNumber,
                $"{expense.ExpenseNumber} · ₹{payment.Amount:N2}");
            return Result<ExpensePayment>.Ok(payment);
            }
            catch (Exception ex) { trx.Rollback(); return Result<ExpensePayment>.Fail("Could not save payment: " + ex.Message); }
        }

        /// <summary>
        /// Cancels a posted payment. It reverses its voucher with rows dated today, marks it
        /// Cancelled and queues the cloud cancel in cloud mode. The parent expense's balance rises
        /// by the cancelled amount.
        /// </summary>
        public Result CancelPayment(int paymentId, string reason)
        {
            using var db = _factory.CreateDbContext();
            var cloud = CloudMode(db);
            if (!cloud.Success) return Result.Fail(cloud.Error!);
            using var trx = db.Database.BeginTransaction();
            try {
            var payment = db.ExpensePayments.Find(paymentId);
            if (payment == null || payment.Status != InvoiceStatus.Active)
                return Result.Fail("Payment not found or already cancelled.");
            // Refused when the payment date is on or before the books-lock date, or its year is
            // closed.
            var msg = ChangeGuard(db, payment.PaymentDate, payment.FinancialYearId);
            if (msg != null) return Result.Fail(msg);
            // In cloud mode, a payment without a sync id is refused.
            if (cloud.Value && payment.CloudDocumentSyncId is null)
                return Result.Fail("This payment predates cloud synchronization and cannot be cancelled in cloud mode.");
            // The same date is used for the local reversal and is passed to the queued cloud
            // cancel.
            var cancelledOn = DateTime.Today;
            ReverseLedger(db, VoucherType.ExpensePayment, payment.Id, payment.PaymentNumber,
                payment.FinancialYearId, cancelledOn);
            payment.Status = InvoiceStatus.Cancelled;
            payment.ModifiedAt = DateTime.Now;
            payment.ModifiedBy = _session.CurrentUser?.Username;
            db.SaveChanges();
            if (cloud.Value)
            {
                var queued = _cloud.EnqueueExpensePaymentCancel(
                    db, payment, Clean(reason) ?? "Cancelled", cancelledOn);
                if (!queued.Success) { trx.Rollback(); return Result.Fail(queued.Error!); }
                db.SaveChanges();
            }
            trx.Commit();
            _audit.Log("Cancel", "ExpensePayment", payment.PaymentNumber, Clean(reason));
            return Result.Ok();
            }
            catch (Exception ex) { trx.Rollback(); return Result.Fail("Could not cancel payment: " + ex.Message); }
        }

        /// <summary>
        /// Cancels a posted expense by reversing its voucher with rows dated today and marking it
        /// Cancelled. In cloud mode it also queues the cloud cancel in the same transaction.
        /// </summary>
        public Result Cancel(int expenseId, string reason)
        {
            using var db = _factory.CreateDbContext();
            var cloud = CloudMode(db);
            if (!cloud.Success) return cloud;
            using var trx = db.Database.BeginTransaction();
            try {
            var expense = db.ExpenseEntries.Include(x => x.Payments).FirstOrDefault(x => x.Id == expenseId);
            if (expense == null || expense.Status != InvoiceStatus.Active)
                return Result.Fail("Expense not found or already cancelled.");
            var msg = ChangeGuard(db, expense.ExpenseDate, expense.FinancialYearId);
            if (msg != null) return Result.Fail(msg);
            // Any posted later payment blocks the cancel, so the payments must be cancelled first;
            // this keeps the supplier ledger from holding payments against a cancelled bill.
            if (expense.Payments.Any(x => x.Status == InvoiceStatus.Active))
                return Result.Fail("Cancel its later payments first, then cancel this expense.\nपहले बाद के भुगतान रद्द करें, फिर खर्च रद्द करें।");
            if (cloud.Value && expense.CloudDocumentSyncId is null)
                return Result.Fail("This expense predates cloud synchronization and cannot be cancelled in cloud mode.");
            var cancelledOn = DateTime.Today;
            ReverseLedger(db, VoucherType.Expense, expense.Id, expense.ExpenseNumber,
                expense.FinancialYearId, cancelledOn);
            expense.Status = InvoiceStatus.Cancelled;
            expense.ModifiedAt = DateTime.Now;
            expense.ModifiedBy = _session.CurrentUser?.Username;
            db.SaveChanges();
            if (cloud.Value)
            {
                var queued = _cloud.EnqueueExpenseCancel(
                    db, expense, Clean(reason) ?? "Cancelled", cancelledOn);
                if (!queued.Success) { trx.Rollback(); return Result.Fail(queued.Error!); }
                db.SaveChanges();
            }
            trx.Commit();
            _audit.Log("Cancel", "Expense", expense.ExpenseNumber, Clean(reason));
            return Result.Ok();
            }
            catch (Exception ex) { trx.Rollback(); return Result.Fail("Could not cancel expense: " + ex.Message); }
        }

        /// <summary>
        /// Returns at most take rows, newest Id first. CountSearch applies the same filter without
        /// the cap, so the count can exceed the rows shown.
        /// </summary>
        public List<ExpenseRow> Search(DateTime from, DateTime to, string? text = null, int take = 2000)
        {
            using var db = _factory.CreateDbContext();
            return SearchQuery(db, from, to, text).Include(x => x.ExpenseLedger)
                .Include(x => x.Party).Include(x => x.Payments).OrderByDescending(x => x.Id).Take(take)
                .AsEnumerable().Select(ToRow).ToList();
        }

        public int CountSearch(DateTime from, DateTime to, string? text = null)
        {
            using var db = _factory.CreateDbContext();
            return SearchQuery(db, from, to, text).Count();
        }

        public decimal PostedTotal(DateTime from, DateTime to, string? text = null)
        {
            using var db = _factory.CreateDbContext();
            // The amounts are read into memory and then summed, so an empty match gives zero.
            // Cancelled entries are left out of the total even though Search lists them.
            return SearchQuery(db, from, to, text)
                .Where(x => x.Status == InvoiceStatus.Active)
                .Select(x => x.TotalAmount).ToList().Sum();
        }

        /// <summary>
        /// Both bounds are compared by date only, and stored expense dates are date-only, so the to
        /// date includes its whole day. Trimmed text is matched as a substring of the number,
        /// expense type, party name, supplier bill number or narration.
        /// </summary>
        private static IQueryable<ExpenseEntry> SearchQuery(BillingDbContext db,
            DateTime from, DateTime to, string? text)
        {
            var q = db.ExpenseEntries.Where(x => x.ExpenseDate >= from.Date && x.ExpenseDate <= to.Date);
            if (string.IsNullOrWhiteSpace(text)) return q;
            var t = text.Trim();
            return q.Where(x => x.ExpenseNumber.Contains(t) || x.ExpenseLedger.Name.Contains(t)
                || (x.Party != null && x.Party.Name.Contains(t))
                || (x.SupplierBillNumber != null && x.SupplierBillNumber.Contains(t))
                || (x.Narration != null && x.Narration.Contains(t)));
        }

        /// <summary>
        /// Lists posted expenses with a supplier, earliest due date first and then by Id. The
        /// balance is worked out in memory by ToRow, and only rows owing more than 0.005 are kept.
        /// </summary>
        public List<ExpenseRow> Outstanding()
        {
            using var db = _factory.CreateDbContext();
            return db.ExpenseEntries.Include(x => x.ExpenseLedger).Include(x => x.Party).Include(x => x.Payments)
                .Where(x => x.Status == InvoiceStatus.Active && x.PartyId != null).OrderBy(x => x.DueDate).ThenBy(x => x.Id)
                .AsEnumerable().Select(ToRow).Where(x => x.Balance > 0.005m).ToList();
        }

        /// <summary>
        /// Loads the entry with its type, party, payments, and the payment parts and ledgers of
        /// both the entry and its payments.
        /// </summary>
        public ExpenseEntry? Get(int id)
        {
            using var db = _factory.CreateDbContext();
            return db.ExpenseEntries.Include(x => x.ExpenseLedger).Include(x => x.Party)
                .Include(x => x.Payments).ThenInclude(x => x.PaidFromLedger).Include(x => x.Payments)
                .ThenInclude(x => x.PaymentParts).ThenInclude(x => x.Ledger)
                .Include(x => x.PaymentParts).ThenInclude(x => x.Ledger)
                .FirstOrDefault(x => x.Id == id);
        }

        /// <summary>
        /// Paid is the paid-now amount plus posted later payments, and the balance is clamped at
        /// zero. With no party, the row shows the direct-payment label and a party ledger id of 0.
        /// </summary>
        private static ExpenseRow ToRow(ExpenseEntry x)
        {
            var paid = x.PaidNowAmount + x.Payments.Where(p => p.Status == InvoiceStatus.Active).Sum(p => p.Amount);
            return new ExpenseRow(x.Id, x.ExpenseNumber, x.ExpenseDate, x.ExpenseLedger?.Name ?? "?",
                x.Party?.Name ?? "Paid directly · सीधा भुगतान", x.SupplierBillNumber, x.TotalAmount, paid,
                Math.Max(0, Rounding.Money(x.TotalAmount - paid)), x.DueDate, x.ClaimInputTax, x.Status,
                x.Narration, x.Party?.LedgerId ?? 0);
        }

        /// <summary>
        /// Returns null when a change is allowed. The lock date itself is locked, and a year that
        /// cannot be found counts as closed.
        /// </summary>
        private string? ChangeGuard(BillingDbContext db, DateTime date, int fyId)
        {
            var locked = _session.CurrentCompany?.BooksLockedUpto;
            if (locked != null && date.Date <= locked.Value.Date)
                return $"Books are locked till {locked.Value:dd-MM-yyyy}.\nबही {locked.Value:dd-MM-yyyy} तक लॉक है।";
            var year = db.FinancialYears.Find(fyId);
            return year != null && !year.IsLocked ? null : "This entry belongs to a closed year.\nयह बंद साल की एंट्री है।";
        }

        /// <summary>
        /// Adds a copy of each existing row of the voucher with debit and credit swapped, dated on
        /// the cancel date. The original rows stay, so each ledger nets to zero: a 1000 debit to
        /// the expense ledger gains a 1000 credit. The rows are read with ToList before any are
        /// added, and callers run this only while the document is Posted.
        /// </summary>
        private static void ReverseLedger(BillingDbContext db, VoucherType type, int id,
            string number, int fyId, DateTime cancelledOn)
        {
            foreach (var row in db.LedgerTransactions.Where(x => x.VoucherType == type && x.VoucherId == id).ToList())
                db.LedgerTransactions.Add(new LedgerTransaction { LedgerId = row.LedgerId, VoucherType = type,
                    VoucherId = id, VoucherNumber = number, TransactionDate = cancelledOn.Date,
                    DebitAmount = row.CreditAmount, CreditAmount = row.DebitAmount,
                    Narration = "Cancellation of " + number, FinancialYearId = fyId, CreatedAt = DateTime.Now });
        }

        /// <summary>
        /// First throws when no ledger has that name; in Create and Pay the throw lands in their
        /// catch, which rolls back.
        /// </summary>
        private static int LedgerId(BillingDbContext db, string name)
            => db.Ledgers.Where(x => x.Name == name).Select(x => x.Id).First();
        /// <summary>
        /// Blank or whitespace text becomes null, so stored optional text is either trimmed or
        /// absent.
        /// </summary>
        private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
