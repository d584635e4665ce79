/*
 * Turns an encrypted SQLite billing database into a portable archive and back again. Creation
 * reads the schema, rows and AUTOINCREMENT counters into a compact binary stream, gzips it into a
 * size-capped memory buffer, then seals that buffer in chunked AES-GCM to a file. Restore runs the
 * same path in reverse and rebuilds a new database inside one transaction. Both directions share
 * the in-memory compressed buffer, which is zeroed in a finally block. The snapshot writer and
 * reader must agree field by field, so any change to one side's order needs the same change on the
 * other.
 */
using System.Buffers.Binary;
using System.Data;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Meltedex.Billing.Services;

/// <summary>Creates and restores a compressed logical SQLite snapshot for memory-constrained cloud sync.</summary>
internal static class CompressedCloudDatabase
{
    /// <summary>
    /// Written after the inner header and compared exactly on restore; any other value rejects the
    /// archive.
    /// </summary>
    private const int FormatVersion = 1;
    /// <summary>
    /// Plaintext bytes per encrypted chunk (1 MiB); only the final data chunk may be shorter.
    /// </summary>
    private const int ChunkSize = 1024 * 1024;
    /// <summary>
    /// Upper bound (384 MiB) on the compressed snapshot held in memory; crossing it makes TryCreate
    /// report no archive instead of continuing.
    /// </summary>
    private const long MaxCompressedMemoryBytes = 384L * 1024 * 1024;
    /// <summary>
    /// Eight-byte marker at the start of the encrypted file; it is also copied into every chunk's
    /// associated data.
    /// </summary>
    private static readonly byte[] OuterMagic = "IFTICDB1"u8.ToArray();
    private static readonly byte[] InnerMagic = "IFTISQL1"u8.ToArray();
    /// <summary>
    /// Domain label appended to the salt when the AES key is derived from the 32-byte master key.
    /// </summary>
    private static readonly byte[] Purpose = Encoding.UTF8.GetBytes("DalrovioBilling.CloudDatabase.v1");

    /// <summary>
    /// Reads only the first eight bytes and never decrypts, so a true result says nothing about the
    /// password or the content.
    /// </summary>
    public static bool IsArchive(string path)
    {
        if (!File.Exists(path) || new FileInfo(path).Length < OuterMagic.Length) return false;
        // Sized to match the eight-byte outer marker.
        Span<byte> header = stackalloc byte[8];
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return stream.Read(header) == header.Length && header.SequenceEqual(OuterMagic);
    }

    /// <summary>
    /// Returns true only when an archive was written and kept. False means the archive was too
    /// large to buffer or not enough smaller than the source; any other failure propagates as an
    /// exception.
    /// </summary>
    public static bool TryCreate(string encryptedDatabasePath, string password, string destinationPath)
    {
        // Everything compressed lands here, so the size cap applies to the gzip output, not to the
        // raw snapshot.
        using var compressed = new LimitedMemoryStream(MaxCompressedMemoryBytes);
        try
        {
            try
            {
                // The gzip stream is disposed before the buffer is rewound, which flushes its
                // trailer into the buffer; leaveOpen keeps the buffer usable afterwards.
                using (var gzip = new GZipStream(compressed, CompressionLevel.Optimal, true))
                    WriteLogicalSnapshot(encryptedDatabasePath, password, gzip);
            }
            catch (CloudArchiveTooLargeException)
            {
                // Raised by the capped buffer, possibly during the gzip flush on dispose, which
                // still happens inside this try.
                return false;
            }
            compressed.Position = 0;
            // Encrypt replaces destinationPath only after the whole archive has been written to a
            // temporary file.
            Encrypt(compressed, destinationPath, password);
            var compressedLength = new FileInfo(destinationPath).Length;
            // Keeps the archive only if it is under 85% of the source file. Example: a
            // 10,000,000-byte database gives a threshold of 8,500,000, so an 8,400,000-byte
            // archive is kept, while a 9,000,000-byte one is deleted and false is returned.
            var wasWorthKeeping = compressedLength < new FileInfo(encryptedDatabasePath).Length * 0.85;
            if (!wasWorthKeeping) File.Delete(destinationPath);
            return wasWorthKeeping;
        }
        finally
        {
            // Zeroes the compressed plaintext so the snapshot does not linger in the released
            // buffer.
            ClearMemory(compressed);
        }
    }

