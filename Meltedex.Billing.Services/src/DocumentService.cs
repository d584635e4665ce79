/*
 * Attaches scanned bills and photos to purchase, expense, receipt and payment entries, and later
 * lists, locates, opens, verifies and removes them. DocumentService checks each file and stores it
 * under a per-firm folder keyed by entity type and id. It records the file's size and SHA-256 in a
 * DocumentAttachment row, and marks the row for cloud upload when the firm is a cloud firm. Every
 * public method opens its own short-lived database context from the factory, so no tracked state
 * is shared between calls. EncryptedBackupFile separately turns a document backup into a stream of
 * AES-GCM chunks, keyed from 32 bytes of hex key material, and reverses it.
 */
using Microsoft.EntityFrameworkCore;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public class DocumentService
{
    /// <summary>
    /// These strings are stored in each row's EntityType, filter every query and form the first
    /// folder level under the firm root. Changing one would hide rows already saved under the old
    /// value.
    /// </summary>
    public const string PurchaseInvoiceType = "PurchaseInvoice";
    public const string ExpenseType = "Expense";
    public const string ReceiptType = "Receipt";

    public const string PaymentType = "Payment";
    /// <summary>
    /// 15 MiB, or 15,728,640 bytes. A stored file of exactly that size still passes, because Add
    /// refuses only sizes greater than it.
    /// </summary>
    public const long MaxBytes = 15L * 1024 * 1024;
    /// <summary>
    /// Extensions are lower-cased before this lookup, so the case-insensitive comparer is only a
    /// second guard.
    /// </summary>
    private static readonly HashSet<string> Allowed = new(StringComparer.OrdinalIgnoreCase)
        { ".pdf", ".jpg", ".jpeg", ".png" };

    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly AuditService _audit;
    private readonly CloudAttachmentFiles _files;
    /// <summary>
    /// Optional. When it is null, a new cloud attachment is still saved as pending upload, but
    /// nothing is told that the queue changed.
    /// </summary>
    private readonly ICloudSyncSignal? _signal;

    public DocumentService(IDbContextFactory<BillingDbContext> factory, AuditService audit,
        CloudAttachmentFiles files, ICloudSyncSignal? signal = null)
    {
        _factory = factory;
        _audit = audit;
        _files = files;
        _signal = signal;
    }

    /// <summary>Largest image accepted as a source; it is shrunk before the <see cref="MaxBytes"/> check.</summary>
    public const long ImageSourceMaxBytes = 60L * 1024 * 1024;

    public List<DocumentAttachment> ForPurchase(int purchaseInvoiceId) =>
        ForEntity(PurchaseInvoiceType, purchaseInvoiceId);

    public List<DocumentAttachment> ForExpense(int expenseId) => ForEntity(ExpenseType, expenseId);

    public List<DocumentAttachment> ForReceipt(int receiptId) => ForEntity(ReceiptType, receiptId);

    public List<DocumentAttachment> ForPayment(int paymentId) => ForEntity(PaymentType, paymentId);

    /// <summary>
    /// Returns detached rows for one entry, oldest first. An entry with no attachments yields an
    /// empty list.
    /// </summary>
    private List<DocumentAttachment> ForEntity(string entityType, int entityId)
    {
        using var db = _factory.CreateDbContext();
        return db.DocumentAttachments.AsNoTracking()
            .Where(x => x.EntityType == entityType && x.EntityId == entityId)
            .OrderBy(x => x.CreatedAt)
            .ToList();
    }

    /// <summary>How many documents each purchase carries, without touching the file bytes.</summary>
    public Dictionary<int, int> PurchaseCounts(IEnumerable<int> purchaseInvoiceIds)
    {
        // Distinct keeps repeated ids out of the list matched by Contains. Purchases with no
        // attachments are absent from the result rather than mapped to zero, so callers need
        // TryGetValue or a default.
        var ids = purchaseInvoiceIds.Distinct().ToList();
        using var db = _factory.CreateDbContext();
        return db.DocumentAttachments.AsNoTracking()
            .Where(x => x.EntityType == PurchaseInvoiceType && ids.Contains(x.EntityId))
            .GroupBy(x => x.EntityId)
            .Select(g => new { Id = g.Key, Count = g.Count() })
            .ToDictionary(x => x.Id, x => x.Count);
    }

    public Result<DocumentAttachment> AddToPurchase(int purchaseInvoiceId, string sourcePath, string? note = null) =>
        Add(PurchaseInvoiceType, purchaseInvoiceId, sourcePath, note);

    public Result<DocumentAttachment> AddToExpense(int expenseId, string sourcePath, string? note = null) =>
        Add(ExpenseType, expenseId, sourcePath, note);

    public Result<DocumentAttachment> AddToReceipt(int receiptId, string sourcePath, string? note = null) =>
        Add(ReceiptType, receiptId, sourcePath, note);

    public Result<DocumentAttachment> AddToPayment(int paymentId, string sourcePath, string? note = null) =>
        Add(PaymentType, paymentId, sourcePath, note);

    private Result<DocumentAttachment> Add(string entityType, int entityId, string sourcePath, string? note)
    {
        try
        {
            if (!File.Exists(sourcePath))
                return Result<DocumentAttachment>.Fail("File not found.\nफाइल नहीं मिली।");
            var source = new FileInfo(sourcePath);
            var extension = source.Extension.ToLowerInvariant();
            if (!Allowed.Contains(extension))
                return Result<DocumentAttachment>.Fail("Only PDF/JPG/PNG bills are allowed.\nकेवल PDF/JPG/PNG लगाएँ।");
            // Empty files are refused before anything is read or copied.
            if (source.Length <= 0)
                return Result<DocumentAttachment>.Fail("File must be below 15 MB.\nफाइल 15 MB से छोटी रखें।");

            // A phone-camera photo routinely exceeds the limit although its text is perfectly
            // legible after shrinking, so photos are resized here instead of being refused.
            byte[]? shrunk = null;
            // Only images up to ImageSourceMaxBytes are read and shrunk; PDFs and larger images
            // keep their source size. So a 70 MB photo skips shrinking and is refused by the
            // MaxBytes check below, while an 8 MB PNG is replaced by its shrunk bytes and checked
            // by their length.
            if (extension != ".pdf" && source.Length <= ImageSourceMaxBytes)
                shrunk = AttachmentImageShrinker.Shrink(File.ReadAllBytes(sourcePath));
            var storedSize = shrunk?.Length ?? source.Length;
            if (storedSize > MaxBytes)
                return Result<DocumentAttachment>.Fail("File must be below 15 MB.\nफाइल 15 MB से छोटी रखें।");
            if (shrunk is not null)
                extension = ".jpg"; // the shrunk bytes are a JPEG whatever the source was named

            using var db = _factory.CreateDbContext();
            // Confirms that the parent entry exists in the table for its type. An unrecognised
            // type maps to false and is refused like a missing entry.
            var parent = entityType switch
            {
                PurchaseInvoiceType => db.PurchaseInvoices.Any(x => x.Id == entityId),
                ExpenseType => db.ExpenseEntries.Any(x => x.Id == entityId),
                ReceiptType => db.ReceiptVouchers.Any(x => x.Id == entityId),
                PaymentType => db.PaymentVouchers.Any(x => x.Id == entityId),
                _ => false
            };
            if (!parent)
                return Result<DocumentAttachment>.Fail("The related entry was not found.\nसंबंधित एंट्री नहीं मिली।");

            // The firm's database name picks the storage root, which keeps the attachments of
            // different firms apart. Files land in the firm root, then the entity type folder,
            // then the entity id folder.
            var databaseName = CompanyRegistry.DatabaseOf(db.Database.GetDbConnection().ConnectionString);
            var firmFolder = DocumentStorage.FirmRoot(databaseName);
            var relativeFolder = Path.Combine(entityType, entityId.ToString());
            var folder = Path.Combine(firmFolder, relativeFolder);
            Directory.CreateDirectory(folder);

            // A random 32-hex-digit name plus the final extension means two uploads of the same
            // original never collide. Because overwrite is false, an unexpected clash throws
            // instead of replacing a file.
            var storedName = Guid.NewGuid().ToString("N") + extension;
            var destination = Path.Combine(folder, storedName);
            if (shrunk is not null)
                File.WriteAllBytes(destination, shrunk);
            else
                File.Copy(sourcePath, destination, overwrite: false);
            // From here on the file exists on disk, so a failure while hashing or saving deletes
            // it before rethrowing. The outer catch then turns the exception into a failed result.
            try
            {
                // The hash is taken from the stored copy, not the source file. For a photo it
                // therefore covers the shrunk bytes, which are what VerifiedPath later reads.
                var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(destination)));
                // Only a member of a cloud firm shares attachments; in a local-only firm the
                // file stays on this PC exactly as before.
                var cloud = CloudWriteSafety.IsOperationalCloudFirm(db);
                var attachment = new DocumentAttachment
                {
                    // Null in a local-only firm, where there is nothing to upload.
                    CloudAttachmentId = cloud ? Guid.NewGuid() : null,
                    CloudState = cloud ? CloudAttachmentState.PendingUpload : CloudAttachmentState.LocalOnly,
                    EntityType = entityType,
                    EntityId = entityId,
                    // A photo keeps its original name but now holds JPEG bytes, so it is
                    // named like a JPEG rather than left claiming to be its phone original.
                    OriginalFileName = shrunk is null
                        ? Path.GetFileName(sourcePath)
                        : Path.GetFileNameWithoutExtension(sourcePath) + ".jpg",
                    StoredFileName = storedName,
                    ContentType = extension == ".pdf" ? "application/pdf"
                        : extension == ".jpg" ? "image/jpeg" : "image/" + extension.TrimStart('.'),
                    SizeBytes = storedSize,
                    Sha256 = hash,
                    Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
                    CreatedAt = DateTime.Now
                };
                // The row is saved before the audit entry and the sync signal, so the uploader is
                // only woken once a pending row exists.
                db.DocumentAttachments.Add(attachment);
                db.SaveChanges();
                _audit.Log("Attach", entityType, entityId.ToString(), attachment.OriginalFileName);
                if (cloud)
                    _signal?.QueueChanged();
                return Result<DocumentAttachment>.Ok(attachment);
            }
            catch
            {
                if (File.Exists(destination)) File.Delete(destination);
                throw;
            }
        }
        catch (Exception ex)
        {
            // Errors from the file system or the database reach the caller only as a failed result
            // carrying the exception message.
            return Result<DocumentAttachment>.Fail("Could not attach bill: " + ex.Message);
        }
    }

    /// <summary>Where a bill really is today, decided without any network access.</summary>
    public string WhereIs(DocumentAttachment row)
    {
        // If the path cannot be worked out it stays null, which is read as the file being absent
        // instead of being thrown to the caller.
        string? path = null;
        try
        {
            using var db = _factory.CreateDbContext();
            path = FullPath(CompanyRegistry.DatabaseOf(db.Database.GetDbConnection().ConnectionString), row);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException) { }
        var onThisPc = path is not null && File.Exists(path);
        // Only the CloudOnly state depends on the local file. A pending row whose next attempt is
        // DateTime.MaxValue is reported as not sent, and LocalOnly or any other state falls to the
        // default.
        return row.CloudState switch
        {
            CloudAttachmentState.PendingUpload when row.CloudNextAttemptAtUtc == DateTime.MaxValue =>
                "This PC · not sent to cloud",
            CloudAttachmentState.PendingUpload => "This PC · sending to cloud",
            CloudAttachmentState.Synced => "This PC + cloud",
            CloudAttachmentState.CloudOnly => onThisPc ? "Cloud · saved here" : "Cloud · downloads when opened",
            _ => "This PC",
        };
    }

    /// <summary>Opens a bill through <see cref="CloudAttachmentFiles"/>, which supplies a local
    /// copy of the file, downloading it from the cloud first when this device doesn't have it.</summary>
    public async Task<Result> OpenAsync(int attachmentId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Getting a local path, downloading first if needed, is left to CloudAttachmentFiles,
            // and its failure message is passed through unchanged.
            var resolved = await _files.ResolveAsync(attachmentId, cancellationToken);
            if (!resolved.Success) return Result.Fail(resolved.Error);
            // UseShellExecute lets the operating system open the path in the default viewer for
            // its file type, instead of starting it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(resolved.Value) { UseShellExecute = true });
            return Result.Ok();
        }
        catch (Exception ex)
        {
            return Result.Fail("Could not open document: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs the same hash check as VerifiedPath but drops the path, reporting only pass or fail.
    /// </summary>
    public Result VerifyIntegrity(int attachmentId)
    {
        var resolved = VerifiedPath(attachmentId);
        return resolved.Success ? Result.Ok() : Result.Fail(resolved.Error);
    }

    public Result Remove(int attachmentId)
    {
        try
        {
            using var db = _factory.CreateDbContext();
            var row = db.DocumentAttachments.Find(attachmentId);
            if (row is null) return Result.Fail("Attachment not found.");
            // Shared with the other devices already; deleting it here would strand a cloud copy
            // nothing points at, so removal is refused.
            if (row.CloudState is CloudAttachmentState.Synced or CloudAttachmentState.CloudOnly)
                return Result.Fail("This bill is already shared with your other devices through Meltedex Cloud, so it cannot be removed here yet.\nयह बिल क्लाउड पर साझा है, अभी हटाया नहीं जा सकता।");
            // Only LocalOnly and PendingUpload rows get this far. The path is worked out while the
            // row is still loaded. The row is deleted and saved before the file, so a failed save
            // leaves both the row and the file in place.
            var path = FullPath(CompanyRegistry.DatabaseOf(db.Database.GetDbConnection().ConnectionString), row);
            db.DocumentAttachments.Remove(row);
            db.SaveChanges();
            if (File.Exists(path)) File.Delete(path);
            _audit.Log("Remove attachment", row.EntityType, row.EntityId.ToString(), row.OriginalFileName);
            return Result.Ok();
        }
        catch (Exception ex)
        {
            return Result.Fail("Could not remove document: " + ex.Message);
        }
    }

    private static string FullPath(string databaseName, DocumentAttachment row) =>
        DocumentStorage.AttachmentPath(databaseName, row);

    /// <summary>Verifies the on-disk bytes against the recorded SHA-256 and returns the path
    /// of a file that passes.</summary>
    private Result<string> VerifiedPath(int attachmentId)
    {
        try
        {
            using var db = _factory.CreateDbContext();
            var row = db.DocumentAttachments.Find(attachmentId);
            if (row is null) return Result<string>.Fail("Attachment not found.");
            var path = FullPath(CompanyRegistry.DatabaseOf(db.Database.GetDbConnection().ConnectionString), row);
            if (!File.Exists(path))
                return Result<string>.Fail("Document file is missing. Restore its backup companion.\nदस्तावेज़ फाइल नहीं मिली।");
            // ToHexString gives upper-case hex, and the case-insensitive comparison also accepts a
            // stored hash in lower case. The whole file is read into memory, which MaxBytes keeps
            // within 15 MiB for files saved by Add.
            var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
            if (!hash.Equals(row.Sha256, StringComparison.OrdinalIgnoreCase))
                return Result<string>.Fail("Document failed integrity check; it may be damaged.\nफाइल खराब हो सकती है।");
            return Result<string>.Ok(path);
        }
        catch (Exception ex)
        {
            return Result<string>.Fail("Could not verify document: " + ex.Message);
        }
    }
}

/// <summary>
/// Writes and reads an archive made of a header and a run of chunks. The header is the 8-byte
/// magic, a 16-byte salt, an 8-byte nonce prefix and a 4-byte chunk size. Each chunk is a 4-byte
/// length, the ciphertext and a 16-byte tag, and the archive closes with a zero length and a tag
/// over empty data. A 2.5 MiB source becomes chunks of 1 MiB, 1 MiB and 0.5 MiB with counters 0, 1
/// and 2, then the end marker with counter 3.
/// </summary>
internal static class EncryptedBackupFile
{
    /// <summary>
    /// The plaintext size of each chunk. It is written into the header, so Decrypt takes the size
    /// from the file instead of assuming this constant.
    /// </summary>
    private const int ChunkSize = 1024 * 1024;
    private static readonly byte[] Magic = "IFTIDOC1"u8.ToArray();
    private static readonly byte[] Purpose = System.Text.Encoding.UTF8.GetBytes("DalrovioBilling.DocumentBackup.v1");

    /// <summary>
    /// Compares only the first eight bytes with the magic. A missing or shorter file is reported as
    /// not encrypted rather than throwing.
    /// </summary>
    public static bool IsEncrypted(string path)
    {
        if (!File.Exists(path) || new FileInfo(path).Length < Magic.Length) return false;
        Span<byte> header = stackalloc byte[Magic.Length];
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return input.Read(header) == header.Length && header.SequenceEqual(Magic);
    }

    public static void Encrypt(string sourcePath, string destinationPath, string password)
    {
        var master = PasswordBytes(password);
        // A fresh salt on every call gives each archive its own key, and the random nonce prefix
        // adds further separation. The same master key can therefore encrypt many backups without
        // repeating a key and nonce pair.
        var salt = RandomNumberGenerator.GetBytes(16);
        var noncePrefix = RandomNumberGenerator.GetBytes(8);
        var key = DeriveKey(master, salt);
        // The archive is written to a uniquely named temporary file and moved over the destination
        // only at the end. An interrupted run therefore never leaves a half-written archive under
        // the final name, and the finally block removes the temporary file on failure.
        var temporaryPath = destinationPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            output.Write(Magic);
            output.Write(salt);
            output.Write(noncePrefix);
            Span<byte> int32 = stackalloc byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(int32, ChunkSize);
            output.Write(int32);
            using var aes = new AesGcm(key, 16);
            var buffer = new byte[ChunkSize];
            var encrypted = new byte[ChunkSize];
            var tag = new byte[16];
            uint counter = 0;
            int read;
            // ReadChunk fills the whole buffer unless the source ends. Every chunk but the last
            // therefore holds exactly ChunkSize bytes, and an empty source writes no data chunks
            // at all.
            while ((read = ReadChunk(input, buffer)) > 0)
            {
                System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(int32, read);
                output.Write(int32);
                var nonce = Nonce(noncePrefix, counter);
                // The counter and length are bound into the associated data. A chunk moved to
                // another position or given a different length fails its tag check on decryption.
                var associatedData = AssociatedData(counter, read);
                aes.Encrypt(nonce, buffer.AsSpan(0, read), encrypted.AsSpan(0, read), tag, associatedData);
                output.Write(encrypted, 0, read);
                output.Write(tag);
                counter++;
            }
            // The authenticated end marker lets Decrypt tell a complete archive from one cut off
            // at a chunk boundary.
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(int32, 0);
            output.Write(int32);
            aes.Encrypt(Nonce(noncePrefix, counter), ReadOnlySpan<byte>.Empty, Span<byte>.Empty,
                tag, AssociatedData(counter, 0));
            output.Write(tag);
            // The file is flushed to disk and closed before the move, so the renamed file holds
            // all its bytes.
            output.Flush(true);
            output.Dispose();
            if (File.Exists(destinationPath)) File.Delete(destinationPath);
            File.Move(temporaryPath, destinationPath);
        }
        finally
        {
            // Key material is wiped whether encryption succeeds or fails.
            CryptographicOperations.ZeroMemory(master);
            CryptographicOperations.ZeroMemory(key);
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    public static void Decrypt(string sourcePath, string destinationPath, string password)
    {
        var master = PasswordBytes(password);
        var key = Array.Empty<byte>();
        try
        {
            using var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!ReadExactly(input, Magic.Length).SequenceEqual(Magic))
                throw new InvalidDataException("Not an encrypted Dalrovio document archive.");
            var salt = ReadExactly(input, 16);
            var noncePrefix = ReadExactly(input, 8);
            var chunkSize = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(ReadExactly(input, 4));
            // The chunk size is bounded before any buffer is sized from it, so a damaged header
            // cannot demand huge allocations. Archives written with 1 MiB chunks fall well inside
            // the allowed 4 KiB to 8 MiB range.
            if (chunkSize is < 4096 or > 8 * 1024 * 1024)
                throw new InvalidDataException("Encrypted archive chunk size is invalid.");
            key = DeriveKey(master, salt);
            using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
            using var aes = new AesGcm(key, 16);
            uint counter = 0;
            while (true)
            {
                var length = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(ReadExactly(input, 4));
                // A zero length ends the stream, but only once its tag verifies. AesGcm throws a
                // CryptographicException on any tag mismatch, so an altered or wrong-key end
                // marker stops decryption.
                if (length == 0)
                {
                    var finishTag = ReadExactly(input, 16);
                    aes.Decrypt(Nonce(noncePrefix, counter), ReadOnlySpan<byte>.Empty, finishTag,
                        Span<byte>.Empty, AssociatedData(counter, 0));
                    break;
                }
                if (length < 0 || length > chunkSize)
                    throw new InvalidDataException("Encrypted archive chunk length is invalid.");
                // Each chunk is authenticated with the counter it is expected at, so dropped,
                // repeated or reordered chunks fail here.
                var ciphertext = ReadExactly(input, length);
                var tag = ReadExactly(input, 16);
                var plaintext = new byte[length];
                aes.Decrypt(Nonce(noncePrefix, counter), ciphertext, tag, plaintext,
                    AssociatedData(counter, length));
                output.Write(plaintext);
                counter++;
            }
            // Bytes after the verified end marker are refused.
            if (input.Position != input.Length)
                throw new InvalidDataException("Encrypted archive has unexpected trailing data.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(master);
            if (key.Length > 0) CryptographicOperations.ZeroMemory(key);
        }
    }

    private static byte[] PasswordBytes(string password)
    {
        // The password must be hex for exactly 32 bytes, which is 64 hex digits. Bad hex and a
        // wrong length both surface as the same CryptographicException.
        try { var material = Convert.FromHexString(password); if (material.Length != 32) throw new FormatException(); return material; }
        catch (FormatException)
        {
            throw new CryptographicException("Database recovery key material is invalid.");
        }
    }

    private static byte[] DeriveKey(byte[] master, byte[] salt)
    {
        // HMAC-SHA256, keyed by the master key over the salt followed by the purpose bytes, yields
        // a 32-byte value that serves as an AES-256 key.
        using var kdf = new HMACSHA256(master);
        var info = new byte[salt.Length + Purpose.Length];
        salt.CopyTo(info, 0);
        Purpose.CopyTo(info, salt.Length);
        return kdf.ComputeHash(info);
    }

    /// <summary>
    /// Builds the 12-byte GCM nonce from the 8-byte random prefix followed by the counter in
    /// big-endian. Counters 0 through uint.MaxValue therefore stay distinct within one archive.
    /// </summary>
    private static byte[] Nonce(byte[] prefix, uint counter)
    {
        var nonce = new byte[12];
        prefix.CopyTo(nonce, 0);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8), counter);
        return nonce;
    }

    /// <summary>
    /// Builds 16 bytes: the magic, then the counter and the length, each in big-endian. The end
    /// marker uses a length of 0.
    /// </summary>
    private static byte[] AssociatedData(uint counter, int length)
    {
        var data = new byte[16];
        Magic.CopyTo(data, 0);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(8), counter);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(12), length);
        return data;
    }

    private static int ReadChunk(Stream stream, byte[] buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = stream.Read(buffer, total, buffer.Length - total);
            if (read == 0) break;
            total += read;
        }
        return total;
    }

    /// <summary>
    /// Unlike ReadChunk, a short read here means the archive ended early, so it throws.
    /// </summary>
    private static byte[] ReadExactly(Stream stream, int length)
    {
        var data = new byte[length];
        var total = 0;
        while (total < length)
        {
            var read = stream.Read(data, total, length - total);
            if (read == 0) throw new EndOfStreamException("Encrypted archive is truncated.");
            total += read;
        }
        return data;
    }
}
