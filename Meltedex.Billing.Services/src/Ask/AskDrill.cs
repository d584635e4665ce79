/*
 * Describes a record an answer points at, and reads its key as a number.
 */
using System.Globalization;

namespace Meltedex.Billing.Services.Ask;

/// <summary>A record an answer picked out, to be turned into buttons. [Kind]/[Key]
/// identify the record, and [Label] is already English. [Document], when set, is
/// the paper the drill opens.</summary>
public sealed record AskDrill(string Kind, string Key, string Label, DocumentKind? Document = null)
{
    /// <summary>
    /// Key must hold invariant-culture integer text, or int.Parse throws.
    /// </summary>
    public int Id => int.Parse(Key, CultureInfo.InvariantCulture);
}
