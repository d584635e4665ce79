namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// One debit or credit that touches a party's account.
/// </summary>
public sealed class StatementRow
{
    /// <summary>The party whose account the row touches.</summary>
    public int PartyId { get; init; }

    /// <summary>
    /// The synthesised opening-balance row.
    /// </summary>
    public bool IsOpening { get; init; }

    /// <summary>
    /// When the financial meaning of the row happened.
    /// </summary>
    public DateTime Date { get; init; }

    /// <summary>The source document.</summary>
    public string? Document { get; init; }

    /// <summary>The debit on the party's account.</summary>
    public decimal Debit { get; init; }

    /// <summary>The credit on the party's account.</summary>
    public decimal Credit { get; init; }
}
