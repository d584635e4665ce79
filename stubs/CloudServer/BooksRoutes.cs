/*
 * Stands in for the cloud server's routes about a firm's books: the firm's details and its GST
 * registration change, the year-end status and close, the sync upload (commands are checked
 * against their hash; the replicated ones are kept in the firm's change feed) and the change feed
 * each device pulls by cursor, the snapshot of the firm's books a new PC starts from, attachment
 * upload and download through short-lived storage addresses, and the Ask interpreter, which this
 * stand-in refuses: it cannot read questions.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Contracts.Json;
using static CloudServer.CloudStandIn;

namespace CloudServer;

internal static partial class BooksRoutes
{
    private const string FirmProfileCommand = "firm-profile.set.v1";

    [GeneratedRegex("^[A-Za-z][A-Za-z0-9_.-]{0,79}$")]
    private static partial Regex SafeType();

    [GeneratedRegex(@"\.v[0-9]+$")]
    private static partial Regex Replicated();

    public static void Map(WebApplication app)
    {
        app.MapGet(MobileApiWire.FirmPath, Firm);
        app.MapPost(MobileApiWire.Prefix + "/firm/gst", ChangeGst);
        app.MapGet(YearEndWire.StatusPath, YearEndStatus);
        app.MapPost(YearEndWire.ClosePath, CloseYear);
        app.MapPost(SyncUploadWire.UploadPath, Upload);
        app.MapGet(SyncChangesWire.ChangesPath, Changes);
        app.MapGet("/sync/snapshot", Snapshot);
        app.MapPost(AttachmentWire.UploadsPath, AnnounceAttachment);
        app.MapPut("/attachments/storage/{attachmentId:guid}", StoreAttachment);
        app.MapPost(AttachmentWire.CompletePathTemplate, CompleteAttachment);
        app.MapGet(AttachmentWire.DownloadPathTemplate, AttachmentAddress);
        app.MapGet("/attachments/storage/{attachmentId:guid}", FetchAttachment);
        app.MapPost(MobileApiWire.Prefix + "/ask/interpret", () =>
            Error(422, "ask_unsupported", "This server does not interpret questions."));
    }

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow.AddHours(5.5));

    private static MobileEnvelope<T> Envelope<T>(T data) => new(data, DateTimeOffset.UtcNow, Today, "v1");

    // ----- the firm -----

    private static IResult Firm(HttpContext context, CloudBook book)
    {
        lock (book.Gate)
        {
            if (Session(context, book) is null || NamedDevice(context, book) is null) return SignInFirst();
            var p = book.Profile;
            var scheme = book.Scheme;
            return Json(Envelope(new MobileFirmResponse(
                book.FirmId, AccountRoutes.FirmName(book), p?.Gstin, p?.StateCode ?? book.Options.StateCode, p?.Address, p?.Phone,
                book.YearLabel, book.YearStart, book.YearEnd, "Asia/Kolkata",
                scheme switch { 1 => "Composition", 2 => "Unregistered", _ => "Regular" },
                book.YearSyncId, Today, p?.GstHistory?.CompositionCategory ?? 0, p?.InvoiceTemplateJson, p?.InvoiceTerms,
                book.OpeningState, null, p?.City, p?.Pincode, p?.Email, p?.Pan, null, p?.BusinessType ?? 0, scheme,
                p?.DefaultItemCategory, false, null, p?.Revision ?? 0, p?.GstHistory, p is not null, null,
                book.BillAccountChoiceEnabled)));
        }
    }

    /// <summary>
    /// Closes the firm's open GST period the day before the new one and opens the new one, on the
    /// profile revision the desktop last saw; the new revision goes to every device through the
    /// change feed.
    /// </summary>
    private static async Task<IResult> ChangeGst(HttpContext context, CloudBook book)
    {
        var request = await ReadAsync<FirmGstChangeRequest>(context.Request);
        lock (book.Gate)
        {
            if (Signed(context, book) is not { } signed) return SignInFirst();
            if (!signed.Session.MayAdminister) return Error(403, "gst_change_forbidden", "Only the owner can change the GST registration.");
            if (request is null) return Error(400, "invalid_request", "The change could not be read.");
            IResult Refuse(string why) => Json(Envelope(new FirmGstChangeReply(false, null, why)));

            if (book.Profile is not { } profile)
                return Refuse("This firm's details have not reached the cloud yet. Sync, then try again.");
            if (request.ExpectedProfileRevision != profile.Revision)
                return Refuse("The firm's details changed on another device. Sync, then try again.");
            if (request.Scheme is < 0 or > 2 || (request.Scheme == 1) != (request.CompositionCategory != 0))
                return Refuse("Choose a GST scheme, and a composition category only for the composition scheme.");
            var gstin = request.Scheme == 2 ? null : request.Gstin?.Trim().ToUpperInvariant();
            if (request.Scheme != 2 && gstin is not { Length: 15 })
                return Refuse("A registered firm needs its 15-character GSTIN.");

            var history = profile.GstHistory;
            var periods = history?.Periods.ToList() ?? [];
            if (periods.Count == 0)
            {
                periods.Add(new FirmGstPeriodV1(history?.EffectiveFrom ?? book.YearStart, null,
                    history?.Scheme ?? 0, history?.CompositionCategory ?? 0, null, null, profile.Gstin));
            }
            var open = periods[^1];
            if (open.Through is not null || request.EffectiveFrom <= open.From)
                return Refuse("The change must start after the current registration began.");
            periods[^1] = open with { Through = request.EffectiveFrom.AddDays(-1), ThroughAt = null };
            var startsAt = request.EffectiveFrom.ToDateTime(TimeOnly.MinValue);
            periods.Add(new FirmGstPeriodV1(request.EffectiveFrom, null, request.Scheme, request.CompositionCategory, startsAt, null, gstin));

            var changed = profile with
            {
                ExpectedRevision = profile.Revision,
                Revision = profile.Revision + 1,
                Gstin = gstin,
                GstHistory = new FirmGstHistoryV1(request.Scheme, request.CompositionCategory, request.EffectiveFrom, periods, startsAt),
            };
            book.Profile = changed;
            Append(book, Guid.NewGuid(), signed.Device.Id, FirmProfileCommand, "FirmProfile", book.FirmId.ToString("D"),
                JsonSerializer.Serialize(changed, SyncJson.Options));
            return Json(Envelope(new FirmGstChangeReply(true, changed, null)));
        }
    }

    // ----- year end -----

    /// <summary>The year ends at midnight India time after its last day.</summary>
    private static DateTimeOffset YearEndsAtUtc(CloudBook book) =>
        new(book.YearEnd.AddDays(1).ToDateTime(TimeOnly.MinValue), TimeSpan.FromHours(5.5));

    /// <summary>
    /// What stands between the firm and its close, or null. The stand-in keeps no ledger of its
    /// own and its account has no paid plan, so an ended year is never closable here.
    /// </summary>
    private static (string Code, string Reason) Blocker(CloudBook book) =>
        DateTimeOffset.UtcNow < YearEndsAtUtc(book)
            ? ("year_end_not_ended", "The financial year has not ended yet.")
            : ("subscription_read_only", "The firm's plan is read-only, so the year cannot be closed.");

    private static IResult YearEndStatus(HttpContext context, CloudBook book)
    {
        lock (book.Gate)
        {
            if (Signed(context, book) is null) return SignInFirst();
            var endedAt = YearEndsAtUtc(book);
            return Json(new YearEndStatusResponse(
                book.YearSyncId, book.YearLabel, book.YearStart, book.YearEnd, false, null, false, 0,
                book.Devices.Values.Where(d => d.RevokedAtUtc is null)
                    .Select(d => new YearEndDeviceStatus(d.DisplayName, d.Kind, d.LastSeenAtUtc, d.LastSeenAtUtc >= endedAt))
                    .ToList(),
                false, Blocker(book).Reason));
        }
    }

    private static async Task<IResult> CloseYear(HttpContext context, CloudBook book)
    {
        var request = await ReadAsync<YearEndCloseRequest>(context.Request);
        lock (book.Gate)
        {
            if (Signed(context, book) is not { } signed) return SignInFirst();
            if (!signed.Session.MayAdminister) return Error(403, "year_end_forbidden", "Only the owner can close the year.");
            if (request is null || !request.Confirmed || request.FinancialYearSyncId != book.YearSyncId)
                return Error(409, "year_end_changed", "That is not the firm's open year.");
            var (code, reason) = Blocker(book);
            return Error(409, code, reason);
        }
    }

    // ----- sync -----

    /// <summary>
    /// Takes each command of the upload in order. A command is kept only when it comes from the
    /// signed device, its types and aggregate id are well formed and its payload hashes, once
    /// written compactly, to the hash it carries. A repeated operation is a duplicate when it is
    /// the same command and a conflict when it is not.
    /// </summary>
    private static async Task<IResult> Upload(HttpContext context, CloudBook book)
    {
        JsonDocument body;
        try
        {
            body = await JsonDocument.ParseAsync(context.Request.Body);
        }
        catch (JsonException)
        {
            return Error(400, "invalid_request", "The upload could not be read.");
        }
        using var _ = body;
        lock (book.Gate)
        {
            if (Signed(context, book) is not { } signed) return SignInFirst();
            if (!body.RootElement.TryGetProperty(SyncUploadWire.CommandsProperty, out var commands)
                || commands.ValueKind != JsonValueKind.Array)
                return Error(400, "invalid_request", "The upload holds no commands.");

            var now = DateTimeOffset.UtcNow;
            var acknowledgements = new List<SyncCommandAcknowledgementResponse>();
            foreach (var command in commands.EnumerateArray())
            {
                var (operation, status, code) = Take(book, signed.Device, command);
                acknowledgements.Add(new SyncCommandAcknowledgementResponse(operation, status, now, null, code));
            }
            return Json(new SyncUploadResponse(acknowledgements));
        }
    }

    private static (Guid Operation, string Status, string? Code) Take(CloudBook book, CloudDevice device, JsonElement command)
    {
        string? Text(string name) => command.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
        var operation = Guid.TryParse(Text(SyncUploadWire.OperationId), out var op) ? op : Guid.Empty;
        var type = Text(SyncUploadWire.CommandType) ?? "";
        var aggregateType = Text(SyncUploadWire.AggregateType) ?? "";
        var aggregateId = Text(SyncUploadWire.AggregateId)?.Trim() ?? "";
        if (operation == Guid.Empty || !command.TryGetProperty(SyncUploadWire.Payload, out var payload))
            return (operation, SyncAcknowledgementStatuses.Rejected, "sync.command-invalid");
        if (!Guid.TryParse(Text(SyncUploadWire.DeviceId), out var origin) || origin != device.Id)
            return (operation, SyncAcknowledgementStatuses.Rejected, "sync.device-mismatch");
        if (!SafeType().IsMatch(type) || !SafeType().IsMatch(aggregateType) || aggregateId.Length is < 1 or > 100)
            return (operation, SyncAcknowledgementStatuses.Rejected, "sync.command-invalid");

        var normalized = JsonSerializer.Serialize(payload);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
        if (!string.Equals(hash, Text(SyncUploadWire.PayloadSha256), StringComparison.OrdinalIgnoreCase))
            return (operation, SyncAcknowledgementStatuses.Rejected, "sync.payload-hash-mismatch");
        if (book.Received.TryGetValue(operation, out var earlier))
        {
            return earlier == (type, hash)
                ? (operation, SyncAcknowledgementStatuses.Duplicate, null)
                : (operation, SyncAcknowledgementStatuses.Conflict, "sync.operation-conflict");
        }

        if (type == FirmProfileCommand)
        {
            var profile = JsonSerializer.Deserialize<FirmProfileV1>(normalized, SyncJson.Options);
            if (profile is null || profile.FirmId != book.FirmId)
                return (operation, SyncAcknowledgementStatuses.Rejected, "sync.firm-mismatch");
            if (book.Profile is { } held && profile.Revision <= held.Revision)
                return (operation, SyncAcknowledgementStatuses.Conflict, "sync.profile-revision");
            book.Profile = profile;
        }
        book.Received[operation] = (type, hash);
        // Only the replicated commands, whose names end in a version (".v1"), go to the devices;
        // the first copy of the masters and the opening checkpoint a PC uploads when it goes live
        // are taken by the cloud and not replayed.
        if (Replicated().IsMatch(type))
            Append(book, operation, device.Id, type, aggregateType, aggregateId, normalized);
        return (operation, SyncAcknowledgementStatuses.Accepted, null);
    }

    /// <summary>Adds a change to the feed under the next sequence number.</summary>
    private static void Append(CloudBook book, Guid operation, Guid device, string type, string aggregateType,
        string aggregateId, string normalizedPayload)
    {
        using var payload = JsonDocument.Parse(normalizedPayload);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalizedPayload)));
        book.Received[operation] = (type, hash);
        book.Events.Add(new SyncChangeEventResponse(
            book.Events.Count + 1, operation, device, type, aggregateType, aggregateId, DateTimeOffset.UtcNow, hash,
            payload.RootElement.Clone()));
    }

    /// <summary>
    /// The changes after the cursor, in order, up to the asked count (at most 200) and about half
    /// a megabyte. Every device gets the whole feed; each knows its own commands when they come back.
    /// </summary>
    private static IResult Changes(HttpContext context, CloudBook book, long? after, int? limit)
    {
        lock (book.Gate)
        {
            if (Signed(context, book) is null) return SignInFirst();
            var from = after ?? 0;
            if (from < 0) return Error(400, "invalid_cursor", "The cursor is not valid.");
            var most = Math.Clamp(limit ?? SyncChangesWire.MaximumRows, 1, SyncChangesWire.MaximumRows);
            var page = new List<SyncChangeEventResponse>();
            var bytes = 0;
            foreach (var change in book.Events.Skip((int)Math.Min(from, book.Events.Count)))
            {
                var size = change.Payload.GetRawText().Length + 512;
                if (page.Count == most || (page.Count > 0 && bytes + size > SyncChangesWire.MaximumEncodedBytes)) break;
                page.Add(change);
                bytes += size;
            }
            var next = page.Count == 0 ? from : page[^1].Sequence;
            return Json(new SyncChangesResponse(page, next, next < book.Events.Count));
        }
    }

    /// <summary>
    /// The firm's books as one archive, for a new PC to start from; a device reads it with its
    /// own credential, as it pulls the feed that follows.
    /// </summary>
    private static IResult Snapshot(HttpContext context, CloudBook book)
    {
        lock (book.Gate)
        {
            if (Signed(context, book) is null) return SignInFirst();
        }
        return book.Options.SnapshotPath is { } path && File.Exists(path)
            ? Results.File(path, "application/x-ndjson")
            : Error(404, "snapshot_missing", "This server holds no copy of the firm's books.");
    }

    // ----- attachments -----

    private static string StorageAddress(HttpContext context, CloudAttachment attachment) =>
        $"https://{context.Request.Host}/attachments/storage/{attachment.Announced.AttachmentId:D}?token={attachment.StorageToken}";

    private static async Task<IResult> AnnounceAttachment(HttpContext context, CloudBook book)
    {
        var request = await ReadAsync<AttachmentUploadRequest>(context.Request);
        lock (book.Gate)
        {
            if (Signed(context, book) is not { } signed) return SignInFirst();
            if (request is null || request.AttachmentId == Guid.Empty || request.SizeBytes is <= 0 or > AttachmentWire.MaximumBytes
                || !AttachmentWire.ContentTypes.Contains(request.ContentType) || !AttachmentWire.IsSha256Hex(request.Sha256))
                return Error(400, "attachment.not-accepted", "That file cannot be kept.");
            if (book.Attachments.TryGetValue(request.AttachmentId, out var held) && held.Complete
                && string.Equals(held.Announced.Sha256, request.Sha256, StringComparison.OrdinalIgnoreCase))
                return Json(new AttachmentUploadResponse(true, null, new Dictionary<string, string>(), null));
            var attachment = new CloudAttachment(request, NewToken(16), signed.Device.Id);
            book.Attachments[request.AttachmentId] = attachment;
            return Json(new AttachmentUploadResponse(false, StorageAddress(context, attachment),
                new Dictionary<string, string>(), DateTime.UtcNow.AddMinutes(15)));
        }
    }

    private static async Task<IResult> StoreAttachment(HttpContext context, CloudBook book, Guid attachmentId, string? token)
    {
        using var buffer = new MemoryStream();
        await context.Request.Body.CopyToAsync(buffer);
        lock (book.Gate)
        {
            // Only the token is checked here and in FetchAttachment. The 15-minute expiry given
            // with the address is never enforced, so in this stub the address keeps working after
            // it lapses, unlike the cloud's short-lived storage addresses.
            if (!book.Attachments.TryGetValue(attachmentId, out var attachment) || attachment.StorageToken != token)
                return Results.StatusCode(403);
            if (buffer.Length > AttachmentWire.MaximumBytes) return Results.StatusCode(413);
            attachment.Bytes = buffer.ToArray();
            return Results.StatusCode(201);
        }
    }

    /// <summary>The stored bytes must have the size and SHA-256 the upload was announced with.</summary>
    private static IResult CompleteAttachment(HttpContext context, CloudBook book, Guid attachmentId)
    {
        lock (book.Gate)
        {
            if (Signed(context, book) is null) return SignInFirst();
            if (!book.Attachments.TryGetValue(attachmentId, out var attachment) || attachment.Bytes is not { } bytes)
                return Error(409, "attachment.not-uploaded", "The file has not arrived.");
            if (bytes.Length != attachment.Announced.SizeBytes
                || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(attachment.Announced.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                attachment.Bytes = null;
                return Error(409, "attachment.checksum-mismatch", "The file that arrived is not the one announced.");
            }
            attachment.Complete = true;
            return Results.Ok();
        }
    }

    private static IResult AttachmentAddress(HttpContext context, CloudBook book, Guid attachmentId)
    {
        lock (book.Gate)
        {
            if (Signed(context, book) is null) return SignInFirst();
            if (!book.Attachments.TryGetValue(attachmentId, out var attachment) || !attachment.Complete)
                return Error(404, "attachment_not_found", "No such file.");
            var announced = attachment.Announced;
            return Json(new AttachmentDownloadResponse(StorageAddress(context, attachment), DateTime.UtcNow.AddMinutes(15),
                announced.SizeBytes, announced.Sha256, announced.ContentType));
        }
    }

    private static IResult FetchAttachment(CloudBook book, Guid attachmentId, string? token)
    {
        lock (book.Gate)
        {
            return book.Attachments.TryGetValue(attachmentId, out var attachment) && attachment.Complete
                   && attachment.StorageToken == token && attachment.Bytes is { } bytes
                ? Results.Bytes(bytes, attachment.Announced.ContentType)
                : Results.StatusCode(403);
        }
    }
}
