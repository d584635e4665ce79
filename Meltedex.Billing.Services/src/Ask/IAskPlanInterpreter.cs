/*
 * Contract for turning a question, with an optional previous plan and context handles, into an
 * AskPlan, or into a failure code tagged with the interpreter's source.
 */
namespace Meltedex.Billing.Services.Ask;

using Meltedex.Billing.Contracts;

/*
 * Question -> AskPlan, nothing else.
 */

public sealed record AskInterpreterInput(string Question, AskPlan? Previous, IReadOnlyList<string>? ContextHandles);

public sealed record AskInterpreterResult(AskPlan? Plan, string Source, string? FailureCode = null)
{
	public static AskInterpreterResult Fail(string source, string code) => new(null, source, code);
}

public interface IAskPlanInterpreter
{
	string Source { get; }

	bool Available { get; }

	/*
	 * Whether asking leaves this machine.
	 */
	bool LeavesDevice => true;

	Task<AskInterpreterResult> InterpretAsync(AskInterpreterInput input, CancellationToken ct);
}
