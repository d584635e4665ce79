/*
 * A name and value pair that fills the overview's count lists.
 */
namespace Meltedex.Billing.Contracts;

public sealed record CloudAdminCount(string Name, int Value);
