/*
 * Immutable positional record holding one party's sync identity, ledger link, contact, tax, credit
 * and balance details, compared by value.
 */
using System;

namespace Meltedex.Billing.Contracts;

public sealed record PartySyncPayload(Guid SyncId, Guid LedgerSyncId, string Name, int PartyType, string StateCode, string? Gstin, string? Phone, string? Email, string? Address, DecimalText CreditLimit, int CreditDays, bool IsWholesale, DecimalText OpeningBalance, int OpeningBalanceType, bool IsSystem, bool IsActive);
