/*
 * Sorts a dashboard's action items for display: it picks the Danger rows, says whether any of them
 * needs its own pill, and turns each row's NavKey, and for the outstanding page its MessageKey,
 * into button text. All members are pure functions of their input and keep the list's order.
 */
using System.Collections.Generic;
using System.Linq;

namespace Meltedex.Billing.Services
{
    /// <summary>
    /// The three levels run from least to most severe; only Danger counts as urgent.
    /// </summary>
    public enum ActionSeverity { Info, Warn, Danger }

    /// <summary>
    /// MessageKey and MessageArgs are optional; ButtonLabel reads MessageKey only for rows whose
    /// NavKey is "outstanding".
    /// </summary>
    public record ActionItem(
        ActionSeverity Severity,
        string Text,
        string NavKey,
        string MessageKey = null,
        params object[] MessageArgs)
    {
        public string DismissBankAccountId { get; init; }

        /// <summary>
        /// True when the top bar already carries a signal for this same fact,
        /// so the pill doesn't repeat it.
        /// </summary>
        public bool HasTopBarSignal { get; init; }
    }

    /// <summary>
    /// ButtonLabel checks its own keys first, so "expiry" reads "See batches" there but "See
    /// expired stock" from FixLabel. "none" gives null in both, and unknown keys give "Open". An
    /// "outstanding" row with MessageKey "Dashboard_ActionSupplierDueOne" reads "Pay", and one with
    /// a null key reads "Collect". NeedsPill is false for an empty list, and Urgent then returns an
    /// empty list.
    /// </summary>
    public static class ActionAttention
    {
        /// <summary>
        /// How many urgent actions the dashboard strip inlines before falling
        /// back to its count-and-link form.
        /// </summary>
        public const int StripLimit = 3;

        /// <summary>
        /// The Danger-severity subset of an action list, in the list's order.
        /// </summary>
        public static IReadOnlyList<ActionItem> Urgent(IEnumerable<ActionItem> actions)
            => actions.Where(x => x.Severity == ActionSeverity.Danger).ToList();
        /// <summary>
        /// Derives a dashboard action link's text from its NavKey. A null
        /// result (the "none" sentinel) means the row has nowhere worth
        /// navigating to, so callers suppress the link rather than render
        /// one that goes nowhere.
        /// </summary>
        public static string FixLabel(string navKey)
            => navKey switch
            {
                "none" => null,
                "cloudaccount" => "Open Cloud Account",
                "tools" => "Open Tools",
                "expiry" => "See expired stock",
                "stockcount" => "Count stock",
                "itcreversal" => "Review",
                "filegst" => "File GST",
                _ => "Open"
            };

        /// <summary>
        /// Verb-fit button label for a dashboard action row's fix link. On the
        /// outstanding page, supplier rows read Pay and all others Collect.
        /// Falls through to <see cref="FixLabel"/> for rows without a label
        /// of their own.
        /// </summary>
        public static string ButtonLabel(ActionItem action)
            => action.NavKey switch
            {
                "none" => null,
                "yearclose" => "Close year",
                "orderlist" => "Order list",
                "outstanding" => action.MessageKey is "Dashboard_ActionSupplierDue" or "Dashboard_ActionSupplierDueOne"
                    ? "Pay"
                    : "Collect",
                "expiry" => "See batches",
                "audit" => "Review",
                _ => FixLabel(action.NavKey)
            };

        /// <summary>
        /// True when an urgent Danger row should surface as its own pill next to
        /// the severity summary. Rows whose signal is already in the top bar
        /// are skipped so the pill never repeats it.
        /// </summary>
        public static bool NeedsPill(IEnumerable<ActionItem> actions)
            => actions.Any(x => x.Severity == ActionSeverity.Danger && !x.HasTopBarSignal);
    }
}
