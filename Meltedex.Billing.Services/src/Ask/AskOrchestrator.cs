/*
 * Turns a shop owner's question into an answer in two passes that share one resolver, one plan
 * validator and one executor. AskAsync reads the words with the rules interpreter, and when
 * NeedsHelp says the rules were unsure, HelpAsync tries the optional interpreters in order,
 * redacting names for any that leave the device. A confident, valid plan goes straight to
 * RunAsync; a valid plan held with less confidence comes back as a confirm. RunAsync re-validates
 * whatever plan it is handed, runs it and renders cards and lines. FollowUps then offers
 * nearby-period questions only after a clean single-period report.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services.Ask;

/// <summary>Two passes over ONE shared core. Pass 1 - <c>AskAsync</c> - turns words
/// into a plan and either answers or tells the host what it understood. Pass 2 -
/// <c>RunAsync</c> - runs a plan: the same validation, the same executor, the same
/// English.</summary>
public sealed class AskOrchestrator
{
    /// <summary>
    /// Builds the user-filtered vocabulary the rules read with, and the unfiltered one used to
    /// redact names before an interpreter sees them.
    /// </summary>
    private readonly EntityResolver _resolver;
    private readonly AskExecutor _executor;
    /// <summary>
    /// Supplies Today to the rules and to the executor, so relative periods resolve against the
    /// same day in both.
    /// </summary>
    private readonly IBusinessClock _clock;
    /// <summary>
    /// Tried in this order, and the first plan that restores, validates and is grounded wins, so
    /// the order sets priority.
    /// </summary>
    private readonly IReadOnlyList<IAskPlanInterpreter> _interpreters;

    /// <summary>
    /// The resolver and the executor are built over the same context factory. A null interpreter
    /// list means the rules alone decide.
    /// </summary>
    public AskOrchestrator(Microsoft.EntityFrameworkCore.IDbContextFactory<Meltedex.Billing.Data.BillingDbContext> factory, IBusinessClock clock, IEnumerable<IAskPlanInterpreter>? interpreters = null, AskExecutorLimits? limits = null)
    {
        _clock = clock;
        _resolver = new EntityResolver(factory);
        _executor = new AskExecutor(factory, _clock, limits);
        // Copied into a list, so the order seen here is the order HelpAsync tries them.
        _interpreters = (interpreters ?? Array.Empty<IAskPlanInterpreter>()).ToList();
    }

    /// <summary>WHEN an interpreter is consulted at all - the plan-agnostic test, so
    /// this names no dataset or metric. A how-to is never sent on. Otherwise two
    /// things earn a second opinion: a question the rules did NOT settle, and a
    /// clarify asking WHICH report or WHICH ranking.</summary>
    public static bool NeedsHelp(AskInterpretation rules)
    {
        // A plan that reads as a how-to names no report, so there is nothing for an
        // interpreter to add.
        if (rules.Plan.Outcome == "guidance")
            return false;
        // For example, a rules plan at Statistical confidence returns true, and so does a confident
        // clarify with code which_report. A confident report returns false.
        return rules.Confidence != RouteConfidence.Confident
               || rules.Plan is { Outcome: "clarify", Clarify.Code: "which_report" or "which_ranking" };
    }

    /// <summary>
    /// Returns the first interpreter plan that passes every check, or null when none does: no
    /// interpreter available, all said none, or all were refused. On null the caller keeps the
    /// rules' reading.
    /// </summary>
    public async Task<AskInterpretation?> HelpAsync(string question, AskPlan? previous, AskContext? context, CancellationToken ct)
    {
        // Handle names are sorted ordinally, so the interpreter sees the same input whatever order
        // the context dictionary holds them in.
        var input = new AskInterpreterInput(
            question,
            previous,
            (context?.Handles.Keys ?? Array.Empty<string>()).Order(StringComparer.Ordinal).ToList());

        // The vocabulary used for redaction. Computed once, on first need.
        AskVocabulary? names = null;
        foreach (var interpreter in _interpreters)
        {
            // An unavailable interpreter is skipped without being called.
            if (!interpreter.Available)
                continue;

            // Words that leave the device are redacted first: every recognised name
            // and handle is replaced, and restored in the plan that comes back.
            var redaction = interpreter.LeavesDevice
                ? AskRedaction.Redact(input, names ??= _resolver.Vocabulary(_ => true))
                : new AskRedacted(input, new Dictionary<string, string>());
            // The interpreter only ever receives the redaction's input. For an on-device
            // interpreter that is the input unchanged, with an empty map of originals.
            var result = await interpreter.InterpretAsync(redaction.Input, ct).ConfigureAwait(false);
            // A missing plan or an outcome of none means this interpreter had no reading, so the
            // next one is tried.
            if (result.Plan is null || result.Plan.Outcome == "none")
                continue;

            // Names are put back before validation, because the validator checks the plan against
            // the user's real question and context, not the redacted words.
            var plan = AskRedaction.Restore(result.Plan, redaction.Originals);
            var valid = AskPlanValidator.Validate(plan, question, context);
            if (!valid.IsValid)
                continue;

            // An interpreted plan whose numbers are not grounded in the question (or
            // the previous plan) is refused like any other one that did not validate.
            if (AskNumberGrounding.Ungrounded(plan, question, previous).Count > 0)
                continue;

            // Qualifiers the validator could not resolve leave the plan only possible,
            // to be confirmed before it runs.
            var unresolved = new List<string>();
            // Every qualifier the validator could not resolve is kept. Any at all drops confidence
            // to Statistical, which AskAsync turns into a confirm rather than a run.
            foreach (var phrase in valid.UnresolvedQualifiers ?? Array.Empty<string>())
            {
                unresolved.Add(phrase);
            }

            // Source records which interpreter produced the plan, and AskAnswer.Source exposes it.
            return new AskInterpretation(
                plan,
                unresolved.Count == 0 ? RouteConfidence.Confident : RouteConfidence.Statistical,
                unresolved,
                null,
                result.Source);
        }

        return null;
    }

    /// <summary>First pass: the words become either nothing, a question back, a
    /// refusal, a how-to, a plan to confirm, or - when clear - the answer itself.
    /// <c>previous</c> is the plan the device ran last turn, for a follow-up; on a
    /// standalone call leave it null.</summary>
    public async Task<AskAnswer> AskAsync(
        string question, Func<string, bool> canView, AskPlan? previous = null, AskContext? context = null,
        DateTime? cloudHistoryStart = null, CancellationToken ct = default, bool consultInterpreters = true)
    {
        // Only names the user may view go into the rules' vocabulary.
        var vocab = _resolver.Vocabulary(canView);
        // The rules read the question against today's date and, on a follow-up, against the
        // previous plan and context.
        var rules = RulesInterpreter.Interpret(question, vocab, _clock.Today, previous, context);

        // Interpreters are asked only when the caller allows it and the rules did not
        // settle the words; a script, length or write refusal is not sent on.
        if (consultInterpreters && NeedsHelp(rules) && rules.Plan.Unsupported?.Code is not ("unsupported_script" or "too_long" or "write_action")
            && await HelpAsync(question, previous, context, ct).ConfigureAwait(false) is { } model)
        {
            // The interpreted reading replaces the rules' reading whole, plan and confidence
            // included.
            rules = model;
        }

        var plan = rules.Plan;
        // The outcomes none, clarify, unsupported and guidance return at once and are never run.
        // Every other outcome reaches the validity case, and continues below only if it is valid.
        switch (plan.Outcome)
        {
            case "none":
                return new AskAnswer(question, "none", rules, null,
                    new[] { "Type a question about your shop - for example: aaj ki sale." }, null, null, null, context);
            case "clarify":
                // A clarify offers the rules' choices, or an empty list when there are none, so
                // Choices is never null on a clarify.
                return new AskAnswer(question, "clarify", rules, null,
                    new[] { AskText.Clarify(plan.Clarify!.Code) }, null, null, rules.Choices ?? Array.Empty<AskChoice>(), context);
            case "unsupported":
                return new AskAnswer(question, "unsupported", rules, null,
                    new[] { AskText.Unsupported(plan.Unsupported!.Code) }, null, null, null, context);
            // A how-to needs no number, so nothing is checked or run for it.
            case "guidance":
                return new AskAnswer(question, "guidance", rules, null,
                    new[] { "This is a how-to question - see the guide." }, null, null, null, context);

            // Any other plan must validate before it may be confirmed or run.
            case var _ when !AskPlanValidator.Validate(plan, question, context).IsValid:
                // This is the same refusal text RunAsync gives, so an invalid plan reads the same
                // in either pass.
                return new AskAnswer(question, "clarify", rules, null,
                    new[] { "I could not turn that into a safe report. Try naming what you want, for example: sales this month." }, null, null, Array.Empty<AskChoice>(), context);
        }

        // Not sure enough to run: say what was understood and wait for a confirm.
        if (rules.Confidence != RouteConfidence.Confident)
        {
            // A confirm shows the plan in words plus any doubts and keeps that description as
            // Understood. Nothing is run; the host can later hand this interpretation to RunAsync.
            var english = AskText.Describe(plan, context);
            var lines = new List<string> { $"I understood: {english}" };
            var doubts = AskText.Doubts(rules.Unhandled);
            if (doubts is not null)
                lines.Add(doubts);
            lines.Add("Is this what you want? Nothing is shown until you confirm.");
            return new AskAnswer(question, "confirm", rules, null, lines, null, english, null, context);
        }

        // The plan is confident and valid, so it runs now; RunAsync validates it a second time.
        return await RunAsync(question, rules, canView, context, cloudHistoryStart, ct);
    }

    /// <summary>The datasets a follow-up can be offered for, with the word each is
    /// asked with.</summary>
    private static readonly (string Dataset, string Word)[] FollowUpSubjects =
    [
        ("sales", "sales"), ("purchases", "purchases"), ("expenses", "expenses")
    ];

    /// <summary>Which periods count as "nearby" for a chip on the given period.</summary>
    private static string[] NearbyPeriods(string token) => token switch
    {
        "today" => ["this_week", "this_month"],
        "this_week" => ["last_week", "this_month"],
        "last_week" => ["this_week", "last_month"],
        "this_month" => ["last_month", "this_week"],
        "last_month" => ["this_month", "last_week"],
        _ => ["this_month", "last_month"]
    };

    /// <summary>What else the last answer makes sense asking next. Empty unless the
    /// answer is one single plain report that RAN CLEAN over one nameable period -
    /// a failed step, a grouping, a comparison, a limit or an extra filter each mean
    /// the answer already said more than one thing. Derived on the host from what
    /// was asked, never from the model: only the same subject over nearby periods is
    /// offered, and only when the rules read it back as exactly that.</summary>
    public IReadOnlyList<string> FollowUps(AskAnswer answer, Func<string, bool> canView, int max = 2)
    {
        // An answer with no cards, or with any step not Ok, yields no chips.
        if (answer.Kind != "answer" || answer.Cards is not { Count: > 0 } cards
            || cards.Any(c => c.Status != AskStepStatus.Ok))
            return Array.Empty<string>();

        // Only a report plan with one plain step over one period qualifies.
        if (answer.Interpretation.Plan is not { Outcome: "report" } plan
            || plan.Steps is not [{ } step]
                || step.Period is not { } period
                    || step.GroupBy is { Count: > 0 }
                        || step.Filters is { Count: > 0 }
                            || step.Compare is not null || step.Limit is not null)
            return Array.Empty<string>();

        // A dataset missing from FollowUpSubjects gives the default tuple, whose Word is null, so
        // no chips are offered for it.
        var subject = FollowUpSubjects.FirstOrDefault(x => x.Dataset == step.Dataset).Word;
        if (subject is null)
            return Array.Empty<string>();

        // Chips use the user's own vocabulary, so a chip is kept only if the rules can read it for
        // this user.
        var vocab = _resolver.Vocabulary(canView);
        var chips = new List<string>();

        // Every nearby period, as a question in the same subject words, kept only
        // when the rules read it back confidently as the same dataset and period.
        foreach (var other in NearbyPeriods(period.Token))
        {
            // A chip never repeats the period that was just asked.
            if (other == period.Token)
                continue;
            // Every token NearbyPeriods returns is a key of FollowUpPeriodWords, so this lookup
            // always finds its words.
            var phrase = $"{subject} {FollowUpPeriodWords[other]}";
            // Each phrase is read standalone, with no previous plan or context. For example, for
            // sales today, NearbyPeriods gives this_week and this_month. So "sales this week" and
            // "sales this month" are tried, and each is kept only if it reads back as one
            // confident sales step over exactly that period.
            if (RulesInterpreter.Interpret(phrase, vocab, _clock.Today, null, null) is
                { Confidence: RouteConfidence.Confident, Plan.Outcome: "report", Plan.Steps: [var q] } pq
                && q.Dataset == step.Dataset && q.Period?.Token == other)
            {
                chips.Add(phrase);
            }
            // Stops once max chips are collected. NearbyPeriods yields two periods, so at most two
            // chips come back with the default max.
            if (chips.Count == max)
                break;
        }

        return chips;
    }

    /// <summary>Second pass. The plan is re-checked here rather than trusted: a shape
    /// other than report, entity, lookup or explain is turned away, and so is a plan
    /// that does not validate against the user's question. Same executor, same
    /// English as pass 1.</summary>
    public async Task<AskAnswer> RunAsync(
        string question, AskInterpretation interpretation, Func<string, bool> canView, AskContext? context = null,
        DateTime? cloudHistoryStart = null, CancellationToken ct = default)
    {
        var plan = interpretation.Plan;

        // The outcome check comes first, so a none, clarify, unsupported or guidance plan handed
        // back by the host is refused even if it would validate.
        if (plan.Outcome is not ("report" or "entity" or "lookup" or "explain")
            || !AskPlanValidator.Validate(plan, question, context).IsValid)
            return new AskAnswer(question, "clarify", interpretation, null,
                new[] { "I could not turn that into a safe report. Try naming what you want, for example: sales this month." }, null, null, Array.Empty<AskChoice>(), context);

        // canView and cloudHistoryStart travel to the executor together with the plan.
        var run = await _executor.RunAsync(new AskRunRequest(plan, canView, context, cloudHistoryStart), ct);
        // Makes one card per executed step, in step order. The lines are every card's lines in
        // that same order, with the composed line last when the run has one.
        var cards = run.Steps.Select(AskText.Card).ToList();
        var lines = cards.SelectMany(AskText.Lines).ToList();
        if (run.Compose is { } compose)
            lines.Add(AskText.Compose(compose));
        // The returned context is derived from this run and the incoming context, ready for the
        // next turn's follow-up.
        return new AskAnswer(question, "answer", interpretation, run, lines, cards, AskText.Describe(plan, context), null, AskFollowUps.ContextFrom(run, context));
    }

    /// <summary>How each period token is said in a follow-up question.</summary>
    private static readonly Dictionary<string, string> FollowUpPeriodWords = new()
    {
        ["today"] = "today",
        ["this_week"] = "this week",
        ["last_week"] = "last week",
        ["this_month"] = "this month",
        ["last_month"] = "last month",
    };
}
