/*
 * Holds the help articles Ask Meltedex answers how-to and what-is questions from, and finds the one
 * a question names. Find normalises the question the way the guidance catalog does, then looks for
 * each article's phrases as whole words; the longest phrase found wins, and a question that holds
 * none of them finds nothing. Articles name the screen they open, the guided tour that shows the
 * steps and, for a stock change, the action that hands the question to the stock workflow.
 */
using System.Text.RegularExpressions;

namespace Meltedex.Billing.Services.Knowledge;

/// <summary>
/// One help article. NavKey is the screen it opens, TourId the guided tour that walks through it,
/// ActionId a workflow that takes the question over; Supported is false for what the program does
/// not do.
/// </summary>
public sealed record KnowledgeArticle(
    string Id,
    string Topic,
    string Body,
    IReadOnlyList<string> Phrases,
    string? NavKey = null,
    string? TourId = null,
    string? ActionId = null,
    bool Supported = true);

/// <summary>The article a question named, with the phrase that named it.</summary>
public sealed record KnowledgeMatch(KnowledgeArticle Article, string Phrase);

public sealed class KnowledgeBase
{
    private static readonly KnowledgeArticle[] Articles =
    [
        new("stock-update", "Change stock quantity",
            "Open Stock Adjustment, pick the item (and its batch, if the item keeps batches), enter the change or the "
            + "new quantity, choose a reason and save. To enter a full physical count, use Stock Count instead.",
            ["change stock", "update stock", "correct stock", "edit stock", "stock adjustment", "adjust stock",
             "increase stock", "decrease stock", "reduce stock", "stock correction", "stock badhao", "stock ghatao"],
            NavKey: "stockadjust", TourId: "change-stock", ActionId: "stock.update"),
        new("debit-note", "Debit note (purchase return)",
            "A debit note records goods you send back to a supplier, or a cut in a supplier's bill. It lowers what you "
            + "owe that supplier, takes returned goods out of stock and reduces the input tax credit of the bill. "
            + "Create one from Purchase Return.",
            ["debit note", "purchase return", "return to supplier", "supplier return"],
            NavKey: "purchasereturn"),
        new("credit-note", "Credit note (sales return)",
            "A credit note records goods a customer returns, or a cut in a bill you issued. It lowers what the customer "
            + "owes, puts returned goods back into stock and reduces the GST on your sales. Create one from Sales Return.",
            ["credit note", "sales return", "customer return"],
            NavKey: "salesreturn"),
        new("reverse-charge", "Reverse charge (RCM)",
            "Under reverse charge the buyer, not the supplier, pays the GST on a purchase to the government. When a "
            + "supplier's bill falls under reverse charge, tick Reverse charge while entering that purchase bill.",
            ["reverse charge", "rcm"],
            NavKey: "purchases"),
        new("more-computers", "Using the books on more than one computer",
            "With Meltedex Cloud, sign in on Cloud Account on each computer; your plan sets how many devices may join, "
            + "and Help & Support shows the limit. Without the cloud the books live on one computer: back them up to "
            + "Google Drive from Tools and restore that backup on the other computer.",
            ["two computers", "two computer", "two pc", "second computer", "another computer", "more than one computer",
             "multiple computers"],
            NavKey: "tools"),
    ];

    /// <summary>Every article, in the order they are tried.</summary>
    public IReadOnlyList<KnowledgeArticle> All => Articles;

    /// <summary>
    /// The article whose longest phrase the question holds as whole words, or null when it holds
    /// none. Ties keep the earlier article.
    /// </summary>
    public KnowledgeMatch? Find(string? question)
    {
        var text = " " + Normalize(question ?? "") + " ";
        if (text.Trim().Length == 0) return null;
        KnowledgeMatch? best = null;
        foreach (var article in Articles)
            foreach (var phrase in article.Phrases)
                if (text.Contains(" " + phrase + " ", StringComparison.Ordinal)
                    && (best is null || phrase.Length > best.Phrase.Length))
                    best = new KnowledgeMatch(article, phrase);
        return best;
    }

    private static string Normalize(string value) =>
        Regex.Replace(value.ToLowerInvariant().Replace("'", "").Replace("’", ""), "[^a-z0-9]+", " ",
            RegexOptions.CultureInvariant).Trim();
}
