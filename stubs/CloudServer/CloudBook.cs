/*
 * Stands in for the cloud server's storage: everything the stand-in knows, in memory, for the one
 * owner account and firm it was started with. Every route takes Gate before it reads or writes.
 */
using System.Text.Json;
using Meltedex.Billing.Contracts;

namespace CloudServer;

public sealed class CloudSession
{
    public required Guid UserId { get; init; }
    /// <summary>"Owner", or the staff member's role.</summary>
    public required string Role { get; init; }
    public Guid? DeviceId { get; init; }
    public required string RefreshToken { get; init; }
    public required DateTimeOffset AccessExpiresAtUtc { get; init; }
    public required DateTimeOffset RefreshExpiresAtUtc { get; init; }
    public required string Family { get; init; }

    public bool MayAdminister => Role is "Owner" or "Administrator";
}

public sealed class CloudDevice
{
    public required Guid Id { get; init; }
    public required string Code { get; init; }
    public required string DisplayName { get; set; }
    public required string Kind { get; set; }
    public string? Credential { get; set; }
    public string? MachineKey { get; set; }
    public IReadOnlyList<string> Capabilities { get; set; } = [];
    public required DateTimeOffset RegisteredAtUtc { get; init; }
    public DateTimeOffset LastSeenAtUtc { get; set; }
    public DateTimeOffset LeaseExpiresAtUtc { get; set; }
    public DateTimeOffset? RevokedAtUtc { get; set; }
}

public sealed class CloudStaff
{
    public required Guid Id { get; init; }
    public required string Username { get; init; }
    public required string DisplayName { get; init; }
    public required string Role { get; init; }
    public required string Password { get; set; }
    public bool IsActive { get; set; } = true;
    public bool MustChangePassword { get; set; }
    public DateTime? LastLoginAtUtc { get; set; }
}

public sealed record CloudAttachment(
    AttachmentUploadRequest Announced, string StorageToken, Guid DeviceId)
{
    public byte[]? Bytes { get; set; }
    public bool Complete { get; set; }
}

public sealed class CloudBook
{
    public CloudBook(CloudStandInOptions options)
    {
        Options = options;
        if (!string.IsNullOrWhiteSpace(options.CataloguePath))
        {
            Catalogue = JsonSerializer.Deserialize<SubscriptionPlanCatalogResponse>(
                File.ReadAllText(options.CataloguePath), Meltedex.Billing.Contracts.Json.SyncJson.Options)
                ?? throw new InvalidDataException("The plan catalogue file is empty.");
        }
        if (!string.IsNullOrWhiteSpace(options.OffersPath))
        {
            Offers = JsonSerializer.Deserialize<List<DesktopUpdateOffer>>(
                File.ReadAllText(options.OffersPath), Meltedex.Billing.Contracts.Json.SyncJson.Options) ?? [];
        }
        var today = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(5.5));
        YearStart = options.YearStart ?? new DateOnly(today.Month >= 4 ? today.Year : today.Year - 1, 4, 1);
        OwnerPassword = options.OwnerPassword;
    }

    public object Gate { get; } = new();
    public CloudStandInOptions Options { get; }

    public Guid OwnerId { get; } = Guid.NewGuid();
    public string OwnerPassword { get; set; }
    public int FailedLogins { get; set; }
    public DateTimeOffset? LockedUntilUtc { get; set; }

    public Guid FirmId { get; } = Guid.NewGuid();
    public Guid YearSyncId { get; } = Guid.NewGuid();
    public DateOnly YearStart { get; }
    public DateOnly YearEnd => YearStart.AddYears(1).AddDays(-1);
    public string YearLabel => $"{YearStart:yyyy}-{YearStart.AddYears(1):yy}";
    /// <summary>The firm profile as the desktops last pushed it, or as a GST change left it.</summary>
    public FirmProfileV1? Profile { get; set; }
    public bool BillAccountChoiceEnabled { get; set; }

    public SubscriptionPlanCatalogResponse? Catalogue { get; }
    public IReadOnlyList<DesktopUpdateOffer> Offers { get; } = [];

    public Dictionary<string, CloudSession> Sessions { get; } = new(StringComparer.Ordinal);
    public Dictionary<Guid, CloudDevice> Devices { get; } = new();
    public Dictionary<Guid, CloudStaff> Staff { get; } = new();
    /// <summary>Staff login codes: code → staff id and expiry.</summary>
    public Dictionary<string, (Guid StaffId, DateTimeOffset ExpiresAtUtc)> Invites { get; } = new(StringComparer.Ordinal);
    /// <summary>Staff enrolment challenges: challenge → staff, device and expiry.</summary>
    public Dictionary<string, (Guid StaffId, Guid DeviceId, string DisplayName, string Kind, DateTimeOffset ExpiresAtUtc)> Enrollments { get; } = new(StringComparer.Ordinal);
    /// <summary>Password-change proofs handed to staff who must change their password.</summary>
    public Dictionary<string, (Guid StaffId, DateTimeOffset ExpiresAtUtc)> PasswordProofs { get; } = new(StringComparer.Ordinal);
    /// <summary>Reset codes by phone.</summary>
    public Dictionary<string, string> ResetCodes { get; } = new(StringComparer.Ordinal);
    /// <summary>The text messages the stand-in would have sent: phone and text.</summary>
    public List<(string Phone, string Text)> TextMessages { get; } = [];

    /// <summary>Every operation taken, by id: its command type and payload hash.</summary>
    public Dictionary<Guid, (string Type, string Hash)> Received { get; } = new();
    /// <summary>The firm's change feed: every accepted command the devices replay, numbered from 1.</summary>
    public List<SyncChangeEventResponse> Events { get; } = [];
    public Dictionary<Guid, CloudAttachment> Attachments { get; } = new();
    internal ImportRoutes.Migration Migration { get; } = new();

    /// <summary>The firm's GST scheme as its profile carries it (0 regular when no profile has come yet).</summary>
    public int Scheme => Profile?.GstHistory?.Scheme ?? 0;

    public int ActiveDevices => Devices.Values.Count(d => d.RevokedAtUtc is null);

    /// <summary>The offline lease the stand-in hands a device: the catalogue's days, at most 30.</summary>
    public TimeSpan LeaseLength => TimeSpan.FromDays(Math.Clamp(Catalogue?.OfflineLeaseDays ?? 7, 1, 30));

    /// <summary>"AwaitingOpening" until the books hold a document or master (or were given as a snapshot); then "Begun".</summary>
    public string OpeningState => Events.Count == 0 && Options.SnapshotPath is null ? "AwaitingOpening" : "Begun";
}
