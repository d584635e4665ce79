/*
 * Holds a fixed catalogue of three tours and picks one per request: Resolve looks up an id, Match
 * scores free text, and AvailableTo filters by session permissions. StockUpdate instead builds a
 * one-off stock tour for a single item, which never enters the catalogue. The catalogue is static
 * and shared by every instance. Match depends on its order: the stock shortcut returns the first
 * entry, and ties between equal-length triggers keep the earlier tour.
 */

namespace Meltedex.Billing.Services;

/// <summary>Map a learner question or requested tour id to one concrete
/// numbered workflow. Matching is deliberate: a mention of "stock" is not
/// enough to start a tour.</summary>
public sealed class TourResolver
{
    /// <summary>
    /// Triggers must stay lowercase, because Match lowers the question and then compares ordinally.
    /// </summary>
    private static readonly CoachTour[] Catalogue =
    {
        new(
            "change-stock", "Coach_ChangeStock_Title", "Items", PermissionAction.Edit,
            Triggers: [ "change stock", "stock change", "update stock", "correct stock", "count stock",
                "physical count", "enter stock", "stock entry", "opening stock", "enter inventory",
                // Hinglish phrasings.
                "stock ginti", "stock badal", "stock thik" ],
            Steps:
            [
                new CoachStep(CoachSurface.SidebarKey, "stockcount", "Coach_ChangeStock_Open"),
                new CoachStep(CoachSurface.HtmlSelector,
                    "#stockCountGrid input[data-field=\"Counted\"]:not([disabled])",
                    "Coach_ChangeStock_Enter", CoachCompletion.PositiveNumber),
                new CoachStep(CoachSurface.HtmlSelector, "#stockCountSave", "Coach_ChangeStock_Save",
                    CoachCompletion.Click, Final: true),
            ]),
        new(
            "make-bill", "Coach_MakeBill_Title", "SalesInvoice", PermissionAction.Create,
            Triggers: [ "make a bill", "make bill", "create bill", "new bill", "raise invoice",
                // Hinglish triggers — matched by substring like the rest.
                "bill banana", "bill kaise", "sell something", "counter bill", "how to sale",
                // People also ask for a POS sale as a "sale".
                "make sale", "sell item", "sale kaise" ],
            Steps:
            [
                new CoachStep(CoachSurface.SidebarKey, "counter", "Coach_MakeBill_Open"),
                // A fresh counter sale already has a customer, so "Next" lets
                // the learner move on without changing it.
                new CoachStep(CoachSurface.HtmlSelector, "#counterParty", "Coach_MakeBill_Customer",
                    CoachCompletion.Change, AllowNext: true),
                // Searching alone adds nothing, so this waits for a new line
                // to appear in the list.
                new CoachStep(CoachSurface.HtmlSelector, "#itemSearch", "Coach_MakeBill_Item",
                    CoachCompletion.TargetCountIncrease, "#counterLines"),
                new CoachStep(CoachSurface.HtmlSelector, "#paidNow", "Coach_MakeBill_Paid",
                    CoachCompletion.Change, AllowNext: true),
                new CoachStep(CoachSurface.HtmlSelector, "#counterSave", "Coach_MakeBill_Save",
                    CoachCompletion.Click, Final: true),
            ]),
        new(
            "record-payment", "Coach_RecordPayment_Title", "Vouchers", PermissionAction.Create,
            Triggers: [ "record payment", "receive payment", "money received", "customer paid",
                // Hinglish phrasings.
                "paisa aaya", "payment lena", "collect money", "receipt banana" ],
            Steps:
            [
                new CoachStep(CoachSurface.SidebarKey, "moneyin", "Coach_RecordPayment_Open"),
                new CoachStep(CoachSurface.HtmlSelector, "#moneyInParty", "Coach_RecordPayment_Party",
                    CoachCompletion.SelectedRecord),
                new CoachStep(CoachSurface.HtmlSelector, "#moneyInAmount", "Coach_RecordPayment_Amount",
                    CoachCompletion.PositiveNumber),
                // The receipt lands in cash by default, so the cash account is
                // already right — "Next" lets the learner step past it.
                new CoachStep(CoachSurface.HtmlSelector, "#moneyInBank", "Coach_RecordPayment_Account",
                    CoachCompletion.Change, AllowNext: true),
                new CoachStep(CoachSurface.HtmlSelector, "#moneyInSave", "Coach_RecordPayment_Save",
                    CoachCompletion.Click, Final: true),
            ]),
    };

    /// <summary>
    /// Only the three static tours; plan-built stock tours are never listed here.
    /// </summary>
    public IReadOnlyList<CoachTour> All => Catalogue;

    /// <summary>
    /// Null or blank ids and unknown ids give null. Ids compare case-insensitively, so "Make-Bill"
    /// finds "make-bill".
    /// </summary>
    public CoachTour? Resolve(string? tourId) =>
        string.IsNullOrWhiteSpace(tourId)
            ? null
            : Catalogue.FirstOrDefault(t => string.Equals(t.Id, tourId, StringComparison.OrdinalIgnoreCase));