    /// <summary>
    /// Decrypting authenticates every chunk and the terminator; beyond that, only the first eight
    /// decompressed bytes are checked, so rows and schema are not parsed here.
    /// </summary>
    public static void Validate(string archivePath, string password)
    {
        using var compressed = new LimitedMemoryStream(MaxCompressedMemoryBytes);
        try
        {
            Decrypt(archivePath, compressed, password);
            compressed.Position = 0;
            using var gzip = new GZipStream(compressed, CompressionMode.Decompress, true);
            Span<byte> header = stackalloc byte[8];
            // Throws EndOfStreamException if the decompressed content is shorter than the marker.
            gzip.ReadExactly(header);
            if (!header.SequenceEqual(InnerMagic))
                throw new InvalidDataException("Cloud database archive header is invalid.");
        }
        finally
        {
            ClearMemory(compressed);
        }
    }

    /// <summary>
    /// archivePassword must be the hex key material accepted by PasswordBytes, while
    /// destinationPassword goes to BillingDatabase.Build for the rebuilt file. Progress moves
    /// through Decrypting, RebuildingDatabase and, inside ReadLogicalSnapshot, Validating.
    /// </summary>
    public static void Restore(
        string archivePath,
        string archivePassword,
        string destinationPath,
        string destinationPassword,
        IProgress<DatabaseRestoreProgress>? progress = null)
    {
        using var compressed = new LimitedMemoryStream(MaxCompressedMemoryBytes);
        progress?.Report(new DatabaseRestoreProgress(
            DatabaseRestoreStage.Decrypting,
            "Decrypting the protected backup archive..."));
        // The whole archive is decrypted into memory before any database work starts, so an
        // authentication failure here happens before the destination file is deleted.
        Decrypt(archivePath, compressed, archivePassword);
        compressed.Position = 0;
        try
        {
            progress?.Report(new DatabaseRestoreProgress(
                DatabaseRestoreStage.RebuildingDatabase,
                "Rebuilding the encrypted billing database..."));
            using var gzip = new GZipStream(compressed, CompressionMode.Decompress, true);
            // The gzip stream is read forward only, and ReadLogicalSnapshot consumes it in exactly
            // the order WriteLogicalSnapshot produced it.
            ReadLogicalSnapshot(gzip, destinationPath, destinationPassword, progress);
        }
        finally
        {
            ClearMemory(compressed);
        }
    }

