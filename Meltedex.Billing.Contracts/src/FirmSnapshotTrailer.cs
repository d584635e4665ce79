/*
 * Immutable positional record; equality compares all five values, including K, by value.
 */
namespace Meltedex.Billing.Contracts;

public sealed record FirmSnapshotTrailer(
    string K,
    long Sequence,
    int Tables,
    long Rows,
    string Sha256);