    /// <summary>A plan-specific stock coach. Existing rows and new-batch rows
    /// both use the real stock-update screen; only the choices and completion
    /// differ.</summary>
    public CoachTour StockUpdate(StockUpdateGuidePlan plan)
    {
        // Every item-specific step is scoped to the grid row whose data-item-id equals the plan's
        // item, so other rows never light up.
        var lineClass = $"#stockCountGrid tr[data-item-id=\"{plan.ItemId}\"]";
        var steps = new List<CoachStep>
        {
            new(CoachSurface.SidebarKey, "stockcount", "Coach_ChangeStock_Open")
        };
        // Batch steps come before the quantity step, so a new batch is named before its count is
        // entered.
        if (plan.RequiresNewBatchDetails)
        {
            // Plain Change completion means any edit to the batch field completes the step.
            steps.Add(new CoachStep(
                CoachSurface.HtmlSelector,
                $"{lineClass} input[data-field=\"Batch\"]",
                "Coach_ChangeStock_Batch",
                CoachCompletion.Change));
            // Expiry is asked only inside the new-batch branch, so RequiresBatchExpiry has no
            // effect without RequiresNewBatchDetails.
            if (plan.RequiresBatchExpiry)
                steps.Add(new CoachStep(
                    CoachSurface.HtmlSelector,
                    $"{lineClass} input[data-field=\"Expiry\"]",
                    "Coach_ChangeStock_Expiry",
                    CoachCompletion.Change));
        }
        // In StockCorrection mode any edit of the marked input completes the step; in other modes
        // it needs a positive number.
        steps.Add(new(
            CoachSurface.HtmlSelector,
            $"{lineClass} input[data-guide-target=\"true\"]",
            "Coach_ChangeStock_Enter",
            plan.Mode == StockEntryMode.StockCorrection
                ? CoachCompletion.TargetValueChange
                : CoachCompletion.PositiveNumber));
        steps.Add(new(
            CoachSurface.HtmlSelector,
            "#stockCountSave",
            "Coach_ChangeStock_Save",
            CoachCompletion.Click,
            Final: true));
        // The id carries the item, for example "change-stock:42". Resolve never returns it because
        // it is not in the catalogue. Empty triggers keep it out of text matching, and it uses the
        // same Items/Edit gate as the catalogue stock tour.
        return new CoachTour(
            $"change-stock:{plan.ItemId}",
            "Coach_ChangeStock_Title",
            "Items",
            PermissionAction.Edit,
            Array.Empty<string>(),
            steps);
    }

    /// <summary>
    /// Returns null for short, empty or unmatched text; otherwise the stock shortcut or the tour
    /// owning the longest contained trigger.
    /// </summary>
    public CoachTour? Match(string? topic)
    {
        // A null topic becomes "" and fails the length check below.
        var text = (topic ?? "").ToLowerInvariant();
        // "hi", "hii" or any 1-2 letter reply is not treated as a request.
        if (text.Length < 3) return null;

        // A learner who says Stock AND an action means "help me do Stock".
        // Name checks run before the longest-trigger scan so a longer trigger
        // in another module cannot steal a Stock question. Name-only
        // questions still fall through to the trigger scan.
        if ((text.Contains("stock", StringComparison.Ordinal)
             || text.Contains("inventory", StringComparison.Ordinal))
            && new[] { "enter", "entry", "opening", "update", "change", "correct", "count" }
                .Any(action => text.Contains(action, StringComparison.Ordinal)))
        {
            // Index 0 is the change-stock tour; reordering the catalogue changes what this
            // returns. "please update my stock" returns here, before any trigger is scored.
            return Catalogue[0];
        }

        // Longest trigger wins, so "record payment received" is a payment
        // lesson rather than whichever tour comes first in the catalogue.
        CoachTour? best = null;
        // Only a strictly longer trigger replaces the best, so on equal lengths the earlier tour
        // wins.
        var bestLength = 0;
        // Example: "sell item then record payment" contains "sell item" (9, make-bill) and "record
        // payment" (14). The payment tour wins.
        foreach (var tour in Catalogue)
            foreach (var trigger in tour.Triggers)
                if (text.Contains(trigger, StringComparison.Ordinal) && trigger.Length > bestLength)
                {
                    bestLength = trigger.Length;
                    best = tour;
                }
        // Null when no trigger occurs anywhere in the text.
        return best;
    }

    /// <summary>Offer only tours the learner may actually use, so a lesson
    /// never points the learner at a control the screen rejects.</summary>
    public IReadOnlyList<CoachTour> AvailableTo(IExecutionContext session) =>
        Catalogue.Where(t => session.Can(t.ModuleKey, t.RequiredAction)).ToList();
}
