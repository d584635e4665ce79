/*
 * Lets a manager of the linked firm list, add, invite and deactivate staff and reset their
 * passwords through the cloud API. Every operation first builds a route: the current firm link
 * supplies the server origin, the credential source supplies the session token, and the client
 * factory builds the API client. ManagerAsync then requires the access read from that token to be
 * Owner or Administrator. Explain turns server error codes and failure kinds into plain messages,
 * and Finished can turn a pending-reconciliation code into success. Validate, SuggestPassword and
 * StateOf run locally with no network call.
 */
using System.Linq;
using System.Security.Cryptography;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public sealed record CloudStaffAdminAccess(Guid UserId, string Role)
{
    /// <summary>
    /// The role is compared as an exact, case-sensitive string, so any other spelling or role
    /// cannot manage.
    /// </summary>
    public bool MayManage => Role is "Owner" or "Administrator";
}

public sealed partial class CloudStaffAdminClient : ICloudStaffAdminClient
{
    /// <summary>
    /// Invoked afresh on every connect, so a changed firm link is used by the next operation.
    /// </summary>
    readonly Func<CloudFirmBinding?> _currentLink;
    readonly ICloudSyncCredentialSource _credentials;
    /// <summary>
    /// Maps the firm's cloud origin to an API client, or to a failed Result.
    /// </summary>
    readonly Func<string, Result<CloudApiClient>> _clientFactory;

    const string SignIn = "Sign in to Meltedex Cloud on this PC first (Tools → Cloud Account).";
    const string ManagersOnly = "Only the owner or an administrator can manage staff.";

    public CloudStaffAdminClient(CloudFirmLinkService links, ICloudSyncCredentialSource credentials)
        : this(links.Current, credentials, null)
    {
    }

    internal CloudStaffAdminClient(
        Func<CloudFirmBinding?> currentLink,
        ICloudSyncCredentialSource credentials,
        Func<string, Result<CloudApiClient>>? clientFactory)
    {
        _currentLink = currentLink;
        _credentials = credentials;
        // A null factory falls back to CloudHttpClientFactory, so only callers that pass their own
        // get a different client.
        _clientFactory = clientFactory ?? (address => CloudHttpClientFactory.Create(address));
    }

    public async Task<Result<CloudStaffAdminAccess>> AccessAsync(CancellationToken cancellationToken)
    {
        var connected = await ConnectAsync(cancellationToken);
        // Does not require managing rights: any readable access is returned. A missing link,
        // session, client or readable access all give the same sign-in message.
        return connected?.Access is { } access
            ? Result<CloudStaffAdminAccess>.Ok(access)
            : Result<CloudStaffAdminAccess>.Fail(SignIn);
    }

    public async Task<Result<IReadOnlyList<CloudStaffSummary>>> ListAsync(CancellationToken cancellationToken)
    {
        var route = await ManagerAsync(cancellationToken);
        if (!route.Success)
        {
            return Result<IReadOnlyList<CloudStaffSummary>>.Fail(route.Error);
        }

        var response = await route.Value.Client.ListStaffAsync(route.Value.AccessToken, cancellationToken);
        // A success with no value is still treated as a failure and explained from the error code
        // and failure kind.
        return response.Success && response.Value is not null
            ? Result<IReadOnlyList<CloudStaffSummary>>.Ok(response.Value)
            : Result<IReadOnlyList<CloudStaffSummary>>.Fail(Explain(response.ErrorCode, response.Failure));
    }

    public async Task<Result<string>> AddAsync(CloudAddStaffRequest request, CancellationToken cancellationToken)
    {
        // Checked before any network call, so a bad entry never reaches the server.
        if (Validate(request) is { } checkError)
        {
            return Result<string>.Fail(checkError);
        }

        var route = await ManagerAsync(cancellationToken);
        if (!route.Success)
        {
            return Result<string>.Fail(route.Error);
        }

        // Validation ran on the untrimmed request; the server receives the trimmed sign-in name
        // and display name, and both messages use them.
        var clean = request with { Username = request.Username.Trim(), DisplayName = request.DisplayName.Trim() };
        var response = await route.Value.Client.AddStaffAsync(route.Value.AccessToken, clean, cancellationToken);
        var done = $"{clean.DisplayName} can now sign in as {clean.Username}. Give them the first password yourself; they choose their own the first time they sign in.";
        // The second message is given so a pending-reconciliation reply counts as success, with
        // advice to wait before inviting.
        return Finished(response.Success, response.ErrorCode, response.Failure, done,
            $"{clean.DisplayName} was added. Meltedex Cloud is still finishing their account - refresh in a minute before making an invite.");
    }

