/*
 * Pairs the sync id of the replaced invoice with the replacement invoice command.
 */
using System;

namespace Meltedex.Billing.Contracts
{
    public sealed record SalesInvoiceReplaceV1(
        Guid OriginalInvoiceSyncId,
        SalesInvoiceCommandV1 Replacement);
}
