/*
 * Defines one immutable positional record that bundles a firm's identity, tax settings, setup
 * state, tax history and payment and bank account lists into a single response value.
 */
using System;
using System.Collections.Generic;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// Only the first eleven values are required; each later one has a default, so omitted ones arrive
/// as Guid.Empty, DateOnly.MinValue, zero, false or null. Record equality compares the list members
/// by reference, not by their contents.
/// </summary>
public sealed record MobileFirmResponse(
    Guid FirmId,
    string Name,
    string? Gstin,
    string StateCode,
    string? Address,
    string? Phone,
    string FinancialYearLabel,
    DateOnly FinancialYearStart,
    DateOnly FinancialYearEnd,
    string TimeZoneId,
    string GstScheme,
    Guid FinancialYearSyncId = default,
    DateOnly BusinessDate = default,
    int CompositionCategory = 0,
    string? InvoiceTemplateJson = null,
    string? InvoiceTerms = null,
    string? OpeningState = null,
    string? OpeningSource = null,
    string? City = null,
    string? Pincode = null,
    string? Email = null,
    string? Pan = null,
    string? UpiId = null,
    int BusinessType = 0,
    int GstSchemeValue = 0,
    string? DefaultItemCategory = null,
    bool BillingSetupRequired = false,
    IReadOnlyList<string>? MissingSetupFields = null,
    long ProfileRevision = 0,
    FirmGstHistoryV1? GstHistory = null,
    bool GstChangeSupported = false,
    IReadOnlyList<MobilePaymentAccount>? PaymentAccounts = null,
    bool BillAccountChoiceEnabled = false,
    bool CanAddBankAccounts = false,
    IReadOnlyList<MobileBooksBank>? BooksBanksNotOnBills = null);
