using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>
/// Where an answer points: ONE document, identified by its kind and id,
/// optionally with its date and a piece of it.
/// </summary>
public sealed record DocumentTarget(DocumentKind Kind, int Id, DateTime? Date = null, string? Piece = null);
