/*
 * Records for serial-tracked stock: a piece on hand, a piece being entered, and one step of its
 * movement history.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed record SerialStockRow(int Id, string Number, string? Number2, DateTime CameOn, string CameFrom);
public sealed record SerialPieceInput(string Number, string? Number2 = null);
/// <summary>One step in a serial's tracked journey; <paramref name="DocumentId"/> may be null.</summary>
public sealed record SerialStoryStep(SerialMovementKind Kind, DateTime Date, string DocumentNumber,
    string? PartyName, int? DocumentId);
