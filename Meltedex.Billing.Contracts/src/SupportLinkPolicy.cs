/*
 * Decides whether a string may serve as a support link. The general check requires an absolute
 * https URL of bounded length with a host, and rejects control characters and user info. The
 * download check adds an exact host match against two names on top of that.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// Governs which support URLs may be stored and opened.
/// </summary>
public static class SupportLinkPolicy
{
    /// <summary>An absolute https URL with a host, no user info and no control characters.</summary>
    public static bool IsAllowedWebUrl(string? value)
    {
        // Strings that are blank, longer than 2048 characters, or contain any control character
        // are refused before parsing.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 2048 || value.Any(char.IsControl))
        {
            return false;
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return false;
        }

        // Plain http and URLs that carry credentials before the host are refused.
        return uri.Scheme == Uri.UriSchemeHttps
            && !string.IsNullOrEmpty(uri.Host)
            && string.IsNullOrEmpty(uri.UserInfo);
    }

    /// <summary>
    /// An allowed web URL whose host is AnyDesk's own site.
    /// </summary>
    public static bool IsAllowedAnyDeskDownloadUrl(string? value)
    {
        if (!IsAllowedWebUrl(value))
        {
            return false;
        }

        // The general check has already rejected null, and the host is compared exactly, so other
        // subdomains and lookalike hosts fail.
        var host = new Uri(value!).Host.ToLowerInvariant();
        return host is "anydesk.com" or "www.anydesk.com";
    }
}
