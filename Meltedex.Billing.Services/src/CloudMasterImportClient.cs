/*
 * Connects this shop's import and migration screens to its linked cloud account, one request per
 * call. Every public call first checks that the local data belongs to an operational cloud firm
 * and that a link exists, then reads the current link and sign-in, builds a fresh HTTP client for
 * the link's origin and forwards the request. Failures come back as Result failures carrying a
 * plain message rather than exceptions, and a success that carries no value counts as a failure.
 * No state is kept between calls, so the methods can be called in any order, though the server may
 * refuse uploads until a start date is set.
 */
using System.Net.Http.Json;
using Meltedex.Billing.Api.Import;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Microsoft.EntityFrameworkCore;

namespace Meltedex.Billing.Services;

public sealed record CloudImportStartMigration(DateOnly StartDate);

/// <summary>
/// Checklist progress as the server reports it: the start date plus one flag for each step of the
/// migration.
/// </summary>
public sealed record CloudImportMigrationPlan(
    DateOnly? StartDate,
    bool ItemsSaved,
    bool StockSaved,
    bool PartiesSaved,
    bool OutstandingSaved,
    bool LedgersSaved,
    bool TotalsChecked);

/// <summary>
/// Pairs the totals the server currently holds with its last stored review, so a screen can show
/// both side by side.
/// </summary>
public sealed record CloudImportTotalsView(
    ImportMigrationTotalsService.Totals Actual,
    ImportMigrationTotalsService.Review LastReview);

