namespace Meltedex.Billing.Services;

/// <summary>One ledger row of the Trial Balance: its closing balance, side-bucketed.</summary>
/// <param name="Ledger">Ledger name.</param>
/// <param name="Group">Ledger group name.</param>
/// <param name="Debit">Debit-side balance amount (0 if credit balance).</param>
/// <param name="Credit">Credit-side balance amount (0 if debit balance).</param>
public record TrialBalanceRow(string Ledger, string Group, decimal Debit, decimal Credit);
