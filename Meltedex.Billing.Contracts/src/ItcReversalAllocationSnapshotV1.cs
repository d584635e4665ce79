/*
 * Each allocation carries its own IsEstimated flag, separate from the parent reversal's flag.
 */
namespace Meltedex.Billing.Contracts;

public sealed record ItcReversalAllocationSnapshotV1(
    int SourceType,
    bool IsEstimated,
    DecimalText Quantity,
    DecimalText TaxableBasis,
    DecimalText Cgst,
    DecimalText Sgst,
    DecimalText Igst,
    DecimalText Cess);
