/*
 * Turns document fields into the plain strings the datasets expose: a date range end, payment
 * modes, tax types, boolean flags and a document key.
 */
using System.Text.Json;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services.Ask;

internal static class DocumentRules
{
    /// <summary>
    /// Drops the time of day and moves to midnight starting the next day, so an exclusive upper
    /// bound still covers all of day 'to'.
    /// </summary>
    public static DateTime End(DateTime to) => to.Date.AddDays(1);

    /// <summary>How a document was settled, from its legs.</summary>
    public static string Tender(bool? isCredit, int partModes, PaymentMode? partMode, PaymentMode? mode) => isCredit switch
    {
        null => "",
        true => "credit",
        false when partModes == 1 => Mode(partModes == 1 ? partMode : mode) ?? "",
        false when partModes > 1 => "mixed",
        false => Mode(mode) ?? ""
    };

    /// <summary>
    /// Modes not listed here, and null, give null; Tender turns that into an empty string.
    /// </summary>
    public static string? Mode(PaymentMode? mode) => mode switch
    {
        PaymentMode.Cash => "cash",
        PaymentMode.Cheque => "cheque",
        PaymentMode.Bank => "neft",
        PaymentMode.Upi => "upi",
        PaymentMode.Card => "card",
        PaymentMode.Other => "other",
        _ => null
    };

    /// <summary>
    /// Any other value, null included, becomes an empty string.
    /// </summary>
    public static string TaxTypeName(TaxType? type) => type switch
    {
        TaxType.IntraState => "intraState",
        TaxType.InterState => "interState",
        _ => ""
    };

    public static string Flag(bool value) => value ? "true" : "false";

    /// <summary>
    /// Bills are keyed as 'b:' plus the bill id, everything else as 'n:' plus noteId; for example,
    /// a null billId with noteId 7 gives 'n:7'.
    /// </summary>
    public static string Document(int? billId, int noteId) => billId is int bill ? "b:" + bill : "n:" + noteId;
}
