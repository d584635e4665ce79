/*
 * Parses a bundled gzip-compressed, tab-separated list of HSN and SAC codes on first use and
 * answers exact lookups and autocomplete searches over it. The constructor only wires two lazies:
 * Load builds the list, and the case-insensitive code index is built from that list the first time
 * Find needs it. IsUnknown is answered through Find, while Search scans the whole list on every
 * call. A missing resource leaves the catalog empty, so every lookup misses.
 */
using System.IO.Compression;
using System.Text;

namespace Meltedex.Billing.Services;

/// <summary>One HSN or SAC code and its official description.</summary>
/// <param name="Code">The code exactly as Finance publishes it, e.g. <c>31059090</c> or <c>16053</c>.</param>
/// <param name="Description">The Finance description of what the code covers.</param>
/// <param name="IsService"><see langword="true"/> for a SAC, <see langword="false"/> for an HSN.</param>
public sealed record HsnSacEntry(string Code, string Description, bool IsService);

/// <summary>
/// The HSN / SAC master, bundled with the product, so a line item can name what it is billing.
/// The data lives in the assembly as a gzipped tab-separated resource; the parse is lazy and
/// happens once per process. <para>
/// <b>Why it exists:</b> a firm that picks HSN <c>31052000</c> for one product and
/// <c>38089310</c> for an identical one splits what must be one stock ledger into two
/// nonsensical rows on the GSTR-1 HSN summary. Publishing the source list with the product is
/// the prerequisite for naming a canonical code at all.
/// </para><para>
/// This catalog only <b>suggests and validates</b>; the tax standard does not derive a rate from
/// a code, so nothing here influences billing.
/// </para></summary>
public sealed class HsnSacCatalog
{
    private const string ResourceName = "Meltedex.Billing.Services.Catalogs.hsn-sac.tsv.gz";

    private readonly Lazy<IReadOnlyList<HsnSacEntry>> _all;
    private readonly Lazy<IReadOnlyDictionary<string, HsnSacEntry>> _byCode;

    /// <summary>Creates a catalog. Nothing is read or parsed until first use.</summary>
    public HsnSacCatalog()
    {
        // Lazy's default mode is thread-safe, so concurrent first callers share one parse.
        _all = new Lazy<IReadOnlyList<HsnSacEntry>>(Load);
        // Codes that repeat, ignoring case, keep their first entry in file order for lookups. The
        // later entries stay in the list and can still appear in Search.
        _byCode = new Lazy<IReadOnlyDictionary<string, HsnSacEntry>>(() =>
            _all.Value.GroupBy(e => e.Code, StringComparer.OrdinalIgnoreCase)
                      .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>Number of codes loaded — the whole list, not a page of it.</summary>
    public int Count => _all.Value.Count;

    private static IReadOnlyList<HsnSacEntry> Load()
    {
        var entries = new List<HsnSacEntry>(23000);
        using Stream? stream = typeof(HsnSacCatalog).Assembly.GetManifestResourceStream(ResourceName);
        if (stream is null) return entries;   // surfaces as an empty catalog, never a startup crash

        using var gzip = new GZipStream(stream, CompressionMode.Decompress);
        using var reader = new StreamReader(gzip, Encoding.UTF8);
        string? line;
        // The first field "S" marks a SAC; any other value is read as an HSN.
        while ((line = reader.ReadLine()) is not null)
        {
            // "S|H <TAB> code <TAB> description"
            string[] p = line.Split('\t');
            // Lines with fewer than three fields, blank ones included, are skipped. Fields beyond
            // the third are ignored, and nothing is trimmed.
            if (p.Length >= 3)
                entries.Add(new HsnSacEntry(p[1], p[2], p[0] == "S"));
        }
        return entries;
    }

    /// <summary>The entry whose code is exactly <paramref name="code"/> (trimmed, case-insensitive), or null.</summary>
    public HsnSacEntry? Find(string? code)
    {
        code = code?.Trim();
        // Blank or whitespace-only input returns null without touching the index, so it never
        // triggers the load.
        return string.IsNullOrEmpty(code) ? null : _byCode.Value.GetValueOrDefault(code);
    }

    /// <summary>True when <paramref name="code"/> is a real code that is not in the catalog.</summary>
    /// <remarks>
    /// It is a reading aid, never a gate — an unlisted code is unusual, not wrong, and blocking
    /// save on it would stop operators billing a newly issued code before this catalog is refreshed.
    /// </remarks>
    public bool IsUnknown(string? code) => !string.IsNullOrWhiteSpace(code) && Find(code) is null;

    /// <summary>
    /// Codes that look like what the user typed, for an entry-autocomplete.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A <b>numeric</b> query is a prefix search on the code.
    /// </para>
    /// <para>
    /// A <b>text</b> query is matched against the description at word starts, so the autocomplete can
    /// find the code for a product the firm names by hand. Every word typed must appear. Ranking puts
    /// the shortest codes first, then the shortest description.
    /// </para>
    /// <para>
    /// <b>Short text mistakes.</b> A near-typo such as <c>Turmric</c> (turmeric) returns nothing. A
    /// fuzzy dictionary is deliberately not carried: the job is predictable entry against the authority
    /// dictionary.
    /// </para>
    /// </remarks>
    /// <param name="query">What the operator has typed so far.</param>
    /// <param name="servicesOnly">Restrict to SAC codes — for lines billed to a service client.</param>
    /// <param name="take">How many suggestions to return.</param>
    public IReadOnlyList<HsnSacEntry> Search(string? query, bool servicesOnly = false, int take = 25)
    {
        string q = (query ?? "").Trim();
        if (q.Length < 2) return Array.Empty<HsnSacEntry>();   // one digit would match thousands

        // The flag picks one kind exclusively: false yields only HSN codes, never both kinds.
        IEnumerable<HsnSacEntry> pool = _all.Value.Where(e => e.IsService == servicesOnly);

        // Only all-digit queries take the prefix path, so input such as "31 fert" is searched as
        // text. Shorter codes rank first, with ties in ordinal order.
        if (q.All(char.IsDigit))
        {
            // Prefix and nothing else: only the codes that begin with what was typed.
            return pool
                .Where(e => e.Code.StartsWith(q, StringComparison.Ordinal))
                .OrderBy(e => e.Code.Length).ThenBy(e => e.Code, StringComparer.Ordinal)
                .Take(take).ToList();
        }

        // Splits on spaces only, so a tab or hyphen stays inside a word.
        string[] words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return pool
            .Where(e => words.All(w => ContainsWord(e.Description, w)))
            .OrderBy(e => e.Code.Length)
            .ThenBy(e => e.Description.Length)
            .Take(take).ToList();
    }

    /// <summary>
    /// Word-start containment: <paramref name="word"/> must begin at the start of
    /// <paramref name="haystack"/> or right after a character that is not a letter or digit, so
    /// <c>oint</c> is not found inside <c>pointing</c>.
    /// </summary>
    private static bool ContainsWord(string haystack, string word)
    {
        // Tries each occurrence from left to right, resuming one character past the last hit. For
        // "oint" in "pointing ointment", the hit at 1 follows 'p' and is rejected; the hit at 9
        // follows a space and succeeds.
        for (int at = haystack.IndexOf(word, StringComparison.OrdinalIgnoreCase); at >= 0;
             at = haystack.IndexOf(word, at + 1, StringComparison.OrdinalIgnoreCase))
        {
            if (at == 0 || !char.IsLetterOrDigit(haystack[at - 1])) return true;
        }
        return false;
    }
}
