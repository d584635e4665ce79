/*
 * The small closed sets an Ask run reports with: how a step came out, how a dataset folds a measure,
 * which rows a scan keeps by status, and the kind of value a filter field takes.
 */
namespace Meltedex.Billing.Services.Ask;

/// <summary>How one step of a run came out.</summary>
public enum AskStepStatus
{
    /// <summary>Answered from the books.</summary>
    Ok,
    /// <summary>The login may not see what the step reads.</summary>
    Denied,
    /// <summary>The step depends on a step that was not answered.</summary>
    NotRun,
    /// <summary>A mention matched no record.</summary>
    NotFound,
    /// <summary>A mention matched several records; the user picks one.</summary>
    NeedsChoice,
    /// <summary>The books do not cover the period.</summary>
    Unavailable,
    /// <summary>The run refused the step, with a code saying why.</summary>
    Refused,
    /// <summary>Nothing can answer this kind of step yet.</summary>
    NotSupportedYet,
}

/// <summary>How a dataset folds one measure over its rows.</summary>
public enum AskMeasureKind
{
    Sum,
    Max,
    DistinctCount,
    Derived,
    Latest,
    Attribute,
    NotRecorded,
}

/// <summary>Which rows a scan keeps by their status.</summary>
public enum AskStatusMode
{
    /// <summary>Posted rows only; cancelled ones are totalled apart.</summary>
    Posted,
    /// <summary>Cancelled rows only.</summary>
    Cancelled,
    /// <summary>Both, as when the rows are grouped by status.</summary>
    All,
}

/// <summary>The kind of value a filter field takes, which decides its operators.</summary>
public enum AskFieldKind
{
    Entity,
    Choice,
    EntityOrChoice,
    Number,
    QuotedNumber,
    Flag,
    Date,
    Computed,
}
