/*
 * Defines immutable positional records for question requests and their responses, where omitted
 * optional members default to null.
 */
namespace Meltedex.Billing.Contracts;

// Request and response shapes for the plain-English question doors. A question may travel with
// an earlier plan, continuation handles, a context scope, a structural pick, or a drill.

public sealed record AskInterpretRequest(
    string Question,
    AskPlan? PreviousPlan = null,
    IReadOnlyList<string>? ContextHandles = null);

/// <summary>
/// Plan and Source must always be given, and Code stays null unless set.
/// </summary>
public sealed record AskInterpretResponse(
    AskPlan Plan,
    string Source,
    string? Code = null);

/// <summary>
/// Continuation handle. Names/Keys carry display and pick-back values for clients.
/// </summary>
public sealed record AskContextHandleWire(
    string Key,
    string Kind,
    IReadOnlyList<string> Names,
    IReadOnlyList<string>? Keys = null);

/// <summary>
/// Context takes structured handles with names and keys, while AskInterpretRequest carries handles
/// as bare strings, and every member but Question may be omitted.
/// </summary>
public sealed record AskQuestionRequest(
    string Question,
    AskPlan? Plan = null,
    AskPlan? PreviousPlan = null,
    IReadOnlyList<AskContextHandleWire>? Context = null,
    string? ContextScope = null,
    AskPickRequestWire? Pick = null,
    AskDrillWire? Drill = null);
