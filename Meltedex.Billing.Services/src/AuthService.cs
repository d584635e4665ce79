/*
 * Authenticates users of the billing database and manages their logins, roles and role permission
 * rows. Every method opens its own short-lived context from the factory, so no entity stays
 * tracked between calls. Rows with CloudUserAccountId set are left out of almost every query. Rows
 * with CloudOwnerAccountId set are local Admin owners bound to one cloud account, firm and origin.
 * Password, quick-PIN and cloud sign-ins share FindLocalLogin and the QuickPinFailedAttempts
 * counter: the PIN path raises it toward the lock, and the other paths reset it. Offline recovery
 * derives its request id from the stored password hash, so the id changes whenever that hash
 * changes.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// Local sign-in and identity records: users, roles and their permission rows,
/// quick PINs, the mobile cloud owner login, and offline administrator password
/// recovery.
public class AuthService
{
    /// <summary>
    /// A factory rather than one context: each method creates and disposes its own
    /// BillingDbContext.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> _factory;
    /// <summary>
    /// Receives entries for owner creation, sign-ins, failed and locked attempts, PIN changes and
    /// password recovery.
    /// </summary>
    private readonly AuditService _audit;
    /// <summary>
    /// Supplies the signed-in user, which SaveUser compares with the edited row to decide whether
    /// the current password must be proved.
    /// </summary>
    private readonly IExecutionContext _session;

    /// Wrong quick-PIN tries allowed before the PIN locks until a password sign-in.
    public const int QuickPinMaximumAttempts = 5;

    public AuthService(IDbContextFactory<BillingDbContext> factory, AuditService audit,
        IExecutionContext session)
    {
        _factory = factory;
        _audit = audit;
        _session = session;
    }

    /// The product-permission module key for each data area.
    public static readonly string[] ModuleKeys =
    {
        "CompanySetup", "Items", "Parties", "Ledgers", "Users",
        "SalesInvoice", "PurchaseInvoice", "Vouchers", "Reports",
        "AccountsReports", "BatchExpiry", "CloudAccount", "PreviousYear"
    };

    /// Modules controlled by a single off/on switch, with the action that switch
    /// stands for.
    public static readonly System.Collections.Generic.IReadOnlyDictionary<string, PermissionAction>
        OneSwitchModules = new System.Collections.Generic.Dictionary<string, PermissionAction>(
            System.StringComparer.Ordinal)
        {
            ["BatchExpiry"] = PermissionAction.Edit,
            ["CloudAccount"] = PermissionAction.Edit,
            ["PreviousYear"] = PermissionAction.Create,
            ["AccountsReports"] = PermissionAction.View,
        };

    /// Create the default admin if there are no local users at all.
    public void EnsureDefaultAdmin()
    {
        using var db = _factory.CreateDbContext();
        // Only rows without CloudUserAccountId count, and cloud owner rows also have it null, so a
        // bound mobile owner also stops the default admin from being created.
        if (db.Users.Any(u => u.CloudUserAccountId == null)) return;
        // First throws when no role is named Admin, so roles must be seeded before this runs.
        var admin = db.Roles.First(r => r.Name == "Admin");
        // The fixed password is stored only as a BCrypt hash; IsDefaultAdminPassword reports true
        // for exactly this pair until the password is changed.
        db.Users.Add(new User
        {
            Username = "admin",
            FullName = "Administrator",
            PasswordHash = BCrypt.Net.BCrypt.HashPassword("admin"),
            RoleId = admin.Id,
            IsActive = true,
            CreatedAt = DateTime.Now
        });
        db.SaveChanges();
    }

    /// True once at least one local user exists — used to decide whether this is a
    /// first run (show the "Create owner" form) or a normal sign-in.
    public bool HasAnyUser()
    {
        using var db = _factory.CreateDbContext();
        // Uses the same filter as EnsureDefaultAdmin and CreateOwner, so all three agree on
        // whether this is a first run.
        return db.Users.Any(u => u.CloudUserAccountId == null);
    }

    /// Check the owner form before anything is written. Returns the first thing wrong.
    /// Static and free of the database, so the rules are testable and the UI can show
    /// the message under the field that caused it.
    public static Result ValidateOwner(string fullName, string username, string password, string confirmation)
    {
        // The list pattern takes the first problem in form order. Name, Username and Mismatch have
        // fixed messages, while ShortPassword and EasyPassword both go through ValidatePassword,
        // which gives the length or the too-easy text. Example: a two-letter username with
        // matching "admin" passwords returns only the username message.
        return OwnerProblems(fullName, username, password, confirmation) is [var first, ..]
            ? first switch
            {
                OwnerProblem.Name =>
                    Result.Fail("Enter the owner's name.\nमालिक का नाम डालें।"),
                OwnerProblem.Username =>
                    Result.Fail("Choose a username of 3 to 32 letters or digits (no spaces).\n" +
                                "यूज़रनेम 3 से 32 अक्षर का रखें (बिना स्पेस)।"),
                OwnerProblem.Mismatch =>
                    Result.Fail("The two passwords do not match.\nदोनों पासवर्ड एक जैसे नहीं हैं।"),
                _ => ValidatePassword(password)
            }
            : Result.Ok();
    }

    /// All owner-form problems, not just the first. The screen shows every one under
    /// its field — finding them one at a time, by pressing Save again and again, is
    /// work the program could have done. Order follows the form, top to bottom.
    public static IReadOnlyList<OwnerProblem> OwnerProblems(
        string fullName, string username, string password, string confirmation)
    {
        // Each field is checked on its own, so one call can report, for example, both Name and
        // Mismatch.
        var problems = new List<OwnerProblem>();
        // Null is read as empty, so a null name counts as too short rather than throwing.
        var name = (fullName ?? string.Empty).Trim();
        if (name.Length is < 2 or > 100) problems.Add(OwnerProblem.Name);
        var user = (username ?? string.Empty).Trim();
        // After trimming, the username must be 3 to 32 characters of ASCII letters, digits,
        // hyphen, dot or underscore; "ab" and "a b c" fail, "shop.owner" passes.
        if (user.Length is < 3 or > 32 || !user.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))
            problems.Add(OwnerProblem.Username);
        // The comparison is ordinal, so case and trailing spaces count, and two nulls compare
        // equal.
        if (!string.Equals(password, confirmation, StringComparison.Ordinal))
            problems.Add(OwnerProblem.Mismatch);
        // ShortPassword and EasyPassword never occur together: the easy check runs only once the
        // length passes, mirroring the two stages of ValidatePassword.
        if (string.IsNullOrWhiteSpace(password) || password.Length < 6)
            problems.Add(OwnerProblem.ShortPassword);
        else if (!ValidatePassword(password).Success)
            problems.Add(OwnerProblem.EasyPassword);
        return problems;
    }

    /// Create the business owner's admin login. Unlike <see cref="EnsureDefaultAdmin"/>
    /// the owner chooses the username and password instead of getting a fixed default.
    /// Refused once any local user exists, so it can never be used to open a second
    /// account.
    public Result<User> CreateOwner(string fullName, string username, string password)
    {
        // The password is passed as its own confirmation, so the mismatch rule cannot fire here;
        // the form compares the two fields before calling.
        var valid = ValidateOwner(fullName, username, password, password);
        if (!valid.Success) return Result<User>.Fail(valid.Error);
        using var db = _factory.CreateDbContext();
        // The first-run check is repeated after validation, so a form opened before the first
        // owner was saved is refused at save time.
        if (db.Users.Any(u => u.CloudUserAccountId == null))
            return Result<User>.Fail(
                "This firm already has users. Sign in instead.\n" +
                "इस फर्म में उपयोगकर्ता पहले से हैं — लॉगिन करें।");
        var admin = db.Roles.First(r => r.Name == "Admin");
        // Username and full name are stored trimmed, the same values ValidateOwner measured.
        var owner = new User
        {
            Username = username.Trim(),
            FullName = fullName.Trim(),
            PasswordHash = BCrypt.Net.BCrypt.HashPassword(password),
            RoleId = admin.Id,
            IsActive = true,
            CreatedAt = DateTime.Now
        };
        db.Users.Add(owner);
        db.SaveChanges();
        // The audit entry is written only after SaveChanges has succeeded.
        _audit.Log("OwnerCreated", nameof(User), owner.Username);
        return Result<User>.Ok(owner);
    }

    /// True while the auto-created `admin` login still has the factory password.
    /// Never throws; any failure reads as false.
    public bool IsDefaultAdminPassword()
    {
        try
        {
            using var db = _factory.CreateDbContext();
            // Matches only the exact username "admin" among active local rows, so a renamed or
            // deactivated default admin reads as false.
            var admin = db.Users.FirstOrDefault(u =>
                u.Username == "admin" &&
                u.IsActive && u.CloudUserAccountId == null);
            // Uses LocalPasswordVerifier, the same check that Login uses.
            return admin != null && LocalPasswordVerifier.Verify("admin", admin.PasswordHash);
        }
        catch
        {
            // Any database or verifier exception becomes false, so callers can treat the answer as
            // a plain flag.
            return false;
        }
    }

    /// True when a cloud account has bound this database to a mobile owner phone.
    public bool HasMobileOwnerLogin()
    {
        try
        {
            using var db = _factory.CreateDbContext();
            // Any active row carrying a cloud owner binding counts, whatever its role.
            return db.Users.Any(u => u.IsActive && u.CloudOwnerAccountId != null);
        }
        catch
        {
            return false;
        }
    }

    /// Active local administrators. The display name reuses the existing `FullName`
    /// column, falling back to the username when it is blank.
    public List<(string Username, string DisplayName)> ActiveAdministrators()
    {
        using var db = _factory.CreateDbContext();
        // The role name is filtered in the query. The tuple and the trimmed FullName fallback are
        // built in memory after the first ToList, so only Username and FullName are read. Example:
        // a blank FullName for "owner1" shows "owner1".
        return db.Users.AsNoTracking()
            .Where(u => u.IsActive && u.CloudUserAccountId == null &&
                        u.Role != null && u.Role.Name == "Admin")
            .OrderBy(u => u.Username)
            .Select(u => new { u.Username, u.FullName })
            .ToList()
            .Select(u => (u.Username,
                string.IsNullOrWhiteSpace(u.FullName) ? u.Username : u.FullName.Trim()))
            .ToList();
    }

    /// The phone number of the active mobile owner login, or null when no cloud
    /// account has bound this database. It never throws.
    public string? CloudOwnerPhone()
    {
        try
        {
            using var db = _factory.CreateDbContext();
            // A cloud owner's username is its phone identifier (ApplyCloudOwnerLogin stores
            // proof.Identifier there), so the username is returned as the phone. If several rows
            // are bound, the first one the database returns is used.
            return db.Users.AsNoTracking()
                .Where(u => u.IsActive && u.CloudOwnerAccountId != null)
                .Select(u => u.Username)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// Sign in. The result is the user (with role and permissions loaded) or a failure.
    public Result<User> Login(string username, string password)
    {
        // Role and Permissions are included so the returned user still carries its rights after
        // the context is disposed.
        using var db = _factory.CreateDbContext();
        // FindLocalLogin lets a phone number typed in another format reach a cloud owner row.
        var user = FindLocalLogin(
            db.Users.Include(u => u.Role).ThenInclude(r => r!.Permissions)
                .Where(u => u.IsActive && u.CloudUserAccountId == null),
            username);
        // An unknown username and a wrong password give the same message and the same audit entry,
        // so the screen cannot tell which one was wrong.
        if (user == null || !LocalPasswordVerifier.Verify(password, user.PasswordHash))
        {
            _audit.Log("LoginFailed", nameof(User), username);
            return Result<User>.Fail("Invalid username or password.");
        }
        // A password sign-in lifts a quick-PIN lock by zeroing the counter, but only when the
        // licence allows writing; in read-only mode the sign-in still succeeds and the lock stays.
        if (user.QuickPinFailedAttempts > 0 && LicenseRuntime.CanWrite)
        {
            user.QuickPinFailedAttempts = 0;
            db.SaveChanges();
        }
        _audit.LogSignIn(username);
        return Result<User>.Ok(user);
    }

    /// Apply a cloud login already proved for this origin and firm. The first
    /// success on a database without users (or, when allowed, beside local users)
    /// makes this account the local Admin owner; afterwards it is accepted only for
    /// the already bound cloud account. A cloud-owned row is never enabled,
    /// promoted, or adopted as a pre-existing local account.
    public Result<User> ApplyCloudOwnerLogin(
        CloudOwnerLoginProof proof,
        string origin,
        Guid firmId,
        bool allowCreate,
        bool besideLocalUsers = false)
    {
        // Locking on the proof's gate serialises uses of one proof, so the Matches check, the
        // database write and Consume run as one step.
        lock (proof.Gate)
        {
            // A read-only licence, or a proof for another origin or firm, is refused before any
            // database work.
            if (!LicenseRuntime.CanWrite || !proof.Matches(origin, firmId))
                return Result<User>.Fail("Sign in to the linked cloud account again.");
            using var db = _factory.CreateDbContext();
            // The transaction covers the lookups and the insert or update, and it is committed
            // only after SaveChanges.
            using var tx = db.Database.BeginTransaction();
            // The lookup needs the full binding: account, firm and the proof's origin. The same
            // account under another firm does not match and is treated as new.
            var user = db.Users.Include(u => u.Role).ThenInclude(r => r!.Permissions)
                .SingleOrDefault(u =>
                    u.CloudOwnerAccountId == proof.AccountId &&
                    u.CloudOwnerFirmId == firmId &&
                    u.CloudOwnerOrigin == proof.Origin);
            if (user == null)
            {
                // Creation needs allowCreate, and also an empty Users table unless
                // besideLocalUsers is set. This Any counts every row, cloud-linked ones included.
                if (!allowCreate || (db.Users.Any() && !besideLocalUsers)) return Result<User>.Fail(
                    "This PC already has its own users. Sign in with the existing local login.");
                // Only one cloud owner binding is allowed per database: any bound row blocks
                // creation, whatever its firm or origin.
                var otherCloudOwner = db.Users.Any(u => u.CloudOwnerAccountId != null);
                if (otherCloudOwner) return Result<User>.Fail(
                    "This PC's owner login belongs to another cloud account. " +
                    "Sign in with that account or this PC's username.");
                // The identifier becomes the username, so an existing row with that name blocks
                // creation rather than being taken over.
                if (db.Users.Any(u => u.Username == proof.Identifier)) return Result<User>.Fail(
                    "A login with this mobile number already exists on this PC. " +
                    "Sign in with its own password.");
                // Permissions are loaded with the role so the returned user carries Admin rights;
                // Single throws unless exactly one role is named Admin.
                var admin = db.Roles.Include(r => r.Permissions)
                    .Single(r => r.Name == "Admin");
                // A new row gets a password hash only from the proof, a few lines below.
                user = new User
                {
                    // A mobile login remains phone+password even for the first
                    // local owner; the phone number is its username.
                    Username = proof.Identifier,
                    FullName = proof.DisplayName,
                    Role = admin,
                    RoleId = admin.Id,
                    IsActive = true,
                    CreatedAt = DateTime.Now,
                    CloudOwnerAccountId = proof.AccountId,
                    CloudOwnerFirmId = firmId,
                    CloudOwnerOrigin = proof.Origin,
                };
                db.Users.Add(user);
            }
            else if (!user.IsActive || user.CloudUserAccountId != null ||
                user.Role?.Name != "Admin") return Result<User>.Fail(
                "This local owner login is not active. Contact the administrator.");
            // A proof without a password hash proves identity without replacing
            // the local password.
            if (!string.IsNullOrWhiteSpace(proof.PasswordHash))
                user.PasswordHash = proof.PasswordHash;
            // A cloud sign-in also clears the quick-PIN lock, as a password sign-in does.
            user.QuickPinFailedAttempts = 0;
            user.ModifiedAt = DateTime.Now;
            db.SaveChanges();
            // Commit comes before Consume, so if the save throws, the proof is not consumed.
            tx.Commit();
            proof.Consume();
            _audit.Log(nameof(ApplyCloudOwnerLogin), nameof(User), user.Username);
            return Result<User>.Ok(user);
        }
    }

    /// The cloud account a local owner login is bound to for this origin and firm,
    /// or null for an unbound login. Nothing is written.
    public Guid? BoundCloudOwnerAccount(string username, string origin, Guid firmId)
    {
        // The stored origin is compared with the normalized form, so callers may pass the origin
        // as typed.
        var normalized = CloudFirmLinkService.NormalizeOrigin(origin);
        using var db = _factory.CreateDbContext();
        var user = FindLocalLogin(
            db.Users.Where(u => u.IsActive && u.CloudUserAccountId == null), username);
        // The property pattern needs a non-null firm id equal to firmId and a matching origin; an
        // unbound login or one bound elsewhere returns null.
        return user is { CloudOwnerFirmId: { } fid } && fid == firmId
            && user.CloudOwnerOrigin == normalized
                ? user.CloudOwnerAccountId
                : null;
    }

    /// Find a local sign-in target by the name typed on the login screen.
    ///
    /// Owner logins are stored under their phone number, so on a plain miss a name
    /// that reads as a phone number is tried again in its canonical form, among
    /// cloud owner logins only. A local username that happens to be a phone number
    /// keeps its own identity.
    private static User? FindLocalLogin(IQueryable<User> users, string username)
    {
        // An exact username match comes first, so a local username that is itself a phone number
        // is found here and never reaches the phone retry.
        var user = users.FirstOrDefault(u => u.Username == username);
        if (user != null) return user;
        // A name that does not read as a phone identifier ends the search with null.
        if (!CloudAccountIdentifier.TryRead(username, out var identifier) || identifier.Phone == null)
            return null;
        var canonical = identifier.Phone;
        // The retry looks only at rows with CloudOwnerAccountId set, so a canonical phone never
        // resolves to a plain local user.
        return users.FirstOrDefault(u => u.CloudOwnerAccountId != null && u.Username == canonical);
    }

    /// Check that a PIN can be accepted: exactly four ASCII digits, and not one
    /// of the trivially guessed ones. Anything else is refused rather than
    /// silently corrected.
    public static Result ValidateQuickPin(string pin)
    {
        // Null, any length other than 4, or any character that is not an ASCII digit fails; "123"
        // and "12a4" are refused.
        if (pin is not { Length: 4 } || !pin.All(char.IsAsciiDigit))
            return Result.Fail(
                "The quick PIN must be exactly 4 digits.\nक्विक PIN ठीक 4 अंकों का होना चाहिए।");
        // A PIN is trivial when all four digits are the same ("7777") or it is one of the four
        // listed runs; other runs such as "2345" are accepted.
        var trivial = pin.Distinct().Count() == 1 || pin is "1234" or "4321" or "0123" or "9876";
        return trivial
            ? Result.Fail(
                "That PIN is too easy to guess — choose another.\nयह PIN आसानी से पता चल जाता है — कोई और चुनें।")
            : Result.Ok();
    }

    /// Store a quick PIN for a user. It is kept hashed and treated like a
    /// password — never printed, stored, or echoed anywhere.
    public Result SetQuickPin(int userId, string pin)
    {
        // The format is checked before the licence, so a malformed PIN gets the format message
        // even in read-only mode.
        var valid = ValidateQuickPin(pin);
        if (!valid.Success) return valid;
        if (!LicenseRuntime.CanWrite)
            return Result.Fail(
                "The licence is read-only, so the PIN cannot be changed now.\n" +
                "लाइसेंस केवल देखने के मोड में है — PIN अभी नहीं बदल सकते।");
        using var db = _factory.CreateDbContext();
        // Cloud-linked users cannot hold a PIN, and an inactive user gets the same message as a
        // missing one.
        var user = db.Users.FirstOrDefault(u => u.Id == userId && u.CloudUserAccountId == null);
        if (user is not { IsActive: true }) return Result.Fail("User not found.");
        // Hashed with BCrypt like a password; LoginWithPin checks it with BCrypt.Verify.
        user.QuickPinHash = BCrypt.Net.BCrypt.HashPassword(pin);
        // Setting a new PIN also lifts a lock left by earlier wrong tries.
        user.QuickPinFailedAttempts = 0;
        user.ModifiedAt = DateTime.Now;
        db.SaveChanges();
        _audit.Log("QuickPinSet", nameof(User), user.Username);
        return Result.Ok();
    }

    /// Remove a user's quick PIN, leaving them signed in by password only.
    public Result ClearQuickPin(int userId)
    {
        if (!LicenseRuntime.CanWrite)
            return Result.Fail(
                "The licence is read-only, so the PIN cannot be changed now.\n" +
                "लाइसेंस केवल देखने के मोड में है — PIN अभी नहीं बदल सकते।");
        using var db = _factory.CreateDbContext();
        // Unlike SetQuickPin, this accepts an inactive user, so an inactive user's PIN can still
        // be removed.
        var user = db.Users.FirstOrDefault(u => u.Id == userId && u.CloudUserAccountId == null);
        if (user == null) return Result.Fail("User not found.");
        user.QuickPinHash = null;
        user.QuickPinFailedAttempts = 0;
        user.ModifiedAt = DateTime.Now;
        db.SaveChanges();
        _audit.Log("QuickPinCleared", nameof(User), user.Username);
        return Result.Ok();
    }

    /// Usernames that have a quick PIN set — drives whether the login screen
    /// offers the PIN keypad at all, and for which account.
    public List<string> QuickPinUsernames()
    {
        using var db = _factory.CreateDbContext();
        // Only active local rows are listed, sorted by username so the order is stable.
        return db.Users.AsNoTracking()
            .Where(u => u.IsActive && u.CloudUserAccountId == null && u.QuickPinHash != null)
            .Select(u => u.Username).OrderBy(u => u).ToList();
    }

    /// The account the login screen should focus, or null when the ordinary
    /// username + password form is the right one.
    ///
    /// The screen opens on the PIN keypad only for an account that has a PIN and
    /// is not locked. The last account used is honoured when it still exists (and
    /// then only if it qualifies); otherwise the single PIN-enabled account is
    /// chosen.
    public string? QuickPinStartUser(string? lastUsername)
    {
        using var db = _factory.CreateDbContext();
        // This base query has not run yet; it is reused for both the PIN list and the last-user
        // existence check.
        var users = db.Users.AsNoTracking().Where(u => u.IsActive && u.CloudUserAccountId == null);
        // Accounts whose counter has reached the limit of 5 are left out, so they get the password
        // form.
        var quickPin = users.Where(u => u.QuickPinHash != null && u.QuickPinFailedAttempts < QuickPinMaximumAttempts)
            .Select(u => u.Username)
            .ToList();
        // When the last username still names an active local row, that choice is final. It gets
        // the keypad only if it qualifies, and no other PIN account takes its place. Example: last
        // user "clerk" has no PIN while "owner" has one, giving null.
        if (!string.IsNullOrWhiteSpace(lastUsername) && users.Any(u => u.Username == lastUsername))
            return quickPin.Contains(lastUsername) ? lastUsername : null;
        // Without a usable last user, the keypad opens only when exactly one account qualifies;
        // with two or more, null is returned.
        return quickPin.Count == 1 ? quickPin[0] : null;
    }

    /// Whether the named account may be offered a quick PIN to set — it has none yet
    /// — so a PIN declined earlier can still be set the next time the user signs in
    /// by password.
    public bool CanOfferQuickPin(int userId)
    {
        using var db = _factory.CreateDbContext();
        return db.Users.AsNoTracking()
            .Any(u => u.Id == userId && u.IsActive && u.CloudUserAccountId == null && u.QuickPinHash == null);
    }

    /// Sign in with the quick PIN for a user, counting wrong attempts.
    public QuickPinResult LoginWithPin(string username, string pin)
    {
        // A PIN grants a working session exactly like a password — it has to obey the
        // same "nothing is writable" rule, or the one door that ignores the licence
        // re-admits everything the licence shut.
        if (!LicenseRuntime.CanWrite) return new(QuickPinOutcome.Unavailable);
        // Uses the same lookup as Login, including the phone-number retry.
        using var db = _factory.CreateDbContext();
        var user = FindLocalLogin(
            db.Users.Include(u => u.Role).ThenInclude(r => r!.Permissions)
                .Where(u => u.IsActive && u.CloudUserAccountId == null),
            username);
        // A missing user and a user with no PIN both give NoPin, so the caller falls back to the
        // password form either way.
        if (user?.QuickPinHash == null)
        {
            _audit.Log("LoginFailed", nameof(User), username, "no quick PIN");
            return new(QuickPinOutcome.NoPin);
        }
        // At the limit the PIN is not checked at all and the counter stays put. Only a password or
        // cloud sign-in, or setting or clearing the PIN, resets it.
        if (user.QuickPinFailedAttempts >= QuickPinMaximumAttempts)
        {
            _audit.Log("QuickPinLocked", nameof(User), username);
            return new(QuickPinOutcome.Locked);
        }
        // Malformed input skips BCrypt but still counts as a wrong try below.
        var ok = pin is { Length: 4 } && pin.All(char.IsAsciiDigit)
                 && BCrypt.Net.BCrypt.Verify(pin, user.QuickPinHash);
        if (ok)
        {
            // The row is written only when there is a count to reset.
            if (user.QuickPinFailedAttempts > 0)
            {
                user.QuickPinFailedAttempts = 0;
                db.SaveChanges();
            }
            _audit.LogSignIn(username, "quick PIN");
            return new(QuickPinOutcome.SignedIn, user);
        }
        // Each wrong try is saved at once, so leaving the screen does not forget attempts.
        user.QuickPinFailedAttempts++;
        db.SaveChanges();
        _audit.Log("LoginFailed", nameof(User), username, "wrong quick PIN");
        // Example with the limit of 5: when the counter goes from 3 to 4, left is 1 and Wrong
        // reports one try. The next wrong try makes left 0, which returns Locked.
        var left = QuickPinMaximumAttempts - user.QuickPinFailedAttempts;
        return left <= 0 ? new(QuickPinOutcome.Locked) : new(QuickPinOutcome.Wrong, AttemptsLeft: left);
    }

    /// Re-check a local user's password. Inactive, missing and cloud-linked users
    /// and an empty password are refused.
    public bool VerifyPassword(int userId, string password)
    {
        using var db = _factory.CreateDbContext();
        var user = db.Users.AsNoTracking()
            .FirstOrDefault(u => u.Id == userId && u.IsActive && u.CloudUserAccountId == null);
        // An empty password is refused before the verifier is called.
        return user != null && !string.IsNullOrEmpty(password)
               && LocalPasswordVerifier.Verify(password, user.PasswordHash);
    }

    /// Change a user's password.
    public Result ChangePassword(int userId, string newPassword)
    {
        // Unlike SaveUser, no current password is asked for here.
        var valid = ValidatePassword(newPassword);
        if (!valid.Success) return valid;
        using var db = _factory.CreateDbContext();
        var user = db.Users.FirstOrDefault(u => u.Id == userId && u.CloudUserAccountId == null);
        if (user == null) return Result.Fail("User not found.");
        // Cloud owner rows are hashed with LocalPasswordVerifier.HashCloudOwner and local rows
        // with plain BCrypt. Login checks either form through LocalPasswordVerifier.Verify.
        user.PasswordHash = user.CloudOwnerAccountId == null
            ? BCrypt.Net.BCrypt.HashPassword(newPassword)
            : LocalPasswordVerifier.HashCloudOwner(newPassword);
        user.ModifiedAt = DateTime.Now;
        db.SaveChanges();
        return Result.Ok();
    }

    /// <summary>
    /// The values shown to support, which the recovery key must answer.
    /// </summary>
    public sealed record PasswordResetRequest(string Username, string MachineId, string RequestId);

    /// Prepare the exact signed request a supplier must answer; writes nothing.
    public Result<PasswordResetRequest> GetAdminPasswordResetRequest(
        string username, string machineId)
    {
        using var db = _factory.CreateDbContext();
        var admin = db.Users.Include(u => u.Role).FirstOrDefault(u =>
            u.Username == username && u.IsActive && u.CloudUserAccountId == null);
        // The property pattern rejects a missing user, a null role and any non-Admin role with one
        // message.
        if (admin is not { Role.Name: "Admin" })
            return Result<PasswordResetRequest>.Fail(
                "Enter an active administrator username.\n" +
                "सक्रिय Administrator का यूज़रनेम लिखें।");
        // The id is computed, not stored, so asking again gives the same id until the password
        // hash or the machine id changes.
        return Result<PasswordResetRequest>.Ok(new(admin.Username, machineId,
            BuildResetRequestId(admin, machineId)));
    }

    /// Recover a forgotten administrator password offline. The support key must
    /// validate for this machine, administrator and request before the new
    /// password's hash is stored; the password itself is never logged.
    public Result ResetAdminPassword(
        string username, string newPassword, string recoveryKey,
        string machineId, string? publicKeyPem)
    {
        // The new password is validated before any lookup.
        var valid = ValidatePassword(newPassword);
        if (!valid.Success) return valid;
        using var db = _factory.CreateDbContext();
        // Uses the same lookup and Admin check as GetAdminPasswordResetRequest, so both sides
        // build their id from the same row.
        var admin = db.Users.Include(u => u.Role).FirstOrDefault(u =>
            u.Username == username && u.IsActive && u.CloudUserAccountId == null);
        if (admin is not { Role.Name: "Admin" })
            return Result.Fail("The active administrator was not found.");
        // The id is rebuilt from the hash still stored, so it equals the id shown earlier only if
        // the password has not changed since.
        var requestId = BuildResetRequestId(admin, machineId);
        // The validator receives the current UTC time along with the username, machine and request
        // the key must match.
        var validation = OfflinePasswordReset.Validate(
            recoveryKey, machineId, admin.Username, requestId,
            publicKeyPem, DateTime.UtcNow);
        if (!validation.IsValid) return Result.Fail(validation.Error);
        // Uses the same hashing split as ChangePassword, so the recovered password is checked the
        // same way at sign-in.
        admin.PasswordHash = admin.CloudOwnerAccountId == null
            ? BCrypt.Net.BCrypt.HashPassword(newPassword)
            : LocalPasswordVerifier.HashCloudOwner(newPassword);
        admin.ModifiedAt = DateTime.Now;
        db.SaveChanges();
        // The audit records the request id from the validated reset, never the key or the new
        // password.
        _audit.Log("PasswordRecovered", nameof(User), admin.Username,
            "support key " + validation.Reset!.RequestId);
        return Result.Ok();
    }

    /// A request id of six four-character groups, bound to the machine and the
    /// user. The secret behind it remains the existing password hash, so no second
    /// recovery password is stored.
    private static string BuildResetRequestId(User user, string machineId)
    {
        // Joins the normalized machine id, user id, upper-cased trimmed username and current hash
        // with "|". A change in username case does not alter the id, but a new hash, user id or
        // machine does.
        var material = string.Join("|",
            OfflineLicense.NormalizeMachineId(machineId),
            user.Id,
            user.Username.Trim().ToUpperInvariant(),
            user.PasswordHash);
        // Only the first 12 of SHA-256's 32 bytes are kept, giving 24 uppercase hex characters.
        var digest = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(material)).AsSpan(0, 12));
        // Splits the 24 characters into six groups of four joined by hyphens, 29 characters in
        // all.
        return string.Join('-', Enumerable.Range(0, 6).Select(i => digest.Substring(i * 4, 4)));
    }

    /// All users.
    public List<User> ListUsers()
    {
        using var db = _factory.CreateDbContext();
        // Role is included for display. Cloud-linked staff rows are left out; cloud owner rows are
        // kept.
        return db.Users.Include(u => u.Role)
            .Where(u => u.CloudUserAccountId == null)
            .OrderBy(u => u.Username).ToList();
    }

    public List<Role> ListRoles()
    {
        using var db = _factory.CreateDbContext();
        return db.Roles.OrderBy(r => r.Name).ToList();
    }

    public List<RolePermission> GetPermissions(int roleId)
    {
        using var db = _factory.CreateDbContext();
        // Only stored rows are returned, so a module with no row is simply absent.
        return db.RolePermissions.Where(p => p.RoleId == roleId).ToList();
    }

    /// Save a role's permission rows.
    public Result SavePermissions(int roleId, IEnumerable<RolePermission> permissions)
    {
        using var db = _factory.CreateDbContext();
        var role = db.Roles.Find(roleId);
        if (role == null) return Result.Fail("Role not found.");
        // Only the system role named Admin is protected; a non-system role with that name can
        // still be edited.
        if (role is { IsSystem: true, Name: "Admin" })
            return Result.Fail("The Admin role always has full rights and cannot be changed.");
        // Keyed by ModuleKey; ToDictionary throws if the role already has two rows for one module.
        var existing = db.RolePermissions.Where(p => p.RoleId == roleId)
            .ToDictionary(p => p.ModuleKey);
        // Incoming rows are matched by module key alone, and their Id and RoleId are ignored.
        // Modules missing from the input keep their stored rows.
        foreach (var incoming in permissions)
        {
            if (existing.TryGetValue(incoming.ModuleKey, out var p))
            {
                p.CanView = incoming.CanView;
                p.CanCreate = incoming.CanCreate;
                p.CanEdit = incoming.CanEdit;
                p.CanDelete = incoming.CanDelete;
                p.ModifiedAt = DateTime.Now;
            }
            else
            {
                db.RolePermissions.Add(new RolePermission
                {
                    RoleId = roleId,
                    ModuleKey = incoming.ModuleKey,
                    CanView = incoming.CanView, CanCreate = incoming.CanCreate,
                    CanEdit = incoming.CanEdit, CanDelete = incoming.CanDelete,
                    CreatedAt = DateTime.Now
                });
            }
        }
        // One SaveChanges commits all updates and inserts together.
        db.SaveChanges();
        return Result.Ok();
    }

    /// Save a user — create new (then a password is required) or update.
    /// <param name="currentPassword">The signed-in user's own current password. Required,
    /// and only, when that user is changing their own password.</param>
    public Result SaveUser(User user, string? newPassword, string? currentPassword = null)
    {
        // Cloud-linked users are not managed through this save path.
        if (user.CloudUserAccountId != null)
            return Result.Fail("Cloud-linked users are managed by cloud staff administration.");
        using var db = _factory.CreateDbContext();
        // An Id of 0 marks a new user; any other value is an update.
        if (user.Id == 0)
        {
            if (string.IsNullOrWhiteSpace(newPassword))
                return Result.Fail("Enter a password for the new user.\nनए उपयोगकर्ता के लिए पासवर्ड डालें।");
            var valid = ValidatePassword(newPassword);
            if (!valid.Success) return valid;
            // The duplicate check covers every row, cloud-linked ones included.
            if (db.Users.Any(u => u.Username == user.Username))
                return Result.Fail("Username already exists.");
            // On a new row, the caller's CloudOwnerAccountId chooses the hash form.
            user.PasswordHash = user.CloudOwnerAccountId == null
                ? BCrypt.Net.BCrypt.HashPassword(newPassword)
                : LocalPasswordVerifier.HashCloudOwner(newPassword);
            user.CreatedAt = DateTime.Now;
            // The caller's own object is added, so its Id is filled in once SaveChanges runs.
            db.Users.Add(user);
        }
        else
        {
            // Find loads the tracked row; the incoming object is only a source of values.
            var existing = db.Users.Find(user.Id);
            if (existing == null) return Result.Fail("User not found.");
            // Cloud-linked local accounts are administered by cloud staff, never by
            // ordinary local role, permission, or password management.
            if (existing.CloudUserAccountId != null)
                return Result.Fail("Cloud-linked users are managed by cloud staff administration.");
            // FirstOrDefault gives 0 when no role is named Admin.
            var adminRoleId = db.Roles.Where(r => r.Name == "Admin").Select(r => r.Id).FirstOrDefault();
            // Blocks deactivating or demoting the last active local Admin. The row must now be an
            // active Admin, the edit must remove that, and the count, which includes this row,
            // must be at most 1. Example: with two active Admins, demoting one passes; with one,
            // it fails.
            if (existing.IsActive && existing.RoleId == adminRoleId &&
                (!user.IsActive || user.RoleId != adminRoleId) &&
                db.Users.Count(u => u.IsActive && u.CloudUserAccountId == null && u.RoleId == adminRoleId) <= 1)
                return Result.Fail(
                    "Keep at least one active Administrator.\n" +
                    "कम से कम एक सक्रिय Administrator रखना जरूरी है।");
            // A blank new password leaves the stored hash unchanged.
            if (!string.IsNullOrWhiteSpace(newPassword))
            {
                var valid = ValidatePassword(newPassword);
                if (!valid.Success) return valid;
                // Nobody changes their own password without proving the one in use.
                if (_session.CurrentUser?.Id == existing.Id)
                {
                    if (string.IsNullOrEmpty(currentPassword)
                        || !LocalPasswordVerifier.Verify(currentPassword, existing.PasswordHash))
                        return Result.Fail(string.IsNullOrEmpty(currentPassword)
                            ? "Type your current password to change it."
                            : "Your current password is not right.");
                }
            }
            // The username is never copied, so an existing login cannot be renamed through this
            // path.
            existing.FullName = user.FullName;
            existing.RoleId = user.RoleId;
            existing.IsActive = user.IsActive;
            existing.ModifiedAt = DateTime.Now;
            if (!string.IsNullOrWhiteSpace(newPassword))
                existing.PasswordHash = existing.CloudOwnerAccountId == null
                    ? BCrypt.Net.BCrypt.HashPassword(newPassword)
                    : LocalPasswordVerifier.HashCloudOwner(newPassword);
        }
        db.SaveChanges();
        return Result.Ok();
    }

    private static Result ValidatePassword(string password)
    {
        // Whitespace-only input or fewer than 6 characters fails: "12345" fails and "abc123"
        // passes.
        if (string.IsNullOrWhiteSpace(password) || password.Length < 6)
            return Result.Fail(
                "Password must be at least 6 characters.\nकम से कम 6 अक्षर का पासवर्ड रखें।");
        // The factory password and the most common one are refused.
        if (password.Equals("admin", StringComparison.OrdinalIgnoreCase) || password == "123456")
            return Result.Fail(
                "That password is too easy to guess — choose another.\n" +
                "यह पासवर्ड सबको पता है — कोई और चुनें।");
        return Result.Ok();
    }

    /// Result of a quick-PIN sign-in attempt.
    public sealed record QuickPinResult(
        QuickPinOutcome Outcome, User? User = null, int AttemptsLeft = 0);

    /// Outcome of a quick-PIN sign-in attempt.
    public enum QuickPinOutcome
    {
        /// <summary>
        /// The PIN matched; QuickPinResult.User then holds the user with role and permissions
        /// loaded, and AttemptsLeft is set only alongside Wrong.
        /// </summary>
        SignedIn,
        /// The PIN was wrong (and how many tries are left before the lock).
        Wrong,
        /// Too many wrong tries — the lock is on until a password sign-in.
        Locked,
        /// This account has no PIN set — fall back to the password.
        NoPin,
        /// The licence is read-only, so no session of any kind may open.
        Unavailable
    }
}
