/*
 * Brings a billing database up to the reference data the rest of the program expects, and is meant
 * to run on every start. Seed applies the schema and then calls SeedReferences, which adds only
 * what is missing. Units are matched by symbol, tax slabs and roles are added only when their
 * tables are empty, and ledger groups and system ledgers are matched by name. Groups are saved
 * before ledgers so their generated Ids can serve as foreign keys, and roles are saved before the
 * privilege top-ups so those can query them. The run ends by granting newer privileges, adding the
 * walk-in customer and change-sequence row, and filling sale rates and sync ids on older rows.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Data;

public static class DbSeeder
{
    // Well-known ledger names used for all system vouchers.
    public const string LedgerCash = "Cash";
    public const string LedgerUpi = "UPI Collection · यूपीआई";
    public const string LedgerCard = "Card Collection · कार्ड";
    public const string LedgerSales = "Sales";
    public const string LedgerPurchase = "Purchase";
    public const string LedgerRoundOff = "Round Off";
    public const string LedgerOutputCgst = "Output CGST";
    public const string LedgerOutputSgst = "Output SGST";
    public const string LedgerOutputIgst = "Output IGST";
    public const string LedgerInputCgst = "Input CGST";
    public const string LedgerInputSgst = "Input SGST";
    public const string LedgerInputIgst = "Input IGST";
    public const string LedgerInputCess = "Input Cess";
    public const string LedgerItcReversal = "ITC Reversal (Ineligible Credit)";
    public const string LedgerStockInHand = "Stock-in-Hand";
    public const string LedgerRetainedEarnings = "Retained Earnings";
    public const string LedgerDiscountGiven = "Discount Given";
    public const string LedgerCompositionTaxExpense = "Composition GST Expense";
    public const string LedgerCompositionCgstPayable = "Composition CGST Payable";
    public const string LedgerCompositionSgstPayable = "Composition SGST Payable";

    public const string WalkInCustomerName = "Cash Sale · नकद ग्राहक";

    /// <summary>Initial setup: apply migrations then seed reference data. Runs at startup.</summary>
    public static void Seed(BillingDbContext db)
    {
        // Pending migrations must be applied first, because every seeding step below queries
        // tables the schema has to contain.
        db.Database.Migrate();
        SeedReferences(db);
    }

    /// <summary>
    /// Tops up reference data (units, tax slabs, ledger groups, system ledgers, roles, walk-in
    /// customer). Idempotent — called at startup and after a company-file restore/replace, so a
    /// freshly imported database always has everything the billing screens need.
    /// </summary>
    public static void SeedReferences(BillingDbContext db)
    {
        // SeedUnits and SeedTaxSlabs do not save themselves; their added rows are written by the
        // SaveChanges inside SeedLedgerGroups, which saves everything tracked on this context.
        SeedUnits(db);
        SeedTaxSlabs(db);
        // The returned dictionary maps group name to a saved group with a database Id, which
        // SeedSystemLedgers needs for LedgerGroupId.
        var groups = SeedLedgerGroups(db);
        SeedSystemLedgers(db, groups);
        SeedRoles(db);
        // Saves the roles from SeedRoles so the permission top-ups below, which query db.Roles,
        // can see them; on a fresh database this is how the new Admin also gets BatchExpiry,
        // CloudAccount, PreviousYear and AccountsReports in the same run.
        db.SaveChanges();
        // Let existing companies pick up newer privileges / reports automatically.
        SeedBatchExpiryPermission(db);
        SeedCloudAccountPermission(db);
        SeedPreviousYearPermission(db);
        GrantAccountsReports(db);
        SeedWalkInCustomer(db);
        SeedChangeSequence(db);
        BackfillMandatoryPrices(db);
        BackfillSyncIdentities(db);
    }

    /// <summary>
    /// Migration for the mandatory selling price: items created before this release have
    /// SaleRate = 0. Fill those rows with the effective list price (highest batch MRP, else
    /// max(latest purchase, current rate)) so billing doesn't immediately refuse them. Runs once —
    /// afterwards every item carries its own price.
    /// </summary>
    private static void BackfillMandatoryPrices(BillingDbContext db)
    {
        // Only non-service items with no positive sale rate are repriced; once an item has a rate
        // above zero it never matches again.
        var unpriced = db.Items
            .Where(i => i.SaleRate <= 0 && !i.IsService)
            .ToList();
        if (unpriced.Count == 0) return;

        var ids = unpriced.Select(i => i.Id).ToList();
        // MRP in our data is entered tax-INCLUSIVE; the list price is the tax-exclusive sale rate,
        // so strip GST (conventional divisor at a 30% blended assumption) for the backfill too.
        var mrpByItem = db.ItemBatches
            .Where(b => ids.Contains(b.ItemId) && b.Mrp > 0)
            .Select(b => new { b.ItemId, b.Mrp })
            .ToList()
            .GroupBy(x => x.ItemId)
            .ToDictionary(g => g.Key, g => g.Max(x => x.Mrp));

        foreach (var item in unpriced)
        {
            if (mrpByItem.TryGetValue(item.Id, out var mrp))
                item.SaleRate = mrp > 0 ? Math.Round(mrp / 1.30m, 4, MidpointRounding.ToZero) : Math.Max(1m, item.PurchaseRate);
            else
                item.SaleRate = Math.Max(1m, Math.Max(item.PurchaseRate, item.SaleRate));
        }
        db.SaveChanges();
    }

    // ---- Sync identity backfill --------------------------------------------------------------

    /// <summary>
    /// Migration for the cloud-sync feature: rows that existed before this release carry the
    /// default <c>Guid.Empty</c> SyncId. Fill each such row exactly once on startup with its own
    /// generated id — afterwards every row keeps that id for its whole life. Idempotent by the
    /// <c>SyncId == Guid.Empty</c> filter: a row that already has an id is never touched.
    /// </summary>
    private static void BackfillSyncIdentities(BillingDbContext db)
    {
        // Counts the rows filled across all seven tables so that SaveChanges runs only when at
        // least one row changed.
        int filled = 0;
        foreach (var e in db.Units.Where(x => x.SyncId == Guid.Empty).ToList()) { SetSyncIdentity(db, e); filled++; }
        foreach (var e in db.Parties.Where(x => x.SyncId == Guid.Empty).ToList()) { SetSyncIdentity(db, e); filled++; }
        foreach (var e in db.ItemCategories.Where(x => x.SyncId == Guid.Empty).ToList()) { SetSyncIdentity(db, e); filled++; }
        foreach (var e in db.Items.Where(x => x.SyncId == Guid.Empty).ToList()) { SetSyncIdentity(db, e); filled++; }
        foreach (var e in db.ItemBatches.Where(x => x.SyncId == Guid.Empty).ToList()) { SetSyncIdentity(db, e); filled++; }
        foreach (var e in db.FinancialYears.Where(x => x.SyncId == Guid.Empty).ToList()) { SetSyncIdentity(db, e); filled++; }
        foreach (var e in db.Ledgers.Where(x => x.SyncId == Guid.Empty).ToList()) { SetSyncIdentity(db, e); filled++; }
        if (filled > 0) db.SaveChanges();
    }

    private static void SetSyncIdentity(BillingDbContext db, ISyncIdentified entity)
    {
        // Writes through the change tracker by the property name "SyncId", so the entity type
        // needs a mapped property with exactly that name; each row gets its own fresh Guid.
        db.Entry(entity).Property("SyncId").CurrentValue = Guid.NewGuid();
    }

    static void SeedUnits(BillingDbContext db)
    {
        var units = new[]
        {
            ("Pieces", "PCS"), ("Numbers", "NOS"), ("Kilograms", "KG"), ("Grams", "GM"),
            ("Litres", "LTR"), ("Metres", "MTR"), ("Box", "BOX"), ("Dozen", "DZN"),
            ("Bottles", "BTL"), ("Packs", "PKT"), ("Tablets", "TAB"), ("Capsules", "CAP")
        };
        // The comparison ignores case, so an existing "pcs" unit keeps "PCS" from being added;
        // units are never matched by name.
        var existingSymbols = db.Units.Select(u => u.Symbol).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, symbol) in units)
            if (!existingSymbols.Contains(symbol))
                db.Units.Add(new UnitOfMeasure { Name = name, Symbol = symbol });
    }

    static void SeedTaxSlabs(BillingDbContext db)
    {
        // All or nothing: if even one slab exists, none of the five defaults are added, even when
        // some are missing.
        if (db.TaxSlabs.Any()) return;
        // Splits the total evenly between central and state tax and puts the full rate on IGST, so
        // "GST 18%" gets CGST 9, SGST 9 and IGST 18, with no cess.
        void Slab(string name, decimal total) => db.TaxSlabs.Add(new TaxSlab
        {
            Name = name,
            CgstRate = total / 2, SgstRate = total / 2, IgstRate = total,
            CessRate = 0
        });
        Slab("GST 0%", 0); Slab("GST 5%", 5); Slab("GST 12%", 12); Slab("GST 18%", 18); Slab("GST 28%", 28);
    }

    static Dictionary<string, LedgerGroup> SeedLedgerGroups(BillingDbContext db)
    {
        // Keyed by group name; ToDictionary throws if two groups in the database share a name.
        var existing = db.LedgerGroups.ToDictionary(g => g.Name);

        // Returns the existing group of that name unchanged, even if its nature or parent differ,
        // and otherwise adds a system group and records it so later calls in this method reuse it
        // as a parent.
        LedgerGroup G(string name, LedgerNature nature, LedgerGroup? parent = null)
        {
            if (existing.TryGetValue(name, out var found)) return found;
            var g = new LedgerGroup { Name = name, Nature = nature, ParentGroup = parent, IsSystem = true };
            db.LedgerGroups.Add(g);
            existing[name] = g;
            return g;
        }

        // Primary groups
        G("Capital Account", LedgerNature.Equity);
        var liabilities = G("Current Liabilities", LedgerNature.Liability);
        G("Duties & Taxes", LedgerNature.Liability, liabilities);
        G("Sundry Creditors", LedgerNature.Liability, liabilities);

        var assets = G("Current Assets", LedgerNature.Asset);
        G("Sundry Debtors", LedgerNature.Asset, assets);
        G("Cash-in-Hand", LedgerNature.Asset, assets);
        G("Bank Accounts", LedgerNature.Asset, assets);
        G(LedgerStockInHand, LedgerNature.Asset, assets);

        G("Sales Accounts", LedgerNature.Income);
        G("Purchase Accounts", LedgerNature.Expense);
        G("Direct Expenses", LedgerNature.Expense);
        G("Indirect Expenses", LedgerNature.Expense);
        G("Direct Incomes", LedgerNature.Income);
        G("Indirect Incomes", LedgerNature.Income);

        // Saving assigns Ids to the new groups, and the reload returns every group in the
        // database, not only those created here.
        db.SaveChanges();
        return db.LedgerGroups.ToDictionary(g => g.Name);
    }

    static void SeedSystemLedgers(BillingDbContext db, Dictionary<string, LedgerGroup> groups)
    {
        void L(string name, string groupName, bool isBankCash = false)
        {
            // Checks the database by name only, so an existing ledger of that name is left as it
            // is, whatever its group; the groups lookup below throws if a group name is absent
            // from the dictionary.
            if (db.Ledgers.Any(l => l.Name == name)) return;
            db.Ledgers.Add(new Ledger
            {
                Name = name,
                LedgerGroupId = groups[groupName].Id,
                IsSystem = true,
                IsBankCash = isBankCash,
                OpeningBalanceType = BalanceType.Debit,
                CreatedAt = DateTime.Now
            });
        }

        L(LedgerCash, "Cash-in-Hand", true);
        L(LedgerUpi, "Bank Accounts", true);
        L(LedgerCard, "Bank Accounts", true);
        L(LedgerSales, "Sales Accounts");
        L(LedgerPurchase, "Purchase Accounts");
        L(LedgerRoundOff, "Indirect Expenses");
        L(LedgerOutputCgst, "Duties & Taxes");
        L(LedgerOutputSgst, "Duties & Taxes");
        L(LedgerOutputIgst, "Duties & Taxes");
        L(LedgerInputCgst, "Duties & Taxes");
        L(LedgerInputSgst, "Duties & Taxes");
        L(LedgerInputIgst, "Duties & Taxes");
        L(LedgerInputCess, "Duties & Taxes");
        L(LedgerItcReversal, "Indirect Expenses");
        // The stock ledger shares its name with its own group.
        L(LedgerStockInHand, LedgerStockInHand);
        L(LedgerRetainedEarnings, "Capital Account");
        L(LedgerDiscountGiven, "Indirect Expenses");
        L(LedgerCompositionTaxExpense, "Indirect Expenses");
        L(LedgerCompositionCgstPayable, "Duties & Taxes");
        L(LedgerCompositionSgstPayable, "Duties & Taxes");

        db.SaveChanges();
    }

    /// <summary>Seed the single change-sequence row (change tracking for cloud sync) so it exists
    /// before the first write. Every row persisted from here on is stamped from the value generated
    /// below; a client resuming its device cursor from a stored sequence value Y asks for
    /// <c>LocalSeq &gt; Y</c> and must see every change Y&apos;s eventual export could contain.
    /// Idempotent — a no-op once the row exists.</summary>
    static void SeedChangeSequence(BillingDbContext db)
    {
        // The single row is identified by SingletonKey 1; its presence alone makes this a no-op,
        // whatever NextSequence holds.
        if (db.CloudChangeSequences.Any(x => x.SingletonKey == 1)) return;
        // NextSequence starts at 2: the migration backfills existing rows with LocalSeq 1, so
        // generation must come from 2 on — a fresh row generated as 1 would be invisible to a
        // cloud client whose resume cursor is the backfilled value.
        db.CloudChangeSequences.Add(new CloudChangeSequence { SingletonKey = 1, NextSequence = 2, CreatedAt = DateTime.UtcNow });
        db.SaveChanges();
    }

    /// <summary>The credit-sale fallback customer. Tagged <see cref="Party.IsSystem"/> so it can't be
    /// deleted or edited; it stays non-cash and non-physical (GSTIN blank), so a CASH or UPI settle-now
    /// refuses cleanly and the bill falls back to a Credit Note. Idempotent — backfills the flag on a
    /// database that already had this customer created by an older build.</summary>
    static void SeedWalkInCustomer(BillingDbContext db)
    {
        // Matches by exact name; if the customer exists, only its system flag is repaired and
        // nothing else about it is checked.
        var existing = db.Parties.FirstOrDefault(p => p.Name == WalkInCustomerName);
        if (existing != null)
        {
            if (!existing.IsSystem) { existing.IsSystem = true; db.SaveChanges(); }
            return;
        }
        // One system (physical) party per company — skip if another system party already exists.
        if (db.Parties.Any(p => p.IsSystem)) return;

        // First throws if "Sundry Debtors" is missing, which SeedLedgerGroups rules out earlier in
        // the same run.
        var debtors = db.LedgerGroups.First(g => g.Name == "Sundry Debtors");
        var ledger = new Ledger
        {
            Name = WalkInCustomerName,
            LedgerGroupId = debtors.Id,
            IsPartyLedger = true,
            IsSystem = true,
            OpeningBalanceType = BalanceType.Debit,
            CreatedAt = DateTime.Now
        };
        db.Ledgers.Add(ledger);
        // Saved before the party is built so that ledger.Id holds the generated key used as the
        // party's LedgerId.
        db.SaveChanges();
        // No State in India is code "00" — blank it so the new business-state default applies.
        db.Parties.Add(new Party
        {
            Name = WalkInCustomerName,
            PartyType = PartyType.Customer,
            StateCode = "",
            LedgerId = ledger.Id,
            IsSystem = true,
            CreatedAt = DateTime.Now
        });
        db.SaveChanges();
    }

    /// <summary>The "BatchExpiry" privilege added with the Batch &amp; Expiry report. Grant
    /// View + Edit (Edit backs the per-batch sample price) to the built-in Admin role, so a company file
    /// that already exists — and so seeded before this privilege — picks it up automatically instead of
    /// the report silently hiding from everyone including Admin. Biller / Viewer are left as they are
    /// (a Viewer doesn't view priced masters). Idempotent: a role that already has any BatchExpiry row is
    /// skipped, so an admin's own choice (e.g. revoking it) is never overridden.</summary>
    static void SeedBatchExpiryPermission(BillingDbContext db)
    {
        // Unlike the other privilege seeds, this lookup does not require IsSystem, so any role
        // named "Admin" qualifies.
        var admin = db.Roles.Include(r => r.Permissions).FirstOrDefault(r => r.Name == "Admin");
        // Does nothing when there is no Admin role or it already holds any BatchExpiry row,
        // whatever that row's flags are.
        if (admin is null || admin.Permissions.Any(p => p.ModuleKey == "BatchExpiry"))
            return;
        admin.Permissions.Add(new RolePermission
        {
            ModuleKey = "BatchExpiry",
            CanView = true,
            CanCreate = false,
            CanEdit = true,
            CanDelete = false
        });
        db.SaveChanges();
    }

    /// <summary>The "PreviousYear" privilege added with the completed-year report. Grant View +
    /// Create to the built-in Admin role only — so a company file seeded before this privilege picks it
    /// up instead of the gate hiding from everyone. Biller / Viewer are left as they are. Idempotent: a
    /// role with any PreviousYear row is skipped, so an admin's own choice is never overridden.</summary>
    static void SeedPreviousYearPermission(BillingDbContext db)
    {
        var admin = db.Roles.Include(r => r.Permissions)
            .FirstOrDefault(r => r.IsSystem && r.Name == "Admin");
        // Same guard as the other top-ups: a missing system Admin or an existing PreviousYear row
        // leaves the roles untouched.
        if (admin is null || admin.Permissions.Any(p => p.ModuleKey == "PreviousYear")) return;
        admin.Permissions.Add(new RolePermission
        {
            ModuleKey = "PreviousYear",
            CanView = true,
            CanCreate = true,
            CanEdit = false,
            CanDelete = false
        });
        db.SaveChanges();
    }

    /// <summary>Grant the AccountsReports read module (the Books of Accounts) to Admin plus
    /// every role holding Reports.View, except the stock Biller/Viewer system presets.</summary>
    public static IReadOnlyList<string>? GrantAccountsReports(BillingDbContext db)
    {
        // The roles list serves only as a flag: null means the system Admin already holds
        // AccountsReports, so nobody is granted anything.
        var (roles, receivers) = AccountsReportsReceivers(db);
        if (roles is null) return null; // already seeded — the operator decides after that
        foreach (var receiver in receivers)
            receiver.Permissions.Add(new RolePermission
            {
                ModuleKey = "AccountsReports", CanView = true, CanCreate = false, CanEdit = false, CanDelete = false
            });
        db.SaveChanges();
        // Returns the names of the roles just granted, which always includes Admin;
        // AccountsReportsGrantPlan returns the same names beforehand without saving, provided no
        // roles change between the two calls.
        return receivers.Select(r => r.Name).ToList();
    }

    /// <summary>The roles the one-time AccountsReports seed would add View
    /// to — so the caller can WARN before the silent grant. null = already seeded (no grant).</summary>
    public static IReadOnlyList<string>? AccountsReportsGrantPlan(BillingDbContext db)
    {
        // Same computation as GrantAccountsReports but nothing is added or saved.
        var (roles, receivers) = AccountsReportsReceivers(db);
        return roles is null ? null : receivers.Select(r => r.Name).ToList();
    }

    /// <summary>The system Admin role plus every role holding Reports.View that is not a stock
    /// Biller/Viewer preset. null roles = already seeded. Read-only — GrantAccountsReports does the
    /// saving.</summary>
    private static (List<Role>? Roles, List<Role> Receivers) AccountsReportsReceivers(BillingDbContext db)
    {
        // Loads every role with its permissions into memory, because receivers are chosen by
        // inspecting each role's permission rows.
        var roles = db.Roles.Include(r => r.Permissions).ToList();
        var admin = roles.FirstOrDefault(r => r.IsSystem && r.Name == "Admin");
        // Admin already holding AccountsReports marks the one-time grant as done; an operator who
        // later revokes it from other roles is not overridden.
        if (admin is null || admin.Permissions.Any(p => p.ModuleKey == "AccountsReports"))
            return (null, []);
        var receivers = new List<Role>();
        foreach (var role in roles)
        {
            if (role.Permissions.Any(p => p.ModuleKey == "AccountsReports")) continue;
            // A preset needs both IsSystem and one of the two names; a user-made role named
            // "Biller" is not a preset.
            var stockPreset = role.IsSystem && role.Name is "Biller" or "Viewer";
            var addOn = role.Permissions.Any(p => p.ModuleKey == "Reports" && p.CanView);
            // Admin is always taken; any other role needs Reports with CanView and must not be a
            // preset. A custom role with Reports view qualifies, as does the system Accountant,
            // while the system Biller, Viewer or any role lacking Reports view is skipped.
            if (!ReferenceEquals(role, admin) && (stockPreset || !addOn)) continue;
            receivers.Add(role);
        }
        return (roles, receivers);
    }

    /// <summary>The "CloudAccount" privilege added with the sign-out path. Grant View + Edit to
    /// the built-in Admin role only (Biller / Viewer are left as they are — sign-out is an
    /// account-management action, not a billing one), so a company file seeded before this privilege
    /// picks it up instead of the admin button silently hiding from everyone. Idempotent: a role that
    /// already has any CloudAccount row is skipped, so an admin's own choice is never overridden.</summary>
    static void SeedCloudAccountPermission(BillingDbContext db)
    {
        var admin = db.Roles.Include(r => r.Permissions).FirstOrDefault(r => r.IsSystem && r.Name == "Admin");
        // Skips when there is no system Admin or it has any CloudAccount row, so an Admin whose
        // CloudAccount access was revoked stays revoked.
        if (admin is null || admin.Permissions.Any(p => p.ModuleKey == "CloudAccount"))
            return;
        admin.Permissions.Add(new RolePermission
        {
            ModuleKey = "CloudAccount",
            CanView = true,
            CanCreate = false,
            CanEdit = true,
            CanDelete = false
        });
        db.SaveChanges();
    }

    static void SeedRoles(BillingDbContext db)
    {
        // Roles are seeded only into an empty table; a database with any role, even a custom one,
        // gets none of these presets.
        if (db.Roles.Any()) return;
        // These are the base modules; BatchExpiry, CloudAccount, PreviousYear and AccountsReports
        // are not in this list and come from the later top-ups.
        var modules = new[] { "CompanySetup", "Items", "Parties", "Ledgers", "Users",
                              "SalesInvoice", "PurchaseInvoice", "Vouchers", "Reports" };

        var admin = new Role { Name = "Admin", IsSystem = true };
        foreach (var m in modules) admin.Permissions.Add(new RolePermission
        {
            ModuleKey = m, CanView = true, CanCreate = true, CanEdit = true, CanDelete = true
        });

        var accountant = new Role { Name = "Accountant", IsSystem = true };
        // Accountant gets full rights on every module except delete on Users and CompanySetup.
        foreach (var m in modules) accountant.Permissions.Add(new RolePermission
        {
            ModuleKey = m, CanView = true, CanCreate = true, CanEdit = true, CanDelete = m != "Users" && m != "CompanySetup"
        });

        var biller = new Role { Name = "Biller", IsSystem = true };
        // Biller may create and edit on items, parties and sales invoices, but only view Reports,
        // and may never delete.
        foreach (var m in new[] { "Items", "Parties", "SalesInvoice", "Reports" })
            biller.Permissions.Add(new RolePermission
            {
                ModuleKey = m, CanView = true, CanCreate = m != "Reports", CanEdit = m != "Reports", CanDelete = false
            });

        var viewer = new Role { Name = "Viewer", IsSystem = true };
        // Only CanView is set; the other flags keep whatever default RolePermission gives them.
        foreach (var m in modules) viewer.Permissions.Add(new RolePermission
        {
            ModuleKey = m, CanView = true
        });

        // Added but not saved here; the SaveChanges in SeedReferences writes them.
        db.Roles.AddRange(admin, accountant, biller, viewer);
    }
}
