/*
 * Stores per-company message settings as JSON on the company row. It keeps one consent record per
 * normalized phone number and places validated messages into an outbox table that can be listed,
 * searched, retried and cancelled. Consent and queueing both pass the phone through
 * NormalizePhone, so consent rows and outbox rows share the same digits-only key. Queue requires
 * an opted-in consent for that key and copies any attachment into a per-company folder named by
 * the request id; opting out, cancelling or a failed insert deletes that copy. Each method opens
 * its own short-lived database context, and bridge status changes are stored in a shared field and
 * pushed to subscribers through PublishStatus.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed partial class WhatsAppMessagingService
{
    private const int MaxMessageLength = 4096;
    private const int MaxAttempts = 5;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; GetSettings relies
    /// on the camelCase "attachmentMode" key when it inspects stored JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Matches a brace-wrapped run of ASCII letters only, so "{DocumentNumber}" is a token but
    /// "{Due Date}" or "{Total2}" stays plain text and passes validation.
    /// </summary>
    private static readonly Regex TokenPattern = new(@"\{([A-Za-z]+)\}", RegexOptions.Compiled);
    /// <summary>
    /// Case-insensitive, and it must list the same names as the replacement dictionary in
    /// RenderTemplate, because rendering indexes that dictionary with every token that passed this
    /// set.
    /// </summary>
    private static readonly HashSet<string> AllowedTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "CompanyName", "CustomerName", "DocumentType", "DocumentNumber", "Date", "Total", "Paid", "Balance"
    };

    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly AuditService _audit;
    private readonly IWhatsAppBridgeClient _bridge;
    /// <summary>
    /// Null until the first connect, status check or logout publishes a value; it is written and
    /// read through Volatile so other threads see the latest reference.
    /// </summary>
    private WhatsAppBridgeStatus? _lastKnownConnectionStatus;

    public WhatsAppMessagingService(IDbContextFactory<BillingDbContext> factory, AuditService audit, IWhatsAppBridgeClient bridge)
    {
        _factory = factory;
        _audit = audit;
        _bridge = bridge;
    }

    /// <summary>The status most recently observed by a connect, refresh, or logout.</summary>
    public WhatsAppBridgeStatus? LastKnownConnectionStatus => Volatile.Read(ref _lastKnownConnectionStatus);
    /// <summary>
    /// Raised from PublishStatus only after the stored status has been updated.
    /// </summary>
    public event Action<WhatsAppBridgeStatus>? ConnectionStatusChanged;

    public WhatsAppMessageSettings GetSettings()
    {
        using var db = _factory.CreateDbContext();
        // Settings live as JSON on the first company row; no row or an empty column yields
        // defaults.
        var json = db.Companies.AsNoTracking().Select(x => x.WhatsAppSettingsJson).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(json)) return new WhatsAppMessageSettings();
        try
        {
            var settings = JsonSerializer.Deserialize<WhatsAppMessageSettings>(json, JsonOptions) ?? new WhatsAppMessageSettings();
            // A stored AskEachTime is read back as AutoAttachConfiguredPdf, so callers never receive that mode
            // from here.
            if (settings.SendMode == WhatsAppSendMode.AskEachTime) settings.SendMode = WhatsAppSendMode.AutoAttachConfiguredPdf;
            var defaults = WhatsAppMessageSettings.DefaultTemplates();
            // If the saved list repeats a document type, the first entry wins.
            var savedByType = settings.Templates
                .GroupBy(x => x.DocumentType)
                .ToDictionary(x => x.Key, x => x.First());
            // A settings file saved before per-type attachments existed has one global value.
            // Use that value only when the file has no per-type values at all.
            var hadPerTypeAttachments = json.Contains("\"attachmentMode\"", StringComparison.OrdinalIgnoreCase);
            // The result always follows the default list: one entry per default type, in default
            // order. Saved entries replace their defaults, and saved types absent from the
            // defaults are dropped. Example: JSON with a saved Invoice template but no
            // attachmentMode key anywhere keeps that template's body and flags but takes the
            // default attachment mode.
            settings.Templates = defaults
                .Select(fallback => savedByType.TryGetValue(fallback.DocumentType, out var saved)
                    ? saved with { AttachmentMode = hadPerTypeAttachments ? saved.AttachmentMode : fallback.AttachmentMode }
                    : fallback)
                .ToList();
            return settings;
        }
        catch { return new WhatsAppMessageSettings(); }
    }

    public bool IsAutomaticSendEnabled(WhatsAppDocumentType documentType)
    {
        // Reads and parses the settings from the database on every call.
        var settings = GetSettings();
        return settings.SendMode == WhatsAppSendMode.AutoAttachConfiguredPdf
               && settings.Templates.Any(x => x.DocumentType == documentType && x.Enabled);
    }

    public bool ShouldPromptAfterSave(WhatsAppDocumentType documentType) => false;

    public Result SaveSettings(WhatsAppMessageSettings settings)
    {
        // Checked before any template body, so a duplicate type is reported even when bodies are
        // also invalid.
        if (settings.Templates.GroupBy(x => x.DocumentType).Any(x => x.Count() > 1))
            return Result.Fail("Keep only one template for each message type.");
        foreach (var template in settings.Templates)
        {
            // The first invalid body stops the save, and its error is returned as is.
            var validation = ValidateTemplate(template.Body);
            if (!validation.Success) return validation;
        }

        using var db = _factory.CreateDbContext();
        var company = db.Companies.FirstOrDefault();
        if (company is null) return Result.Fail("Company setup is missing.");
        // Stores the settings exactly as given; the merge with defaults happens only when
        // GetSettings reads them back.
        company.WhatsAppSettingsJson = JsonSerializer.Serialize(settings, JsonOptions);
        company.ModifiedAt = DateTime.Now;
        db.SaveChanges();
        // The audit entry records only the send mode, not template text.
        _audit.Log("Update", "WhatsAppSettings", null, $"Mode: {settings.SendMode}");
        return Result.Ok();
    }

    /// <summary>
    /// Creates or updates the consent for a phone and returns its normalized digits; the source
    /// must be 1 to 50 characters after trimming.
    /// </summary>
    public Result<string> RecordConsent(string phone, bool optedIn, int? partyId = null, string source = "Customer confirmation")
    {
        // The normalized digits are the consent key, so "+91 98765 43210" and "09876543210" update
        // the same record.
        var normalized = NormalizePhone(phone);
        // Same result type, so the normalization failure is returned unchanged.
        if (!normalized.Success) return normalized;
        var cleanSource = (source ?? string.Empty).Trim();
        if (cleanSource.Length == 0 || cleanSource.Length > 50)
            return Result<string>.Fail("Enter a short consent source.");

        using var db = _factory.CreateDbContext();
        // PartyId is optional, but a given id must exist.
        if (partyId.HasValue && !db.Parties.Any(x => x.Id == partyId.Value))
            return Result<string>.Fail("Customer was not found.");

        // One consent row per normalized phone: an existing row is updated in place, otherwise a
        // new one is added.
        var consent = db.WhatsAppConsents.SingleOrDefault(x => x.NormalizedPhone == normalized.Value);
        if (consent is null)
        {
            consent = new WhatsAppConsent { NormalizedPhone = normalized.Value, CreatedAt = DateTime.Now };
            db.WhatsAppConsents.Add(consent);
        }
        // The party link is overwritten on every call, so recording consent without a party clears
        // a previous link.
        consent.PartyId = partyId;
        consent.IsOptedIn = optedIn;
        consent.ChangedAt = DateTime.Now;
        consent.Source = cleanSource;
        consent.ModifiedAt = DateTime.Now;

        var removedAttachments = new List<string>();
        // Opting out marks every queued or failed message for that phone as skipped, while sent
        // ones keep their status. Attachment paths are gathered here but deleted only after the
        // save succeeds, so a failed save never leaves rows pointing at missing files.
        if (!optedIn)
        {
            foreach (var message in db.WhatsAppOutboxMessages.Where(x => x.RecipientPhone == normalized.Value
                && (x.Status == WhatsAppOutboxStatus.Queued || x.Status == WhatsAppOutboxStatus.Failed)))
            {
                if (!string.IsNullOrWhiteSpace(message.AttachmentPath)) removedAttachments.Add(message.AttachmentPath);
                message.Status = WhatsAppOutboxStatus.SkippedNoConsent;
                message.LastError = "Recipient opted out.";
                message.AttachmentPath = null;
                message.ModifiedAt = DateTime.Now;
            }
        }

        db.SaveChanges();
        // Delete errors are ignored, which can leave a stray file but never a row that refers to a
        // deleted one.
        foreach (var path in removedAttachments) DeleteQuietly(path);
        _audit.Log(optedIn ? "OptIn" : "OptOut", nameof(WhatsAppConsent), normalized.Value, cleanSource);
        return Result<string>.Ok(normalized.Value);
    }

    /// <summary>
    /// Queues one message, or returns the existing row if this request id was already stored.
    /// </summary>
    public Result<WhatsAppOutboxMessage> Queue(WhatsAppQueueRequest request)
    {
        // Checks run cheapest first, and all of them run before a database context is opened.
        if (!LicenseRuntime.CanWrite) return Result<WhatsAppOutboxMessage>.Fail("Transaction messages cannot be queued while the licence is read-only.");
        // MessageText is taken as the final text; it is not rendered from a template here.
        var settings = GetSettings();
        if (settings.SendMode == WhatsAppSendMode.Off) return Result<WhatsAppOutboxMessage>.Fail("WhatsApp messages are turned off in Settings.");
        // The request id is what makes queueing repeatable without duplicates, so an empty one is
        // refused.
        if (request.ClientRequestId == Guid.Empty) return Result<WhatsAppOutboxMessage>.Fail("A request id is required.");
        if (!Enum.IsDefined(request.DocumentType)) return Result<WhatsAppOutboxMessage>.Fail("Choose a supported transaction type.");
        if (request.DocumentId <= 0 || string.IsNullOrWhiteSpace(request.DocumentNumber))
            return Result<WhatsAppOutboxMessage>.Fail("Choose a saved document before sending.");
        // Uses the trimmed length, matching the trimmed number that is stored.
        if (request.DocumentNumber.Trim().Length > 50) return Result<WhatsAppOutboxMessage>.Fail("Document number is too long.");
        var phone = NormalizePhone(request.RecipientPhone);
        if (!phone.Success) return Result<WhatsAppOutboxMessage>.Fail(phone.Error);

        var text = (request.MessageText ?? string.Empty).Trim();
        // The limit applies after trimming, so a body of only spaces counts as empty.
        if (text.Length == 0 || text.Length > MaxMessageLength)
            return Result<WhatsAppOutboxMessage>.Fail($"Message must be between 1 and {MaxMessageLength} characters.");
        var attachment = ValidateAttachment(request.AttachmentMode, request.AttachmentPath);
        if (!attachment.Success) return Result<WhatsAppOutboxMessage>.Fail(attachment.Error);

        using var db = _factory.CreateDbContext();
        // A repeat of the same request returns the stored row as success, without re-checking
        // consent or copying the file again.
        var existing = db.WhatsAppOutboxMessages.AsNoTracking()
            .SingleOrDefault(x => x.ClientRequestId == request.ClientRequestId);
        if (existing is not null) return Result<WhatsAppOutboxMessage>.Ok(existing);

        // Consent is looked up by the normalized digits; a missing record and an opted-out record
        // are refused alike.
        if (!db.WhatsAppConsents.Any(x => x.NormalizedPhone == phone.Value && x.IsOptedIn))
            return Result<WhatsAppOutboxMessage>.Fail("Customer permission is required before sending a WhatsApp message.\nव्हाट्सऐप संदेश भेजने से पहले ग्राहक की अनुमति लें।");
        if (request.PartyId.HasValue && !db.Parties.Any(x => x.Id == request.PartyId.Value))
            return Result<WhatsAppOutboxMessage>.Fail("Customer was not found.");

        // The outbox keeps its own copy, named by the request id, so later changes to the source
        // file do not affect the queued message.
        var copied = CopyAttachmentForOutbox(db, request.AttachmentMode, request.AttachmentPath, request.ClientRequestId);
        if (!copied.Success) return Result<WhatsAppOutboxMessage>.Fail(copied.Error);
        var message = new WhatsAppOutboxMessage
        {
            ClientRequestId = request.ClientRequestId,
            DocumentType = request.DocumentType,
            DocumentId = request.DocumentId,
            DocumentNumber = request.DocumentNumber.Trim(),
            PartyId = request.PartyId,
            RecipientPhone = phone.Value,
            MessageText = text,
            AttachmentMode = request.AttachmentMode,
            AttachmentPath = copied.Value,
            Status = WhatsAppOutboxStatus.Queued,
            NextAttemptAt = DateTime.UtcNow,
            CreatedAt = DateTime.Now
        };
        // If the insert fails, the copy is deleted so no file stays behind for a row that was
        // never written.
        try
        {
            db.WhatsAppOutboxMessages.Add(message);
            db.SaveChanges();
        }
        catch (DbUpdateException)
        {
            DeleteQuietly(copied.Value);
            // A fresh context is used because the failed one still holds the unsaved entity. If
            // another call with the same request id stored its row first, that row is returned as
            // success; otherwise queueing fails.
            using var retryDb = _factory.CreateDbContext();
            var retried = retryDb.WhatsAppOutboxMessages.AsNoTracking()
                .SingleOrDefault(x => x.ClientRequestId == request.ClientRequestId);
            return retried is null ? Result<WhatsAppOutboxMessage>.Fail("Could not add the WhatsApp message to the outbox.") : Result<WhatsAppOutboxMessage>.Ok(retried);
        }
        catch (Exception ex)
        {
            DeleteQuietly(copied.Value);
            return Result<WhatsAppOutboxMessage>.Fail("Could not add the WhatsApp message to the outbox: " + ex.Message);
        }
        // Reached only after a successful insert, so repeats and failures are not audited.
        _audit.Log("Queue", "WhatsAppMessage", request.DocumentNumber, phone.Value);
        return Result<WhatsAppOutboxMessage>.Ok(message);
    }

    /// <summary>
    /// Returns zero without dispatching when the licence is read-only.
    /// </summary>
    public async Task<int> DispatchDueAsync(int take = 10, CancellationToken cancellationToken = default)
        => LicenseRuntime.CanWrite ? await DispatchDueCoreAsync(take, null, cancellationToken).ConfigureAwait(false) : 0;

    public async Task<int> DispatchRecentDueAsync(TimeSpan maximumAge, int take = 10, CancellationToken cancellationToken = default)
    {
        if (!LicenseRuntime.CanWrite) return 0;
        // A zero or negative age falls back to 24 hours, and the cutoff is in local time; for
        // example, an age of 2 hours at 15:00 gives a cutoff of 13:00.
        var safeAge = maximumAge <= TimeSpan.Zero ? TimeSpan.FromHours(24) : maximumAge;
        return await DispatchDueCoreAsync(take, DateTime.Now.Subtract(safeAge), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Requeue a failed message so the next dispatch pass picks it up.
    /// </summary>
    public Result Retry(int messageId)
    {
        using var db = _factory.CreateDbContext();
        var message = db.WhatsAppOutboxMessages.SingleOrDefault(x => x.Id == messageId);
        if (message is null) return Result.Fail("Message was not found.");
        // Only Failed messages qualify; queued, sent and skipped ones are refused.
        if (message.Status != WhatsAppOutboxStatus.Failed)
            return Result.Fail("Only a failed message can be retried.");
        // Setting NextAttemptAt to now in UTC makes the message due on the next dispatch pass, and
        // clearing the error keeps a stale reason out of the outbox.
        message.Status = WhatsAppOutboxStatus.Queued;
        message.NextAttemptAt = DateTime.UtcNow;
        message.LastError = null;
        message.ModifiedAt = DateTime.Now;
        db.SaveChanges();
        return Result.Ok();
    }

    /// <summary>Stop a message that has not reached WhatsApp, and remove its attachment copy.</summary>
    public Result Cancel(int messageId)
    {
        using var db = _factory.CreateDbContext();
        var message = db.WhatsAppOutboxMessages.SingleOrDefault(x => x.Id == messageId);
        if (message is null) return Result.Fail("Message was not found.");
        // Sent and skipped messages are final; every other status can be cancelled.
        if (message.Status is WhatsAppOutboxStatus.Sent or WhatsAppOutboxStatus.SkippedNoConsent)
            return Result.Fail("This message can no longer be cancelled.");
        var attachment = message.AttachmentPath;
        message.Status = WhatsAppOutboxStatus.SkippedNoConsent;
        message.NextAttemptAt = null;
        message.AttachmentPath = null;
        message.ModifiedAt = DateTime.Now;
        // The row is saved before the file is deleted, so a failed save keeps both the row and its
        // attachment.
        db.SaveChanges();
        DeleteQuietly(attachment);
        return Result.Ok();
    }

    /// <summary>
    /// take is clamped to 1..1000, and the highest ids come first.
    /// </summary>
    public List<WhatsAppOutboxMessage> Outbox(int take = 200)
    {
        using var db = _factory.CreateDbContext();
        return db.WhatsAppOutboxMessages.AsNoTracking()
            .OrderByDescending(x => x.Id)
            .Take(Math.Clamp(take, 1, 1000))
            .ToList();
    }

    public List<WhatsAppOutboxMessage> SearchOutbox(WhatsAppOutboxFilter filter, int take = 500)
    {
        using var db = _factory.CreateDbContext();
        // Party is loaded so callers can show the customer name. Results are newest first by
        // creation time, with ties broken by id, and take is clamped to 1..2000.
        return ApplyOutboxFilter(db.WhatsAppOutboxMessages.AsNoTracking().Include(x => x.Party), filter)
            .OrderByDescending(x => x.CreatedAt).ThenByDescending(x => x.Id).Take(Math.Clamp(take, 1, 2000)).ToList();
    }
    public bool AnyOutbox()
    {
        using var db = _factory.CreateDbContext();
        return db.WhatsAppOutboxMessages.Any();
    }
    /// <summary>
    /// Uses the same filter as SearchOutbox, so the count matches that search without its cap.
    /// </summary>
    public int CountOutbox(WhatsAppOutboxFilter filter)
    {
        using var db = _factory.CreateDbContext();
        return ApplyOutboxFilter(db.WhatsAppOutboxMessages.AsNoTracking(), filter).Count();
    }
    private static IQueryable<WhatsAppOutboxMessage> ApplyOutboxFilter(IQueryable<WhatsAppOutboxMessage> query, WhatsAppOutboxFilter filter)
    {
        // Covers whole days with both ends included: From on day 3 at 14:00 and To on day 5 select
        // CreatedAt from day 3 at midnight up to, but not including, day 6 at midnight.
        var from = filter.From.Date; var toExclusive = filter.To.Date.AddDays(1);
        query = query.Where(x => x.CreatedAt >= from && x.CreatedAt < toExclusive);
        if (filter.Status.HasValue) query = query.Where(x => x.Status == filter.Status.Value);
        // Case-insensitive substring match on document number, phone or customer name, done by
        // lowering both sides; messages without a party can match only on number or phone.
        var text = filter.Text?.Trim(); if (!string.IsNullOrWhiteSpace(text)) query = query.Where(x => x.DocumentNumber.ToLower().Contains(text.ToLower()) || x.RecipientPhone.ToLower().Contains(text.ToLower()) || x.Party != null && x.Party.Name.ToLower().Contains(text.ToLower()));
        return query;
    }

    public async Task<WhatsAppBridgeStatus> ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Whatever the bridge returns is published before returning; an exception from the bridge
        // skips publishing.
        var status = await _bridge.ConnectAsync(cancellationToken);
        PublishStatus(status);
        return status;
    }

    /// <summary>
    /// Refreshes the shared status the same way a connect does.
    /// </summary>
    public async Task<WhatsAppBridgeStatus> ConnectionStatusAsync(CancellationToken cancellationToken = default)
    {
        var status = await _bridge.GetStatusAsync(cancellationToken);
        PublishStatus(status);
        return status;
    }

    /// <summary>Disconnect the linked device.</summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        // Logs out first, and only if that completes is the logout audited and a Disconnected status
        // with no details published, without asking the bridge again.
        await _bridge.LogoutAsync(cancellationToken);
        _audit.Log("Logout", "WhatsAppSession", null, null);
        PublishStatus(new WhatsAppBridgeStatus(WhatsAppConnectionState.Disconnected, null, null, null));
    }

    private void PublishStatus(WhatsAppBridgeStatus status)
    {
        // Stored before handlers run, so a handler reading LastKnownConnectionStatus sees the new
        // value.
        Volatile.Write(ref _lastKnownConnectionStatus, status);
        // The delegate is copied so subscribers added or removed meanwhile do not affect this
        // pass.
        var handlers = ConnectionStatusChanged;
        if (handlers is null) return;
        foreach (var handler in handlers.GetInvocationList().Cast<Action<WhatsAppBridgeStatus>>())
        {
            // Each handler runs on its own and its exception is swallowed, so one failing
            // subscriber neither stops the others nor fails the connect, refresh or logout.
            try { handler(status); } catch { }
        }
    }

    /// <summary>
    /// Returns digits only, with no plus. "98765 43210" becomes "919876543210", and
    /// "+91-98765-43210" gives the same. "0044 20 7946 0000" counts as plus-prefixed, drops the 00
    /// and gives "442079460000". "5123456789" fails because a 10-digit number must start with 6 to
    /// 9. Any other form needs a leading + or 00 and 8 to 15 digits.
    /// </summary>
    public static Result<string> NormalizePhone(string? input)
    {
        var text = (input ?? string.Empty).Trim();
        // A leading 00 counts the same as +, allowing international numbers.
        var hadPlus = text.StartsWith('+') || text.StartsWith("00", StringComparison.Ordinal);
        var digits = new string(text.Where(char.IsDigit).ToArray());
        if (digits.StartsWith("00", StringComparison.Ordinal)) digits = digits[2..];
        // An 11-digit number with a leading 0 becomes a 10-digit one, e.g. "09876543210" becomes
        // "9876543210".
        if (digits.Length == 11 && digits[0] == '0') digits = digits[1..];
        // Any 10-digit result is treated as an Indian mobile number, even if the input began with
        // +.
        if (digits.Length == 10)
        {
            if (digits[0] is < '6' or > '9') return Result<string>.Fail("Enter a valid 10-digit Indian mobile number.");
            digits = "91" + digits;
        }
        else if (digits.Length == 12 && digits.StartsWith("91", StringComparison.Ordinal))
        {
            // A 12-digit number starting with 91 is accepted without a plus, but its third digit
            // must be 6 to 9.
            if (digits[2] is < '6' or > '9') return Result<string>.Fail("Enter a valid Indian mobile number.");
        }
        else if (!hadPlus || digits.Length is < 8 or > 15)
            return Result<string>.Fail("Enter a 10-digit Indian mobile number, or an international number beginning with +.");
        return Result<string>.Ok(digits);
    }

    public static Result ValidateTemplate(string? template)
    {
        // Length is measured after trimming, and blank or null templates fail.
        var body = (template ?? string.Empty).Trim();
        if (body.Length == 0 || body.Length > MaxMessageLength)
            return Result.Fail($"Template must be between 1 and {MaxMessageLength} characters.");
        // Only the first unknown token is reported; token names are case-insensitive, so "{total}"
        // passes.
        var unknown = TokenPattern.Matches(body).Select(x => x.Groups[1].Value).FirstOrDefault(x => !AllowedTokens.Contains(x));
        return unknown is null ? Result.Ok() : Result.Fail("Unknown message field: {" + unknown + "}.");
    }

    public static Result<string> RenderTemplate(string? template, WhatsAppTemplateValues values)
    {
        // Validation guarantees that every matched token is a dictionary key, so the indexer below
        // cannot throw.
        var validation = ValidateTemplate(template);
        if (!validation.Success) return Result<string>.Fail(validation.Error);
        var replacements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["CompanyName"] = values.CompanyName,
            ["CustomerName"] = values.CustomerName,
            ["DocumentType"] = values.DocumentType,
            ["DocumentNumber"] = values.DocumentNumber,
            ["Date"] = values.Date.ToString("dd-MM-yyyy"),
            ["Total"] = $"₹{values.Total:N2}",
            ["Paid"] = $"₹{values.Paid:N2}",
            ["Balance"] = $"₹{values.Balance:N2}"
        };
        // Replaces tokens in the untrimmed template, so leading or trailing whitespace survives.
        // Amounts use the current culture with two decimals, e.g. 1234.5 as "₹1,234.50" under an
        // English culture, and dates use day-month-year with hyphens.
        return Result<string>.Ok(TokenPattern.Replace(template!, match => replacements[match.Groups[1].Value]));
    }

    private static Result ValidateAttachment(WhatsAppAttachmentMode mode, string? path)
    {
        // With no attachment, any path must be blank.
        if (mode == WhatsAppAttachmentMode.None)
        {
            return string.IsNullOrWhiteSpace(path)
                ? Result.Ok()
                : Result.Fail("Remove the attachment path when attachment mode is None.");
        }
        // Every other mode needs an existing file no larger than 20 MB (20,971,520 bytes).
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return Result.Fail("The invoice attachment was not found.");
        var info = new FileInfo(path);
        if (info.Length > 20L * 1024 * 1024) return Result.Fail("The invoice attachment must be 20 MB or smaller.");
        // The extension is compared in lower case, so ".PDF" is accepted.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (mode == WhatsAppAttachmentMode.Pdf && ext != ".pdf") return Result.Fail("Choose a PDF invoice attachment.");
        // A PDF must also start with the "%PDF-" header bytes; images are checked by extension
        // only.
        if (mode == WhatsAppAttachmentMode.Pdf && !HasPdfSignature(path)) return Result.Fail("The selected attachment is not a valid PDF bill.");
        if (mode == WhatsAppAttachmentMode.Image && ext is not (".png" or ".jpg" or ".jpeg"))
            return Result.Fail("Choose a PNG or JPG invoice image.");
        return Result.Ok();
    }
    private static bool HasPdfSignature(string path)
    {
        // A file shorter than five bytes, or one that cannot be opened, counts as not a PDF.
        try { Span<byte> header = stackalloc byte[5]; using var stream = File.OpenRead(path); return stream.Read(header) == 5 && header.SequenceEqual("%PDF-"u8.ToArray()); }
        catch { return false; }
    }
    private static string? FriendlyAttachmentFileName(WhatsAppAttachmentMode mode, string documentNumber, string attachmentPath)
    {
        if (mode == WhatsAppAttachmentMode.None) return null;
        // Characters not allowed in file names become underscores, e.g. "INV/007" gives
        // "Invoice_INV_007.pdf"; a blank number falls back to "Bill".
        var safeNumber = new string(documentNumber.Trim().Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
        if (string.IsNullOrWhiteSpace(safeNumber)) safeNumber = "Bill";
        var extension = ".pdf";
        // PDF mode always uses .pdf, while image mode keeps a png, jpg or jpeg extension and uses
        // .jpg for anything else.
        if (mode == WhatsAppAttachmentMode.Image)
        {
            extension = Path.GetExtension(attachmentPath ?? string.Empty).ToLowerInvariant();
            if (extension is not (".png" or ".jpg" or ".jpeg")) extension = ".jpg";
        }
        return "Invoice_" + safeNumber + extension;
    }

    private static Result<string?> CopyAttachmentForOutbox(BillingDbContext db, WhatsAppAttachmentMode mode, string? sourcePath, Guid requestId)
    {
        // With no attachment, nothing is copied and a null path is stored.
        if (mode == WhatsAppAttachmentMode.None) return Result<string?>.Ok(null);
        try
        {
            // The folder key is the letters and digits of the database name from the connection
            // string, so each company's copies go to a separate folder; "Firm" is used if nothing
            // remains.
            var companyKey = new string(CompanyRegistry.DatabaseOf(db.Database.GetDbConnection().ConnectionString)
                .Where(char.IsLetterOrDigit).ToArray());
            if (companyKey.Length == 0) companyKey = "Firm";
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalrovioBilling", "WhatsAppOutbox", companyKey);
            Directory.CreateDirectory(directory);
            // The copy is named by the request id as 32 hex digits plus the lowercased source
            // extension. With overwrite off, a second copy for the same id fails with an
            // IOException instead of replacing the first.
            var target = Path.Combine(directory, requestId.ToString("N") + Path.GetExtension(sourcePath!).ToLowerInvariant());
            File.Copy(sourcePath!, target, overwrite: false);
            return Result<string?>.Ok(target);
        }
        catch (IOException ex)
        {
            // Only IO and access errors become failed results; other exceptions reach the caller.
            return Result<string?>.Fail("Could not prepare the invoice attachment: " + ex.Message);
        }
        catch (UnauthorizedAccessException)
        {
            return Result<string?>.Fail("Windows did not allow the invoice attachment to be prepared.");
        }
    }

    private static void DeleteQuietly(string? path)
    {
        // Blank paths are ignored, and any delete error is swallowed.
        try { if (!string.IsNullOrWhiteSpace(path)) File.Delete(path!); } catch { }
    }

    /// <summary>
    /// Starts at one minute and doubles with each attempt, capped at 60: attempt 1 gives 1 minute,
    /// attempt 3 gives 4, and attempt 7 would give 64 but is capped at 60. Attempt 0 or less counts
    /// as attempt 1.
    /// </summary>
    private static TimeSpan BackoffFor(int attempt)
        => TimeSpan.FromMinutes(Math.Min(60, Math.Pow(2, Math.Max(0, attempt - 1))));

    /// <summary>
    /// Cuts the value to its first max characters; shorter values are returned unchanged.
    /// </summary>
    private static string Limit(string value, int max) => value.Length <= max ? value : value[..max];
}
