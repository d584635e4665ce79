/*
 * Holds item and batch choices; a batch displays its number, plus its expiry as month/year when
 * one is known.
 */
using System;

namespace Meltedex.Billing.Services
{
    public sealed record StockGuideItemChoice(int ItemId, string Code, string Name);

    public sealed record StockGuideBatchChoice(string Key, string Number, DateTime? ExpiryDate, decimal Quantity)
    {
        public string Display => ExpiryDate is null
            ? Number
            : $"{Number} - EXP {ExpiryDate:MM'/'yy}";
    }
}
