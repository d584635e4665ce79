/*
 * One detail that sets a variant apart from its siblings in an item group, such as Size = "L" or
 * Colour = "Red". ItemVariants stores a variant's details on the item as text and reads them back.
 */
namespace Meltedex.Billing.Services;

public sealed record VariantAttribute(string Name, string Value);
