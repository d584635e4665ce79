using System.Collections.Generic;

namespace Meltedex.Billing.Contracts
{
    /// <summary>One candidate the person may mean, with enough context to choose.</summary>
    public sealed record AskCandidateWire(int Id, string Name, string Detail);

    /// <summary>The disambiguation question: what the person may have meant, and the candidates.</summary>
    public sealed record AskPickWire(string Mention, string Kind, IReadOnlyList<AskCandidateWire> Candidates, int Total);
}
