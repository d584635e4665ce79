/*
 * Replaces QuestPDF's global Settings class. The callers choose a licence type once before they
 * build a document; this replacement carries no licence terms of its own, so the choice is only kept.
 */
using QuestPDF.Infrastructure;

namespace QuestPDF;

public static class Settings
{
    public static LicenseType? License { get; set; }
}
