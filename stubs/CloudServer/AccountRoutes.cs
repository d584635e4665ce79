/*
 * Stands in for the cloud server's account routes: the health check, owner and staff sign-in,
 * token refresh and sign-out, the password reset by text message, staff management and the staff
 * device enrolment, device registration with its offline lease and numbering series, the device
 * list, the plan catalogue and the desktop update offers. The subscription is never paid: every
 * token says so, as the cloud says of an account that has bought no plan.
 */
using Meltedex.Billing.Contracts;
using static CloudServer.CloudStandIn;

namespace CloudServer;

internal static class AccountRoutes
{
    /// <summary>The voucher types a device is leased a numbering series for.</summary>
    private static readonly string[] LeasedTypes =
    [
        "SalesInvoice", "CreditNote", "DebitNote", "Quotation", "Purchase", "Payment", "Receipt",
        "Journal", "TaxInvoice", "BillOfSupply", "RetailReceipt", "ProformaInvoice",
        "Order", "DeliveryChallan", "PurchaseOrder",
    ];

    public static void Map(WebApplication app)
    {
        app.MapGet("/status", () => Json(new CloudStatusResponse(
            "Meltedex Cloud stand-in", "1", "stand-in", DateTimeOffset.UtcNow,
            new CloudCapabilities(true, true, true, true))));

        app.MapPost(CloudStaffWire.LoginPath, Login);
        app.MapPost("/auth/refresh", Refresh);
        app.MapPost("/auth/logout", Logout);
        app.MapPost("/auth/password-reset", RequestReset);
        app.MapPost("/auth/password-reset/confirm", ConfirmReset);
        app.MapPost(CloudStaffWire.PasswordChangePath, ChangeStaffPassword);
        app.MapPost(CloudStaffWire.EnrollmentPreparePath, PrepareEnrollment);
        app.MapPost(CloudStaffWire.EnrollmentCompletePath, CompleteEnrollment);

        app.MapGet(CloudStaffWire.StaffPath, ListStaff);
        app.MapPost(CloudStaffWire.StaffPath, AddStaff);
        app.MapPost("/staff/{staffId:guid}/password", ResetStaffPassword);
        app.MapPost("/staff/{staffId:guid}/invites", InviteStaff);
        app.MapPost("/staff/{staffId:guid}/deactivate", DeactivateStaff);

        app.MapPost("/devices", RegisterDevice);
        app.MapGet("/devices", ListDevices);
        app.MapPost("/devices/{deviceId:guid}/revoke", RevokeDevice);
        app.MapGet("/desktop/activation-check", ActivationCheck);
        app.MapPost("/firm/bill-account-choice", BillAccountChoice);

        app.MapGet(SubscriptionPlansWire.CatalogPath, (CloudBook book) => book.Catalogue is { } catalogue
            ? Json(catalogue)
            : Error(404, "catalogue_missing", "No plan catalogue was given to this server."));
        app.MapGet("/desktop/updates", Updates);
        app.MapGet("/downloads/{name}", Download);
    }

    // ----- sign-in -----

    private static async Task<IResult> Login(HttpContext context, CloudBook book)
    {
        var request = await ReadAsync<CloudLoginRequest>(context.Request);
        if (request is null) return Error(400, "invalid_request", "The sign-in could not be read.");
        lock (book.Gate)
        {
            var now = DateTimeOffset.UtcNow;
            if (request.FirmId is { } firm && firm != book.FirmId)
                return Error(404, "firm_not_found", "This account has no such firm.");
            if (request.StaffUsername is { } username)
                return StaffLogin(context, book, request, username);

            if (book.LockedUntilUtc > now)
                return Error(429, CloudStaffWire.TooManyAttemptsCode, "Too many wrong passwords. Wait 15 minutes.");
            if (!IsOwner(book, request.Phone ?? request.Email) || request.Password != book.OwnerPassword)
            {
                if (++book.FailedLogins >= 5)
                {
                    book.LockedUntilUtc = now.AddMinutes(15);
                    book.FailedLogins = 0;
                }
                return Error(401, "invalid_credentials", "That login or password was not accepted.");
            }
            book.FailedLogins = 0;
            return Json(new CloudLoginResponse
            {
                OwnerAccountId = book.OwnerId,
                OwnerDisplayName = book.Options.OwnerName,
                Tokens = Issue(book, book.OwnerId, "Owner", request.DeviceId),
                FirmId = book.FirmId,
                DeviceId = request.DeviceId,
                Firms = [new CloudFirmChoice(book.FirmId, FirmName(book), "Owner")],
            });
        }
    }

