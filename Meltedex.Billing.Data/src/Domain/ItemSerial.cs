/*
 * One tracked piece of an item (a serial number, or one or two IMEIs) and the story of its
 * movements through the documents.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Domain;

public class ItemSerial
{
    public int Id { get; set; }
    public int ItemId { get; set; }
    public Item? Item { get; set; }
    public string Number { get; set; } = string.Empty;
    public string? Number2 { get; set; }
    public SerialStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>One step of a piece: the document and line that moved it, and when.</summary>
public class ItemSerialMovement
{
    public int Id { get; set; }
    public int ItemSerialId { get; set; }
    public ItemSerial? ItemSerial { get; set; }
    public SerialMovementKind Kind { get; set; }
    public DateTime Date { get; set; }
    public int? DocumentId { get; set; }
    public int? LineId { get; set; }
    public string? DocumentNumber { get; set; }
    public string? PartyName { get; set; }
    public DateTime CreatedAt { get; set; }
}
