/*
 * The kinds of record a question can name, and what resolving one mention against them gives back:
 * one matched record, a short list to choose from, a scored list to confirm, or nothing. The
 * vocabulary is every name and alias the caller may see, with the compacted prefixes of every
 * number series, which the question reader and the redaction pass both match against.
 */
namespace Meltedex.Billing.Services.Ask;

/// <summary>The kind of record a mention names.</summary>
public enum AskEntityKind
{
    Party,
    Customer,
    Supplier,
    Item,
    Category,
    Batch,
    ExpenseHead,
    Account,
    Ledger,
    User,
    Document,
    Part,
    Aircraft,
}

/// <summary>How one mention came out against the stored rows.</summary>
public enum AskEntityMatch
{
    Resolved,
    Ambiguous,
    Confirm,
    NotFound,
}

/// <summary>
/// One stored row a mention may name. Id 0 is a free-text name with no row behind it; Detail is the
/// line that tells two rows of one name apart; DocumentKind and Date are set for document numbers.
/// </summary>
public sealed record AskEntityCandidate(
    int Id,
    string Name,
    string? Detail = null,
    IReadOnlyList<string>? Aliases = null,
    bool Inactive = false,
    string? DocumentKind = null,
    DateTime? Date = null);

/// <summary>
/// What one mention resolved to. Candidates is capped; Total is the full number of hits.
/// </summary>
public sealed record AskEntityResolution(
    string Mention,
    AskEntityKind Kind,
    AskEntityMatch Match,
    IReadOnlyList<AskEntityCandidate> Candidates,
    int Total);

/// <summary>One name or alias of one kind.</summary>
public sealed record AskVocabularyEntry(string Name, AskEntityKind Kind);

/// <summary>Every name the caller may see, and the compacted prefixes of every number series.</summary>
public sealed record AskVocabulary(
    IReadOnlyList<AskVocabularyEntry> Entries,
    IReadOnlyList<string> DocumentPrefixes);