    /// <summary>A staff sign-in is taken only from a device of the firm that shows its own credential.</summary>
    private static IResult StaffLogin(HttpContext context, CloudBook book, CloudLoginRequest request, string username)
    {
        var staff = book.Staff.Values.FirstOrDefault(s => s.IsActive
            && string.Equals(s.Username, username.Trim(), StringComparison.OrdinalIgnoreCase));
        var credential = context.Request.Headers[CloudStaffWire.DeviceCredentialHeader].ToString();
        var device = request.DeviceId is { } id && book.Devices.TryGetValue(id, out var known) && known.RevokedAtUtc is null
            ? known
            : null;
        if (staff is null || staff.Password != request.Password)
            return Error(401, "invalid_credentials", "That username or password was not accepted.");
        if (device is null || device.Credential != credential)
            return Error(403, "device_not_enrolled", "This device is not enrolled for staff sign-in.");

        staff.LastLoginAtUtc = DateTime.UtcNow;
        if (staff.MustChangePassword)
        {
            var proof = NewToken(16);
            var expires = DateTimeOffset.UtcNow.AddMinutes(10);
            book.PasswordProofs[proof] = (staff.Id, expires);
            return Json(new CloudLoginResponse
            {
                PasswordChangeRequired = true, PasswordChangeProof = proof, PasswordChangeProofExpiresAtUtc = expires,
                FirmId = book.FirmId, DeviceId = device.Id,
                // The desktop takes a change reply only when it names the one firm asked for, as a sign-in does.
                Firms = [new CloudFirmChoice(book.FirmId, FirmName(book), staff.Role)],
            });
        }
        return Json(new CloudLoginResponse
        {
            Tokens = Issue(book, staff.Id, staff.Role, device.Id),
            FirmId = book.FirmId,
            DeviceId = device.Id,
            Firms = [new CloudFirmChoice(book.FirmId, FirmName(book), staff.Role)],
        });
    }

    private static async Task<IResult> Refresh(HttpContext context, CloudBook book)
    {
        var request = await ReadAsync<CloudRefreshRequest>(context.Request);
        lock (book.Gate)
        {
            var found = book.Sessions.FirstOrDefault(s => s.Value.RefreshToken == request?.RefreshToken);
            if (found.Value is not { } session || session.RefreshExpiresAtUtc <= DateTimeOffset.UtcNow)
                return Error(401, "invalid_refresh_token", "Sign in again.");
            book.Sessions.Remove(found.Key);
            if (session.Role != "Owner" && (!book.Staff.TryGetValue(session.UserId, out var staff) || !staff.IsActive))
                return Error(401, "staff_inactive", "This staff login was turned off.");
            return Json(Issue(book, session.UserId, session.Role, session.DeviceId, session.Family));
        }
    }

    private static IResult Logout(HttpContext context, CloudBook book)
    {
        lock (book.Gate)
        {
            if (Session(context, book) is { } session)
            {
                foreach (var key in book.Sessions.Where(s => s.Value.Family == session.Family).Select(s => s.Key).ToList())
                    book.Sessions.Remove(key);
            }
            return Results.Ok();
        }
    }

    /// <summary>
    /// Sends a six-digit code to the owner's mobile, when the phone is the owner's. The answer is
    /// the same either way, so the route does not tell who has an account.
    /// </summary>
    private static async Task<IResult> RequestReset(HttpContext context, CloudBook book)
    {
        var request = await ReadAsync<CloudPasswordResetRequest>(context.Request);
        lock (book.Gate)
        {
            if (CloudIdentityFormat.TryNormalizeIndianMobile(request?.Phone, out var phone) && IsOwner(book, phone))
            {
                var code = System.Security.Cryptography.RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString();
                book.ResetCodes[phone] = code;
                book.TextMessages.Add((phone, $"Your Meltedex password reset code is {code}."));
                // This stub does not text the phone: the code is only added to the book's message
                // list and printed to the console, whereas the cloud sends it to the owner's
                // mobile by text message.
                Console.WriteLine($"Text message to {phone}: your password reset code is {code}.");
            }
            return Results.Ok();
        }
    }

