using System;
using System.Collections.Generic;

namespace Meltedex.Billing.Contracts;

/// <summary>Header frame of a snapshot bootstrap body. K tags the frame kind,
/// telling the header apart from the <see cref="FirmSnapshotTable"/> and
/// <see cref="FirmSnapshotTableEnd"/> frames.</summary>
/// <param name="Format">Snapshot format revision.</param>
public sealed record FirmSnapshotHeader(string K, int Format, Guid FirmId, long Sequence, DateTimeOffset ServerUtc);

/// <summary>One table of the snapshot; <paramref name="Columns"/> names the
/// columns of this table's rows, in order.</summary>
public sealed record FirmSnapshotTable(string K, string Table, IReadOnlyList<string> Columns);

/// <summary>Closes a table: <paramref name="Rows"/> is the number of rows
/// that followed.</summary>
public sealed record FirmSnapshotTableEnd(string K, string Table, long Rows);
