using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// One bank row offered to the mobile add-bank flow, so operators can link
/// their new payment account to an existing bank row.
/// </summary>
public sealed record MobileBooksBank(
    Guid SyncId,
    string Name);

/// <summary>One bank-account row in the mobile list.</summary>
public sealed record MobilePaymentAccount(
    string Id,
    string Label,
    string BankName,
    string BankAccount,
    string BankIfsc,
    string BankBranch,
    string UpiId,
    bool IsDefault,
    string DisplayName,
    string? AccountName = null);

/// <summary>
/// Request body for adding a bank account from the mobile app.
/// </summary>
public sealed record MobileAddBankAccountRequest(
    [property: JsonPropertyName("bankName")] string BankName,
    [property: JsonPropertyName("accountNumber")] string AccountNumber,
    [property: JsonPropertyName("expectedProfileRevision")] long ExpectedProfileRevision,
    [property: JsonPropertyName("ifsc")] string? Ifsc = null,
    [property: JsonPropertyName("makeDefault")] bool MakeDefault = false,
    [property: JsonPropertyName("branch")] string? Branch = null,
    [property: JsonPropertyName("upiId")] string? UpiId = null,
    /// <summary>
    /// When non-null, the existing bank row the new payment account is linked
    /// to instead of creating a new bank and account pair.
    /// </summary>
    [property: JsonPropertyName("useBooksBank")] Guid? UseBooksBank = null,
    /// <summary>
    /// True when the operator explicitly chose to add another account, so a
    /// new account row is always added instead of reusing an existing one.
    /// </summary>
    [property: JsonPropertyName("addAsNewBooksBank")] bool AddAsNewBooksBank = false);