    private static async Task<IResult> ConfirmReset(HttpContext context, CloudBook book)
    {
        var request = await ReadAsync<CloudPasswordResetConfirmRequest>(context.Request);
        lock (book.Gate)
        {
            if (request is null || !CloudIdentityFormat.TryNormalizeIndianMobile(request.Phone, out var phone)
                || !book.ResetCodes.TryGetValue(phone, out var code) || code != request.Code.Trim())
                return Error(400, "invalid_code", "That code is not right.");
            if (!CloudStaffWire.IsUsablePassword(request.NewPassword))
                return Error(400, "weak_password", "Choose a password of 8 to 128 characters.");
            book.ResetCodes.Remove(phone);
            book.OwnerPassword = request.NewPassword;
            // A new password ends every session of the owner.
            foreach (var key in book.Sessions.Where(s => s.Value.Role == "Owner").Select(s => s.Key).ToList())
                book.Sessions.Remove(key);
            return Results.Ok();
        }
    }

    // ----- staff -----

    private static async Task<IResult> ChangeStaffPassword(HttpContext context, CloudBook book)
    {
        var request = await ReadAsync<CloudStaffPasswordChangeRequest>(context.Request);
        lock (book.Gate)
        {
            if (request is null || !book.PasswordProofs.TryGetValue(request.Proof, out var proof)
                || proof.ExpiresAtUtc <= DateTimeOffset.UtcNow || !book.Staff.TryGetValue(proof.StaffId, out var staff))
                return Error(401, "invalid_proof", "Sign in again.");
            if (staff.Password != request.CurrentPassword)
                return Error(401, "invalid_credentials", "The current password is not right.");
            if (!CloudStaffWire.IsUsablePassword(request.NewPassword))
                return Error(400, "weak_password", "Choose a password of 8 to 128 characters.");
            book.PasswordProofs.Remove(request.Proof);
            staff.Password = request.NewPassword;
            staff.MustChangePassword = false;
            return Results.Ok();
        }
    }

    private static async Task<IResult> PrepareEnrollment(HttpContext context, CloudBook book)
    {
        var request = await ReadAsync<CloudStaffEnrollmentPrepareRequest>(context.Request);
        lock (book.Gate)
        {
            if (request is null || !book.Invites.TryGetValue(request.InviteCode.Trim(), out var invite)
                || invite.ExpiresAtUtc <= DateTimeOffset.UtcNow || !book.Staff.TryGetValue(invite.StaffId, out var staff)
                || !staff.IsActive || !string.Equals(staff.Username, request.StaffUsername.Trim(), StringComparison.OrdinalIgnoreCase)
                || staff.Password != request.Password || request.DeviceId == Guid.Empty)
                return Error(401, "invalid_invite", "That login code, username or password was not accepted.");
            book.Invites.Remove(request.InviteCode.Trim());
            var challenge = NewToken();
            var expires = DateTimeOffset.UtcNow.AddMinutes(10);
            book.Enrollments[challenge] = (staff.Id, request.DeviceId, request.DisplayName, request.DeviceKind, expires);
            return Json(new CloudStaffEnrollmentPrepareResponse(book.FirmId, request.DeviceId, challenge, expires, FirmName(book)));
        }
    }

    private static async Task<IResult> CompleteEnrollment(HttpContext context, CloudBook book)
    {
        var request = await ReadAsync<CloudStaffEnrollmentCompleteRequest>(context.Request);
        lock (book.Gate)
        {
            if (request is null || !book.Enrollments.TryGetValue(request.Challenge, out var enrollment)
                || enrollment.ExpiresAtUtc <= DateTimeOffset.UtcNow || string.IsNullOrWhiteSpace(request.DeviceCredential))
                return Error(401, "invalid_challenge", "Start the enrolment again.");
            book.Enrollments.Remove(request.Challenge);
            var registered = Register(book, new DeviceRegistrationRequest(
                enrollment.DeviceId, enrollment.DisplayName, request.DeviceCredential, enrollment.Kind));
            return registered.Refusal ?? Json(new CloudStaffEnrollmentCompleteResponse(
                book.FirmId, enrollment.DeviceId, registered.Response!, FirmName(book)));
        }
    }

    private static IResult ListStaff(HttpContext context, CloudBook book)
    {
        lock (book.Gate)
        {
            if (Session(context, book) is not { MayAdminister: true }) return SignInFirst();
            return Json(book.Staff.Values.OrderBy(s => s.Username, StringComparer.OrdinalIgnoreCase)
                .Select(s => new CloudStaffSummary(
                    s.Id, s.Username, s.DisplayName, s.Role, s.IsActive, s.MustChangePassword, s.LastLoginAtUtc))
                .ToList());
        }
    }

