/*
 * Resolves what a user typed to stored rows of one entity kind, either by name or code or by
 * document number. For names, Resolve or ResolveKey loads every row of the kind the caller may
 * view through Candidates, then Match narrows them by exact form, then containment, then token
 * score. For document numbers, ResolveDocument parses the mention against every known series
 * shape, reads loosely filtered rows per visible document kind, and hands them to MatchDocument.
 * Vocabulary reuses Candidates across kinds and adds compacted series prefixes. Each call opens
 * and disposes its own database context, so no state is shared between calls.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// Matches words the user typed to business entities and only reports a resolution when
/// the match is unambiguous: a mention either comes back as one entity matched on
/// normalised text, or as a short list of candidates to choose from - never as a
/// confident guess.
///
/// Every read here is role-scoped through <see cref="AskCapabilityPolicy"/>, and a
/// dataset the caller cannot open is not queried at all.
/// </summary>
public sealed partial class EntityResolver
{
    /// <summary>
    /// Names a caller may use for the walk-in party. Without these a caller who types
    /// such a synonym is told nobody by that name exists.
    /// </summary>
    private static readonly string[] WalkInAliases =
        ["cash customer", "walk in", "walk-in", "walkin", "cash sale", "counter customer"];

    /// <summary>
    /// Every read creates and disposes its own context from this factory, so the resolver tracks no
    /// entities between calls.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> contextFactory;
    /// <summary>
    /// Caps the rows a resolution carries while the full hit count is still reported, so 12
    /// ambiguous hits return 8 rows with a count of 12.
    /// </summary>
    private const int MaxCandidates = 8;

    public EntityResolver(IDbContextFactory<BillingDbContext> factory)
    {
        contextFactory = factory;
    }

    /// <summary>The entity a search dataset's reference field points at.</summary>
    public static AskEntityKind? KindOf(string dataset, string field)
    {
        // A supplier field means Supplier whatever the dataset.
        if (field == "supplier")
        {
            return AskEntityKind.Supplier;
        }

        // Sales, sales lines, sales returns and receipts reference a customer as `party`.
        if (field == "party")
        {
            // KindOf("sales", "party") gives Customer; KindOf("purchases", "party") gives Party,
            // which Candidates widens to customers and suppliers as far as the caller's rights
            // allow.
            return dataset is "sales" or "salesLines" or "salesReturns" or "receipts"
                ? AskEntityKind.Customer
                : AskEntityKind.Party;
        }

        // Any other field name gives null, so the caller gets no kind to resolve it as.
        return field switch
        {
            "item" => AskEntityKind.Item,
            "user" or "createdBy" => AskEntityKind.User,
            "category" => AskEntityKind.Category,
            "expenseHead" => AskEntityKind.ExpenseHead,
            "account" => AskEntityKind.Account,
            "ledger" => AskEntityKind.Ledger,
            "batch" => AskEntityKind.Batch,
            "number" => AskEntityKind.Document,
            _ => null
        };
    }

    /// <summary>
    /// Resolves one mention. When a <paramref name="documentKind"/> is given the field
    /// is a document number and the kind is tried first and alone: numbers are
    /// per-kind and a sales bill and a purchase bill can both be `CB1/2027-28/0002`.
    /// </summary>
    public AskEntityResolution Resolve(string mention, AskEntityKind kind, Func<string, bool> canView,
        string? documentKind = null)
    {
        // canView is invoked for every dataset and document-kind check, so a null delegate fails
        // here before any database read.
        ArgumentNullException.ThrowIfNull(canView);
        // Non-document kinds ignore documentKind; they load all visible rows of the kind and are
        // matched in memory.
        return kind == AskEntityKind.Document
            ? ResolveDocument(mention, documentKind, canView)
            : Match(mention, kind, Candidates(kind, canView));
    }

    /// <summary>
    /// Resolves an id the model echoed back rather than a name it was given - the only
    /// way to settle "I meant that one" without putting another disambiguation on the
    /// screen. Re-read per visible row rather than trusted: a handle is an int the model
    /// can be wrong about and that the browser can be made to send.
    /// </summary>
    public AskEntityResolution ResolveKey(string? key, string name, AskEntityKind kind, Func<string, bool> canView)
    {
        ArgumentNullException.ThrowIfNull(canView);

        // Only digit-only keys above zero take this path: NumberStyles.None rejects signs and
        // whitespace, so "-3", " 7", "0" or a null key fall through to name resolution.
        if (kind != AskEntityKind.Document
            && int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0)
        {
            // Searching only the caller's visible candidates means an id outside their rights, or
            // one that does not exist, finds nothing; the id-0 invoice-maker entries can never be
            // picked here.
            var picked = Candidates(kind, canView).Where(c => c.Id == id).ToList();
            // A usable key that matches nothing is NotFound and does not fall back to the name.
            return picked.Count == 1
                ? new AskEntityResolution(name, kind, AskEntityMatch.Resolved, picked, 1)
                : new AskEntityResolution(name, kind, AskEntityMatch.NotFound, Array.Empty<AskEntityCandidate>(), 0);
        }

        // Document kinds and unusable keys are resolved from the name alone.
        return Resolve(name, kind, canView);
    }

    /// <summary>
    /// A full-library read: customers, suppliers, items, categories, expense heads, accounts, users
    /// and batches with their aliases, plus the prefix of <b>every</b> number series the shop has -
    /// not only the ones that produced documents.
    /// </summary>
    public AskVocabulary Vocabulary(Func<string, bool> canView)
    {
        // Terms are not deduplicated, so the same text can appear more than once, for example as
        // one row's name and another's alias.
        var terms = new List<AskVocabularyEntry>();
        // Party, Ledger and Document are not collected here; customer and supplier rows are
        // gathered under their own kinds.
        var kinds = new[]
        {
            AskEntityKind.Customer, AskEntityKind.Supplier, AskEntityKind.Item, AskEntityKind.Category,
            AskEntityKind.ExpenseHead, AskEntityKind.Account, AskEntityKind.User, AskEntityKind.Batch
        };
        foreach (var kind in kinds)
        {
            foreach (var candidate in Candidates(kind, canView))
            {
                terms.Add(new AskVocabularyEntry(candidate.Name, kind));
                // Account aliases are left out of the vocabulary.
                if (kind != AskEntityKind.Account)
                {
                    // A row with null aliases contributes only its name.
                    terms.AddRange((candidate.Aliases ?? Array.Empty<string>())
                        .Select(alias => new AskVocabularyEntry(alias, kind)));
                }
            }
        }

        // Series prefixes are read without any canView check, so every caller receives the full
        // prefix list.
        using var db = contextFactory.CreateDbContext();
        // Online and offline series prefixes are both read, compacted with
        // DocumentNumbering.Compact, stripped of empty results and deduplicated, so two series
        // compacting to the same prefix yield one entry.
        var prefixes = db.NumberSeries.AsNoTracking().Select(s => s.Prefix).ToList()
            .Concat(db.OfflineDocumentSeries.AsNoTracking().Select(s => s.Prefix).ToList())
            .Select(DocumentNumbering.Compact)
            .Where(p => p.Length > 0)
            .Distinct()
            .ToList();

        return new AskVocabulary(terms, prefixes);
    }

    /// <summary>
    /// Picks among already-loaded candidates: whole-name equality first, then containment,
    /// then token scoring, which only ever asks for confirmation.
    /// </summary>
    public static AskEntityResolution Match(string mention, AskEntityKind kind,
        IReadOnlyList<AskEntityCandidate> candidates)
    {
        // The mention and every candidate form pass through the same Normalize, so all three
        // stages compare normalised text.
        var wanted = StockGuideItemMatcher.Normalize(mention);
        // A mention that normalises to empty text is NotFound without looking at any candidate.
        if (wanted.Length == 0)
        {
            return new AskEntityResolution(mention, kind, AskEntityMatch.NotFound, Array.Empty<AskEntityCandidate>(), 0);
        }

        // The tokens are used only by the scoring stage.
        var wantedTokens = wanted.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Equality outranks containment so a name is found even if it also appears inside something else.
        var whole = candidates.Where(c => Forms(c).Any(r => StockGuideItemMatcher.Normalize(r) == wanted)).ToList();
        // Any equal form stops the search here, so a mention equal to one row's alias and
        // contained in another's name yields only the equal row.
        if (whole.Count > 0)
        {
            return Decide(mention, kind, whole);
        }

        // Containment is tried in both directions: the typed text inside a label, or a label
        // inside the typed text, such as "sharma traders delhi" against a row named "Sharma
        // Traders".
        var contained = candidates.Where(c => Forms(c).Any(r =>
        {
            var label = StockGuideItemMatcher.Normalize(r);
            // Each form is normalised before the check, and the row counts if any of its forms
            // passes.
            return Contains(label, wanted) || Contains(wanted, label);
        })).ToList();
        if (contained.Count > 0)
        {
            return Decide(mention, kind, contained);
        }

        // Everything else is scored by token and only offered for confirmation.
        var scored = candidates
            .Select(c => (Candidate: c, Score: Forms(c).Max(r =>
                StockGuideItemMatcher.ApproximateReferenceScore(wantedTokens,
                    StockGuideItemMatcher.Normalize(r).Split(' ', StringSplitOptions.RemoveEmptyEntries)))))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Candidate.Name, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.Candidate)
            .ToList();
        // A scored match is always Confirm, even when only one row scores; rows are ordered by
        // best form score, then by name, and capped.
        if (scored.Count > 0)
        {
            return new AskEntityResolution(mention, kind, AskEntityMatch.Confirm, scored.Take(MaxCandidates).ToList(), scored.Count);
        }

        // No form equal, contained or scoring above zero.
        return new AskEntityResolution(mention, kind, AskEntityMatch.NotFound, Array.Empty<AskEntityCandidate>(), 0);
    }

    /// <summary>
    /// Shared by the equality and containment stages: one hit resolves, several are offered as a
    /// choice.
    /// </summary>
    private static AskEntityResolution Decide(string mention, AskEntityKind kind, List<AskEntityCandidate> found)
    {
        // Several hits are listed active rows first, then by name.
        if (found.Count == 1)
        {
            // A single hit is Resolved with a count of 1.
            return new AskEntityResolution(mention, kind, AskEntityMatch.Resolved, found, 1);
        }

        // false sorts before true, so active rows come first, then names ignoring case; the count
        // is the full number of hits, not the capped list.
        return new AskEntityResolution(mention, kind, AskEntityMatch.Ambiguous,
            found.OrderBy(c => c.Inactive).ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase).Take(MaxCandidates).ToList(),
            found.Count);
    }

    /// <summary>
    /// Every spelling of a candidate that a person might type. Only what the library
    /// itself knows - nothing invented: the display name and any aliases a row carries.
    /// </summary>
    internal static IEnumerable<string> Forms(AskEntityCandidate c) => new[] { c.Name }.Concat(c.Aliases ?? Array.Empty<string>());

    /// <summary>
    /// True when every word of <paramref name="part"/> stands in <paramref name="whole"/> as whole
    /// words, in order: "sharma traders" is inside "sharma traders delhi", but "arma" is not inside
    /// "sharma". Both sides are already normalised to single-spaced words.
    /// </summary>
    private static bool Contains(string whole, string part) =>
        part.Length > 0 && (" " + whole + " ").Contains(" " + part + " ", StringComparison.Ordinal);

    /// <summary>
    /// Joins the non-blank parts of a candidate's detail line, marking an inactive row.
    /// </summary>
    private static string? Detail(bool active, params string?[] parts)
    {
        // Detail(false, "Pune", null) gives "Pune · Inactive"; Detail(true) has no non-blank parts
        // and gives null.
        var text = string.Join(" · ", parts.Append(active ? null : "Inactive").Where(x => !string.IsNullOrWhiteSpace(x)));
        // An empty join returns null rather than an empty detail line.
        return text.Length > 0 ? text : null;
    }

    /// <summary>
    /// Reads every row of the kind on each call; nothing is cached, so Vocabulary and ResolveKey
    /// pay a full read per kind.
    /// </summary>
    private List<AskEntityCandidate> Candidates(AskEntityKind kind, Func<string, bool> canView)
    {
        // A dataset the caller cannot open is not listed at all.
        if (!AskCapabilityPolicy.CanResolve(kind, canView))
        {
            // An empty list sends Match to NotFound, so the caller learns nothing about rows they
            // may not view.
            return new List<AskEntityCandidate>();
        }

        using var db = contextFactory.CreateDbContext();
        switch (kind)
        {
            case AskEntityKind.Party:
            case AskEntityKind.Customer:
            case AskEntityKind.Supplier:
            {
                // `kind` and the caller's rights decide whether customers, suppliers or both are
                // held; the walk-in party is always included.
                var customers = kind != AskEntityKind.Supplier && AskCapabilityPolicy.CanResolve(AskEntityKind.Customer, canView);
                // With kind Party and only customer rights, the list holds the walk-in party plus
                // customers; with kind Supplier it holds the walk-in party plus suppliers.
                var suppliers = kind != AskEntityKind.Customer && AskCapabilityPolicy.CanResolve(AskEntityKind.Supplier, canView);
                // The type filter runs in the database; detail and aliases are built in memory
                // after ToList.
                return db.Parties.AsNoTracking()
                    .Where(p => p.IsSystem
                        || (customers && p.PartyType == PartyType.Customer)
                        || (suppliers && p.PartyType == PartyType.Supplier))
                    .Select(p => new { p.Id, p.Name, p.City, p.Phone, p.IsActive })
                    .ToList()
                    .Select(p =>
                    {
                        // The last four digits of the phone tell two parties of the same name apart.
                        var strings = new[] { p.City, p.Phone is { Length: >= 4 } ? "…" + p.Phone[^4..] : null };
                        // A phone "9876543210" gives the detail part "…3210"; phones shorter than
                        // four characters add nothing. Only the party whose stored name equals
                        // this exact string receives the walk-in aliases, an ordinal comparison.
                        return new AskEntityCandidate(p.Id, p.Name, Detail(p.IsActive, strings),
                            Aliases: p.Name == "Cash Sale · नकद ग्राहक" ? WalkInAliases : null, Inactive: !p.IsActive);
                    })
                    .ToList();
            }
            case AskEntityKind.Item:
                // Item code and barcode become aliases, so equality and containment also work on
                // them.
                return db.Items.AsNoTracking()
                    .Select(i => new { i.Id, i.ItemName, i.ItemCode, i.Barcode, i.IsActive })
                    .ToList()
                    .Select(i =>
                    {
                        // The item code appears both in the detail line and as an alias.
                        var detail = Detail(i.IsActive, i.ItemCode);
                        // Code and barcode are both accepted as ways to name an item.
                        var aliases = new[] { i.ItemCode, i.Barcode }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!).ToList();
                        // Blank codes and barcodes were filtered out, so an item may have an empty
                        // alias list.
                        return new AskEntityCandidate(i.Id, i.ItemName, detail, Inactive: !i.IsActive, Aliases: aliases);
                    })
                    .ToList();
            case AskEntityKind.User:
            {
                // The username is the candidate name and a non-blank full name its alias.
                var users = db.Users.AsNoTracking()
                    .Select(u => new { u.Id, u.Username, u.FullName, u.IsActive })
                    .ToList()
                    .Select(u => new AskEntityCandidate(u.Id, u.Username, Detail(u.IsActive, u.FullName),
                        Inactive: !u.IsActive, Aliases: string.IsNullOrWhiteSpace(u.FullName) ? null : new[] { u.FullName }))
                    .ToList();

                // The bill's "Sales by" column is free text (`SalesInvoice.CreatedBy`). Values with
                // no user row behind them are added with id 0 so they are not offered as a
                // resolvable entity.
                var known = users.Select(u => u.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Distinct creators are capped at 500 before known usernames are removed, and the
                // comparison with usernames ignores case but does not look at full names.
                var invoiceMakers = db.SalesInvoices.AsNoTracking()
                    .Where(x => x.CreatedBy != null)
                    .Select(x => x.CreatedBy!)
                    .Distinct()
                    .Take(500)
                    .ToList()
                    .Where(c => !known.Contains(c))
                    .Select(c => new AskEntityCandidate(0, c, null));

                // Real users come first, then the id-0 free-text creators.
                return users.Concat(invoiceMakers).ToList();
            }
            case AskEntityKind.Category:
                // Categories carry only id and name: no detail, aliases or active flag.
                return db.ItemCategories.AsNoTracking().Select(c => new { c.Id, c.Name }).ToList()
                    .Select(c => new AskEntityCandidate(c.Id, c.Name)).ToList();
            case AskEntityKind.ExpenseHead:
                // Expense heads are ledgers whose group nature is Expenses.
                return db.Ledgers.AsNoTracking().Where(l => l.LedgerGroup.Nature == LedgerNature.Expense)
                    .Select(l => new { l.Id, l.Name, l.IsActive }).ToList()
                    .Select(l => new AskEntityCandidate(l.Id, l.Name, Detail(l.IsActive), Inactive: !l.IsActive)).ToList();
            case AskEntityKind.Account:
                // Bank-and-cash ledgers; aliases are attached only when the stored name equals one
                // of these strings exactly.
                return db.Ledgers.AsNoTracking().Where(l => l.IsBankCash)
                    .Select(l => new { l.Id, l.Name, l.IsActive }).ToList()
                    .Select(l =>
                        new AskEntityCandidate(
                            l.Id,
                            l.Name,
                            Detail(l.IsActive),
                            Inactive: !l.IsActive,
                            // A money pocket is addressed by how a cashier says it ("cash", "UPI"),
                            // which is rarely a word the row shares.
                            Aliases: l.Name switch
                            {
                                "Cash" => new[] { "cash", "galla", "cash in hand" },
                                "UPI Collection · यूपीआई" => new[] { "upi" },
                                "Card Collection · कार्ड" => new[] { "card" },
                                _ => null
                            }))
                    .ToList();
            case AskEntityKind.Ledger:
                // Every ledger, with its group name in the detail line.
                return db.Ledgers.AsNoTracking()
                    .Select(l => new { l.Id, l.Name, l.IsActive, Group = l.LedgerGroup.Name }).ToList()
                    .Select(l => new AskEntityCandidate(l.Id, l.Name, Detail(l.IsActive, l.Group), Inactive: !l.IsActive)).ToList();
            case AskEntityKind.Batch:
                // A batch is named by its batch number and detailed with its item's name; it has
                // no active flag.
                return db.ItemBatches.AsNoTracking().Select(b => new { b.Id, b.BatchNumber, ItemName = b.Item.ItemName }).ToList()
                    .Select(b => new AskEntityCandidate(b.Id, b.BatchNumber, b.ItemName)).ToList();
            default:
                // Document and any other kind yield no candidates here.
                return new List<AskEntityCandidate>();
        }
    }

    /// <summary>
    /// Parses the mention once, loosely reads rows whose number contains its counter digits for
    /// each document kind the caller may see, then lets MatchDocument settle the exact match.
    /// </summary>
    private AskEntityResolution ResolveDocument(string mention, string? documentKind, Func<string, bool> canView)
    {
        using var db = contextFactory.CreateDbContext();

        var rows = new List<(string Kind, int Id, string Number, DateTime Date)>();

        // Captures rows, documentKind and canView; each call adds at most one kind's rows to the
        // shared list.
        void Add<T>(string kind, IQueryable<T> source, System.Linq.Expressions.Expression<Func<T, bool>> contains,
            Func<List<T>, IEnumerable<(int Id, string Number, DateTime Date)>> project) where T : class
        {
            // documentKind must equal one of the kind strings below; a value that matches none of
            // them adds no rows, so the result is NotFound.
            if (documentKind != null && documentKind != kind)
            {
                return;
            }

            // Kinds the caller may not see are never queried.
            if (!AskCapabilityPolicy.CanSeeDocumentKind(kind, canView))
            {
                return;
            }

            // `Contains` on the numeric part is a cheap first filter; the exact match is
            // computed in memory by MatchDocument.
            rows.AddRange(project(source.AsNoTracking().Where(contains).ToList())
                .Select(r => (kind, r.Id, r.Number, r.Date)));
        }

        // Parsed against whatever the numbering config holds now; only the series' shape is read.
        var knownSeries = db.NumberSeries.AsNoTracking().Select(x => new { x.Prefix, x.Suffix }).ToList()
            .Concat(db.OfflineDocumentSeries.AsNoTracking().Select(x => new { x.Prefix, x.Suffix }).ToList())
            .Select(x => new DocumentSeriesShape(x.Prefix, x.Suffix)).Distinct().ToList();

        // A mention that does not parse against any known series shape is NotFound before any
        // document table is read.
        var parsed = DocumentNumbering.Split(mention, knownSeries);
        if (parsed is null)
        {
            return new AskEntityResolution(mention, AskEntityKind.Document, AskEntityMatch.NotFound,
                Array.Empty<AskEntityCandidate>(), 0);
        }

        // The counter is formatted without padding, so a counter of 2 searches for "2", which also
        // matches "0012" and any number whose year contains a 2; MatchDocument removes these.
        var digits = parsed.Counter.ToString(CultureInfo.InvariantCulture);

        // Each kind projects its own number and date columns onto the common (Id, Number, Date)
        // shape.
        Add<SalesInvoice>("sales", db.SalesInvoices, x => x.InvoiceNumber.Contains(digits), l => l.Select(x => (x.Id, x.InvoiceNumber, x.InvoiceDate)));
        Add<PurchaseInvoice>("purchase", db.PurchaseInvoices, x => x.InvoiceNumber.Contains(digits), l => l.Select(x => (x.Id, x.InvoiceNumber, x.InvoiceDate)));
        Add<CreditNote>("salesReturn", db.CreditNotes, x => x.NoteNumber.Contains(digits), l => l.Select(x => (x.Id, x.NoteNumber, x.NoteDate)));
        Add<DebitNote>("purchaseReturn", db.DebitNotes, x => x.NoteNumber.Contains(digits), l => l.Select(x => (x.Id, x.NoteNumber, x.NoteDate)));
        Add<ReceiptVoucher>("receipt", db.ReceiptVouchers, x => x.VoucherNumber.Contains(digits), l => l.Select(x => (x.Id, x.VoucherNumber, x.VoucherDate)));
        Add<PaymentVoucher>("payment", db.PaymentVouchers, x => x.VoucherNumber.Contains(digits), l => l.Select(x => (x.Id, x.VoucherNumber, x.VoucherDate)));
        Add<ExpenseEntry>("expense", db.ExpenseEntries, x => x.ExpenseNumber.Contains(digits), l => l.Select(x => (x.Id, x.ExpenseNumber, x.ExpenseDate)));
        Add<JournalVoucher>("journal", db.JournalVouchers, x => x.VoucherNumber.Contains(digits), l => l.Select(x => (x.Id, x.VoucherNumber, x.VoucherDate)));
        // One SalesOrders table is split by flags: sales orders exclude quotations and delivery
        // challans, quotations are matched separately, and delivery challans are not searched by
        // this method.
        Add<SalesOrder>("salesOrder", db.SalesOrders, x => !x.IsQuotation && !x.IsDeliveryChallan && x.OrderNumber.Contains(digits),
            l => l.Select(x => (x.Id, x.OrderNumber, x.OrderDate)));
        Add<SalesOrder>("quotation", db.SalesOrders, x => x.IsQuotation && x.OrderNumber.Contains(digits),
            l => l.Select(x => (x.Id, x.OrderNumber, x.OrderDate)));
        Add<PurchaseOrder>("purchaseOrder", db.PurchaseOrders, x => x.OrderNumber.Contains(digits), l => l.Select(x => (x.Id, x.OrderNumber, x.OrderDate)));

        // The document date becomes the detail line, and kind and date are kept for ordering in
        // MatchDocument.
        var candidates = rows.Select(r => new AskEntityCandidate(r.Id, r.Number,
            r.Date.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
            DocumentKind: r.Kind, Date: r.Date)).ToList();

        // The same series shapes used to parse the mention are passed on, so both sides are split
        // consistently.
        return MatchDocument(mention, candidates, knownSeries);
    }

    /// <summary>
    /// Settles a bill mention among already-read rows. Equality of the compacted number first,
    /// then the short form: a mention whose parsed parts shorten a stored number names that row.
    /// A number merely containing the digits matches nothing.
    /// </summary>
    public static AskEntityResolution MatchDocument(string mention, IReadOnlyList<AskEntityCandidate> documents,
        IReadOnlyList<DocumentSeriesShape> series)
    {
        // Compacting both the mention and each stored number makes the equality stage indifferent
        // to the formatting differences Compact removes.
        var compact = DocumentNumbering.Compact(mention);

        var exact = documents.Where(d => DocumentNumbering.Compact(d.Name) == compact).ToList();
        // The short-form stage runs only when no compacted number is equal.
        if (exact.Count == 0)
        {
            // A mention that does not split against the series skips the short form and stays
            // NotFound.
            if (DocumentNumbering.Split(mention, series) is { } typed)
            {
                // A stored number that does not split is skipped; a row matches only when the
                // typed parts shorten its parsed parts, so merely containing the digits is never
                // enough.
                exact = documents.Where(d => DocumentNumbering.Split(d.Name, series) is { } ours && DocumentNumbering.Shortens(typed, ours)).ToList();
            }
        }

        // Newest documents first, ties broken by kind name ordinally, then capped.
        var ordered = exact.OrderByDescending(x => x.Date).ThenBy(x => x.DocumentKind, StringComparer.Ordinal).Take(MaxCandidates).ToList();
        // The same number stored as both a sales and a purchase bill gives Ambiguous with both
        // rows and a count of 2.
        return exact.Count switch
        {
            0 => new AskEntityResolution(mention, AskEntityKind.Document, AskEntityMatch.NotFound, Array.Empty<AskEntityCandidate>(), 0),
            1 => new AskEntityResolution(mention, AskEntityKind.Document, AskEntityMatch.Resolved, ordered, 1),
            _ => new AskEntityResolution(mention, AskEntityKind.Document, AskEntityMatch.Ambiguous, ordered, exact.Count)
        };
    }
}