    public async Task<Result<string>> ResetPasswordAsync(Guid staffId, string password, CancellationToken cancellationToken)
    {
        // Checked locally before connecting, with the same wording Validate uses.
        if (!CloudStaffWire.IsUsablePassword(password))
        {
            return Result<string>.Fail("The first password must be 8 to 128 characters.");
        }

        var route = await ManagerAsync(cancellationToken);
        if (!route.Success)
        {
            return Result<string>.Fail(route.Error);
        }

        var response = await route.Value.Client.ResetStaffPasswordAsync(route.Value.AccessToken, staffId,
            new CloudResetStaffPasswordRequest(password), cancellationToken);
        // No still-finishing text is passed, so a pending-reconciliation reply becomes a failure
        // through Explain.
        return Finished(response.Success, response.ErrorCode, response.Failure,
            "Password reset. They are signed out everywhere and choose their own password at the next sign-in.", null);
    }

    public async Task<Result<CloudStaffInviteResponse>> CreateInviteAsync(Guid staffId, CancellationToken cancellationToken)
    {
        var route = await ManagerAsync(cancellationToken);
        if (!route.Success)
        {
            return Result<CloudStaffInviteResponse>.Fail(route.Error);
        }

        var response = await route.Value.Client.CreateStaffInviteAsync(route.Value.AccessToken, staffId, cancellationToken);
        return response.Success && response.Value is not null
            ? Result<CloudStaffInviteResponse>.Ok(response.Value)
            : Result<CloudStaffInviteResponse>.Fail(Explain(response.ErrorCode, response.Failure));
    }

    public async Task<Result<string>> DeactivateAsync(Guid staffId, CancellationToken cancellationToken)
    {
        var route = await ManagerAsync(cancellationToken);
        if (!route.Success)
        {
            return Result<string>.Fail(route.Error);
        }

        // Self-removal is refused without calling the server, by comparing the ID with the UserId
        // read from the caller's own token.
        if (staffId == route.Value.Access.UserId)
        {
            return Result<string>.Fail(Explain("self_removal", CloudApiFailure.None));
        }

        var response = await route.Value.Client.DeactivateStaffAsync(route.Value.AccessToken, staffId, cancellationToken);
        const string gone = "Access removed. They are signed out at once and cannot sign in again. The bills they made keep their name. Remove their PC or phone under PCs and phones if it should go too.";
        // The same text is passed twice, so a pending-reconciliation reply also reports the
        // removal as done.
        return Finished(response.Success, response.ErrorCode, response.Failure, gone, gone);
    }

    /// <summary>
    /// The same rules Meltedex Cloud applies, so a bad entry is stopped on this screen instead of
    /// after a round trip - and so the wording matches the web app.
    /// </summary>
    public static string? Validate(CloudAddStaffRequest request)
    {
        // Rules are checked in order and the first failure wins; a blank name together with a bad
        // sign-in name reports only the name.
        if (string.IsNullOrWhiteSpace(request.DisplayName))
        {
            return "Give the person's name, so bills and the audit trail can say who did what.";
        }

        if (!CloudStaffWire.IsUsableUsername(request.Username))
        {
            return "A sign-in name is 3 to 16 letters, digits or + . _ - characters.";
        }

        if (!CloudStaffWire.AssignableRoles.Contains(request.Role))
        {
            return "Choose Administrator, Accountant, Cashier or Viewer.";
        }

        // A null return means the request passed every rule.
        return CloudStaffWire.IsUsablePassword(request.Password)
            ? null
            : "The first password must be 8 to 128 characters.";
    }

    /// <summary>
    /// A starting password someone can read aloud, without look-alike characters.
    /// They do not have to keep it.
    /// </summary>
    public static string SuggestPassword()
    {
        // The 54 characters are lowercase and uppercase letters without i, l, o, I, L, O, plus the
        // digits 2 to 9 (no 0 or 1).
        const string Letters = "abcdefghjkmnpqrstuvwxyzABCDEFGHJKMNPQRSTUVWXYZ23456789";
        var chosen = new char[10];
        for (var i = 0; i < chosen.Length; i++)
        {
            // GetInt32 draws uniformly from 0 to length minus one using a cryptographic generator,
            // so each of the 10 characters is independent, giving 54 to the power 10 possible
            // passwords.
            chosen[i] = Letters[RandomNumberGenerator.GetInt32(Letters.Length)];
        }

        return new string(chosen);
    }

    /// <summary>
    /// Precedence matters: an inactive person shows "Access removed" even if they must still change
    /// their password. The login time is converted to local time and shown as day, short month name
    /// and four-digit year in the current culture.
    /// </summary>
    public static string StateOf(CloudStaffSummary person) => !person.IsActive
        ? "Access removed"
        : person.MustChangePassword
            ? "Has not chosen their own password yet"
            : person.LastLoginAtUtc is { } last
                ? $"Last signed in {last.ToLocalTime():d MMM yyyy}"
                : "Not signed in yet";

    async Task<Result<ManagerRoute>> ManagerAsync(CancellationToken cancellationToken)
    {
        var connected = await ConnectAsync(cancellationToken);
        // Both a failed connect and unreadable access give the sign-in message; the managing right
        // is checked only after that.
        if (connected?.Access is not { } access)
        {
            return Result<ManagerRoute>.Fail(SignIn);
        }

        return access.MayManage
            ? Result<ManagerRoute>.Ok(new ManagerRoute(connected.Client, connected.AccessToken, access))
            : Result<ManagerRoute>.Fail(ManagersOnly);
    }

