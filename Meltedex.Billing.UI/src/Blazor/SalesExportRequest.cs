/*
 * Carries the date range, text and filter for a sales export, with optional user, machine, action,
 * entity and GST identity.
 */
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Blazor;

public sealed record SalesExportRequest(DateTime From, DateTime To, string? Text, string Filter,
  string? User = null, string? Machine = null, string? Action = null, string? Entity = null, GstFilingIdentity? GstIdentity = null);