    private static async Task<IResult> AddStaff(HttpContext context, CloudBook book)
    {
        var request = await ReadAsync<CloudAddStaffRequest>(context.Request);
        lock (book.Gate)
        {
            if (Session(context, book) is not { MayAdminister: true }) return SignInFirst();
            if (request is null || !CloudStaffWire.IsUsableUsername(request.Username)
                || string.IsNullOrWhiteSpace(request.DisplayName) || !CloudStaffWire.AssignableRoles.Contains(request.Role))
                return Error(400, "invalid_staff", "Give a username of 3 to 16 letters or digits, a name and a role.");
            if (!CloudStaffWire.IsUsablePassword(request.Password))
                return Error(400, "weak_password", "Choose a password of 8 to 128 characters.");
            if (book.Staff.Values.Any(s => string.Equals(s.Username, request.Username.Trim(), StringComparison.OrdinalIgnoreCase)))
                return Error(409, "username_taken", "That username is already used in this firm.");
            var id = Guid.NewGuid();
            book.Staff[id] = new CloudStaff
            {
                Id = id, Username = request.Username.Trim(), DisplayName = request.DisplayName.Trim(),
                Role = request.Role, Password = request.Password, MustChangePassword = true,
            };
            return Results.Ok();
        }
    }

    /// <summary>An owner's reset makes the staff member choose a new password at the next sign-in.</summary>
    private static async Task<IResult> ResetStaffPassword(HttpContext context, CloudBook book, Guid staffId)
    {
        var request = await ReadAsync<CloudResetStaffPasswordRequest>(context.Request);
        lock (book.Gate)
        {
            if (Session(context, book) is not { MayAdminister: true }) return SignInFirst();
            if (!book.Staff.TryGetValue(staffId, out var staff)) return Error(404, "staff_not_found", "No such staff login.");
            if (request is null || !CloudStaffWire.IsUsablePassword(request.Password))
                return Error(400, "weak_password", "Choose a password of 8 to 128 characters.");
            staff.Password = request.Password;
            staff.MustChangePassword = true;
            return Results.Ok();
        }
    }

    private static IResult InviteStaff(HttpContext context, CloudBook book, Guid staffId)
    {
        lock (book.Gate)
        {
            if (Session(context, book) is not { MayAdminister: true }) return SignInFirst();
            if (!book.Staff.TryGetValue(staffId, out var staff) || !staff.IsActive)
                return Error(404, "staff_not_found", "No such active staff login.");
            var code = System.Security.Cryptography.RandomNumberGenerator.GetInt32(10_000_000, 100_000_000).ToString();
            var expires = DateTimeOffset.UtcNow.AddDays(1);
            book.Invites[code] = (staff.Id, expires);
            return Json(new CloudStaffInviteResponse(code, expires));
        }
    }

    private static IResult DeactivateStaff(HttpContext context, CloudBook book, Guid staffId)
    {
        lock (book.Gate)
        {
            if (Session(context, book) is not { MayAdminister: true }) return SignInFirst();
            if (!book.Staff.TryGetValue(staffId, out var staff)) return Error(404, "staff_not_found", "No such staff login.");
            staff.IsActive = false;
            foreach (var key in book.Sessions.Where(s => s.Value.UserId == staffId).Select(s => s.Key).ToList())
                book.Sessions.Remove(key);
            return Results.Ok();
        }
    }

    // ----- devices -----

    private static async Task<IResult> RegisterDevice(HttpContext context, CloudBook book)
    {
        var request = await ReadAsync<DeviceRegistrationRequest>(context.Request);
        lock (book.Gate)
        {
            var session = Session(context, book);
            if (session is null) return SignInFirst();
            if (request is null || request.DeviceId == Guid.Empty || string.IsNullOrWhiteSpace(request.DisplayName))
                return Error(400, "invalid_request", "The registration could not be read.");
            // A staff member renews only the device they signed in on; adding one is the owner's.
            if (!session.MayAdminister && !(book.Devices.ContainsKey(request.DeviceId) && session.DeviceId == request.DeviceId))
                return Error(409, "device_registration_forbidden", "Only the owner or an administrator can add a device.");
            var registered = Register(book, request);
            return registered.Refusal ?? Json(registered.Response);
        }
    }

