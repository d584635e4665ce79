/*
 * Runs one question through the orchestrator and returns its answer together with where it came
 * from. When the answer is not definite, it also asks AskMeltedexRouter for a route, using the
 * question and the knowledge base. Each call stands alone and shares no state beyond the two
 * injected services.
 */
namespace Meltedex.Billing.Services.Ask;

using System;
using System.Threading;
using System.Threading.Tasks;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Services.Knowledge;

// What an ASK question comes to: an answer, and the route behind it.
public sealed record AskFlowResult(AskAnswer Answer, AskMeltedexRoute? Route, LocalAi.RouteSource Source);

// The one flow, once per question.
public sealed class AskQuestionFlow
{
    private readonly AskOrchestrator _orchestrator;
    private readonly KnowledgeBase _knowledge;

    public AskQuestionFlow(AskOrchestrator orchestrator, KnowledgeBase knowledge)
    {
        _orchestrator = orchestrator;
        _knowledge = knowledge;
    }

    public async Task<AskFlowResult> AskAsync(string question, Func<string, bool> canView, AskPlan? previous = null,
        AskContext? context = null, CancellationToken ct = default)
    {
        // On, because an answer route is the whole point. `previous` threads
        // through so a follow-up question carries the previous plan with it -
        // `context` is that plan's other half, the previous answer.
        var result = await _orchestrator.AskAsync(question, canView, previous, context, null, ct, true)
            .ConfigureAwait(false);

        // Only the exact string "rules" counts as Rules; any other value, null included, is
        // reported as Model.
        var source = result.Source == "rules" ? LocalAi.RouteSource.Rules : LocalAi.RouteSource.Model;

        // A definite answer needs no route behind it.
        return result.IsDefinite
            ? new AskFlowResult(result, null, source)
            : new AskFlowResult(result, AskMeltedexRouter.Route(question, _knowledge), source);
    }
}
