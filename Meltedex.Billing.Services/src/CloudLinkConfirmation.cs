namespace Meltedex.Billing.Services;

/// <summary>
/// What the firm is shown before confirming that the desktop's company and the cloud firm are the
/// same business.
/// </summary>
public sealed record CloudLinkConfirmation(string LocalCompanyName, string? LocalGstin, Guid CloudFirmId,
    string CloudDisplayName, string CloudOrigin);
