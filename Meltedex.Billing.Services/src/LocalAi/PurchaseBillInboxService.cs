/*
 * Keeps a per-firm queue of supplier bill files in a JSON manifest on disk, with staged copies of
 * accepted files and one extraction result file per entry. Imports hash each file with SHA-256,
 * refuse unsupported or oversized files as terminal entries, and mark exact repeats as duplicates
 * of the earlier entry. Status changes follow a fixed transition table (Waiting, Reading,
 * NeedsReview or Ready, Applied), and each entry can be bound to a cloud firm and job. Applied
 * entries can later have their staged source removed under a retention rule, with each attempt
 * logged to a CSV audit file. Every manifest read-modify-write runs under one semaphore, and the
 * helpers named Locked assume the caller already holds it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services.LocalAi;

/// <summary>
/// Durable, fully offline queue for supplier bills dropped into a folder.
/// The queue and source copies live in the current firm's private document area.
/// No supplier bill image is sent anywhere by this service.
/// </summary>
public sealed class PurchaseBillInboxService
{
    /// <summary>
    /// 15 MiB, that is 15,728,640 bytes; a file of exactly that size is accepted and one byte more
    /// is refused.
    /// </summary>
    private const long MaxBytes = 15L * 1024 * 1024;
    /// <summary>
    /// Upper bound for one folder import, checked by taking one extra name so an oversized folder
    /// is detected without listing all of it.
    /// </summary>
    private const int MaxFolderFiles = 500;

    /// <summary>
    /// Extensions compare case-insensitively, so ".PDF" and ".Jpg" pass; the staged copy's
    /// extension is lowercased separately.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".pdf", ".jpg", ".jpeg", ".png" };

    /// <summary>
    /// Indented output keeps the manifest readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Allowed moves between statuses. Statuses with no key here (Applied, Duplicate, Unsupported)
    /// have no moves out through SetStatusAsync, and Failed has an empty list, so all four are end
    /// states there. Applied is reached only from Ready, and only through MarkAppliedAsync. For
    /// example, Waiting to Ready throws; it must pass through Reading first.
    /// </summary>
    private static readonly IReadOnlyDictionary<PurchaseBillInboxStatus, PurchaseBillInboxStatus[]> Transitions =
        new Dictionary<PurchaseBillInboxStatus, PurchaseBillInboxStatus[]>
        {
            [PurchaseBillInboxStatus.Waiting] =
                [PurchaseBillInboxStatus.Reading, PurchaseBillInboxStatus.Failed],
            [PurchaseBillInboxStatus.Reading] =
                [PurchaseBillInboxStatus.Waiting, PurchaseBillInboxStatus.NeedsReview,
                 PurchaseBillInboxStatus.Ready, PurchaseBillInboxStatus.Failed],
            [PurchaseBillInboxStatus.NeedsReview] =
                [PurchaseBillInboxStatus.Ready, PurchaseBillInboxStatus.Failed],
            [PurchaseBillInboxStatus.Ready] =
                [PurchaseBillInboxStatus.NeedsReview, PurchaseBillInboxStatus.Applied,
                 PurchaseBillInboxStatus.Failed],
            [PurchaseBillInboxStatus.Failed] = []
        };

    private readonly IDbContextFactory<BillingDbContext> _factory;
    /// <summary>
    /// When set, FirmDocumentRoot returns this directly and the database context factory is never
    /// used.
    /// </summary>
    private readonly string? _rootOverride;
    /// <summary>
    /// One gate per service instance serializes every manifest load and save. The gate is not
    /// re-entrant, so a method that holds it must call only the Locked helpers.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Normal construction; the firm's document folder is derived from the database connection on
    /// each path lookup.
    /// </summary>
    public PurchaseBillInboxService(IDbContextFactory<BillingDbContext> factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Points the inbox at a fixed folder instead of the firm's document area; the factory field is
    /// left unset.
    /// </summary>
    internal PurchaseBillInboxService(string rootOverride)
    {
        _rootOverride = rootOverride;
    }

    /// <summary>
    /// Binds an entry to a cloud firm and job. Once an entry has a firm, only that firm may bind it
    /// again. Binding a new job clears the cloud-applied flag.
    /// </summary>
    public async Task RecordCloudJobAsync(
        Guid id,
        Guid firmId,
        Guid jobId,
        CancellationToken ct = default)
    {
        // Checked before taking the gate, so a call with an empty identity never touches the
        // manifest.
        if (firmId == Guid.Empty || jobId == Guid.Empty)
            throw new ArgumentException("Cloud reading identity is required.");

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var entries = await LoadLockedAsync(ct).ConfigureAwait(false);
            var index = entries.FindIndex(x => x.Id == id);
            if (index < 0)
                throw new KeyNotFoundException("Purchase-bill inbox entry was not found.");

            var current = entries[index];
            // A bound firm is permanent: the same entry can get a new job under its own firm, but
            // never a different firm.
            if (current.CloudFirmId is { } boundFirm && boundFirm != firmId)
                throw new InvalidOperationException("This reading belongs to another cloud firm.");

            // Repeating the same binding is a no-op and does not write the manifest. This check
            // runs before the Applied check, so repeating the binding of a saved entry still
            // succeeds.
            if (current.CloudJobId == jobId && current.CloudFirmId == firmId)
                return;

            // A saved entry keeps its cloud job; only an unsaved entry can switch to a different
            // job.
            if (current.Status == PurchaseBillInboxStatus.Applied)
                throw new InvalidOperationException("A saved reading cannot be rebound.");

            // Resetting CloudApplied means MarkCloudAppliedAsync must run again for the new job.
            // UpdatedAtUtc is left as is, so this does not move the retention clock.
            entries[index] = current with
            {
                CloudFirmId = firmId,
                CloudJobId = jobId,
                CloudApplied = false
            };
            await SaveLockedAsync(entries, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Sets CloudApplied only when the entry is still Applied and still bound to exactly this firm
    /// and job. Any mismatch, including a missing id, gets the same message asking the user to
    /// reopen the inbox.
    /// </summary>
    public async Task MarkCloudAppliedAsync(
        Guid id,
        Guid firmId,
        Guid jobId,
        CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var entries = await LoadLockedAsync(ct).ConfigureAwait(false);
            var index = entries.FindIndex(x => x.Id == id);
            // Comparing the nullable Guids with the given values means an unbound entry, whose
            // firm and job are null, always fails this check.
            if (index < 0 ||
                entries[index].CloudFirmId != firmId ||
                entries[index].CloudJobId != jobId ||
                entries[index].Status != PurchaseBillInboxStatus.Applied)
            {
                throw new InvalidOperationException(
                    "The saved reading changed. Open its inbox again.");
            }

            // Only the flag changes; status and timestamps stay as they were.
            entries[index] = entries[index] with { CloudApplied = true };
            await SaveLockedAsync(entries, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Imports one file under the gate. The result can be a new Waiting entry, a Duplicate, or an
    /// Unsupported entry; the entry is returned in every case.
    /// </summary>
    public async Task<PurchaseBillInboxEntry> ImportFileAsync(
        string sourcePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        // The full path is used for the existence check, the copy and the stored source path, so
        // relative input is resolved once against the current directory.
        var fullSource = Path.GetFullPath(sourcePath);
        if (!File.Exists(fullSource))
            throw new FileNotFoundException("Supplier bill file was not found.", fullSource);

        // The existence check runs outside the gate, while everything that reads or writes the
        // manifest runs inside it.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ImportFileLockedAsync(fullSource, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Imports the top-level files of a folder one by one in name order. Each file takes and
    /// releases the gate on its own, so other calls can run between files. The stability wait is
    /// per file: with the one-second default, 500 files can take around 500 seconds.
    /// </summary>
    public async Task<PurchaseBillFolderImportResult> ImportFolderAsync(
        string folder,
        TimeSpan? stabilityDelay = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        var sourceFolder = Path.GetFullPath(folder);
        if (!Directory.Exists(sourceFolder))
            throw new DirectoryNotFoundException(sourceFolder);

        // Only the top level is read, and an oversized batch is refused.
        var files = Directory.EnumerateFiles(sourceFolder, "*",
                SearchOption.TopDirectoryOnly)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .Take(MaxFolderFiles + 1).ToArray();
        // A folder of 501 or more files is refused before any entry is written.
        if (files.Length > MaxFolderFiles)
        {
            throw new InvalidOperationException(
                $"A folder import is limited to {MaxFolderFiles} files at a time.");
        }

        // Collects every entry produced, including Failed ones, which appear in the list but in
        // none of the three counts.
        var imported = new List<PurchaseBillInboxEntry>();
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var extension = Path.GetExtension(file);
            // Refused here without the stability wait; ImportFileLockedAsync repeats the same
            // check for single-file imports.
            if (!SupportedExtensions.Contains(extension))
            {
                imported.Add(await AddTerminalEntryAsync(file,
                    PurchaseBillInboxStatus.Unsupported,
                    "Only PDF, JPG, JPEG and PNG supplier bills are supported.",
                    cancellationToken).ConfigureAwait(false));
                continue;
            }

            // A file whose size or write time changes during the delay is recorded as Failed and
            // not staged. Failed entries are skipped by duplicate detection, so a later import of
            // the finished file is accepted.
            if (!await IsStableAsync(file,
                    stabilityDelay ?? TimeSpan.FromSeconds(1), cancellationToken)
                .ConfigureAwait(false))
            {
                imported.Add(await AddTerminalEntryAsync(file,
                    PurchaseBillInboxStatus.Failed,
                    "The file was still being copied. Import the folder again after it finishes.",
                    cancellationToken).ConfigureAwait(false));
                continue;
            }

            // Goes through the public ImportFileAsync, which takes the gate; this loop does not
            // hold it, so it cannot deadlock.
            imported.Add(await ImportFileAsync(file, cancellationToken)
                .ConfigureAwait(false));
        }

        // Waiting, Duplicate and Unsupported counts come from the collected entries; an oversized
        // file is counted as Unsupported because of how ImportFileLockedAsync records it.
        return new PurchaseBillFolderImportResult(
            imported.Count(x => x.Status == PurchaseBillInboxStatus.Waiting),
            imported.Count(x => x.Status == PurchaseBillInboxStatus.Duplicate),
            imported.Count(x => x.Status == PurchaseBillInboxStatus.Unsupported),
            imported);
    }

    /// <summary>
    /// Returns a snapshot copy, newest import first, so callers can hold it after the gate is
    /// released.
    /// </summary>
    public async Task<IReadOnlyList<PurchaseBillInboxEntry>> ListAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return (await LoadLockedAsync(cancellationToken).ConfigureAwait(false))
                .OrderByDescending(x => x.ImportedAtUtc)
                .ToArray();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Moves an entry to a new status according to the transition table and replaces its detail
    /// text. This method cannot reach Applied, because no table entry lists it except Ready, and
    /// MarkAppliedAsync exists for that.
    /// </summary>
    public async Task<PurchaseBillInboxEntry> SetStatusAsync(
        Guid id,
        PurchaseBillInboxStatus next,
        string? detail = null,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var entries = await LoadLockedAsync(cancellationToken).ConfigureAwait(false);
            var index = entries.FindIndex(x => x.Id == id);
            if (index < 0)
                throw new KeyNotFoundException("Purchase-bill inbox entry was not found.");

            var current = entries[index];
            // Asking for the current status returns the entry unchanged, without writing and
            // without replacing the detail.
            if (current.Status == next)
                return current;

            // A status with no key in the table, such as Duplicate, fails TryGetValue and is
            // refused like any other invalid move.
            if (!Transitions.TryGetValue(current.Status, out var allowed) ||
                !allowed.Contains(next))
            {
                throw new InvalidOperationException(
                    $"Invalid inbox transition: {current.Status} → {next}.");
            }

            // Detail is overwritten even when null, which clears the previous message.
            var updated = current with
            {
                Status = next,
                Detail = detail,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            };
            entries[index] = updated;
            await SaveLockedAsync(entries, cancellationToken).ConfigureAwait(false);
            return updated;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Stores an extraction result and moves the entry to NeedsReview, Ready or Failed in one step.
    /// The result file and the manifest are kept in step: if the manifest save fails, the previous
    /// result file is put back.
    /// </summary>
    public async Task SaveExtractionJsonAsync(
        Guid id,
        string extractionJson,
        PurchaseBillInboxStatus nextStatus,
        string? detail = null,
        CancellationToken cancellationToken = default)
    {
        // Any other target status is refused before the JSON is parsed or the gate is taken.
        if (nextStatus is not (PurchaseBillInboxStatus.NeedsReview
            or PurchaseBillInboxStatus.Ready or PurchaseBillInboxStatus.Failed))
        {
            throw new ArgumentOutOfRangeException(nameof(nextStatus),
                "Extraction may only require review, be ready, or fail.");
        }

        // Parses only to validate: malformed text throws here, before the gate is taken and before
        // anything on disk changes. The parsed document is disposed right away.
        using var _ = JsonDocument.Parse(extractionJson);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var entries = await LoadLockedAsync(cancellationToken).ConfigureAwait(false);
            var index = entries.FindIndex(x => x.Id == id);
            if (index < 0)
                throw new KeyNotFoundException("Purchase-bill inbox entry was not found.");
            var current = entries[index];
            if (!Transitions.TryGetValue(current.Status, out var allowed) ||
                !allowed.Contains(nextStatus))
            {
                throw new InvalidOperationException(
                    $"Invalid inbox transition: {current.Status} → {nextStatus}.");
            }

            // Unlike SetStatusAsync, there is no same-status shortcut: saving again with Ready
            // while already Ready throws, because Ready does not list itself. Ready to NeedsReview
            // is allowed.
            var root = ResultFolder();
            var path = SafeChild(root, id + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The old content is read first so it can be restored if the manifest save below
            // fails.
            var previousJson = File.Exists(path)
                ? await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false) : null;
            await WriteTextAtomicallyAsync(path, extractionJson, cancellationToken)
                .ConfigureAwait(false);
            // The manifest is updated only after the result file has been replaced, so a failed
            // file write leaves the entry's status untouched.
            entries[index] = current with
            {
                Status = nextStatus,
                Detail = detail,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            };
            // On failure, a result file that did not exist before is deleted and an existing one
            // is rewritten with its old text; the original exception is then rethrown.
            try { await SaveLockedAsync(entries, cancellationToken).ConfigureAwait(false); }
            catch
            {
                // Keep result file and queue state consistent if the final
                // manifest write fails.
                if (previousJson is null) File.Delete(path);
                else await WriteTextAtomicallyAsync(
                    path, previousJson, cancellationToken).ConfigureAwait(false);
                throw;
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Reads the result file named by the entry id, without consulting the manifest. Returns null
    /// when no result was ever saved or it was removed.
    /// </summary>
    public async Task<string?> LoadExtractionJsonAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        var resultPath = SafeChild(ResultFolder(), id + ".json");
        return File.Exists(resultPath)
            ? await File.ReadAllTextAsync(resultPath, cancellationToken).ConfigureAwait(false)
            : null;
    }

    /// <summary>
    /// Runs with the gate held. Checks type and size, hashes the file, looks for an earlier entry
    /// with the same hash, and otherwise stages a verified copy and adds a Waiting entry.
    /// </summary>
    private async Task<PurchaseBillInboxEntry> ImportFileLockedAsync(
        string sourcePath,
        CancellationToken cancellationToken)
    {
        var info = new FileInfo(sourcePath);
        var extension = info.Extension;
        if (!SupportedExtensions.Contains(extension))
        {
            return await AddTerminalEntryLockedAsync(sourcePath,
                PurchaseBillInboxStatus.Unsupported,
                "Only PDF, JPG, JPEG and PNG supplier bills are supported.",
                cancellationToken).ConfigureAwait(false);
        }
        // Empty files and files over MaxBytes become Unsupported entries, with no hash and no
        // staged copy.
        if (info.Length <= 0 || info.Length > MaxBytes)
        {
            return await AddTerminalEntryLockedAsync(sourcePath,
                PurchaseBillInboxStatus.Unsupported,
                "The supplier bill must be between 1 byte and 15 MB.",
                cancellationToken).ConfigureAwait(false);
        }

        // The hash is computed before the manifest is loaded, so the comparison uses the content
        // as it was at this moment.
        var hash = await HashFileAsync(sourcePath, cancellationToken)
            .ConfigureAwait(false);
        var entries = await LoadLockedAsync(cancellationToken).ConfigureAwait(false);

        // Matches the first entry, in manifest order, with the same hash that is not Failed, so a
        // file whose earlier import failed can be imported again.
        var existing = entries.FirstOrDefault(x =>
            string.Equals(x.Sha256, hash, StringComparison.OrdinalIgnoreCase) &&
            x.Status != PurchaseBillInboxStatus.Failed);
        if (existing is not null)
        {
            // Names the saved bill when the match is Applied and has an invoice number; otherwise
            // it gives the general "already in the inbox" text. Both messages are bilingual.
            var detail = existing.Status == PurchaseBillInboxStatus.Applied &&
                         !string.IsNullOrWhiteSpace(existing.AppliedInvoiceNumber)
                ? $"This exact file was already used in bill {existing.AppliedInvoiceNumber}. · यह फ़ाइल पहले से बिल {existing.AppliedInvoiceNumber} में लगी है।"
                : "This exact document is already in the inbox. · यह फ़ाइल पहले से इनबॉक्स में है।";
            // The duplicate gets its own entry, with the hash but no staged file, and points to
            // the matched entry's id.
            var duplicate = NewEntry(sourcePath, null, info.Length, hash,
                PurchaseBillInboxStatus.Duplicate, existing.Id, detail);
            entries.Add(duplicate);
            await SaveLockedAsync(entries, cancellationToken).ConfigureAwait(false);
            return duplicate;
        }

        // A fresh Guid in "N" form plus the lowercased extension gives the stored name, for
        // example a 32-hex-digit name ending in ".pdf"; the original file name never becomes part
        // of a stored path.
        var id = Guid.NewGuid();
        var storedName = id.ToString("N") + extension.ToLowerInvariant();
        var destination = SafeChild(SourceFolder(), storedName);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The copy is written to a ".part" file with CreateNew and only renamed once verified, so
        // the source folder never shows a half-written bill under its final name.
        var partial = destination + ".part";
        try
        {
            await using (var input = new FileStream(sourcePath, FileMode.Open,
                             FileAccess.Read, FileShare.Read, 1024 * 1024,
                             FileOptions.Asynchronous | FileOptions.SequentialScan))
            await using (var output = new FileStream(partial, FileMode.CreateNew,
                             FileAccess.Write, FileShare.None, 1024 * 1024,
                             FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            }
            // Hashing the copy again catches a source that changed between the first hash and the
            // copy; the mismatch throws and the partial file is removed.
            var copiedHash = await HashFileAsync(partial, cancellationToken).ConfigureAwait(false);
            if (!string.Equals(hash, copiedHash, StringComparison.OrdinalIgnoreCase))
                throw new IOException("The source changed while it was being staged. Import it again.");
            // The rename happens only after the hash check passes.
            File.Move(partial, destination);
        }
        catch
        {
            // Any failure, including cancellation, removes the partial file before rethrowing; no
            // manifest entry has been added yet.
            if (File.Exists(partial)) File.Delete(partial);
            throw;
        }

        // This entry has a different id from the Guid used for the stored file name; the two are
        // linked only through the stored file name field.
        var entry = NewEntry(sourcePath, storedName, info.Length, hash,
            PurchaseBillInboxStatus.Waiting);
        entries.Add(entry);
        // If the manifest cannot be saved, the staged copy is deleted so no untracked file is left
        // in the source folder.
        try { await SaveLockedAsync(entries, cancellationToken).ConfigureAwait(false); }
        catch
        {
            if (File.Exists(destination)) File.Delete(destination);
            throw;
        }
        return entry;
    }

    /// <summary>
    /// Gate-taking wrapper used by ImportFolderAsync for files refused before the full import.
    /// </summary>
    private async Task<PurchaseBillInboxEntry> AddTerminalEntryAsync(
        string source, PurchaseBillInboxStatus status, string detail,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await AddTerminalEntryLockedAsync(source, status, detail,
                cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Records a refused file with no hash and no staged copy. The size is 0 if the file has
    /// already disappeared.
    /// </summary>
    private async Task<PurchaseBillInboxEntry> AddTerminalEntryLockedAsync(
        string source, PurchaseBillInboxStatus status, string detail,
        CancellationToken cancellationToken)
    {
        var entries = await LoadLockedAsync(cancellationToken).ConfigureAwait(false);
        var size = File.Exists(source) ? new FileInfo(source).Length : 0;
        var entry = NewEntry(source, null, size, null, status, null, detail);
        entries.Add(entry);
        await SaveLockedAsync(entries, cancellationToken).ConfigureAwait(false);
        return entry;
    }

    /// <summary>
    /// Mark the staged file as applied to a saved purchase and carry the
    /// invoice number for display.
    /// </summary>
    public async Task<PurchaseBillInboxEntry?> MarkAppliedAsync(
        Guid id,
        string? invoiceNumber,
        int purchaseInvoiceId,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var entries = await LoadLockedAsync(cancellationToken).ConfigureAwait(false);
            var index = entries.FindIndex(x => x.Id == id);
            if (index < 0)
                throw new KeyNotFoundException("Purchase-bill inbox entry was not found.");
            var current = entries[index];
            // Saving again is allowed: an entry that is already Applied passes this check and gets
            // its invoice number and purchase id overwritten. Otherwise only Ready, the one status
            // whose table entry lists Applied, may move here.
            if (current.Status != PurchaseBillInboxStatus.Applied &&
                (!Transitions.TryGetValue(current.Status, out var allowed) ||
                 !allowed.Contains(PurchaseBillInboxStatus.Applied)))
            {
                throw new InvalidOperationException(
                    $"Invalid inbox transition: {current.Status} → Applied.");
            }

            // The invoice number is trimmed, and blank becomes null; for example, "  INV-7 " is
            // stored as "INV-7". A purchase id of zero or less is stored as null. UpdatedAtUtc
            // here starts the retention clock.
            var updated = current with
            {
                Status = PurchaseBillInboxStatus.Applied,
                AppliedInvoiceNumber = string.IsNullOrWhiteSpace(invoiceNumber)
                    ? null
                    : invoiceNumber.Trim(),
                AppliedPurchaseInvoiceId = purchaseInvoiceId > 0
                    ? purchaseInvoiceId
                    : null,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            };
            entries[index] = updated;
            await SaveLockedAsync(entries, cancellationToken).ConfigureAwait(false);
            return updated;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Builds a new entry with a fresh id. The file name and full path both come from the source
    /// path. Cloud, apply and deletion fields start empty, with the final flag false.
    /// </summary>
    private static PurchaseBillInboxEntry NewEntry(
        string source, string? stored, long size, string? hash,
        PurchaseBillInboxStatus status, Guid? duplicateOf = null, string? detail = null)
    {
        var now = DateTimeOffset.UtcNow;
        // The same timestamp is passed twice, so both time fields of a new entry start equal.
        return new(Guid.NewGuid(), Path.GetFileName(source), stored, Path.GetFullPath(source),
            size, hash, status, now, now,
            duplicateOf, detail, null, null, null, null, null, false);
    }

    /// <summary>
    /// Reads the manifest with the gate already held. A missing file gives an empty queue, and a
    /// file holding JSON null also gives an empty list.
    /// </summary>
    private async Task<List<PurchaseBillInboxEntry>> LoadLockedAsync(
        CancellationToken cancellationToken)
    {
        var path = ManifestPath();
        if (!File.Exists(path)) return [];
        try
        {
            await using var stream = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.Read, 64 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            return await JsonSerializer.DeserializeAsync<List<PurchaseBillInboxEntry>>(
                    stream, JsonOptions, cancellationToken).ConfigureAwait(false) ?? [];
        }
        catch (JsonException ex)
        {
            // Turning the parse error into a different exception stops the caller before
            // SaveLockedAsync runs, so a damaged manifest is reported rather than replaced by a
            // near-empty one.
            throw new InvalidDataException(
                "The purchase-bill inbox manifest is damaged; it was not overwritten.", ex);
        }
    }

    /// <summary>
    /// Resolves the staged copy for an entry. It throws, rather than returning null, when the entry
    /// is missing, was never staged (duplicates and refused files), or its file is gone.
    /// </summary>
    public async Task<string?> StoredSourcePathAsync(
        Guid id, CancellationToken cancellationToken = default)
    {
        // Goes through ListAsync, so the gate is held only while the manifest is read; the file
        // check below runs after it is released.
        var entries = await ListAsync(cancellationToken).ConfigureAwait(false);
        var entry = entries.SingleOrDefault(x => x.Id == id)
            ?? throw new KeyNotFoundException("Purchase-bill inbox entry was not found.");
        if (entry.StoredFileName is null)
            throw new InvalidOperationException("This queue row has no staged source file.");
        var path = SafeChild(SourceFolder(), entry.StoredFileName);
        if (!File.Exists(path))
            throw new FileNotFoundException("The staged supplier bill is missing.", path);
        return path;
    }

    /// <summary>
    /// Computed on each read; without a root override this opens a database context to find the
    /// firm folder.
    /// </summary>
    public string SourceFolderPath => SourceFolder();

    /// <summary>
    /// The retention rule makes exactly one restrictive exception: applied bill
    /// sources. Everything else is left alone rather than guessed at.
    /// </summary>
    public async Task<IReadOnlyList<PurchaseBillInboxEntry>> RetentionCandidatesAsync(
        int retentionDays, CancellationToken cancellationToken = default)
    {
        // Zero or negative days disables retention and returns nothing.
        if (retentionDays <= 0) return [];
        var cutoff = DateTimeOffset.UtcNow.AddDays(-retentionDays);
        var entries = await ListAsync(cancellationToken).ConfigureAwait(false);
        // Only Applied entries that still have a staged file qualify, once their last update is at
        // least retentionDays old. With 30 days, an entry updated 31 days ago qualifies, and one
        // updated exactly at the cutoff also qualifies because the comparison is <=.
        return entries.Where(x => x.Status == PurchaseBillInboxStatus.Applied
            && x.StoredFileName is not null
            && x.SourceDeletedAtUtc is null
            && x.UpdatedAtUtc <= cutoff).ToArray();
    }

    /// <summary>
    /// Removes the staged source of an Applied entry and stamps SourceDeletedAtUtc, after a
    /// caller-supplied check approves that entry. The check runs inside the gate and sees the entry
    /// as currently stored.
    /// </summary>
    internal async Task<PurchaseBillInboxEntry> DeleteSourceAsync(
        Guid id, string reason,
        Func<PurchaseBillInboxEntry, bool> verifiedSafeToDelete,
        CancellationToken cancellationToken = default)
    {
        // Checked before taking the gate, so a null delegate never holds up other callers.
        ArgumentNullException.ThrowIfNull(verifiedSafeToDelete);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var entries = await LoadLockedAsync(cancellationToken).ConfigureAwait(false);
            var index = entries.FindIndex(x => x.Id == id);
            if (index < 0)
                throw new KeyNotFoundException("Purchase-bill inbox entry was not found.");
            var current = entries[index];
            if (current.Status != PurchaseBillInboxStatus.Applied)
                throw new InvalidOperationException(
                    "Only an applied bill's source may be deleted.");

            // The caller PROVES the catalogue copy is intact and TIED to this
            // staged file before anything is removed.
            if (!verifiedSafeToDelete(current))
                throw new InvalidOperationException(
                    "Refusing to delete: no intact, matching purchase attachment copy was verified.");

            // CSV on disk, written BEFORE the first byte of a file is destroyed
            // - so the attempt is recorded even if the delete then fails.
            WriteRetentionAudit(current, "delete_started", reason);
            // Assigned only inside the try block; reaching the completion audit means the delete
            // and the save both succeeded.
            PurchaseBillInboxEntry updated;
            try
            {
                // An entry without a stored name still gets the deletion timestamp. A repeat call
                // finds no file and only refreshes the timestamp.
                if (current.StoredFileName is not null)
                {
                    var path = SafeChild(SourceFolder(), current.StoredFileName);
                    if (File.Exists(path)) File.Delete(path);
                }
                // The manifest keeps the entry and its hash; only the staged file is removed, so
                // duplicate detection can still point at this bill.
                updated = current with { SourceDeletedAtUtc = DateTimeOffset.UtcNow };
                entries[index] = updated;
                await SaveLockedAsync(entries, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // The failure is logged with the pre-delete entry. If the file was already removed
                // but the manifest save failed, the manifest still shows no deletion time.
                TryWriteRetentionAudit(current, "delete_failed", reason);
                throw;
            }
            // The completion line is written with the updated entry, and a failure to write it
            // does not undo the completed delete.
            TryWriteRetentionAudit(updated, "delete_completed", reason);
            return updated;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Appends one CSV row per retention event under the inbox root, adding a header the first
    /// time. The timestamp uses local time, unlike the UTC times in the manifest.
    /// </summary>
    private void WriteRetentionAudit(
        PurchaseBillInboxEntry entry, string outcome, string reason)
    {
        // Double quotes inside the file name and reason become apostrophes before wrapping, so a
        // quoted field never ends early; for example, say "old" becomes "say 'old'".
        var line = string.Join(',',
            DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss"), outcome, entry.Status,
            $"\"{entry.SourceFileName.Replace("\"", "'")}\"",
            entry.Sha256 ?? "", entry.AppliedInvoiceNumber ?? "",
            $"\"{reason.Replace("\"", "'")}\"");
        var path = Path.Combine(InboxRoot(), "retention-audit.csv");
        Directory.CreateDirectory(InboxRoot());
        // The header is written only when the file does not exist yet, so it appears once, at the
        // top.
        if (!File.Exists(path)) File.AppendAllText(path,
            "at,outcome,status,file,sha256,applied_bill,reason\n");
        File.AppendAllText(path, line + '\n');
    }

    /// <summary>
    /// Same as WriteRetentionAudit but swallows its own errors; used after the delete has been
    /// attempted, so an audit failure cannot replace the delete's own result or exception.
    /// </summary>
    private void TryWriteRetentionAudit(
        PurchaseBillInboxEntry entry, string outcome, string reason)
    {
        try { WriteRetentionAudit(entry, outcome, reason); }
        catch { /* the audit file itself must never mask the real outcome */ }
    }

    /// <summary>
    /// Retention settings sit next to the manifest, so each firm has its own.
    /// </summary>
    private string RetentionSettingsPath() =>
        Path.Combine(InboxRoot(), "retention-settings.json");

    /// <summary>
    /// Reads the settings on every call. A missing, unreadable or null-valued file falls back to 30
    /// days and no recorded cleanup.
    /// </summary>
    private RetentionSettings LoadRetentionSettings()
    {
        try
        {
            var path = RetentionSettingsPath();
            if (File.Exists(path) && JsonSerializer.Deserialize<RetentionSettings>(
                    File.ReadAllText(path)) is { } found) return found;
        }
        catch { /* a damaged settings file falls back to the safe default */ }
        // The same values as the record's parameter defaults.
        return new RetentionSettings(30, null);
    }

    /// <summary>
    /// Writes the whole settings record; errors are swallowed, so a caller gets no signal that a
    /// save failed.
    /// </summary>
    private void SaveRetentionSettings(RetentionSettings s)
    {
        try
        {
            Directory.CreateDirectory(InboxRoot());
            File.WriteAllText(RetentionSettingsPath(), JsonSerializer.Serialize(s));
        }
        catch { /* best-effort: a failed save is ignored */ }
    }

    /// <summary>
    /// Read fresh from disk on each access, so a change made through SetRetentionDays is seen at
    /// once.
    /// </summary>
    public int RetentionDays => LoadRetentionSettings().RetentionDays;

    /// <summary>
    /// Rewrites only the day count and keeps the recorded cleanup date. Any integer is stored;
    /// RetentionCandidatesAsync treats zero or less as disabled.
    /// </summary>
    public void SetRetentionDays(int days) =>
        SaveRetentionSettings(LoadRetentionSettings() with { RetentionDays = days });

    /// <summary>
    /// The local date of the last recorded cleanup, or null if none was ever stored.
    /// </summary>
    public DateTime? LastCleanupLocalDate => LoadRetentionSettings().LastCleanupLocalDate;

    /// <summary>
    /// Keeps the retention day count and replaces only the cleanup date.
    /// </summary>
    public void MarkCleanupRan(DateTime localDate) =>
        SaveRetentionSettings(LoadRetentionSettings() with { LastCleanupLocalDate = localDate });

    /// <summary>
    /// Settings stored as JSON; both parameters have defaults matching the fallback in
    /// LoadRetentionSettings.
    /// </summary>
    private sealed record RetentionSettings(
        int RetentionDays = 30, DateTime? LastCleanupLocalDate = null);

    /// <summary>
    /// Writes the whole manifest with the gate already held. JSON goes to a ".new" file with
    /// write-through and is then swapped into place, so a crash mid-write leaves the old manifest
    /// intact.
    /// </summary>
    private async Task SaveLockedAsync(
        List<PurchaseBillInboxEntry> entries,
        CancellationToken cancellationToken)
    {
        var manifest = ManifestPath();
        Directory.CreateDirectory(Path.GetDirectoryName(manifest)!);
        // FileMode.Create below overwrites any ".new" file left by an earlier failed save.
        var temp = manifest + ".new";
        var backup = manifest + ".bak";
        try
        {
            await using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write,
                             FileShare.None, 64 * 1024,
                             FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream, entries, JsonOptions,
                    cancellationToken).ConfigureAwait(false);
            }
            // Replace keeps the previous manifest as ".bak"; the first save has nothing to replace
            // and renames the temp file instead. The finally block removes the temp file if
            // serialization or the swap failed.
            if (File.Exists(manifest)) File.Replace(temp, manifest, backup, true);
            else File.Move(temp, manifest);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Writes to a ".new" file and moves it over the target with overwrite, so readers see either
    /// the old text or the new text, never a partial file.
    /// </summary>
    private static async Task WriteTextAtomicallyAsync(
        string path, string value, CancellationToken cancellationToken)
    {
        var temp = path + ".new";
        await File.WriteAllTextAsync(temp, value, cancellationToken).ConfigureAwait(false);
        File.Move(temp, path, true);
    }

    /// <summary>
    /// Reads size and last-write time, waits, then reads them again. The file counts as stable only
    /// if it still exists and neither value changed; a zero or negative delay compares immediately.
    /// </summary>
    private static async Task<bool> IsStableAsync(
        string path, TimeSpan delay, CancellationToken cancellationToken)
    {
        var before = new FileInfo(path);
        var length = before.Length;
        var written = before.LastWriteTimeUtc;
        if (delay > TimeSpan.Zero)
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        before.Refresh();
        // Refresh is needed because FileInfo caches its values from the first read.
        return before.Exists && before.Length == length && before.LastWriteTimeUtc == written;
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns 64 lowercase hex characters, the form stored in
    /// the manifest and compared case-insensitively on import.
    /// </summary>
    private static async Task<string> HashFileAsync(
        string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Layout under the firm folder: PurchaseInbox holds queue.json, the source and result folders,
    /// the retention settings and the audit CSV.
    /// </summary>
    private string InboxRoot() => Path.Combine(FirmDocumentRoot(), "PurchaseInbox");
    private string SourceFolder() => Path.Combine(InboxRoot(), "source");
    private string ResultFolder() => Path.Combine(InboxRoot(), "result");
    private string ManifestPath() => Path.Combine(InboxRoot(), "queue.json");

    /// <summary>
    /// Resolved on every path lookup. Without an override, it opens a short-lived context only to
    /// read its connection string and passes it through CompanyRegistry.DatabaseOf and
    /// DocumentStorage.FirmRoot.
    /// </summary>
    private string FirmDocumentRoot()
    {
        if (_rootOverride is not null) return _rootOverride;
        using var db = _factory.CreateDbContext();
        return DocumentStorage.FirmRoot(
            CompanyRegistry.DatabaseOf(db.Database.GetDbConnection().ConnectionString));
    }

    /// <summary>
    /// Joins a file name to a root and refuses any result that leaves that root. For example, with
    /// root C:\inbox\source, the child "..\queue.json" resolves to C:\inbox\queue.json, which lacks
    /// the C:\inbox\source\ prefix and throws.
    /// </summary>
    private static string SafeChild(string root, string child)
    {
        // The trailing separator makes the prefix check exact, so a sibling folder such as
        // C:\inbox\source2 cannot pass as being inside C:\inbox\source.
        var full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) +
                   Path.DirectorySeparatorChar;
        var combined = Path.GetFullPath(Path.Combine(full, child));
        if (!combined.StartsWith(full, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Purchase-bill inbox path escapes the firm document area.");
        return combined;
    }
}