/// <summary>
/// Holds only the injected services, which every method reads on each call; each method builds its
/// own HTTP client instead of caching one.
/// </summary>
public sealed class CloudMasterImportClient(
    IDbContextFactory<BillingDbContext> factory,
    CloudFirmLinkService links,
    ICloudSyncCredentialSource credentials) : IMasterImportClient, IMigrationChecklistClient
{
    /// <summary>
    /// The database context is short-lived and disposed at the end of this method. Both conditions
    /// must hold, so a linked shop whose local data is not an operational cloud firm still reports
    /// false.
    /// </summary>
    public bool Available()
    {
        using var db = factory.CreateDbContext();
        return CloudWriteSafety.IsOperationalCloudFirm(db) && links.Current() is not null;
    }

    public async Task<Result<CloudImportMigrationPlan?>> MigrationPlanAsync(CancellationToken ct = default)
    {
        // The link is fetched again below rather than taken from Available, and checked for null
        // once more. A missing link and a missing sign-in share the same sign-in message.
        if (!Available()) return Result<CloudImportMigrationPlan?>.Fail("Connect this shop to Meltedex Cloud first.");
        var binding = links.Current();
        var sign = await credentials.CurrentAsync(ct);
        if (binding is null || sign is null) return Result<CloudImportMigrationPlan?>.Fail("Sign in to Meltedex Cloud first.");

        // A failed client build and a missing client both give the connection message, before any
        // request is sent.
        var client = CloudHttpClientFactory.Create(binding.CloudOrigin, CloudHttpClientFactory.InteractiveTimeout);
        if (!client.Success || client.Value is null)
            return Result<CloudImportMigrationPlan?>.Fail("Could not connect to Meltedex Cloud.");

        // The result type allows null, but a null plan is treated as a failure, so Ok here always
        // carries a plan.
        var response = await client.Value.ReadImportMigrationPlanAsync(sign, ct);
        return response.Success && response.Value is not null
            ? Result<CloudImportMigrationPlan?>.Ok(response.Value)
            : Result<CloudImportMigrationPlan?>.Fail("Could not load migration progress. Check the connection.");
    }

    public async Task<Result<CloudImportMigrationPlan>> StartMigrationAsync(
        DateOnly startDate,
        CancellationToken ct = default)
    {
        if (!Available()) return Result<CloudImportMigrationPlan>.Fail("Connect this shop to Meltedex Cloud first.");
        var binding = links.Current();
        var sign = await credentials.CurrentAsync(ct);
        if (binding is null || sign is null) return Result<CloudImportMigrationPlan>.Fail("Sign in to Meltedex Cloud first.");

        var client = CloudHttpClientFactory.Create(binding.CloudOrigin, CloudHttpClientFactory.InteractiveTimeout);
        if (!client.Success || client.Value is null)
            return Result<CloudImportMigrationPlan>.Fail("Could not connect to Meltedex Cloud.");

        // The date is sent unchanged with no local check, so any refusal, such as a date the
        // server will not accept, surfaces only as the generic message below.
        var response = await client.Value.StartImportMigrationAsync(sign, startDate, ct);
        return response.Success && response.Value is not null
            ? Result<CloudImportMigrationPlan>.Ok(response.Value)
            : Result<CloudImportMigrationPlan>.Fail("Could not save the start date. Check the year and try again.");
    }

    public async Task<Result<CloudImportTotalsView>> TotalsAsync(
        ImportMigrationTotalsService.Expected? expected = null,
        CancellationToken ct = default)
    {
        if (!Available()) return Result<CloudImportTotalsView>.Fail("Connect this shop to Meltedex Cloud first.");
        var binding = links.Current(); var sign = await credentials.CurrentAsync(ct);
        if (binding is null || sign is null) return Result<CloudImportTotalsView>.Fail("Sign in to Meltedex Cloud first.");
        var client = CloudHttpClientFactory.Create(binding.CloudOrigin, CloudHttpClientFactory.InteractiveTimeout);
        if (!client.Success || client.Value is null)
            return Result<CloudImportTotalsView>.Fail("Could not connect to Meltedex Cloud.");
        // With no expected figures, this only reads the stored totals. With expected figures, it
        // sends them so the server compares them against the actual totals, and the returned view
        // reflects that check.
        var response = expected is null
            ? await client.Value.ReadImportTotalsAsync(sign, ct)
            : await client.Value.CheckImportTotalsAsync(sign, expected, ct);
        return response.Success && response.Value is not null
            ? Result<CloudImportTotalsView>.Ok(response.Value)
            : Result<CloudImportTotalsView>.Fail("Could not check these figures. Refresh and try again.");
    }

    public async Task<Result<CloudImportReview>> ReviewAsync(
        byte[] bytes,
        string fileName,
        CancellationToken ct = default,
        string? entity = null,
        bool fromMigrationChecklist = false)
    {
        if (!Available()) return Result<CloudImportReview>.Fail("Connect this shop to Meltedex Cloud first.");

        var binding = links.Current();
        var sign = await credentials.CurrentAsync(ct);
        if (binding is null || sign is null)
            return Result<CloudImportReview>.Fail("Sign in to Meltedex Cloud first.");

        // XML exports get a fixed three-minute timeout, and every other file gets the interactive
        // one. The suffix test ignores case, so "Stock.XML" gets three minutes while "items.csv"
        // does not.
        var timeout = fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
            ? TimeSpan.FromMinutes(3)
            : CloudHttpClientFactory.InteractiveTimeout;
        var client = CloudHttpClientFactory.Create(binding.CloudOrigin, timeout);
        if (!client.Success || client.Value is null)
            return Result<CloudImportReview>.Fail("Could not connect to Meltedex Cloud.");

        // Both optional arguments are passed through as given; the cancellation token sits between
        // the file name and the entity in this call.
        var response = await client.Value.ReviewImportAsync(
            sign, bytes, fileName, ct, entity, fromMigrationChecklist);
        if (response.Success && response.Value is not null)
            return Result<CloudImportReview>.Ok(response.Value);

        // Turns the server's error code into advice the user can act on. Any code not listed here,
        // or no code at all, falls to the last message, which points at the connection.
        var message = response.ErrorCode switch
        {
            "transactions_separate" => "This file contains bills. Choose a master file for items or parties.",
            "party_balance_not_supported" => "This file has customer or supplier balances. Contact support before adding them.",
            "batch_not_supported" => "This file has item batches that need a separate import.",
            "masters_missing" => "No items or customer/supplier parties were found in this file.",
            "item_details_ambiguous" => "Some item units or tax prices need a separate import.",
            "stock_snapshot_unavailable" => "This Tally file has old opening stock. Use an item export showing current stock.",
            "stock_columns_missing" => "Choose a stock summary with item names and quantities.",
            "stock_columns_unknown" => "This stock file has batch or pack details we cannot read safely.",
            "migration_not_started" => "Choose the migration start date first.",
            "outstanding_columns_missing" => "Choose a list with party, bill type, number, dates and unpaid amount.",
            "opening_file_required" => "Choose an Excel or CSV list from your start date.",
            "ledger_columns_missing" => "Choose account balances with debit and credit amounts.",
            "ledger_columns_ambiguous" => "Use debit and credit columns, or one amount with its debit/credit side.",
            "headers_unknown" =>
                "We couldn't find item or party names in this file. Try a different export.",
            "headers_ambiguous" => "This file has more than one list. Export one list at a time.",
            _ => "Could not read this file. Check your connection and try again.",
        };
        return Result<CloudImportReview>.Fail(message);
    }

    /// <summary>
    /// Follows the same guard, client and request sequence as the other calls, using the
    /// interactive timeout; any refusal gives one generic message whatever the server's reason.
    /// </summary>
    public async Task<Result<CloudImportSaved>> SaveAsync(
        CloudImportSave save,
        CancellationToken ct = default)
    {
        if (!Available()) return Result<CloudImportSaved>.Fail("Connect this shop to Meltedex Cloud first.");

        var binding = links.Current();
        var sign = await credentials.CurrentAsync(ct);
        if (binding is null || sign is null)
            return Result<CloudImportSaved>.Fail("Sign in to Meltedex Cloud first.");

        var client = CloudHttpClientFactory.Create(
            binding.CloudOrigin, CloudHttpClientFactory.InteractiveTimeout);
        if (!client.Success || client.Value is null)
            return Result<CloudImportSaved>.Fail("Could not connect to Meltedex Cloud.");

        // Only a non-null saved result counts as success; the save payload is sent as given, with
        // no local check.
        var response = await client.Value.SaveImportAsync(sign, save, ct);
        return response.Success && response.Value is not null
            ? Result<CloudImportSaved>.Ok(response.Value)
            : Result<CloudImportSaved>.Fail("Could not add these entries. Refresh and try again.");
    }

    /// <summary>
    /// Row pages are fetched from the server on each call. The failure message asks for the file to
    /// be chosen again, so a lost or expired upload shows the same advice as a network failure.
    /// </summary>
    public async Task<Result<ImportRowPageResult>> RowsAsync(
        ImportRowQuery query,
        CancellationToken ct = default)
    {
        if (!Available()) return Result<ImportRowPageResult>.Fail("Connect this shop to Meltedex Cloud first.");
        var binding = links.Current(); var sign = await credentials.CurrentAsync(ct);
        if (binding is null || sign is null) return Result<ImportRowPageResult>.Fail("Sign in to Meltedex Cloud first.");
        var client = CloudHttpClientFactory.Create(
            binding.CloudOrigin, CloudHttpClientFactory.InteractiveTimeout);
        if (!client.Success || client.Value is null)
            return Result<ImportRowPageResult>.Fail("Could not connect to Meltedex Cloud.");
        var response = await client.Value.ReadImportRowsAsync(sign, query, ct);
        return response.Success && response.Value is not null
            ? Result<ImportRowPageResult>.Ok(response.Value)
            : Result<ImportRowPageResult>.Fail("Could not load these rows. Choose the file again.");
    }

    /// <summary>
    /// Sends the chosen column mapping for the server to check and returns its summary. A refusal
    /// of any kind gives the one message below.
    /// </summary>
    public async Task<Result<CloudImportSummary>> ReviewMappingAsync(
        CloudImportMappingReview review,
        CancellationToken ct = default)
    {
        if (!Available()) return Result<CloudImportSummary>.Fail("Connect this shop to Meltedex Cloud first.");
        var binding = links.Current(); var sign = await credentials.CurrentAsync(ct);
        if (binding is null || sign is null) return Result<CloudImportSummary>.Fail("Sign in to Meltedex Cloud first.");
        var client = CloudHttpClientFactory.Create(
            binding.CloudOrigin, CloudHttpClientFactory.InteractiveTimeout);
        if (!client.Success || client.Value is null)
            return Result<CloudImportSummary>.Fail("Could not connect to Meltedex Cloud.");
        var response = await client.Value.ReviewImportMappingAsync(sign, review, ct);
        return response.Success && response.Value is not null
            ? Result<CloudImportSummary>.Ok(response.Value)
            : Result<CloudImportSummary>.Fail("Could not check these columns. Try again.");
    }
}

/// <summary>Plain reason for one row that could not be read.</summary>
public sealed record CloudImportIssue(int Row, string? Field, string Message);