    /// <summary>
    /// Stream layout: inner marker, format version, user_version, table definitions, extra schema,
    /// per-table rows, then sqlite_sequence entries. Strings use BinaryWriter's length-prefixed
    /// UTF-8, and integers are little-endian.
    /// </summary>
    private static void WriteLogicalSnapshot(string path, string password, Stream destination)
    {
        using var connection = new SqliteConnection(
            BillingDatabase.BuildForBackup(path, password, readOnly: true));
        connection.Open();
        // Refuses to archive a database that fails integrity_check, so a damaged source never
        // becomes the cloud copy.
        EnsureIntegrity(connection);
        // Never depend on sqlite_master listing order when writing or validating
        // schema.  Tables must be recreated before indexes/views, whose order is
        // alphabetical and can be invalid for a fresh empty database.
        var tables = ReadTables(connection);
        var additionalSchema = ReadAdditionalSchema(connection);
        // Carried across so the restored database reports the same schema version.
        var schemaVersion = ScalarLong(connection, "PRAGMA user_version;");
        using var writer = new BinaryWriter(destination, Encoding.UTF8, true);
        writer.Write(InnerMagic);
        writer.Write(FormatVersion);
        writer.Write(schemaVersion);
        // Table count, then for each table its name, its CREATE statement and the insertable
        // column names that fix the value order of every row.
        writer.Write(tables.Count);
        foreach (var table in tables)
        {
            writer.Write(table.Name);
            writer.Write(table.Sql);
            writer.Write(table.Columns.Length);
            foreach (var column in table.Columns) writer.Write(column);
        }
        writer.Write(additionalSchema.Count);
        foreach (var schema in additionalSchema)
        {
            writer.Write(schema.Type);
            writer.Write(schema.Name);
            writer.Write(schema.Sql);
        }
        // Rows follow in the same table order as the definitions; restore rejects the archive if
        // the names do not match position by position.
        foreach (var table in tables)
        {
            writer.Write(table.Name);
            using var command = connection.CreateCommand();
            // The column names and the table name are quoted, so identifiers containing spaces,
            // keywords or quotes still form a valid SELECT.
            command.CommandText =
                $"SELECT {string.Join(",", table.Columns.Select(QuoteIdentifier))} " +
                $"FROM {QuoteIdentifier(table.Name)};";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A 1 marker precedes each row and a single 0 ends the table, so row counts need
                // not be known in advance. Example: two rows give 1, values, 1, values, 0.
                writer.Write((byte)1);
                for (var i = 0; i < table.Columns.Length; i++) WriteValue(writer, reader.GetValue(i));
            }
            writer.Write((byte)0);
        }
        // Written after all rows so that restore can overwrite counters its own inserts have
        // advanced.
        var sequences = ReadSequences(connection);
        writer.Write(sequences.Count);
        foreach (var (name, sequence) in sequences)
        {
            writer.Write(name);
            writer.Write(sequence);
        }
        // The BinaryWriter leaves the gzip stream open; flushing pushes its buffered bytes before
        // the caller disposes gzip.
        writer.Flush();
    }

    /// <summary>
    /// Parses every definition before touching the destination, then builds the database inside one
    /// transaction; any failure deletes the partial file and rethrows.
    /// </summary>
    private static void ReadLogicalSnapshot(
        Stream source,
        string destinationPath,
        string password,
        IProgress<DatabaseRestoreProgress>? progress)
    {
        // Starts from a fresh file so leftover tables or rows from an older copy cannot mix with
        // the restored data.
        if (File.Exists(destinationPath)) File.Delete(destinationPath);
        using var reader = new BinaryReader(source, Encoding.UTF8, true);
        if (!reader.ReadBytes(InnerMagic.Length).SequenceEqual(InnerMagic))
            throw new InvalidDataException("Cloud database archive header is invalid.");
        if (reader.ReadInt32() != FormatVersion)
            throw new InvalidDataException("Cloud database archive version is not supported.");
        var schemaVersion = reader.ReadInt64();
        // Every count passes through ReadSafeCount, which caps list pre-allocation at ten million
        // entries when the stream is damaged.
        var tableCount = ReadSafeCount(reader, "table");
        var tables = new List<TableDefinition>(tableCount);
        for (var index = 0; index < tableCount; index++)
        {
            var name = reader.ReadString();
            var sql = reader.ReadString();
            var columnCount = ReadSafeCount(reader, "column");
            var columns = new string[columnCount];
            for (var column = 0; column < columnCount; column++) columns[column] = reader.ReadString();
            tables.Add(new TableDefinition(name, sql, columns));
        }
        var schemaCount = ReadSafeCount(reader, "schema");
        var schema = new List<SchemaDefinition>(schemaCount);
        for (var index = 0; index < schemaCount; index++)
        {
            schema.Add(new SchemaDefinition(
                reader.ReadString(),
                reader.ReadString(),
                reader.ReadString()));
        }

        try
        {
            using var connection = new SqliteConnection(BillingDatabase.Build(destinationPath, password));
            connection.Open();
            Execute(connection, "PRAGMA journal_mode=DELETE; PRAGMA foreign_keys=OFF;");
            using var transaction = connection.BeginTransaction();
            // Recreate complete parent/child tables before importing any rows.
            foreach (var table in tables) Execute(connection, table.Sql, transaction);
            foreach (var table in tables)
            {
                // Each table's rows must start with that table's own name; a mismatch means the
                // row section and the definitions disagree.
                var expectedName = reader.ReadString();
                if (expectedName != table.Name)
                    throw new InvalidDataException("Cloud table order is invalid.");
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // One prepared INSERT per table with parameters $p0, $p1 and so on in column
                // order, reused for every row by changing only the values.
                command.CommandText =
                    $"INSERT INTO {QuoteIdentifier(table.Name)} " +
                    $"({string.Join(",", table.Columns.Select(QuoteIdentifier))}) VALUES " +
                    $"({string.Join(",", table.Columns.Select((_, i) => "$p" + i))});";
                for (var i = 0; i < table.Columns.Length; i++)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "$p" + i;
                    command.Parameters.Add(parameter);
                }
                while (reader.ReadByte() == 1)
                {
                    for (var i = 0; i < table.Columns.Length; i++)
                        command.Parameters[i].Value = ReadValue(reader);
                    command.ExecuteNonQuery();
                }
            }
            // Inserting rows into AUTOINCREMENT tables has already filled sqlite_sequence, so it
            // is cleared and refilled with the source's saved counters. When the count is zero,
            // the table may not exist, so it is left alone.
            var sequences = ReadSafeCount(reader, "sequence");
            if (sequences > 0)
            {
                Execute(connection, "DELETE FROM sqlite_sequence;", transaction);
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "INSERT INTO sqlite_sequence(name,seq) VALUES($name,$seq);";
                command.Parameters.Add("$name", SqliteType.Text);
                command.Parameters.Add("$seq", SqliteType.Integer);
                for (var index = 0; index < sequences; index++)
                {
                    command.Parameters[0].Value = reader.ReadString();
                    command.Parameters[1].Value = reader.ReadInt64();
                    command.ExecuteNonQuery();
                }
            }
            // Reads past the last sequence entry; any further decompressed byte means the stream
            // holds more than the writer produced.
            if (reader.BaseStream.ReadByte() != -1)
                throw new InvalidDataException("Cloud database archive contains unexpected trailing data.");

            // Indexes, views and triggers are recreated only after every base
            // table and row exists.  This prevents index/view order failures
            // and avoids trigger side effects while restoring historical data.
            foreach (var item in schema) Execute(connection, item.Sql, transaction);
            Execute(connection, $"PRAGMA user_version = {schemaVersion};", transaction);
            transaction.Commit();
            progress?.Report(new DatabaseRestoreProgress(
                DatabaseRestoreStage.Validating,
                "Checking database integrity and relationships..."));
            // The checks run on the committed data through the same connection.
            EnsureIntegrity(connection);
            using var foreignKeys = connection.CreateCommand();
            foreignKeys.CommandText = "PRAGMA foreign_key_check;";
            using var failures = foreignKeys.ExecuteReader();
            // foreign_key_check returns one row per violating reference, so any row at all fails
            // the restore.
            if (failures.Read())
                throw new InvalidDataException("Restored cloud database failed foreign-key validation.");
        }
        catch
        {
            // The connection declared inside the try block has already been disposed by the time
            // control reaches this cleanup.
            if (File.Exists(destinationPath)) File.Delete(destinationPath);
            throw;
        }
        BillingDatabase.ValidateEncryptedDatabase(destinationPath, password);
    }

    /// <summary>
    /// Tables come back in name order with their CREATE text; internal sqlite_ tables and entries
    /// without SQL are skipped.
    /// </summary>
    private static List<TableDefinition> ReadTables(SqliteConnection connection)
    {
        var names = new List<(string Name, string Sql)>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText =
                "SELECT name, sql FROM sqlite_master WHERE type='table' " +
                "AND name NOT LIKE 'sqlite_%' AND sql IS NOT NULL ORDER BY name;";
            using var reader = command.ExecuteReader();
            while (reader.Read()) names.Add((reader.GetString(0), reader.GetString(1)));
            reader.Close();
        }
        return names.Select(x => new TableDefinition(x.Name, x.Sql, ReadColumns(connection, x.Name))).ToList();
    }

    private static string[] ReadColumns(SqliteConnection connection, string table)
    {
        var columns = new List<string>();
        // Generated columns cannot be supplied through INSERT.  They must be
        // recreated by their table definition during restore instead of
        // receiving duplicate data rows.
        using var command = connection.CreateCommand();
        // table_xinfo takes the table name as a string literal, hence QuoteLiteral rather than
        // QuoteIdentifier. Unlike table_info, it also lists hidden and generated columns and
        // reports them through the hidden flag.
        command.CommandText = "PRAGMA table_xinfo(" + QuoteLiteral(table) + ");";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // hidden is 0 for ordinary columns; any other value is left out of both the SELECT and
            // the INSERT.
            var hidden = reader.GetInt64(reader.GetOrdinal("hidden"));
            if (hidden == 0) columns.Add(reader.GetString(reader.GetOrdinal("name")));
        }
        return columns.ToArray();
    }

    /// <summary>
    /// The sql IS NOT NULL filter excludes automatic indexes, which have no SQL text and come back
    /// from the constraints in the table definitions.
    /// </summary>
    private static List<SchemaDefinition> ReadAdditionalSchema(SqliteConnection connection)
    {
        var schema = new List<SchemaDefinition>();
        using var command = connection.CreateCommand();
        // Recreate indexes before views, then restore triggers, preserving
        // dependencies without relying on sqlite_master's alphabetic order.
        command.CommandText =
            "SELECT type,name,sql FROM sqlite_master WHERE type IN ('index','view','trigger') " +
            "AND name NOT LIKE 'sqlite_%' AND sql IS NOT NULL " +
            "ORDER BY CASE type WHEN 'index' THEN 0 WHEN 'view' THEN 1 ELSE 2 END,name;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
            schema.Add(new SchemaDefinition(reader.GetString(0), reader.GetString(1), reader.GetString(2)));
        return schema;
    }

    /// <summary>
    /// Reads AUTOINCREMENT counters sorted by table name.
    /// </summary>
    private static List<(string Name, long Sequence)> ReadSequences(SqliteConnection connection)
    {
        using var exists = connection.CreateCommand();
        exists.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='sqlite_sequence';";
        // sqlite_sequence exists only once some table uses AUTOINCREMENT, so querying it
        // unconditionally would fail.
        if (Convert.ToInt64(exists.ExecuteScalar()) == 0) return [];
        var values = new List<(string, long)>();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name,seq FROM sqlite_sequence ORDER BY name;";
        using var reader = command.ExecuteReader();
        while (reader.Read()) values.Add((reader.GetString(0), reader.GetInt64(1)));
        return values;
    }

    /// <summary>
    /// Writes a type marker byte followed by the value: 0 null, 1 64-bit integer, 2 double, 3
    /// length-prefixed string, 4 blob with an Int32 byte count. These match the value types the
    /// SQLite reader returns for its storage classes.
    /// </summary>
    private static void WriteValue(BinaryWriter writer, object value)
    {
        switch (value)
        {
            case DBNull: writer.Write((byte)0); break;
            case long integer: writer.Write((byte)1); writer.Write(integer); break;
            case double number: writer.Write((byte)2); writer.Write(number); break;
            case string text: writer.Write((byte)3); writer.Write(text); break;
            case byte[] blob: writer.Write((byte)4); writer.Write(blob.Length); writer.Write(blob); break;
            default: throw new InvalidDataException(
                "Unsupported SQLite value type " + value.GetType().Name + ".");
        }
    }

    /// <summary>
    /// Mirrors WriteValue, marker for marker.
    /// </summary>
    private static object ReadValue(BinaryReader reader)
    {
        var marker = reader.ReadByte();
        if (marker == 4)
        {
            // Blob length is limited to ten million bytes by the shared count check.
            var length = ReadSafeCount(reader, "blob");
            var blob = reader.ReadBytes(length);
            // ReadBytes returns fewer bytes at end of stream instead of throwing, so the length
            // has to be compared.
            if (blob.Length != length)
                throw new EndOfStreamException("Cloud database blob is truncated.");
            return blob;
        }
        return marker switch
        {
            0 => DBNull.Value,
            1 => reader.ReadInt64(),
            2 => reader.ReadDouble(),
            3 => reader.ReadString(),
            _ => throw new InvalidDataException("Cloud database value marker is invalid.")
        };
    }

    /// <summary>
    /// Accepts 0 to 10,000,000 inclusive; a negative or larger Int32 from a damaged stream is
    /// rejected before it can size an array or list.
    /// </summary>
    private static int ReadSafeCount(BinaryReader reader, string label)
    {
        var count = reader.ReadInt32();
        if (count < 0 || count > 10_000_000)
            throw new InvalidDataException("Cloud database " + label + " count is invalid.");
        return count;
    }

    private static void EnsureIntegrity(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check;";
        // integrity_check returns a single row reading ok when the database is sound; otherwise
        // the first row describes a problem and fails this comparison.
        if (!string.Equals(command.ExecuteScalar()?.ToString(), "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Database did not pass integrity validation.");
    }
    private static long ScalarLong(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return Convert.ToInt64(command.ExecuteScalar());
    }
    /// <summary>
    /// Runs a statement that returns no result set; the transaction must be passed for statements
    /// issued while one is open on the connection.
    /// </summary>
    private static void Execute(
        SqliteConnection connection,
        string sql,
        SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Doubles embedded double quotes, so a name like a"b becomes "a""b".
    /// </summary>
    private static string QuoteIdentifier(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
    /// <summary>
    /// Doubles embedded single quotes in the same way: it's becomes 'it''s'.
    /// </summary>
    private static string QuoteLiteral(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// File layout: 8-byte marker, 16-byte salt, 8-byte nonce prefix and an Int32 chunk size, then
    /// records of Int32 length, ciphertext and 16-byte tag, ending with a zero length and a tag
    /// over empty data. Example: 2.5 MiB of input yields chunks of 1 MiB, 1 MiB and 0.5 MiB under
    /// counters 0 to 2, and the terminator uses counter 3.
    /// </summary>
    private static void Encrypt(Stream input, string destinationPath, string password)
    {
        var masterKey = PasswordBytes(password);
        // A fresh salt per archive gives a fresh AES key even for the same master key, and the
        // random prefix varies the nonces as well.
        var salt = RandomNumberGenerator.GetBytes(16);
        var noncePrefix = RandomNumberGenerator.GetBytes(8);
        var key = DeriveKey(masterKey, salt);
        // Writing to a unique temporary file means a failed write never overwrites an existing
        // archive at destinationPath.
        var temporaryPath = destinationPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            output.Write(OuterMagic);
            output.Write(salt);
            output.Write(noncePrefix);
            Span<byte> size = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(size, ChunkSize);
            output.Write(size);
            // AES-256-GCM with the 32-byte derived key and 16-byte tags.
            using var aes = new AesGcm(key, 16);
            var chunk = new byte[ChunkSize];
            var encrypted = new byte[ChunkSize];
            var tag = new byte[16];
            uint counter = 0;
            int length;
            // ReadChunk fills the whole buffer unless the input ends, so every chunk except the
            // last is exactly ChunkSize.
            while ((length = ReadChunk(input, chunk)) > 0)
            {
                BinaryPrimitives.WriteInt32LittleEndian(size, length);
                output.Write(size);
                // The associated data binds the counter and length into each tag, so reordering,
                // duplicating or resizing chunks makes decryption fail.
                aes.Encrypt(Nonce(noncePrefix, counter), chunk.AsSpan(0, length), encrypted.AsSpan(0, length),
                    tag, AssociatedData(counter, length));
                output.Write(encrypted, 0, length);
                output.Write(tag);
                counter++;
            }
            BinaryPrimitives.WriteInt32LittleEndian(size, 0);
            output.Write(size);
            // Authenticated empty terminator: dropping chunks from the end removes it or shifts
            // its counter, and decryption then fails.
            aes.Encrypt(Nonce(noncePrefix, counter), ReadOnlySpan<byte>.Empty, Span<byte>.Empty, tag,
                AssociatedData(counter, 0));
            output.Write(tag);
            output.Flush(true);
            // Closes the file before the move; the later using disposal then does nothing.
            output.Dispose();
            File.Move(temporaryPath, destinationPath, true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(masterKey);
            CryptographicOperations.ZeroMemory(key);
            // The temporary file is still present only when something failed before the move.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Writes each decrypted chunk to output as soon as its tag verifies. The terminator and
    /// trailing-data checks come last, so output may already hold earlier chunks when a later check
    /// throws.
    /// </summary>
    private static void Decrypt(string sourcePath, Stream output, string password)
    {
        var masterKey = PasswordBytes(password);
        // Stays empty until a key is derived, so the finally block zeroes only a real key.
        var key = Array.Empty<byte>();
        try
        {
            using var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!ReadExactly(input, OuterMagic.Length).SequenceEqual(OuterMagic))
                throw new InvalidDataException("Not an encrypted Dalrovio cloud database archive.");
            var salt = ReadExactly(input, 16);
            var noncePrefix = ReadExactly(input, 8);
            var chunkSize = BinaryPrimitives.ReadInt32LittleEndian(ReadExactly(input, 4));
            // Accepts chunk sizes from 4 KiB to 8 MiB, which bounds each ciphertext allocation
            // below.
            if (chunkSize is < 4096 or > 8_388_608) throw new InvalidDataException("Cloud archive chunk size is invalid.");
            key = DeriveKey(masterKey, salt);
            using var aes = new AesGcm(key, 16);
            uint counter = 0;
            while (true)
            {
                // Zero marks the terminator, and its tag must verify under the next counter before
                // the loop ends.
                var length = BinaryPrimitives.ReadInt32LittleEndian(ReadExactly(input, 4));
                if (length == 0)
                {
                    aes.Decrypt(Nonce(noncePrefix, counter), ReadOnlySpan<byte>.Empty,
                        ReadExactly(input, 16), Span<byte>.Empty, AssociatedData(counter, 0));
                    break;
                }
                if (length < 0 || length > chunkSize) throw new InvalidDataException("Cloud archive chunk length is invalid.");
                var cipher = ReadExactly(input, length);
                var plain = new byte[length];
                // AesGcm.Decrypt throws when the tag does not match, as happens with a wrong key,
                // altered bytes, or a mismatched counter or length.
                aes.Decrypt(Nonce(noncePrefix, counter), cipher, ReadExactly(input, 16), plain, AssociatedData(counter, length));
                output.Write(plain);
                CryptographicOperations.ZeroMemory(plain);
                counter++;
            }
            // Bytes after the authenticated terminator are refused rather than ignored.
            if (input.Position != input.Length) throw new InvalidDataException("Cloud archive has unexpected trailing data.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(masterKey);
            if (key.Length != 0) CryptographicOperations.ZeroMemory(key);
        }
    }
    /// <summary>
    /// The password is hex-encoded key material: exactly 64 hex characters giving 32 bytes.
    /// Malformed hex and wrong lengths both surface as the same CryptographicException.
    /// </summary>
    private static byte[] PasswordBytes(string password)
    {
        try
        {
            var value = Convert.FromHexString(password);
            if (value.Length != 32) throw new FormatException();
            return value;
        }
        catch (FormatException)
        {
            throw new CryptographicException("Database recovery key material is invalid.");
        }
    }
    private static byte[] DeriveKey(byte[] master, byte[] salt)
    {
        using var hmac = new HMACSHA256(master);
        // HMAC-SHA256 keyed by the master key over the salt followed by Purpose, giving the
        // 32-byte AES key.
        return hmac.ComputeHash([.. salt, .. Purpose]);
    }
    /// <summary>
    /// Builds the 12-byte GCM nonce from the 8-byte random prefix followed by the big-endian
    /// counter. Example: counter 5 ends in 00 00 00 05.
    /// </summary>
    private static byte[] Nonce(byte[] prefix, uint counter)
    {
        var nonce = new byte[12];
        prefix.CopyTo(nonce, 0);
        BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8), counter);
        return nonce;
    }
    /// <summary>
    /// 16 bytes: the outer marker, the big-endian counter, then the big-endian chunk length.
    /// </summary>
    private static byte[] AssociatedData(uint counter, int length)
    {
        var value = new byte[16];
        OuterMagic.CopyTo(value, 0);
        BinaryPrimitives.WriteUInt32BigEndian(value.AsSpan(8), counter);
        BinaryPrimitives.WriteInt32BigEndian(value.AsSpan(12), length);
        return value;
    }
    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked for; returns 0 only at end of
    /// input.
    /// </summary>
    private static int ReadChunk(Stream stream, byte[] buffer)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            var read = stream.Read(buffer, total, buffer.Length - total);
            if (read == 0) break;
            total += read;
        }
        return total;
    }
    /// <summary>
    /// Throws EndOfStreamException when the stream ends early.
    /// </summary>
    private static byte[] ReadExactly(Stream stream, int length)
    {
        var value = new byte[length];
        stream.ReadExactly(value);
        return value;
    }

    /// <summary>
    /// Columns lists only the names used in SELECT and INSERT, in the order row values are stored.
    /// </summary>
    private sealed record TableDefinition(string Name, string Sql, string[] Columns);
    private sealed record SchemaDefinition(string Type, string Name, string Sql);

    /// <summary>Bounds compression buffering so a large logical snapshot can
    /// safely fall back to the existing encrypted-file upload instead of
    /// provoking an out-of-memory exception in the desktop app.</summary>
    private sealed class LimitedMemoryStream(long maximumLength) : MemoryStream
    {
        /// <summary>
        /// All three synchronous write paths check the cap before delegating to MemoryStream.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            EnsureCapacityLimit(count);
            base.Write(buffer, offset, count);
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            EnsureCapacityLimit(buffer.Length);
            base.Write(buffer);
        }

        public override void WriteByte(byte value)
        {
            EnsureCapacityLimit(1);
            base.WriteByte(value);
        }

        private void EnsureCapacityLimit(int additional)
        {
            // Measured from Position, not Length: at 10 bytes below the limit, writing 64 more
            // throws.
            if (Position + additional > maximumLength)
                throw new CloudArchiveTooLargeException();
        }
    }

    /// <summary>
    /// Derives from IOException, but TryCreate catches it by its own type, so other IO errors still
    /// propagate.
    /// </summary>
    private sealed class CloudArchiveTooLargeException : IOException;

    private static void ClearMemory(MemoryStream stream)
    {
        // Zeroes the bytes up to the stream's length; a MemoryStream built with the default
        // constructor exposes its buffer.
        if (stream.TryGetBuffer(out var segment))
            CryptographicOperations.ZeroMemory(segment);
    }
}
