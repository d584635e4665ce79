/*
 * One opening document's outstanding amount for a party.
 */
namespace Meltedex.Billing.Services;
public sealed record OpeningDocumentInput(int PartyId, int DocumentType, string Number,
    DateOnly DocumentDate, DateOnly DueDate, decimal OutstandingAmount);