    /// <summary>
    /// Registers or renews a device: a known device must show the credential it registered with;
    /// a new one needs a free slot. The lease runs for the catalogue's offline days, and each
    /// leased voucher type gets a numbering series of its own, prefixed with the device code, in
    /// the firm's financial year.
    /// </summary>
    private static (IResult? Refusal, DeviceRegistrationResponse? Response) Register(CloudBook book, DeviceRegistrationRequest request)
    {
        var now = DateTimeOffset.UtcNow;
        if (book.Devices.TryGetValue(request.DeviceId, out var device))
        {
            if (device.RevokedAtUtc is not null)
                return (Error(409, "device_revoked", "This device was removed from the firm."), null);
            if (device.Credential is not null && request.DeviceCredential is not null && device.Credential != request.DeviceCredential)
                return (Error(409, "invalid_device_credential", "This device's key does not match the one on record."), null);
            if (request.DeviceKind is not null && !string.Equals(device.Kind, request.DeviceKind, StringComparison.OrdinalIgnoreCase))
                return (Error(409, "device_kind_mismatch", "This device is registered as another kind."), null);
        }
        else
        {
            if (book.ActiveDevices >= book.Options.MaximumDevices)
                return (Error(409, "device_limit_reached", "The firm's device limit is reached."), null);
            device = new CloudDevice
            {
                Id = request.DeviceId,
                Code = "D" + (101 + book.Devices.Count).ToString(System.Globalization.CultureInfo.InvariantCulture),
                DisplayName = request.DisplayName.Trim(),
                Kind = request.DeviceKind ?? "Desktop",
                RegisteredAtUtc = now,
            };
            book.Devices[device.Id] = device;
        }
        device.DisplayName = request.DisplayName.Trim();
        device.Credential ??= request.DeviceCredential;
        device.MachineKey = request.MachineKey ?? device.MachineKey;
        device.Capabilities = request.Capabilities ?? device.Capabilities;
        device.LastSeenAtUtc = now;
        device.LeaseExpiresAtUtc = now + book.LeaseLength;

        var series = LeasedTypes.Select(type => new DocumentSeriesLease(
            SeriesId(device.Id, type), book.YearLabel, book.YearStart, book.YearEnd, type,
            $"{device.Code}-{type}", device.Code + "/", string.Empty, 4, 1,
            device.RegisteredAtUtc, device.LeaseExpiresAtUtc, book.YearSyncId)).ToList();
        return (null, new DeviceRegistrationResponse(book.FirmId, device.Id, device.Code, now, device.LeaseExpiresAtUtc,
            series, null, book.BillAccountChoiceEnabled));
    }

