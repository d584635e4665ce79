/*
 * Reads a question once into lowercase Words and a matching Text. Typos are repaired only when
 * nothing is understood as typed, and shorthand is expanded. Then vocabulary names, document
 * numbers and up to two periods are found. Names and period words are blanked out of the padded
 * text that Has searches, so later phrase tests see only the remaining words. Has and several
 * properties record each matched word as used, and UseAll returns what was not. FollowUp, kept
 * here too, rewrites the previous plan's first step from such a reading.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services.Ask;

public static partial class RulesInterpreter
{
    /// <summary>
    /// Public; true when the lexicon or the filler list holds the word's lowercase form.
    /// </summary>
    public static bool IsBusinessWord(string word)
    {
        var lower = word.ToLowerInvariant();
        return Lexicon.Contains(lower) || Filler.Contains(lower);
    }

    // Words the reader understands as typed; a question with none of them is checked for typos.
    static readonly HashSet<string> Lexicon = new((
        "aaya aaye about above accounts adjacent against aggregate ake ales alignment alone along already alue alues ame ames " +
        "amounts andle andles ange any anything april arse arties arty as ase ash asks atalogue ataset atch atches ate ategory " +
        "ath august average avg aw ay ayable ayment ays back bakaya baki balance bank batch batches becha bechi becomes before " +
        "behind best bika bikne bikri bill bills bool both bought bove bs business buy called cancel cancelled card cards carry " +
        "cash categories category changed changes char cheque clarify class cleaned code collection common compare compared " +
        "comparison connectives consulted context continue continues conversation corrected correcting cost count counting " +
        "credit ction customer customers daily dataset day days december decimal defaults deletions dena dimension direction " +
        "distance docs document dues ead eading ear easure easures eceipt eceivable econd ef efault efers effective egex elect " +
        "else emove enabled ength ention entity entry eplace eport erialize erializer eriod eriods escending eserved et eturn " +
        "even exactly excel excluding exicon expense expenses expire expired expiring expiry explain export ext ey eys false " +
        "families february fell field filler filter filters firm first fixed flow flows follow foreach forms found fp fter " +
        "full get gnore gpay grahak grammar grew gross group grouping growth gst hafte half hand handles he head helpers hen " +
        "here hide hort horthand hy ictionary ield if ig igit iller ilter ilters ime imit ind insertions int into inventory " +
        "invoice invoices irst ist istance istinct item items ith its january july june keep keeps keyword kharch kharcha " +
        "kharche khareed khareeda kharid kharida kharidi khata kind kip lakh lan larification larify last latest layer ledger " +
        "lement lena length limit lines list lists ll long lookup low lp maal mahina mahine makes march matches may meaning " +
        "measures mention mentions middle mila missed mode money month monthly months more most mount nakad name named names " +
        "nconclusive ndex neft net never new next nfo nhandled nly no none normalised not nothing november nsupported " +
        "nterpretation ntity ntries null numerable nvariant ny nything object ocabulary october ocument oday ode oin oken " +
        "okens old ollow ompare omparer omparison oncat once one ones onfidence onfident ontains ontext onth onths ookup opic " +
        "ord order ordered ords orrect ort osition other othing ound ount out outcome oute outstanding over overdue owe ower " +
        "owes own padded paid pan params parties party pattern pay payable payables payment payments people per period " +
        "periods pg phone phrase phrases plan plit points politeness position prefixes previous private profit ptimal ptions " +
        "public purchase purchases qualifier question questions quoted rado rain range ranking raw rder rdinal re read " +
        "reading readonly real receipt receipts receivable receivables receive received recognisable record records referring " +
        "refixes register remembered reorder replaces report reports return returns rite rom roup roups rows rror rtgs rules " +
        "ry saal sabse sale sales same says scale scape scope script sealed second seen sel sell selling september ser shop " +
        "single singular sk sold son source span spans spelled spend spent st stand start starts statement static step steps " +
        "stock string subject substitutions such summary supplier suppliers supplies swaps switch taken tart tarts tax taxable " +
        "tem tems tender tep teps text than their then they though tock today todays together token tokens too top towards " +
        "trend tring true turns two tyles type typed typo typos ubstring uccess udhar udhari uestion uidance uild ulture " +
        "umber umbers unhandled unless unsupported upar upi upplier ups urchase use user ustomer value var vasooli vasuli very " +
        "vocabularies vocabulary void wapsi wasooli week weekly whatever while whole wholesale wo word words written wrong " +
        "xpense xplain year yesterday ypos zyada ").Split(' ', StringSplitOptions.RemoveEmptyEntries),
        StringComparer.Ordinal);

    /// <summary>
    /// Filler words never count as understood, are never typo-corrected, are never returned by
    /// UseAll, and do not stop a one-word name from matching.
    /// </summary>
    static readonly HashSet<string> Filler = new(StringComparer.Ordinal)
    {
        "a","an","the","of","for","in","on","at","to","from","by","with","is",
        "are","was","were","be","been","my","me","i","we","our","you","your",
        "it","this","that","these","those","what","which","how","much","many",
        "when","where","who","whom","why","do","does","did","done","have","has",
        "had","please","pls","plz","tell","batao","bata","dikhao","dikha","show",
        "give","ka","ki","ke","ko","se","me","mein","mai","hai","hain","tha","the",
        "thi","kya","kitna","kitni","kitne","hua","hui","hue","huye","kiya",
        "kiye","kar","karo","diya","diye","liya","aur","and","or","vs","versus",
        "so","far","wala","wali","wale","jo","ne","bhi","just","abhi","sab","saare",
        "sare","all","ab","tak","till","now","upto","up","kis","kaun","konsa",
        "kaunsa","hi","ji","sir","total","amount","figure","figures","number",
        "numbers","rs","rupees","rupee","wise","ke","hisab","hisaab","se","just",
        "only","bas"
    };

    // Single words that are never read as a name: "cash" is a payment mode before it is anybody's alias.
    static readonly HashSet<string> Reserved = new(StringComparer.Ordinal)
    {
        "cash","sale","sales","bill","bills","stock","credit","upi","card","total",
        "list","show","today","yesterday","report","balance","gst"
    };

    /// <summary>
    /// Built-in document prefixes, joined with the vocabulary's own prefixes into the
    /// document-number pattern.
    /// </summary>
    static readonly string[] DefaultPrefixes =
        ["INV", "PUR", "CRN", "DBN", "RCP", "PMT", "EXP", "PO", "SO", "QT", "DC", "JV"];

    // Shorthand people type, expanded before the question is read.
    static readonly Dictionary<string, string> Shorthand =
        new(StringComparer.Ordinal)
        {
            ["mnth"] = "month", ["mth"] = "month", ["yr"] = "year", ["tdy"] = "today",
            ["ystrdy"] = "yesterday", ["amt"] = "amount", ["qty"] = "quantity",
            ["pymt"] = "payment", ["purch"] = "purchase", ["inv"] = "invoice",
        };

    // ----- the question, read once -----

    sealed class Question
    {
        // A name in the question, with its place kept so the words around it stay readable.
        public sealed record Found(string Text, AskEntityKind Kind, int Start, int Length);

        /// <summary>
        /// Raw keeps the question as typed, for spelling names back and for detecting raw queries;
        /// Text and Words are the normalised form that every rule reads.
        /// </summary>
        public string Raw { get; }
        public string Text { get; }
        public List<string> Words { get; }
        /// <summary>
        /// Both callers pass a date with no time; date checks use its year.
        /// </summary>
        public DateTime Today { get; }

        readonly HashSet<int> _usedUnused = null!;
        /// <summary>
        /// _used holds word texts, not positions, so once "month" is marked, every "month" in the
        /// question counts as understood.
        /// </summary>
        readonly HashSet<string> _used = new();

        /// <summary>
        /// Sorted by position once FindNames ends. One span holds two entries only when the later
        /// one is a customer or supplier.
        /// </summary>
        public List<Found> Names { get; } = new();

        // Every word the question spent on time, as typed.
        public string PeriodText { get; } = "";

        /// <summary>
        /// The steps must run in this order. Words are normalised first. _padded is filled from the
        /// full text before periods are read, because Periods.Read calls Has. Only after that are
        /// names and period words blanked out.
        /// </summary>
        public Question(string raw, AskVocabulary vocabulary, DateTime today)
        {
            Raw = raw;
            Today = today;

            // Case and punctuation are presentation; markup and possessives are dropped.
            var lowered = Regex.Replace(raw.ToLowerInvariant(), @"<[^>]*>", " ");
            // Removes a trailing 's or ’s, so a possessive reads as the bare name.
            lowered = Regex.Replace(lowered, @"[’']s\b", "");
            // Digit-group commas are dropped, so "1,000" and "1,00,000" each read as one number.
            lowered = Regex.Replace(lowered, @"(?<=\d),(?=\d{2,3}\b)", "");
            // A word is letters optionally followed by digits, or a number with an optional
            // decimal part; everything else separates words. "INV-0042" becomes "inv" and "0042".
            Words = Regex.Matches(lowered, @"[a-z]+[0-9]*|\d+(?:\.\d+)?")
                .Select(m => m.Value).ToList();

            // A typo is only repaired where no word is understood as typed. Words of any
            // known name count as understood, and are never rewritten.
            var names = vocabulary.Entries.SelectMany(e => Tokens(e.Name)).ToHashSet(StringComparer.Ordinal);
            // Repair runs only when no word is a non-filler lexicon word or part of a known name.
            // In that case each non-filler word that is not part of a name is replaced by its
            // single nearest lexicon word, when there is one.
            if (!Words.Any(w => RulesInterpreter.Lexicon.Contains(w) && !RulesInterpreter.Filler.Contains(w) || names.Contains(w)))
                for (int i = 0; i < Words.Count; i++)
                    if (!RulesInterpreter.Filler.Contains(Words[i]) &&
                        !names.Contains(Words[i]) &&
                        Correct(Words[i]) is { } corrected)
                        Words[i] = corrected;

            // Shorthand is expanded after repair, word by word, so "sales mnth" reads "sales
            // month".
            for (int i = 0; i < Words.Count; i++)
                if (RulesInterpreter.Shorthand.TryGetValue(Words[i], out var full))
                    Words[i] = full;
            Text = string.Join(' ', Words);
            _padded = " " + Text + " ";

            FindNames(vocabulary);
            // Document numbers are read from the raw text, where prefixes and separators such as
            // "-" and "/" are still present.
            DocumentNumbers = FindDocumentNumbers(raw, vocabulary);
            var (period, second) = RulesInterpreter.Periods.Read(this, out var used);
            Period = period;
            SecondPeriod = second;
            // Period words are joined in question order, from the word positions Periods.Read
            // spent.
            PeriodText = string.Join(' ', used.Order().Select(i => Words[i]));

            // Names and period words are blanked out, so no phrase test matches inside them.
            var claimed = Words.ToArray();
            // Each claimed word becomes "_", keeping positions so the other words keep their
            // neighbours: a one-word name in "<name> ka bill" leaves " _ ka bill ".
            foreach (var name in Names)
                for (int i = name.Start; i < name.Start + name.Length; i++) claimed[i] = "_";
            foreach (var i in used) claimed[i] = "_";
            _padded = " " + string.Join(' ', claimed) + " ";
        }

        string _padded;

        // Marks the phrases that were understood, so they are not reported as unhandled.
        public bool Has(params string[] phrases)
        {
            // A phrase matches only as whole words, because both sides carry spaces, so "sale"
            // does not match inside "sales". Every matching phrase in the list is marked, not just
            // the first. Marking happens even when the caller's wider test later fails.
            var hit = false;
            foreach (var phrase in phrases)
                if (_padded.Contains(" " + phrase + " ", StringComparison.Ordinal))
                {
                    hit = true;
                    foreach (var w in phrase.Split(' '))
                        _used.Add(w);
                }
            return hit;
        }

        public void MarkUsed(string word) => _used.Add(word);

        /// <summary>
        /// Any word that parses as a decimal counts, including the day of a date or the digits of a
        /// document number.
        /// </summary>
        public bool HasNumber => Words.Any(w => decimal.TryParse(w, NumberStyles.Number, CultureInfo.InvariantCulture, out _));

        // The number right after one of the given words, as in "top 5".
        public decimal? NumberAfter(params string[] words)
        {
            // Scans Words rather than the blanked text, so a number inside a name or period is
            // still found. The earliest listed word followed by a number wins, and only that word
            // is marked, not the number.
            for (int i = 0; i < Words.Count - 1; i++)
                if (words.Contains(Words[i]) && decimal.TryParse(Words[i + 1], NumberStyles.Number, CultureInfo.InvariantCulture, out var n))
                {
                    _used.Add(Words[i]);
                    return n;
                }
            return null;
        }

        // ----- finding the named things -----

        public Found? Party => Parties.FirstOrDefault();

        // Customers and suppliers named, in question order.
        public List<Found> Parties => Names.Where(n =>
            n.Kind is AskEntityKind.Customer or AskEntityKind.Supplier)
            .ToList();
        /// <summary>
        /// Each of these takes the first name of its kind in question order and is recomputed on
        /// every read.
        /// </summary>
        public Found? Item => Names.FirstOrDefault(n => n.Kind == AskEntityKind.Item);
        public Found? Category => Names.FirstOrDefault(n => n.Kind == AskEntityKind.Category);
        public Found? ExpenseHead => Names.FirstOrDefault(n => n.Kind == AskEntityKind.ExpenseHead);
        public Found? User => Names.FirstOrDefault(n => n.Kind == AskEntityKind.User);
        public Found? Batch => Names.FirstOrDefault(n => n.Kind == AskEntityKind.Batch);
        public Found? Account => Names.FirstOrDefault(n => n.Kind == AskEntityKind.Account);

        // A named thing left out of the plan is an unresolved operand, not something to ignore.
        public IEnumerable<string> NamedTexts =>
            Names.Select(n => n.Text).Distinct();

        // Refers back to the previous answer: a pronoun, or a bare short period with no topic of its own.
        public bool Refers => Has("same customer", "same party", "usi customer", "wahi customer",
                                  "iska", "iski", "iske", "uska", "uski", "unka", "unki",
                                  "its", "their", "his", "her", "kisne bheja", "who sent") ||
                              Names.Count == 0 && !FlowWords && !StockWords && Period.Token is not null
                              && Words.Count <= 4;

        /// <summary>
        /// True when the question touches anything the rules know. Decide refuses as out of scope
        /// when this is false and words are left over.
        /// </summary>
        public bool HasTopic =>
            FlowWords || StockWords || ReturnWords || Names.Count > 0 ||
            Period.Token is not null || DocumentNumbers.Count > 0 ||
            Has("gst", "bill", "bills", "invoice", "stock", "balance", "report", "khata",
                "ledger", "hisaab", "hisab", "profit", "customer", "customers", "supplier",
                "suppliers", "item", "items", "expiry", "cash", "bank", "tax", "udhar",
                "baki", "top");

        /// <summary>
        /// Collects every place each vocabulary name could start, then keeps the longest and most
        /// specific ones without overlap.
        /// </summary>
        void FindNames(AskVocabulary vocabulary)
        {
            var taken = new bool[Words.Count];
            var spans = new List<(int Start, int Length, AskEntityKind Kind)>();

            foreach (var entry in vocabulary.Entries)
            {
                // Names are split into words exactly as the question is, so matching is word for
                // word after lowercasing.
                var tokens = Tokens(entry.Name);
                if (tokens.Count == 0) continue;
                for (int i = 0; i < Words.Count; i++)
                {
                    if (Words[i] != tokens[0]) continue;
                    // j counts how many of the name's leading tokens follow in order, so a span
                    // may cover only the start of a longer name. A two-word name matches a
                    // question that gives just its first word.
                    int j = 1;
                    while (j < tokens.Count && i + j < Words.Count && Words[i + j] == tokens[j]) j++;
                    // "cash" is a payment mode before it is anybody's alias.
                    if (j == 1 && (Lexicon.Contains(Words[i]) && !Filler.Contains(Words[i]) || Reserved.Contains(Words[i]))) continue;
                    spans.Add((i, j, entry.Kind));
                }
            }

            // Longest alias wins, then the more specific kind.
            foreach (var span in spans.OrderByDescending(s => s.Length).ThenBy(s => KindOrder(s.Kind)))
            {
                // Words already taken stay taken, unless this is the very same span read as another kind.
                if (Enumerable.Range(span.Start, span.Length).Any(i => taken[i]) &&
                    !Names.Any(n => n.Start == span.Start && n.Length == span.Length))
                    continue;
                // The same words of the same kind are one name.
                if (Names.Any(n => n.Start == span.Start && n.Length == span.Length && n.Kind == span.Kind))
                    continue;
                // Only a customer or supplier may share the span of a name already found.
                if (Names.Any(n => n.Start == span.Start && n.Length == span.Length) &&
                    span.Kind is not (AskEntityKind.Customer or AskEntityKind.Supplier))
                    continue;
                // Claimed words stop any shorter span inside them from also becoming a name.
                for (int i = span.Start; i < span.Start + span.Length; i++) taken[i] = true;
                // The name's text is taken from the question as typed, capitals included.
                Names.Add(new Found(RawSpan(span.Start, span.Length), span.Kind, span.Start, span.Length));
            }

            Names.Sort((a, b) => a.Start.CompareTo(b.Start));

            // One party per position: a customer and a supplier of the same name count once.
            var seen = new HashSet<int>();
            // Of several party entries starting at the same word, one is kept; names of other
            // kinds are untouched.
            Names.RemoveAll(n => n.Kind is (AskEntityKind.Customer or AskEntityKind.Supplier) && !seen.Add(n.Start));
        }

        /// <summary>
        /// Lower values sort first among spans of equal length. Customers come before suppliers,
        /// then items and so on, so an alias shared by a customer and an item is read as the
        /// customer.
        /// </summary>
        static int KindOrder(AskEntityKind kind) => kind switch
        {
            AskEntityKind.Customer => 0, AskEntityKind.Supplier => 1,
            AskEntityKind.Item => 2, AskEntityKind.Category => 3,
            AskEntityKind.ExpenseHead => 4, AskEntityKind.User => 5, _ => 6,
        };

        string RawSpan(int start, int length)
        {
            // Splits the raw text the same way with case kept, so the Nth raw match lines up with
            // the Nth word. The slice from the first to the last matched token keeps the original
            // spacing and capitals.
            var cleaned = Regex.Replace(Regex.Replace(Regex.Replace(Raw, @"<[^>]*>", " "), @"[’']s\b", "", RegexOptions.IgnoreCase),
                @"(?<=\d),(?=\d{2,3}\b)", "");
            var matches = Regex.Matches(cleaned, @"[A-Za-z]+[0-9]*|\d+(?:\.\d+)?");
            // When the raw matches run out, the lowercase words are used instead.
            if (start + length > matches.Count) return string.Join(' ', Words.Skip(start).Take(length));
            var first = matches[start];
            var last = matches[start + length - 1];
            return cleaned[first.Index..(last.Index + last.Length)];
        }

        // ----- document numbers: "bill no 7", "DBN-0042" -----

        public List<string> DocumentNumbers { get; }

        static List<string> FindDocumentNumbers(string raw, AskVocabulary vocabulary)
        {
            // Prefixes are escaped for the pattern and put longest first, so the alternation tries
            // a longer prefix before a shorter one with the same start.
            var prefixes = DefaultPrefixes.Concat(vocabulary.DocumentPrefixes)
                .Select(p => Regex.Escape(p)).Distinct()
                .OrderByDescending(p => p.Length).ToList();

            // A prefix only counts as one when a number follows it directly.
            var pattern = @"\b((?:" + string.Join("|", prefixes) + @")\s*[-/]?\s*\d{1,8}(?:[-/]\d+)?)\b";

            // Case is ignored, so "inv 12" and "INV-12" both count; the match is returned as
            // typed.
            return Regex.Matches(raw, pattern, RegexOptions.IgnoreCase)
                .Select(m => m.Groups[1].Value).ToList();
        }

        // ----- amounts: "total above 1,000" -----

        public Found? Amount
        {
            get
            {
                // The first number of at least two digits that is not next to a month, before a
                // days word, or after a limit word stands for an amount, and only when "top" is
                // absent.
                for (int i = 0; i < Words.Count; i++)
                    if (Regex.IsMatch(Words[i], @"^\d{2,}(\.\d+)?$") && !IsPeriodNumber(i) && !Words.Contains("top"))
                        return new Found(Words[i], AskEntityKind.Document, i, 1);
                return null;
            }
        }

        // "above 1,000", "4000 se upar", "more than 5000"
        public decimal? AmountAbove
        {
            get
            {
                for (int i = 0; i < Words.Count; i++)
                {
                    if (!decimal.TryParse(Words[i], NumberStyles.Number, CultureInfo.InvariantCulture, out var n)) continue;

                    // A unit word right after the number scales it, so "4 lakh se upar" gives
                    // 400000.
                    var unit = i + 1 < Words.Count && Words[i + 1] is "lakh" or "lac" ? 100_000m
                        : i + 1 < Words.Count && Words[i + 1] is "hazar" or "hazaar" or "thousand" or "k" ? 1000m : 1m;
                    var after = string.Join(' ', Words.Skip(i + 1).Take(3));
                    var before = i > 0 ? Words[i - 1] : "";

                    // Comparison words may stand before the number ("above 1000"), within three
                    // words after it ("1000 se upar"), or as "more than" around it.
                    bool above = before is "above" or "over" or "upar" or "more" ||
                                 after.Contains("se upar") || after.Contains("se zyada") ||
                                 (after.Contains("than") && before == "more" ||
                                  (i > 1 && Words[i - 2] == "more" && before == "than"));

                    if (above)
                    {
                        // The comparison words are marked as understood.
                        Has("above", "over", "upar", "more", "than", "se upar", "se zyada");
                        // The first qualifying number is returned, already scaled.
                        return n * unit;
                    }
                }
                return null;
            }
        }

        // ----- shape of the question -----

        bool IsPeriodNumber(int i) =>
            i + 1 < Words.Count && RulesInterpreter.Periods.Months.ContainsKey(Words[i + 1]) ||
            i > 0 && RulesInterpreter.Periods.Months.ContainsKey(Words[i - 1]) ||
            (i + 1 < Words.Count && Words[i + 1] is "days" or "din" or "day") ||
            (i > 0 && Words[i - 1] is "top" or "next" or "last" or "agle" or "pichle");

        /// <summary>
        /// Counts occurrences, not distinct words, so "sales this month and sales last month"
        /// counts two.
        /// </summary>
        public int DatasetWordCount => Words.Count(w => w is "sale" or "sales" or "bikri" or "sel" or "purchase" or "expenses" or "receipts" or "purchases" or "kharid" or "kharida" or "expense" or "kharcha" or "collection");

        /// <summary>
        /// A customer buying from the shop is a sale: purchase words with a customer as the first
        /// named party and no supplier named count as sales words.
        /// </summary>
        public bool CustomerBuying => PurchaseWordsRaw && Party?.Kind == AskEntityKind.Customer &&
                                      !Parties.Any(p => p.Kind == AskEntityKind.Supplier);

        public bool SalesWords => CustomerBuying || Has("sale", "sales", "sel", "bikri", "becha", "bechi", "bika", "bikne", "sold", "sell", "selling",
            "invoice", "invoices", "bikri");

        bool PurchaseWordsRaw => Has("purchase", "purchases", "kharid", "kharida", "kharidi", "khareed",
                         "khareeda", "maal kharida", "bought", "buy");

        public bool PurchaseWords => PurchaseWordsRaw && !CustomerBuying;

        /// <summary>
        /// A named expense head counts as an expense question unless sales words are present.
        /// </summary>
        public bool ExpenseWords => Has("expense", "expenses", "kharcha", "kharch", "kharche", "spent", "spend") ||
                                    ExpenseHead is not null && !SalesWords;

        // "sales return kaise" asks how to book a return, not for the returns.
        public bool ReturnWords => Has("returns", "return", "wapsi", "credit note", "debit note") &&
                                   !Has("sales return kaise");

        /// <summary>
        /// Receipts are named outright, or money "came" with a payment mode or customer word and no
        /// sales word, or a customer's last payment is asked.
        /// </summary>
        public bool ReceiptWords => Has("collection", "receive", "received", "receipt", "receipts",
                                        "payment from", "payments from", "vasuli", "vasooli", "wasooli") ||
                                    Has("aaya", "aya", "aaye", "mila") &&
                                    (ModeWord is not null || Has("customer", "customers", "grahak"))
                                    && !SalesWords ||
                                    Has("last payment", "payment kab") && Party?.Kind == AskEntityKind.Customer;

        public bool PaymentWords => Has("pay suppliers", "paid suppliers", "paid to", "payment to", "payments to", "supplier payment", "supplier ko diya") ||
                                    Has("pay", "paid") && Has("supplier", "suppliers");

        // "stock mein" says where something is, not a question about stock.
        public bool StockWords => Has("stock", "inventory", "reorder", "maal kitna")
                                  && !Has("stock mein", "stock me");

        /// <summary>
        /// Any dataset of money moving or owed. Receivable and Payable decide the direction of
        /// dues, and StillOwed is what separates unpaid credit from credit sales.
        /// </summary>
        public bool FlowWords => SalesWords || PurchaseWords || ExpenseWords || ReceiptWords ||
                                 PaymentWords || Receivable || Payable;

        // What customers owe me.
        public bool Receivable => Has("receivable", "receivables", "customer outstanding",
                                      "lena hai", "lena", "se kitna lena", "udhar diya",
                                      "not paid", "nahi diya", "customer dues", "customers owe", "customer overdue", "vasuli") &&
                                  (Party is null || Has("customers", "grahak", "which", "kaun")) ||
                                  Has("outstanding", "overdue", "baki", "dues", "udhari") &&
                                  Has("customer", "customers", "grahak") ||
                                  Has("udhar", "udhaar", "udhari", "credit") && !Has("credit note", "credit notes") &&
                                  StillOwed;

        // Words saying money is still owed.
        public bool StillOwed => Has("baki", "baaki", "bakaya", "pending", "unpaid", "due",
            "dues", "outstanding", "overdue", "not paid", "nahi diya", "nahi aaya",
            "nahi mila", "chukana");

        // What I still owe my suppliers.
        public bool Payable => Has("payable", "payables", "dena hai", "supplier outstanding", "supplier dues", "supplier ko kitna") && Party is null ||
                               Has("outstanding", "overdue", "baki", "dues", "udhari") &&
                               Has("supplier", "suppliers");

        public string? ModeWord
        {
            get
            {
                // The first mode found wins, in this order; "cash in hand" and "cash customer" are
                // not the cash mode.
                if (Has("upi", "gpay", "phonepe", "paytm")) return "upi";
                if (Has("card")) return "card";
                if (Has("cheque", "check")) return "cheque";
                if (Has("neft", "rtgs", "bank transfer")) return "neft";
                if (Has("cash", "nakad", "nagad") && !Has("cash in hand", "cash customer")) return "cash";
                return null;
            }
        }

        // ----- grouping -----

        // The dimension the question asks to group by, or null.
        public string? GroupBy(string dimension)
        {
            switch (dimension)
            {
                case "party":
                    // A ranking limit names its own noun: "top 5 customers".
                    var rank = Regex.Match(Text, @"\btop \d+ (customers?|parties|party|grahak)\b");
                    // A "top N customers" match is confirmed with Has on the noun, which fails
                    // when that noun was blanked as part of a name. Two named parties joined by
                    // vs, versus, aur or and also group by party.
                    return Has("customer wise", "customerwise", "party wise", "partywise",
                               "grahak wise", "by customer", "per customer",
                               "customers wise", "top customers", "top customer") ||
                           rank is { Success: true } && Has(rank.Groups[1].Value) ||
                           Parties.Count > 1 && Has("vs", "versus", "aur", "and") ? "party" : null;
                case "month":
                    return Has("month wise", "monthwise", "mahine ke hisab", "mahine ke hisaab",
                               "mahina wise", "monthly", "by month", "har mahine",
                               "month by month") ? "month" : null;
                case "week":
                    return Has("week wise", "weekwise", "weekly", "hafte ke hisab",
                               "by week", "har hafte") ? "week" : null;
                case "day":
                    return Has("daily", "day wise", "daywise", "din ke hisab", "har din",
                               "by day", "per day") ? "day" : null;
                case "paymentMode":
                    return Has("payment mode wise", "mode wise", "payment wise",
                               "by payment mode", "tender wise") ? "paymentMode" : null;
                case "category":
                    return Has("category wise", "categorywise", "by category",
                               "category ke hisab") ? "category" : null;
                case "item":
                    return Has("item wise", "itemwise", "by item", "per item",
                               "product wise", "kis item") ? "item" : null;
                case "expenseHead":
                    return Has("head wise", "type wise", "explain") ? "expenseHead" : null;
            }
            return null;
        }

        // The comparison for "sales this month vs the same period previously".
        public string? CompareToken
        {
            get
            {
                // Year-on-year words win. Compare words need a period token and fewer than two
                // parties, since two parties group by party instead, and "full" compares with the
                // full previous period.
                if (Has("growth", "this year vs last year", "is saal vs pichle saal",
                        "year on year", "last year se")) return "previous_year";
                if (Has("compare", "compared", "vs", "versus", "mukable", "muqable", "se tulna") &&
                    Period.Token is not null && Parties.Count < 2)
                    return Has("full") ? "previous_full_period" : "previous_period";
                // Two named periods joined by "and" over one dataset are the same comparison.
                if (SecondPeriod is not null && Has("aur", "and") && DatasetWordCount < 2 &&
                    Period.Token is "this_month" or "this_week" or "this_fy" or "today")
                    return "previous_full_period";
                // For the two-period case above, "sales this month and last month" has one dataset
                // word and two periods, so it compares with the full previous period.
                return null;
            }
        }

        // ----- time -----

        public PeriodReading Period { get; }

        // A second period makes "This month and last month" one comparison instead of
        // two separate questions.
        public PeriodReading? SecondPeriod { get; }

        // Words that belong to no dimension and are worth showing back to the person.
        public IReadOnlyList<string> UseAll()
        {
            // Name words are excluded by position; other words are excluded by text when they are
            // used, filler, month names, numbers, or found inside a document number. What remains,
            // without repeats, is treated as doubt by the interpreter.
            var nameWords = Names.SelectMany(n => Enumerable.Range(n.Start, n.Length)).ToHashSet();
            return Words.Where((w, i) => !nameWords.Contains(i) && !_used.Contains(w) &&
                                         !Filler.Contains(w) && !Periods.Months.ContainsKey(w) &&
                                         !decimal.TryParse(w, NumberStyles.Number, CultureInfo.InvariantCulture, out _) &&
                                         !DocumentNumbers.Any(d => d.Contains(w, StringComparison.OrdinalIgnoreCase)))
                .Distinct().ToList();
        }

        /// <summary>
        /// Uses the same word pattern as the constructor, so names and questions split alike.
        /// </summary>
        static List<string> Tokens(string name) =>
            Regex.Matches(name.ToLowerInvariant(), @"[a-z]+[0-9]*|\d+(?:\.\d+)?")
                .Select(m => m.Value).ToList();

        /// <summary>
        /// Returns a lexicon word only when it is the single closest candidate. It must be within
        /// one edit for words under seven letters and two for longer ones, with lengths differing
        /// by at most two, and no other candidate may share its distance.
        /// </summary>
        static string? Correct(string word)
        {
            // Only words long enough to misspell, and never numbers.
            if (word.Length < 4 || word.Any(char.IsDigit)) return null;

            var candidates = Lexicon
                .Where(l => l.Length >= 4 && Math.Abs(l.Length - word.Length) <= 2)
                .Select(l => (Word: l, Distance: Distance(word, l)))
                .Where(x => x.Distance <= (word.Length >= 7 ? 2 : 1))
                .OrderBy(x => x.Distance).ToList();

            return candidates.Count > 0 && (candidates.Count == 1 || candidates[0].Distance < candidates[1].Distance)
                ? candidates[0].Word : null;
        }

        /// <summary>
        /// Edit distance in which an insertion, a deletion, a substitution or a swap of two
        /// adjacent letters each cost one, so "fro" and "for" are one apart.
        /// </summary>
        static int Distance(string a, string b)
        {
            var d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                    if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                        d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
                }
            return d[a.Length, b.Length];
        }
    }

    // ----- follow-up: a question read against the previous plan -----

    static AskInterpretation? FollowUp(Question q, AskPlan? previous, AskContext? context)
    {
        // Only the first step of the previous plan is carried forward. changed records whether the
        // question added anything, because an unchanged step is not returned.
        if (previous?.Steps is not [{ } raw, ..]) return null;

        var step = raw;
        var changed = false;

        if (q.GroupBy("party") is { } party)
        {
            // Asking party-wise turns a sales step into net amount by party; other datasets keep
            // their measures.
            step = step with { GroupBy = [party], Measures = step.Dataset == "sales" ? ["netAmount"] : step.Measures };
            changed = true;
        }
        // "only credit" narrows whatever was asked.
        if (q.Has("only credit", "sirf udhar", "credit only", "only udhar"))
        {
            // The credit filter is added to the existing filters rather than replacing them.
            step = step with
            {
                Filters = (step.Filters ?? []).Concat(new[] { V("creditOrCash", "credit") }).ToArray()
            };
            changed = true;
        }
        // "Full" only matters when the earlier step compared periods.
        if (q.Has("full month", "pura mahina", "poora mahina", "full") && step.Compare is not null)
        {
            step = step with { Compare = new AskCompare("previous_full_period") };
            changed = true;
        }

        // A party or item resolved in an earlier turn is the equivalent of having said the name.
        var remembered = context is null ? null
            : context.Handles.Keys.FirstOrDefault(k => k.StartsWith("ctx.party.", StringComparison.Ordinal));
        // Context handles are searched by key prefix. The first party key and first item key found
        // stand for the remembered ones, and the key itself becomes the filter operand.
        var rememberedItem = context is null ? null
            : context.Handles.Keys.FirstOrDefault(k => k.StartsWith("ctx.item.", StringComparison.Ordinal));

        // "Same customer" with no remembered party cannot be resolved and asks which party.
        if (q.Has("same customer", "same party", "usi customer", "wahi customer") && remembered is null)
            return Clarify("which_party", q);

        // Who supplied the remembered item is its last purchase.
        if (rememberedItem is not null &&
            q.Has("kisne bheja", "who sent", "kisne diya", "supplier kaun", "kahan se aaya", "kaun laya"))
            return Done(Plan("entity",
                [new AskStep("s1", "item", ["lastPurchase"],
                    Filters: [new AskFilter("item", "eq", null, null, null, null, rememberedItem)])]), q.UseAll());

        // The remembered party's last bill.
        if (remembered is not null && q.Has("last bill", "latest bill", "aakhri bill", "pichla bill"))
            return Done(Plan("lookup",
                [new AskStep("s1", "documents", ["default"],
                    Filters: [V("kind", "sales"), new AskFilter("party", "eq", null, null, null, null, remembered)],
                    Sort: new AskSort("date", "desc"), Limit: 1)]), q.UseAll());

        // A reference back, or a new period with no other change, rebases the step. A remembered
        // party replaces any party filter on party, statement, sales, outstanding or receipt
        // steps, and a party balance becomes that party's sales. A newly named period replaces the
        // old one, so "last month" after "sales this month" gives the same sales step over last
        // month.
        if (q.Refers || q.Period.Token is not null && !changed)
        {
            if (remembered is not null && step.Dataset is "party" or "partyStatement" or "sales" or "outstanding" or "receipts")
            {
                step = step with { Dataset = step.Dataset == "party" ? "sales" : step.Dataset,
                    Measures = step.Dataset == "party" ? ["default"] : step.Measures,
                    Filters = (step.Filters ?? []).Where(f => f.Field != "party")
                        .Concat(new[] { new AskFilter("party", "eq", null, null, null, null, remembered) }).ToArray() };
            }
            if (q.Period.AsPeriod() is { } newPeriod) step = step with { Period = newPeriod };
            changed = true;
        }
        // Nothing in the question changed the step, so it is not a follow-up.
        if (!changed) return null;
        return Done(Plan("report", step), q.UseAll());
    }
}
