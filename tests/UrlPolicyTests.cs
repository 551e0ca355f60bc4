namespace TDAi.Desktop.Tests;

public sealed class UrlPolicyTests
{
    /// <summary>
    /// Only https on the default port with the exact host passes; suffix hosts, user-info tricks,
    /// relative and null input fail.
    /// </summary>
    [Theory]
    [InlineData("https://assistant.example/?desktop=1&widget=1", true)]
    [InlineData("http://assistant.example/", false)]
    [InlineData("https://assistant.example:8443/", false)]
    [InlineData("https://assistant.example.other.test/", false)]
    [InlineData("https://assistant.example@other.test/", false)]
    [InlineData("/relative", false)]
    [InlineData(null, false)]
    public void TrustedSite(string? uri, bool expected) => Assert.Equal(expected, UrlPolicy.TrustedSite(uri!));

    /// <summary>
    /// A blob counts only when its inner origin is the site's own.
    /// </summary>
    [Theory]
    [InlineData("blob:https://assistant.example/7f1c", true)]
    [InlineData("blob:https://other.test/7f1c", false)]
    [InlineData("https://assistant.example/7f1c", false)]
    [InlineData("blob:", false)]
    public void OwnBlob(string uri, bool expected) => Assert.Equal(expected, UrlPolicy.OwnBlob(uri));

    /// <summary>
    /// Own-site URLs, own blobs and inline data load; other hosts and local files do not.
    /// </summary>
    [Theory]
    [InlineData("https://assistant.example/app.js", true)]
    [InlineData("blob:https://assistant.example/7f1c", true)]
    [InlineData("data:image/png;base64,iVBORw0KGgo=", true)]
    [InlineData("https://tracker.other.test/pixel.gif", false)]
    [InlineData("file:///etc/passwd", false)]
    public void TrustedResource(string uri, bool expected) => Assert.Equal(expected, UrlPolicy.TrustedResource(uri));

    /// <summary>
    /// Only absolute http and https links open outside; script, file, relative and unparsable links
    /// are refused.
    /// </summary>
    [Theory]
    [InlineData("https://other.test/page", true)]
    [InlineData("http://other.test/page", true)]
    [InlineData("javascript:alert(1)", false)]
    [InlineData("file:///C:/Windows/notepad.exe", false)]
    [InlineData("/relative", false)]
    [InlineData("not a uri", false)]
    public void ExternalLink(string uri, bool expected) => Assert.Equal(expected, UrlPolicy.ExternalLink(uri));
}
