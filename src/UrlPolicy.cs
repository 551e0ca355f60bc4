namespace TDAi.Desktop;

/// <summary>
/// Which addresses the chat window trusts. Each check takes the raw string WebView2 hands over and
/// answers false, never throws, for anything that does not read as an absolute URI.
/// </summary>
static class UrlPolicy
{
    const string SiteHost = "assistant.example";

    /// <summary>
    /// https on the site's host and default port. Look-alikes such as
    /// https://assistant.example.other.test/ or https://assistant.example@other.test/ have another Host.
    /// </summary>
    internal static bool TrustedSite(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
        && parsed.Scheme == Uri.UriSchemeHttps
        && parsed.IsDefaultPort
        && string.Equals(parsed.Host, SiteHost, StringComparison.OrdinalIgnoreCase);

    /// <summary>The page's own blob URLs: "blob:" followed by a trusted site address.</summary>
    internal static bool OwnBlob(string uri) =>
        uri is not null && uri.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) && TrustedSite(uri.Substring(5));

    /// <summary>What frames and requests may load. Inline data: URIs never reach the network.</summary>
    internal static bool TrustedResource(string uri) =>
        TrustedSite(uri) || OwnBlob(uri) || (uri is not null && uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase));

    /// <summary>Links for the default browser: absolute http or https only, so no javascript: or file:.</summary>
    internal static bool ExternalLink(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps);
}
