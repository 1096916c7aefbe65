/*
 * Accepts a URL only as an absolute http or https address with a host and no user-info part,
 * returning the parsed Uri.
 */
namespace TalveLia.Core;

public static class UrlGuard
{
    public static bool TryNormalize(string? url, out Uri? uri)
    {
        uri = null;
        // Empty input, more than 2048 characters, or any whitespace or control character fails
        // before parsing.
        if (string.IsNullOrEmpty(url) || url.Length > 2048 || url.Any(c => char.IsControl(c) || char.IsWhiteSpace(c))) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)) return false;
        if ((!string.Equals(parsed.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) ||
            string.IsNullOrEmpty(parsed.Host) || parsed.UserInfo.Length > 0) return false;
        uri = parsed;
        return true;
    }
}
