/*
 * Validates and writes the shop's master data through short-lived contexts from _factory. Each
 * public method opens its own context, runs its checks in order and saves. Where it changes an
 * item, it writes an _audit entry after the save succeeds. The read-only assessment and the
 * permanent delete both use BuildItemLifecycleAssessment, so the reasons shown to the operator are
 * the same ones that block deletion. Party saving normalises the input and rejects duplicates by
 * GSTIN, supplier name and customer phone, then saves a ledger before the party that points to it.
 * Party searches share one filter query, so a capped list and its full count always agree.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Parties, ledgers user boundary. Every party gets its own Sundry Debtors /
/// Sundry Creditors sub-ledger, auto-created — never typed by the operator.
/// </summary>
public partial class MasterDataService
{
    /// <summary>
    /// Re-prices an item's selling rate (ex-GST). This is how a wholesale
    /// rate gets corrected at purchase.
    /// </summary>
    public Result UpdateSalePrice(int itemId, decimal saleRate)
    {
        // Zero and negative rates are rejected before any database work, so invalid input never
        // opens a context.
        if (saleRate <= 0)
            return Result.Fail("Enter a Selling Price more than zero.\nविक्रय भाव शून्य से अधिक रखें।");
        // Precision is capped at four decimals, so a rate like 12.34567 is refused here rather
        // than rounded silently.
        if (NumericRules.HasMoreThan(saleRate, 4))
            return Result.Fail("Selling Price can have at most 4 decimal places.\nभाव में अधिकतम 4 दशमलव रखें।");

        using var db = _factory.CreateDbContext();
        var item = db.Items.FirstOrDefault(i => i.Id == itemId);
        if (item == null)
            return Result.Fail("Item not found.");
        // Every item-changing method here refuses the item whose code equals OpdFeeItemCode, so
        // its rate stays fixed.
        if (item.ItemCode == OpdFeeItemCode)
            return Result.Fail("The protected OPD service item cannot be edited.");

        // MRP-backed items derive their wholesale price from the MRP. Letting a
        // scanned bill quietly overwrite the rate here would make the customer
        // pay the MRP pro-rata while the invoice still says "WHS" — and it
        // silently undid any change made in Item Master.
        if (item.SalePriceMethod == SalePriceMethod.MrpDiscount)
            return Result.Fail("This selling price is derived from MRP. Change the MRP discount in Item Master instead.");

        // Find returns null when TaxSlabId matches no slab, and in that case the MRP comparison
        // below is skipped entirely.
        var taxSlab = db.TaxSlabs.Find(item.TaxSlabId);
        // ChargesOutputGst decides, for today's date from _clock, whether output GST applies. When
        // it returns no value, the out message explains the block and is returned unchanged as the
        // failure.
        var charges = ChargesOutputGst(db, _clock.Today, out var gstBlocked);
        if (!charges.HasValue)
            return Result.Fail(gstBlocked);
        var applyCharges = charges.Value;

        // The per-unit, customer-facing MRP check. MRP is a per-piece retail
        // price while the selling rate is often per pack — comparing the two
        // raw tripped honest wholesale rates (a 35-unit pack at ₹43 exceeds
        // its per-piece MRP ₹1.25) and blocked the item everywhere. Compare
        // what the customer actually pays per unit, the same way Item Master
        // applies the rule.
        if (item.Mrp > 0 && taxSlab != null)
        {
            var paysPerUnit = WholesalePricingService.CustomerPaysPerUnit(
                saleRate, item.SalePriceTaxMode, taxSlab, applyCharges);
            // Half a paisa of tolerance absorbs rounding: with MRP ₹1.25, a per-unit payment of
            // ₹1.254 passes while ₹1.256 fails.
            if (paysPerUnit > item.Mrp + 0.005m)
                return Result.Fail(
                    $"Selling Price makes the customer pay ₹{paysPerUnit:0.00}, above MRP ₹{item.Mrp:0.00}.\n" +
                    $"विक्रय भाव से ग्राहक ₹{paysPerUnit:0.00} देगा, जो MRP ₹{item.Mrp:0.00} से अधिक है।");
        }

        // An unchanged rate returns success without saving or writing an audit entry, so repeated
        // corrections leave no noise in the log.
        if (item.SaleRate == saleRate) return Result.Ok();
        item.SaleRate = saleRate;
        item.ModifiedAt = System.DateTime.Now;
        db.SaveChanges();
        // The audit entry is written only after SaveChanges returns; a failed save throws before
        // reaching it.
        _audit.Log("Update", "Item", item.ItemCode, $"Selling Price → ₹{saleRate:0.00} (corrected at purchase)");
        return Result.Ok();
    }

    /// <summary>
    /// The item is loaded untracked because nothing is changed, and a missing id yields the
    /// NotFound assessment rather than a failure result.
    /// </summary>
    public ItemLifecycleAssessment AssessItemLifecycle(int itemId)
    {
        using var db = _factory.CreateDbContext();
        var item = db.Items.AsNoTracking().FirstOrDefault(i => i.Id == itemId);
        return item == null
            ? ItemLifecycleAssessment.NotFound(itemId)
            : BuildItemLifecycleAssessment(db, item);
    }

    /// <summary>
    /// Permanently removes a MasterItem only when no local record or stock
    /// movement references it. Referenced items stay visible and can only be
    /// retired, preserving historical bills, purchases, batches and reports.
    /// </summary>
    public Result DeleteUnusedItem(int itemId)
    {
        // The guards run cheapest first: permission, then cloud support for the whole database,
        // then the item lookup and its history queries.
        if (!_session.Can("Items", PermissionAction.Delete))
            return Result.Fail("You do not have permission to delete items.");

        using var db = _factory.CreateDbContext();
        // CloudWriteSafety can veto master deletion for the entire database, and its failure
        // result is returned as it stands.
        var cloudRestriction = CloudWriteSafety.EnsureSupported(
            db, CloudUnsupportedWrite.MasterDeletion);
        if (!cloudRestriction.Success)
            return cloudRestriction;

        var item = db.Items.FirstOrDefault(i => i.Id == itemId);
        if (item == null)
            return Result.Fail("Item not found.");
        if (item.ItemCode == OpdFeeItemCode)
            return Result.Fail("The protected OPD service item cannot be deleted.");

        // The same assessment that AssessItemLifecycle shows the operator decides here, so any
        // single listed reason blocks deletion.
        var assessment = BuildItemLifecycleAssessment(db, item);
        if (!assessment.CanPermanentlyDelete)
            return Result.Fail(
                "This item has stock or saved history and cannot be deleted. Retire it instead.");

        // Code and name are copied before Remove so the audit entry can still describe the item
        // after the row is gone.
        var code = item.ItemCode;
        var name = item.ItemName;
        db.Items.Remove(item);
        // If the database rejects the delete, for example because a reference appeared between the
        // assessment and this save, the resulting DbUpdateException becomes advice to retire the
        // item instead.
        try { db.SaveChanges(); }
        catch (DbUpdateException)
        {
            return Result.Fail(
                "This item was used by another entry and can no longer be deleted. Retire it instead.");
        }

        _audit.Log("Delete", "Item", code, $"Unused item permanently deleted: {name}");
        return Result.Ok();
    }

    /// <summary>
    /// Retires an unused item while preserving its MasterItem id and every
    /// historical foreign-key reference. A retired item is hidden from new
    /// billing, but it can later be restored.
    /// </summary>
    public Result SetItemActive(int itemId, bool active)
    {
        // Retiring and restoring both require the Delete permission on Items, the same permission
        // that permanent deletion needs.
        if (!_session.Can("Items", PermissionAction.Delete))
            return Result.Fail("You do not have permission to retire or restore items.");

        using var db = _factory.CreateDbContext();
        var item = db.Items.FirstOrDefault(i => i.Id == itemId);
        if (item == null)
            return Result.Fail("Item not found.");
        if (item.ItemCode == OpdFeeItemCode)
            return Result.Fail("The protected OPD service item must remain active.");
        // Setting the state the item already has is a successful no-op, with no save and no audit
        // entry.
        if (item.IsActive == active)
            return Result.Ok();

        item.IsActive = active;
        item.ModifiedAt = System.DateTime.Now;
        db.SaveChanges();
        // The audit action names the direction, Restore or Retire, so the log shows which way the
        // change went.
        _audit.Log(active ? "Restore" : "Retire", "Item", item.ItemCode,
            active
                ? "Item restored for billing: " + item.ItemName
                : "Item retired; saved history retained: " + item.ItemName);
        return Result.Ok();
    }

    /// <summary>
    /// True when this DB has no cloud firm link.
    /// </summary>
    public bool SerialNumbersAvailable()
    {
        using var db = _factory.CreateDbContext();
        // Any link row at all, whatever its content, makes this return false.
        return !db.CloudFirmLinks.Any();
    }

    public bool IsLiveCloudFirm()
    {
        using var db = _factory.CreateDbContext();
        // Uses the same check that BuildItemLifecycleAssessment uses to block deletion of every
        // item.
        return CloudWriteSafety.IsOperationalCloudFirm(db);
    }

    private static ItemLifecycleAssessment BuildItemLifecycleAssessment(
        BillingDbContext db, Item item)
    {
        // Every applicable reason is collected rather than stopping at the first, so the operator
        // sees them all. The item is deletable only when the list stays empty.
        var reasons = new List<string>();
        // A live cloud firm blocks deletion of every item, even one with no local references at
        // all.
        if (CloudWriteSafety.IsOperationalCloudFirm(db))
            reasons.Add("this shop's items are kept in Meltedex Cloud");
        // A current or opening quantity other than zero counts, and that includes negative stock.
        if (item.CurrentStockQty != 0m || item.OpeningStockQty != 0m)
            reasons.Add("stock balance exists");
        // Each Any runs as its own existence query, so no referencing rows are loaded into memory.
        if (db.StockTransactions.Any(x => x.ItemId == item.Id))
            reasons.Add("stock history exists");
        if (db.ItemBatches.Any(x => x.ItemId == item.Id))
            reasons.Add("batch history exists");
        if (db.SalesInvoiceItems.Any(x => x.ItemId == item.Id)
            || db.PurchaseInvoiceItems.Any(x => x.ItemId == item.Id)
            // A return against an old bill and a manual credit/debit line can
            // remain financial history after the original invoice is edited.
            || db.CreditNoteItems.Any(x => x.ItemId == item.Id)
            || db.DebitNoteItems.Any(x => x.ItemId == item.Id))
            reasons.Add("bill or return history exists");
        if (db.SalesOrderItems.Any(x => x.ItemId == item.Id))
            reasons.Add("sales-order history exists");
        // The item counts as used whether a voucher produced it or consumed it as an input.
        if (db.ProductionVouchers.Any(x => x.OutputItemId == item.Id)
            || db.ProductionInputs.Any(x => x.ItemId == item.Id))
            reasons.Add("production history exists");
        if (db.ItcReversals.Any(x => x.ItemId == item.Id))
            reasons.Add("ITC-reversal history exists");
        return new ItemLifecycleAssessment(
            item.Id, item.ItemCode, item.ItemName, item.IsActive,
            reasons.Count == 0, reasons);
    }

    // -- Parties -------------------------------------------------------------

    /// <summary>
    /// Front-desk search. <paramref name="type"/> limits the matches when the
    /// caller wants only customers (<see cref="Core.PartyType.Customer"/>) or
    /// only companies / suppliers (<see cref="Core.PartyType.Supplier"/>) —
    /// "Both" parties turn up in either search. <see cref="Parties"/> caps the
    /// rows it takes: 10,000 walk-in names must never come down on every
    /// keystroke.
    /// </summary>
    private static IQueryable<Party> PartiesQuery(
        BillingDbContext db, string? search, PartyType? type)
    {
        // Inactive parties never appear in either the searches or the counts.
        var query = db.Parties.Where(p => p.IsActive);
        // A null type, or PartyType.Both itself, applies no type filter and returns every active
        // party.
        if (type == PartyType.Customer)
            query = query.Where(p => p.PartyType == PartyType.Customer || p.PartyType == PartyType.Both);
        if (type == PartyType.Supplier)
            query = query.Where(p => p.PartyType == PartyType.Supplier || p.PartyType == PartyType.Both);
        // Matching is case-insensitive and finds the text anywhere in the name, GSTIN or phone.
        // Null GSTINs and phones are guarded, so they simply never match.
        if (!string.IsNullOrWhiteSpace(search))
            query = query.Where(p => p.Name.ToLower().Contains(search.ToLower())
                || (p.Gstin != null && p.Gstin.ToLower().Contains(search.ToLower()))
                || (p.Phone != null && p.Phone.ToLower().Contains(search.ToLower())));
        return query;
    }

    public List<Party> Parties(
        string? search = null, PartyType? type = null, int take = 2000)
    {
        using var db = _factory.CreateDbContext();
        // Sorting by name before Take makes the cap keep the alphabetically first rows, so
        // repeating a search returns the same page.
        return PartiesQuery(db, search, type).OrderBy(p => p.Name).Take(take).ToList();
    }

    /// <summary>The full count behind a capped <see cref="Parties"/> search.</summary>
    public int CountParties(string? search = null, PartyType? type = null)
    {
        using var db = _factory.CreateDbContext();
        // Applies the identical filter without Take, so a caller can tell when the list was cut
        // off.
        return PartiesQuery(db, search, type).Count();
    }

    public Party? GetParty(int id)
    {
        using var db = _factory.CreateDbContext();
        // Primary-key lookup that returns null when no party has this id.
        return db.Parties.Find(id);
    }

    /// <summary>The party master behind a party's ledger — ledgers are the
    /// accounting view of the same party, so reports use this to reach the
    /// GSTIN when applying reverse-charge rules.</summary>
    public Party? PartyOfLedger(int ledgerId)
    {
        using var db = _factory.CreateDbContext();
        // Returns null for any ledger that no party points to.
        return db.Parties.AsNoTracking().FirstOrDefault(p => p.LedgerId == ledgerId);
    }

    public Result SaveParty(Party party)
    {
        // A name made only of whitespace counts as missing.
        if (string.IsNullOrWhiteSpace(party.Name))
            return Result.Fail("Party name is required.");

        // Trim side-space — a trailing space otherwise defeats the duplicate-
        // GSTIN check below and seeds a divergent ledger name.
        party.Name = party.Name.Trim();
        // GSTINs are stored trimmed and upper-cased, and blanks become null. The duplicate check
        // then compares like with like, and any number of parties may have no GSTIN.
        party.Gstin = string.IsNullOrWhiteSpace(party.Gstin) ? null : party.Gstin.Trim().ToUpperInvariant();
        party.Phone = string.IsNullOrWhiteSpace(party.Phone) ? null : party.Phone.Trim();

        // Runs after normalisation and before any context opens, so invalid money values never
        // reach the database.
        if (party.CreditDays < 0 || party.CreditLimit < 0 || party.OpeningBalance < 0)
            return Result.Fail("Credit days, credit limit and opening balance cannot be negative.\nउधार और शुरुआती बाकी शून्य से कम नहीं हो सकते।");
        if (NumericRules.HasMoreThan(party.CreditLimit, 2) || NumericRules.HasMoreThan(party.OpeningBalance, 2))
            return Result.Fail("Money values can have at most 2 decimal places.\nरकम में अधिकतम 2 दशमलव रखें।");

        // GSTIN prefix must match the party's state — a Rajasthan party
        // carrying an Odisha GSTIN is a classic data-entry slip that
        // quietly flips the party to inter-state on every future bill.
        var check = Gstin.ValidateAgainstState(party.Gstin, party.StateCode);
        if (!check.Success)
            return Result.Fail(check.Error!);

        using var db = _factory.CreateDbContext();

        // The guard is needed only for a new party with a non-zero opening balance while the
        // _cloudOpening workflow is active; edits never need it.
        var openingGuardRequired = party.Id == 0
            && party.OpeningBalance != 0
            && _cloudOpening.IsActive(db);
        // With the guard, the ledger, the party and the queued opening balance commit together.
        // Any return before Commit disposes the transaction and rolls back whatever was already
        // saved. Without the guard the scope is null, and each SaveChanges stands on its own.
        using var openingWorkflowScope = openingGuardRequired
            ? db.Database.BeginTransaction()
            : null;

        // Fail early on a duplicate GSTIN with an actionable message.
        if (party.Gstin is not null &&
            db.Parties.Any(p => p.Id != party.Id && p.Gstin == party.Gstin))
            return Result.Fail(
                "This GSTIN already belongs to another party.\nयह GSTIN पहले से दूसरी पार्टी में है।");

        // Other parties are loaded untracked into memory because the canonical comparisons below
        // run C# normalisation that the query cannot translate. Leaving out the party's own id
        // lets an edit keep its own name and phone.
        var others = db.Parties.AsNoTracking().Where(p => p.Id != party.Id).ToList();
        // A party of type Both is checked against both the supplier rule and the customer rule.
        var creatingSupplierMaster = party.PartyType is PartyType.Supplier or PartyType.Both;
        var creatingCustomerMaster = party.PartyType is PartyType.Customer or PartyType.Both;
        // Suppliers must have distinct canonical names. Customers may share names and are told
        // apart by phone instead.
        if (creatingSupplierMaster && others.Any(p =>
                p.PartyType is PartyType.Supplier or PartyType.Both &&
                CanonicalPartyValue(p.Name) == CanonicalPartyValue(party.Name)))
            return Result.Fail(
                $"A supplier named \"{party.Name}\" already exists — open that supplier instead.\n" +
                $"इस नाम का सप्लायर पहले से है — उसी सप्लायर को खोलें।");
        // An empty phone key skips the customer check, so customers without a phone are never
        // treated as duplicates of each other.
        var phoneKey = CanonicalPhone(party.Phone);
        if (creatingCustomerMaster && phoneKey.Length > 0 && others.Any(p =>
                p.PartyType is PartyType.Customer or PartyType.Both &&
                CanonicalPhone(p.Phone) == phoneKey))
            return Result.Fail(
                $"A customer with phone {party.Phone} already exists.\n" +
                $"इस मोबाइल नंबर का ग्राहक पहले से है।");

        // An Id of zero marks a new party; any other id is an edit of an existing row.
        if (party.Id == 0)
        {
            // Every new party gets its own sub-ledger under the right group,
            // seeded with the opening balance — one entry, nothing doubled.
            var groupName = party.PartyType == PartyType.Supplier ? "Sundry Creditors" : "Sundry Debtors";
            // Customers and Both parties go under Sundry Debtors. First throws if the expected
            // group row is missing.
            var group = db.LedgerGroups.First(g => g.Name == groupName);
            var ledger = new Ledger
            {
                Name = UniqueLedgerName(db, party.Name),
                LedgerGroupId = group.Id,
                IsPartyLedger = true,
                OpeningBalance = party.OpeningBalance,
                OpeningBalanceType = party.OpeningBalanceType,
                CreatedAt = DateTime.Now,
            };
            // The ledger is saved in the same save as its party, so the cloud hears of the ledger
            // with the party that owns it; the opening balance lives on this ledger.
            db.Ledgers.Add(ledger);

            party.Ledger = ledger;
            party.CreatedAt = DateTime.Now;
            party.IsSystem = false;
            db.Parties.Add(party);
            db.SaveChanges();
            if (openingGuardRequired)
            {
                var opening = _cloudOpening.EnqueueOpeningBalance(
                    db, ledger, 0m, BalanceType.Debit);
                if (!opening.Success) return opening;
                db.SaveChanges();
                // Commit comes only after the queued entry is saved, so all three writes succeed
                // or fail as one unit.
                openingWorkflowScope!.Commit();
            }
        }
        else
        {
            // An edit reloads the stored row and copies the listed fields onto it. Fields not
            // listed, including OpeningBalance, LedgerId, IsSystem and CreatedAt, keep their
            // stored values.
            var existing = db.Parties.Find(party.Id);
            if (existing == null) return Result.Fail("Party not found.");

            // The edit form came from another snapshot: use that source
            // version so the save is rejected if this row has moved —
            // otherwise a stale edit silently overwrote a newer one.
            if (party.RowVersion is { Length: > 0 } rowVersion)
                db.Entry(existing).Property(e => e.RowVersion).OriginalValue = rowVersion;

            // The system walk-in party must stay a real, active counter.
            if (existing.IsSystem &&
                (existing.Name != party.Name || !party.IsActive ||
                 existing.PartyType != party.PartyType))
                return Result.Fail(
                    "This is the system walk-in party — its name, type and active state cannot change.\n" +
                    "यह सिस्टम का नकद ग्राहक है — इसका नाम नहीं बदल सकता।");

            // Renaming a party leaves its ledger's name as it was, because nothing here touches
            // the Ledger row.
            existing.Name = party.Name;
            existing.PartyType = party.PartyType;
            existing.Gstin = party.Gstin;
            existing.Pan = party.Pan;
            existing.Address = party.Address;
            existing.City = party.City;
            existing.Pincode = party.Pincode;
            existing.StateCode = party.StateCode;
            existing.ContactPerson = party.ContactPerson;
            existing.Phone = party.Phone;
            existing.Email = party.Email;
            existing.CreditLimit = party.CreditLimit;
            existing.CreditDays = party.CreditDays;
            existing.IsWholesale = party.IsWholesale;
            existing.IsActive = party.IsActive;
            existing.ModifiedAt = DateTime.Now;
            // With the original RowVersion set above, SaveChanges throws
            // DbUpdateConcurrencyException when the stored version differs, and the operator is
            // asked to reload. A party without a RowVersion is checked against the version that
            // Find loaded.
            try { db.SaveChanges(); }
            catch (DbUpdateConcurrencyException)
            {
                return Result.Fail("This party was changed by another user. Please reload and try again.");
            }
        }

        return Result.Ok();
    }

    /// <summary>
    /// Folds compatibility forms with NFKC, keeps only letters, digits and combining marks, and
    /// upper-cases the rest, so "A.B. Traders" and "ab traders" both become "ABTRADERS". Keeping
    /// the marks stops names that differ only in vowel signs from collapsing onto each other.
    /// </summary>
    private static string CanonicalPartyValue(string value) =>
        new(value.Normalize(System.Text.NormalizationForm.FormKC)
            .Where(c =>
                char.IsLetterOrDigit(c) ||
                System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) is
                    System.Globalization.UnicodeCategory.NonSpacingMark or
                    System.Globalization.UnicodeCategory.SpacingCombiningMark or
                    System.Globalization.UnicodeCategory.EnclosingMark)
            .Select(char.ToUpperInvariant)
            .ToArray());

    private static string CanonicalPhone(string? value)
    {
        // Keeps only digits, so spaces, dashes and a plus sign vanish, and a null phone gives an
        // empty key. For example, "+91 90000-00001" becomes the twelve digits 919000000001, and
        // the check below reduces them to 9000000001.
        var digits = new string((value ?? "").Where(char.IsDigit).ToArray());
        // Operator entry may be displayed in E.164 format; the same ten-digit
        // number must not become two different customer identities merely
        // because one cashier typed +91.
        return digits.Length == 12 && digits.StartsWith("91", StringComparison.Ordinal)
            ? digits[2..]
            : digits;
    }

    private static string UniqueLedgerName(BillingDbContext db, string baseName)
    {
        // Starts with the bare name and appends a counter from 2 upward. If "City Stores" and
        // "City Stores (2)" both exist, the loop tries each in turn and returns "City Stores (3)",
        // costing one query per attempt.
        var name = baseName;
        var n = 1;
        while (db.Ledgers.Any(l => l.Name == name))
            name = $"{baseName} ({++n})";
        return name;
    }

    // -- Ledgers -------------------------------------------------------------

    /// <param name="includeParty">Party sub-ledgers are filtered out for
    /// picks like round-off, where only named ledgers make sense.</param>
    public List<Ledger> Ledgers(bool includeParty = true)
    {
        using var db = _factory.CreateDbContext();
        // The group is eagerly included so callers can still read it after the context is
        // disposed. Inactive ledgers are always excluded.
        var query = db.Ledgers.Include(l => l.LedgerGroup).Where(l => l.IsActive);
        if (!includeParty)
            query = query.Where(l => !l.IsPartyLedger);
        return query.OrderBy(l => l.Name).ToList();
    }

    /// <summary>Bank + Cash ledgers, for the voucher screens.</summary>
    public List<Ledger> BankCashLedgers()
    {
        using var db = _factory.CreateDbContext();
        // Only active ledgers flagged IsBankCash are returned, sorted by name, with their group
        // loaded.
        return db.Ledgers.Include(l => l.LedgerGroup)
            .Where(l => l.IsBankCash && l.IsActive)
            .OrderBy(l => l.Name)
            .ToList();
    }

    /// <summary>
    /// Which of the given ledgers have any book movement (voucher or party
    /// bill). The chart deletes a never-used ledger outright and retires the
    /// rest. Filtered and projected in the query — never materialise the whole
    /// book's transaction table to answer this.
    /// </summary>
    public HashSet<int> LedgersWithEntries(IReadOnlyCollection<int> ledgerIds)
    {
        // An empty input returns an empty set without opening a context.
        if (ledgerIds.Count == 0) return new HashSet<int>();
        using var db = _factory.CreateDbContext();
        // Contains becomes an IN filter and Distinct runs in the database, so only one id per used
        // ledger comes back. Ids with no transactions are simply absent from the returned set.
        return db.LedgerTransactions
            .Where(t => ledgerIds.Contains(t.LedgerId))
            .Select(t => t.LedgerId)
            .Distinct()
            .ToHashSet();
    }
}