    async Task<Route?> ConnectAsync(CancellationToken cancellationToken)
    {
        // Each missing piece (no firm link, no session, client creation failing) yields null,
        // which callers treat as not signed in.
        var binding = _currentLink();
        if (binding is null)
        {
            return null;
        }

        var session = await _credentials.CurrentAsync(cancellationToken);
        if (session is null)
        {
            return null;
        }

        var route = _clientFactory(binding.CloudOrigin);
        // The route is still built when ReadAccess gives null; callers then treat that null access
        // as not signed in.
        return route.Success && route.Value is not null
            ? new Route(route.Value, session.AccessToken, ReadAccess(session.AccessToken))
            : null;
    }

    /// <summary>
    /// Reads the user id ("sub") and role ("role") the session's bearer token carries in its
    /// middle, base64url-encoded JSON part. A token that is not three parts, or whose claims are
    /// missing or unreadable, gives null. Nothing is verified here; the server checks the token
    /// on every call.
    /// </summary>
    internal static CloudStaffAdminAccess? ReadAccess(string accessToken)
    {
        var parts = (accessToken ?? string.Empty).Split('.');
        if (parts.Length != 3) return null;
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var claims = System.Text.Json.JsonDocument.Parse(Convert.FromBase64String(payload));
            if (claims.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object
                || !claims.RootElement.TryGetProperty("sub", out var sub)
                || sub.ValueKind != System.Text.Json.JsonValueKind.String
                || !Guid.TryParse(sub.GetString(), out var userId)
                || !claims.RootElement.TryGetProperty("role", out var role)
                || role.ValueKind != System.Text.Json.JsonValueKind.String
                || string.IsNullOrWhiteSpace(role.GetString()))
                return null;
            return new CloudStaffAdminAccess(userId, role.GetString()!);
        }
        catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Success returns the done text. A pending-reconciliation code returns stillFinishing as
    /// success only when it is given; otherwise the code falls through to Explain.
    /// </summary>
    static Result<string> Finished(bool success, string? code, CloudApiFailure failure, string done, string? stillFinishing)
    {
        if (success)
        {
            return Result<string>.Ok(done);
        }

        // A failed reconciliation gets its own message telling the user to contact support before
        // retrying, ahead of the general explanation.
        return code switch
        {
            "erp_reconciliation_pending" when stillFinishing is not null => Result<string>.Ok(stillFinishing),
            "erp_reconciliation_failed" => Result<string>.Fail(
                "Meltedex Cloud saved the change but could not finish this person's account. Call support on +91 90000 00000 before trying again."),
            _ => Result<string>.Fail(Explain(code, failure))
        };
    }

    /// <summary>
    /// A known error code always wins over the failure kind; a null or unknown code is explained
    /// from the failure kind, with a generic retry message last.
    /// </summary>
    static string Explain(string? code, CloudApiFailure failure) => code switch
    {
        "forbidden" => ManagersOnly,
        "username_invalid" => "A sign-in name is 3 to 16 letters, digits or + . _ - characters.",
        "username_taken" => "Someone in this firm already has that sign-in name. Choose another.",
        "password_invalid" => "The first password must be 8 to 128 characters.",
        "name_required" => "Give the person's name, so bills and the audit trail can say who did what.",
        "role_invalid" => "Choose Administrator, Accountant, Cashier or Viewer.",
        "staff_not_found" => "That person is no longer in this firm. Refresh the list.",
        "staff_unavailable" => "That person's access was removed, so they cannot be invited.",
        "self_removal" => "You cannot remove your own access. Another administrator or the owner can.",
        "staff_invites_not_configured" => "Invites are not switched on for Meltedex Cloud yet. Try again later.",
        "erp_reconciliation_pending" => "Meltedex Cloud is still finishing this person's account. Try again in a minute.",
        "too_many_attempts" => "Too many tries just now. Wait a few minutes and try again.",
        _ => failure switch
        {
            CloudApiFailure.Authentication => "Only the owner or an administrator can manage staff. If that is you, sign in to Meltedex Cloud again.",
            CloudApiFailure.Throttled => "Too many tries just now. Wait a few minutes and try again.",
            CloudApiFailure.Network or CloudApiFailure.Timeout
                => "Could not reach Meltedex Cloud. Check the internet and try again.",
            _ => "Meltedex Cloud could not do that just now. Try again in a minute."
        }
    };

    /// <summary>
    /// Access is nullable here because the token may not yield any access; ManagerRoute is built
    /// only once it is known.
    /// </summary>
    sealed record Route(CloudApiClient Client, string AccessToken, CloudStaffAdminAccess? Access);

    /// <summary>Only valid once we know this person is an administrator - all that is filled in then.</summary>
    sealed record ManagerRoute(CloudApiClient Client, string AccessToken, CloudStaffAdminAccess Access);
}
