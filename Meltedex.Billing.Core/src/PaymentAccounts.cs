/*
 * Keeps a firm's list of bill payment accounts as a JSON array and decides which account each
 * printed bill shows. Parse and Tidy turn stored JSON into a capped, deduplicated list with at
 * most one default. ForSaving adds the strict checks needed before storage, and MirrorDefault
 * copies the default back into the older single-account template keys. AfterLegacyEdit turns an
 * edit of those keys into an edit of the default account. At print time ForBill prefers the bill's
 * own snapshot, written by SnapshotJson and read by FromSnapshot, and falls back to the template
 * keys only when the bill has none.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Meltedex.Billing.Core;

/// <summary>
/// Payment methods that bills can use, stored as a JSON array. A snapshot
/// taken at issue keeps one account in the same shape, so old bills stay true
/// after the firm changes its accounts.
/// </summary>
public static class PaymentAccounts
{
    /// Enough for a firm's banks and UPIs; past this the bill block stops being
    /// a short letterhead strip.
    public const int MaxAccounts = 5;

    /// The snapshot token for a bill that shows no account.
    public const string NoAccount = "-";

    /// <summary>
    /// Null properties are left out when writing, so stored and snapshot JSON carry only the fields
    /// that are set.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// Tolerant read: malformed / foreign JSON is an empty list.
    /// Rows that matter for printing are kept; empty ones are dropped.
    public static IReadOnlyList<PaymentAccount> Parse(string? json)
    {
        // Null, empty or blank input gives an empty list without attempting a parse.
        if (string.IsNullOrWhiteSpace(json))
            return [];
        try
        {
            // A JSON null literal deserialises to null and becomes an empty list; text that cannot
            // be read as an account list throws JsonException and is caught below.
            var raw = JsonSerializer.Deserialize<List<PaymentAccount>>(json, Json) ?? [];
            return Tidy(raw);
        }
        catch (JsonException)
        {
            return [];
        }
    }

    public static string? Serialize(IEnumerable<PaymentAccount> accounts)
    {
        var list = Tidy(accounts);
        return list.Count == 0 ? null : JsonSerializer.Serialize(list, Json);
    }

    /// The account new bills use; null when the firm has none.
    public static PaymentAccount? Default(IReadOnlyList<PaymentAccount> accounts)
        => accounts.FirstOrDefault(a => a.IsDefault);

    /// Normalise a collection before it is stored or printed: cap the count,
    /// drop empties, mint missing or repeated ids, and keep at most one default.
    public static IReadOnlyList<PaymentAccount> Tidy(IEnumerable<PaymentAccount> accounts)
    {
        // Ids seen so far, compared case-sensitively, so "A1" and "a1" count as different ids.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<PaymentAccount>();
        var defaultTaken = false;
        foreach (var raw in accounts)
        {
            var a = raw.Normalized();
            if (a.IsEmpty) continue;
            // A blank id, or one an earlier row already used, gets a fresh id. For example, two
            // rows with id "x" keep "x" on the first and get a new Guid on the second. When the id
            // is new, ids.Add has already recorded it, so the next Add does nothing.
            var id = string.IsNullOrWhiteSpace(a.Id) || !ids.Add(a.Id) ? NewId() : a.Id;
            ids.Add(id);
            // Only the first row flagged default keeps the flag, and later ones are cleared. The
            // ledger link and review flag are dropped from rows with no bank account number, such
            // as a UPI-only row.
            var dflt = a.IsDefault && !defaultTaken;
            defaultTaken |= dflt;
            result.Add(a with
            {
                Id = id, IsDefault = dflt,
                LedgerSyncId = string.IsNullOrWhiteSpace(a.BankAccount) ? null : a.LedgerSyncId,
                OpeningBalanceReviewNeeded = string.IsNullOrWhiteSpace(a.BankAccount) ? null : a.OpeningBalanceReviewNeeded
            });
            // Rows past the fifth kept row are dropped silently. ForSaving counts first, so a save
            // refuses them instead of losing them.
            if (result.Count == MaxAccounts)
                break;
        }
        return result;
    }

    /// <summary>
    /// 32 hex digits with no hyphens.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// Storage rules. Tidy is deliberately lenient; a save refuses the mistakes
    /// a print could not show.
    public static Result<IReadOnlyList<PaymentAccount>> ForSaving(IReadOnlyList<PaymentAccount> accounts)
    {
        // Counted before Tidy, because Tidy would truncate to MaxAccounts and hide the excess.
        if (accounts.Count(a => !a.Normalized().IsEmpty) > MaxAccounts)
            return Result<IReadOnlyList<PaymentAccount>>.Fail($"A firm can keep up to {MaxAccounts} accounts on its bills.");
        var list = Tidy(accounts);
        // Account numbers are compared on letters and digits only, ignoring case, so "0012 3456"
        // and "00-123456" count as the same account.
        if (list.Where(a => !string.IsNullOrWhiteSpace(a.BankAccount))
                .GroupBy(a => new string(a.BankAccount!.Where(char.IsLetterOrDigit).ToArray()), StringComparer.OrdinalIgnoreCase)
                .Any(g => g.Count() > 1))
            return Result<IReadOnlyList<PaymentAccount>>.Fail("This bank account number is already on bills.");
        // Two accounts linked to the same ledger id fail the save.
        if (list.Where(a => a.LedgerSyncId is not null)
                .GroupBy(a => a.LedgerSyncId!.Value)
                .Any(g => g.Count() > 1))
            return Result<IReadOnlyList<PaymentAccount>>.Fail("Each account on bills needs its own bank ledger.");
        // A lone account always becomes the default, even if the form left it unflagged.
        if (list.Count == 1 && !list[0].IsDefault)
            list = [list[0] with { IsDefault = true }];
        // Tidy has already kept at most one default, so this only catches several accounts with
        // none.
        if (list.Count > 1 && Default(list) is null)
            return Result<IReadOnlyList<PaymentAccount>>.Fail("Choose which account bills use by default.");
        return Result<IReadOnlyList<PaymentAccount>>.Ok(list);
    }

    /// One account from the legacy single-account template keys —
    /// also the fallback at print time when the accounts JSON is empty.
    public static PaymentAccount LegacyFrom(string? templateJson)
    {
        JsonObject? o = null;
        // A parse failure, or JSON that is not an object, leaves o null, so every field reads as
        // null.
        try { o = string.IsNullOrWhiteSpace(templateJson) ? null : JsonNode.Parse(templateJson) as JsonObject; }
        catch (JsonException) { }
        // Only string values are read; a number or other non-string value under a key reads as
        // null. The capitalised UpiId key wins over the older upiId.
        string? Field(string key) => o?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? PaymentAccount.Clean(s) : null;
        return new PaymentAccount(
            Id: "",
            Label: null,
            BankName: Field("BankName"),
            BankAccount: Field("BankAccount"),
            BankIfsc: Field("BankIfsc"),
            BankBranch: Field("BankBranch"),
            UpiId: Field("UpiId") ?? Field("upiId"),
            IsDefault: false).Normalized();
    }

    /// Mirror the default into the legacy keys of the template — so a junk or
    /// foreign template can never survive the save and leave the old bank
    /// printing. null = no template left at all.
    public static string? MirrorDefault(string? templateJson, IReadOnlyList<PaymentAccount> accounts)
    {
        JsonObject root;
        // Unrelated keys in a valid template object are kept; malformed or non-object JSON is
        // replaced by an empty object.
        try { root = (string.IsNullOrWhiteSpace(templateJson) ? null : JsonNode.Parse(templateJson) as JsonObject) ?? new JsonObject(); }
        catch (JsonException) { root = new JsonObject(); }
        // With no default, every bank and UPI key is removed below.
        var d = Default(accounts);
        SetOrRemove(root, "BankName", d?.BankName);
        SetOrRemove(root, "BankAccount", d?.BankAccount);
        SetOrRemove(root, "BankIfsc", d?.BankIfsc);
        SetOrRemove(root, "BankBranch", d?.BankBranch);
        root.Remove("upiId");                   // retired alias — drop on save
        SetOrRemove(root, "UpiId", d?.UpiId);
        // An object left with no keys yields null rather than "{}".
        return root.Count == 0 ? null : root.ToJsonString();

        static void SetOrRemove(JsonObject o, string key, string? value)
        {
            // A blank value removes the key instead of writing an empty string; any other value is
            // trimmed.
            if (string.IsNullOrWhiteSpace(value)) o.Remove(key);
            else o[key] = value.Trim();
        }
    }

    /// The form's single legacy fields are an edit of the default account: they
    /// rewrite it in place (never silently create a second account), create the
    /// first account when there is none and there is room, and remove the default
    /// when emptied — so its bank never survives into the mirrored template.
    public static IReadOnlyList<PaymentAccount> AfterLegacyEdit(
        IReadOnlyList<PaymentAccount> accounts, PaymentAccount before, PaymentAccount after)
    {
        // Unchanged legacy fields return the same list untouched, so unrelated form saves never
        // rewrite the accounts.
        if (before.SameDetails(after))
            return accounts;
        var current = Default(accounts);
        // Emptied fields delete the default account. The rest are kept with no default, which
        // ForSaving rejects when more than one remains.
        if (after.IsEmpty)
            return current is null ? accounts : Tidy(accounts.Where(a => a.Id != current.Id));
        // Only the bank and UPI fields of the default are replaced; its id, label and flag stay.
        // The ledger link survives only when the cleaned account number is unchanged, ignoring
        // case.
        if (current is not null)
            return Tidy(accounts.Select(a => a.Id == current.Id
                ? a with
                {
                    BankName = after.BankName, BankAccount = after.BankAccount,
                    BankIfsc = after.BankIfsc, BankBranch = after.BankBranch,
                    UpiId = after.UpiId,
                    LedgerSyncId = string.Equals(PaymentAccount.Clean(a.BankAccount), PaymentAccount.Clean(after.BankAccount),
                        StringComparison.OrdinalIgnoreCase) ? a.LedgerSyncId : null
                }
                : a));
        // Reached only when there is no default. The edit becomes a new default account if fewer
        // than five exist; otherwise it is dropped and the list is returned unchanged.
        return accounts.Count < MaxAccounts
            ? Tidy(accounts.Append(after with { Id = NewId(), IsDefault = true }))
            : accounts;
    }

    /// The accounts in effect: the accounts JSON when it is set, else the
    /// legacy fields synthesised into one account.
    public static IReadOnlyList<PaymentAccount> Effective(string? accountsJson, string? templateJson)
    {
        var parsed = Parse(accountsJson);
        // Any non-blank accounts JSON wins, even when it parses to nothing, such as "[]" or
        // malformed text. The legacy keys are read only when that JSON is absent or blank.
        if (parsed.Count > 0 || !string.IsNullOrWhiteSpace(accountsJson))
            return parsed;                      // [] = explicitly no accounts
        var legacy = LegacyFrom(templateJson);
        // The synthesised account always gets the fixed id "legacy" and is the default.
        return legacy.IsEmpty ? [] : [legacy with { Id = "legacy", IsDefault = true }];
    }

    /// The account snapshot kept on a bill — same shape, so a saved bill never
    /// reads the firm's CURRENT account.
    public static string? SnapshotJson(PaymentAccount? account)
        => account is null || account.IsEmpty ? NoAccount
            : JsonSerializer.Serialize(
                account.Normalized() with
                {
                    IsDefault = false, LedgerSyncId = null, OpeningBalanceReviewNeeded = null
                }, Json);

    public static PaymentAccount? FromSnapshot(string? json)
    {
        // The NoAccount token and blank input both mean the bill shows no account.
        if (string.IsNullOrWhiteSpace(json) || json == NoAccount)
            return null;
        try
        {
            // Malformed JSON, or a snapshot with no printable details, also gives null.
            var a = JsonSerializer.Deserialize<PaymentAccount>(json, Json)?.Normalized();
            return a is null || a.IsEmpty ? null : a;
        }
        catch (JsonException) { return null; }
    }

    /// Which account a printed bill shows: its own snapshot when it has one
    /// (NoAccount = no bank), else the legacy template fields.
    public static PaymentAccount? ForBill(string? billSnapshotJson, string? templateJson)
    {
        // A non-blank snapshot is final even when it cannot be read; the bill then shows no
        // account rather than falling back to the template.
        if (!string.IsNullOrWhiteSpace(billSnapshotJson))
            return FromSnapshot(billSnapshotJson);
        var legacy = LegacyFrom(templateJson);
        return legacy.IsEmpty ? null : legacy;
    }
}