    /// <summary>The same series id on every renewal of one device's series for one voucher type.</summary>
    private static Guid SeriesId(Guid deviceId, string type)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{deviceId:D}|{type}"));
        return new Guid(hash.AsSpan(0, 16));
    }

    private static IResult ListDevices(HttpContext context, CloudBook book)
    {
        lock (book.Gate)
        {
            if (Session(context, book) is not { } session) return SignInFirst();
            return Json(new CloudDeviceListResponse(
                book.Devices.Values.OrderBy(d => d.RegisteredAtUtc).Select(d => new CloudDeviceSummary(
                    d.Id, d.DisplayName, d.Kind, d.Code, d.RegisteredAtUtc.UtcDateTime, d.LastSeenAtUtc.UtcDateTime,
                    d.LeaseExpiresAtUtc.UtcDateTime, d.RevokedAtUtc?.UtcDateTime, d.Id == session.DeviceId,
                    null, d.Capabilities.Contains(DeviceCapabilities.BillPaymentAccount))).ToList(),
                book.Options.MaximumDevices, book.ActiveDevices));
        }
    }

    private static IResult RevokeDevice(HttpContext context, CloudBook book, Guid deviceId)
    {
        lock (book.Gate)
        {
            if (Session(context, book) is not { MayAdminister: true }) return SignInFirst();
            if (!book.Devices.TryGetValue(deviceId, out var device)) return Error(404, "device_not_found", "No such device.");
            device.RevokedAtUtc ??= DateTimeOffset.UtcNow;
            foreach (var key in book.Sessions.Where(s => s.Value.DeviceId == deviceId).Select(s => s.Key).ToList())
                book.Sessions.Remove(key);
            return Results.Ok();
        }
    }

    private static IResult ActivationCheck(HttpContext context, CloudBook book, string? machineKey)
    {
        lock (book.Gate)
        {
            if (Session(context, book) is null) return SignInFirst();
            var active = book.Devices.Values.Where(d => d.RevokedAtUtc is null).ToList();
            bool Same(CloudDevice d) => machineKey is not null && d.MachineKey == machineKey;
            return Json(new DesktopActivationCheckResponse(
                book.OpeningState, active.Count < book.Options.MaximumDevices, active.Any(Same),
                book.Options.MaximumDevices, active.Count,
                active.Select(d => new DesktopActivationDevice(d.Id, d.Code, d.DisplayName, d.Kind, d.LastSeenAtUtc, Same(d))).ToList()));
        }
    }

    /// <summary>Switches the choice on; the answer names the devices whose build cannot print it yet.</summary>
    private static IResult BillAccountChoice(HttpContext context, CloudBook book)
    {
        lock (book.Gate)
        {
            if (Session(context, book) is not { MayAdminister: true }) return SignInFirst();
            book.BillAccountChoiceEnabled = true;
            return Json(new BillAccountChoiceResponse(true, book.Devices.Values
                .Where(d => d.RevokedAtUtc is null && !d.Capabilities.Contains(DeviceCapabilities.BillPaymentAccount))
                .Select(d => d.DisplayName).ToList()));
        }
    }

    // ----- updates -----

    /// <summary>The newest offer above the asking version; none when the desktop is current.</summary>
    private static IResult Updates(CloudBook book, string? current)
    {
        var running = Version.TryParse(current, out var parsed) ? parsed : new Version(0, 0, 0);
        var offer = book.Offers
            .Where(o => Version.TryParse(o.Version, out var v) && v > running)
            .MaxBy(o => Version.Parse(o.Version));
        return offer is null ? Error(404, "no_update", "This version is current.") : Json(offer);
    }

    private static IResult Download(CloudBook book, string name)
    {
        if (book.Options.DownloadsFolder is not { } folder || name != Path.GetFileName(name))
            return Results.NotFound();
        var path = Path.Combine(folder, name);
        return File.Exists(path) ? Results.File(path, "application/octet-stream", enableRangeProcessing: true) : Results.NotFound();
    }

    // ----- shared -----

    internal static string FirmName(CloudBook book) => book.Profile?.Name ?? book.Options.FirmName;

    private static bool IsOwner(CloudBook book, string? login)
    {
        if (login is null) return false;
        if (CloudIdentityFormat.TryNormalizeIndianMobile(book.Options.OwnerLogin, out var ownerPhone))
            return CloudIdentityFormat.TryNormalizeIndianMobile(login, out var phone) && phone == ownerPhone;
        return CloudIdentityFormat.TryNormalizeEmail(book.Options.OwnerLogin, out _, out var ownerEmail)
               && CloudIdentityFormat.TryNormalizeEmail(login, out _, out var email) && email == ownerEmail;
    }

    /// <summary>A new token pair; the subscription fields tell of an account with no paid plan.</summary>
    private static CloudTokenResponse Issue(CloudBook book, Guid userId, string role, Guid? deviceId, string? family = null)
    {
        var now = DateTimeOffset.UtcNow;
        // Shaped as a bearer token whose middle part names the user and role, as the desktop's
        // staff admin client reads them; the last part is the random secret the sessions are keyed by.
        static string Part(string json) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var access = Part("{\"alg\":\"none\"}") + "." + Part(System.Text.Json.JsonSerializer.Serialize(new { sub = userId, role })) + "." + NewToken();
        var session = new CloudSession
        {
            UserId = userId, Role = role, DeviceId = deviceId, RefreshToken = NewToken(),
            AccessExpiresAtUtc = now.AddHours(1), RefreshExpiresAtUtc = now.AddDays(30), Family = family ?? NewToken(8),
        };
        book.Sessions[access] = session;
        return new CloudTokenResponse
        {
            AccessToken = access,
            AccessTokenExpiresAtUtc = session.AccessExpiresAtUtc,
            RefreshToken = session.RefreshToken,
            RefreshTokenExpiresAtUtc = session.RefreshExpiresAtUtc,
            SubscriptionAccess = "ReadOnly",
            SubscriptionStatus = "Unpaid",
            SubscriptionMaximumDevices = book.Options.MaximumDevices,
            SessionFamilyId = session.Family,
        };
    }
}
