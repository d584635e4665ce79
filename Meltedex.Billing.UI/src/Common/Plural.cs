namespace Meltedex.Billing.UI.Common;

/// <summary>
/// User-visible count sentences, so callers don't pick the singular or plural noun at every site.
/// </summary>
public static class Plural
{
    /// <summary>"1 person" / "243 people".</summary>
    public static string People(int count) => $"{count:N0} {(count == 1 ? "person" : "people")}";
}
