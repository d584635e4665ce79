/*
 * Streams a firm's books as newline-delimited JSON: a header line, then for each type in Included
 * a column-name line, one array line per row and an end line with that table's row count, then a
 * trailer. Every line before the trailer goes through WriteLineAsync, which feeds the same bytes
 * to an incremental SHA-256 and then to the stream, so the trailer's hex digest covers the whole
 * body. Rows come from RowsOf, reached by reflection for each CLR type, and
 * CloudFirmSnapshotValues.Encode turns each one into an array in the order the column line
 * announced.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services;

/// <summary>
/// Writes a firm to a stream as the NDJSON snapshot archive: a header, then each table of
/// <see cref="CloudFirmSnapshotTables.Included"/> with its rows, then a trailer carrying the counts and a checksum.
/// </summary>
public static class CloudFirmSnapshotWriter
{
    /// <summary>
    /// Rows per query: a table of 2,500 rows is read as pages of 1000, 1000 and 500, and the short
    /// page ends it; exactly 1000 rows costs one extra query that returns nothing.
    /// </summary>
    const int Page = 1000;

    /// <summary>
    /// Hashed after each line as well as written, so a reader checking the digest must include
    /// every line break up to the trailer.
    /// </summary>
    internal static readonly byte[] NewLine = "\n"u8.ToArray();

    /// <summary>
    /// Web defaults write the header, table, end and trailer records with camelCase property names.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Writes the firm's rows, then the trailer, then the final line break.</summary>
    public static async Task WriteAsync(BillingDbContext db, Guid firmId, long sequence,
        DateTimeOffset serverUtc, Stream output, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(output);

        // The SHA-256 is fed from the same bytes each line writes, not from a separate encode pass.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        async Task WriteLineAsync(byte[] json)
        {
            hash.AppendData(json);
            hash.AppendData(NewLine);

            await output.WriteAsync(json, cancellationToken);
            await output.WriteAsync(NewLine, cancellationToken);
        }

        // The header is the first line and the first bytes hashed; the "h", "t", "e" and "z" tags
        // let a reader tell the four line kinds apart.
        await WriteLineAsync(JsonSerializer.SerializeToUtf8Bytes(new FirmSnapshotHeader("h", 1, firmId, sequence, serverUtc), Json));

        var tables = 0;
        long total = 0;
        foreach (var type in CloudFirmSnapshotTables.Included)
        {
            // A type listed in Included but absent from the model stops the export here, after
            // earlier tables have already reached the stream.
            var entity = db.Model.FindEntityType(type)
                         ?? throw new InvalidOperationException(type.Name + " is not in the model.");
            // The same ordinal-by-name list drives the table line and every Encode call, so
            // position i in a row array is the i-th name in the table line.
            var columns = CloudFirmSnapshotTables.Columns(entity);
            var table = entity.GetTableName()!;

            await WriteLineAsync(JsonSerializer.SerializeToUtf8Bytes(new FirmSnapshotTable("t", table,
                [.. columns.Select(x => x.Name)]), Json));

            long rows = 0;
            // Single() requires a one-column primary key; a composite key throws before any row of
            // this table is read.
            var id = entity.FindPrimaryKey()!.Properties.Single();
            await foreach (var row in Rows(db, type, id, cancellationToken))
            {
                await WriteLineAsync(CloudFirmSnapshotValues.Encode(columns, row));
                rows++;
            }

            // The end line repeats this table's row count so a reader can check it against the
            // rows it received.
            await WriteLineAsync(JsonSerializer.SerializeToUtf8Bytes(new FirmSnapshotTableEnd("e", table, rows), Json));

            tables++;
            total += rows;
        }

        // The checksum is over every preceding line - the header, each table exactly as its rows came, in order - and
        // is recorded in the trailer itself, which it does not cover.
        var trailer = JsonSerializer.SerializeToUtf8Bytes(new FirmSnapshotTrailer("z", sequence, tables, total,
            Convert.ToHexString(hash.GetHashAndReset())), Json);
        await output.WriteAsync(trailer, cancellationToken);
        await output.WriteAsync(NewLine, cancellationToken);
    }

    /// <summary>
    /// Included holds runtime Types, but db.Set&lt;T&gt; needs a type argument, so RowsOf is closed
    /// over the type by reflection and invoked; the cast holds because RowsOf&lt;T&gt; returns
    /// IAsyncEnumerable&lt;object&gt;.
    /// </summary>
    static IAsyncEnumerable<object> Rows(BillingDbContext db, Type type, IProperty id,
        CancellationToken cancellationToken)
    {
        var method = typeof(CloudFirmSnapshotWriter).GetMethod(nameof(RowsOf),
            BindingFlags.Static | BindingFlags.NonPublic)!;
        return (IAsyncEnumerable<object>)method.MakeGenericMethod(type).Invoke(null, [db, id, cancellationToken])!;
    }

    // Keyset pagination by the primary key, never offset paging: a database with hundreds of thousands of rows must
    // not be re-skipped from the top for every page.
    //
    // Materialised one PAGE at a time rather than streamed as one query, so the connection's reader is never held
    // open for the length of the whole firm.
    static async IAsyncEnumerable<object> RowsOf<T>(BillingDbContext db, IProperty id,
        [EnumeratorCancellation] CancellationToken cancellationToken) where T : class
    {
        var getter = id.GetGetter();

        // The first page takes keys greater than 0, and the key is read as an int.
        var after = 0;
        while (true)
        {
            // AsNoTracking keeps the context from holding every exported entity; ordering by the
            // key with key > after means a page ending at key 1042 makes the next page start above
            // 1042.
            var page = await db.Set<T>()
                .AsNoTracking()
                .Where(x => EF.Property<int>(x, id.Name) > after)
                .OrderBy(x => EF.Property<int>(x, id.Name))
                .Take(Page)
                .ToListAsync(cancellationToken);

            foreach (var row in page)
            {
                yield return row;
            }

            // A page shorter than Page is the last; a full page always triggers one more query.
            if (page.Count < Page)
            {
                yield break;
            }

            // The page is sorted ascending, so its last row's key is the lower bound for the next
            // page.
            after = (int)getter.GetClrValue(page[^1])!;
        }
    }
}
