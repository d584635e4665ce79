/*
 * Support contact record where phone, WhatsApp and email are required and the four link fields
 * default to null.
 */
namespace Meltedex.Billing.Contracts;

public sealed record SubscriptionSupportContactResponse(
    string Phone,
    string WhatsApp,
    string Email,
    string? WebsiteUrl = null,
    string? PricingUrl = null,
    string? YouTubeUrl = null,
    string? RemoteSupportDownloadUrl = null);
