namespace Privenex.Adapters.Windows;


public static class UrlPolicy
{
    /// <summary>
    /// Longer input is refused before any parsing work.
    /// </summary>
    public const int MaxLength = 2048;

    /// <summary>Grant URL rule: HTTPS, a public host, no credentials, no controls or spaces, no shell metacharacters.</summary>
    public static bool TryValidate(string value, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrEmpty(value) || value.Length > MaxLength) { return false; }
        foreach (var ch in value)
        {
            // Quotes, angle brackets, pipes, carets, backticks, braces and backslashes are refused
            // outright, since the address may reach a shell or command line.
            if (char.IsWhiteSpace(ch) || char.IsControl(ch) || ch is '"' or '\'' or '<' or '>' or '|' or '^' or '`' or '{' or '}' or '\\')
            {
                return false;
            }
        }
        // The literal prefix check refuses case variants and leading text that the parser would
        // still accept.
        if (!value.StartsWith("https://", StringComparison.Ordinal)
            || !Uri.TryCreate(value, UriKind.Absolute, out var parsed)
            || parsed.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(parsed.UserInfo))
        {
            return false;
        }
        // Only DNS names holding a dot: IP literals and single labels are refused.
        if (parsed.HostNameType != UriHostNameType.Dns
            || parsed.Host.Length == 0
            || parsed.Host.StartsWith('-')
            || !parsed.Host.Contains('.', StringComparison.Ordinal))
        {
            return false;
        }
        uri = parsed;
        return true;
    }

    /// <summary>Whether the shown host is the requested one, ignoring a leading <c>www.</c> label.</summary>
    public static bool SameSite(string? shown, string requested)
    {
        static string Bare(string h) => h.StartsWith("www.", StringComparison.Ordinal) && h.Length > 4 && h.IndexOf('.', 4) > 4 ? h[4..] : h;
        return shown is not null
            && (string.Equals(shown, requested, StringComparison.Ordinal)
                || string.Equals(Bare(shown), Bare(requested), StringComparison.Ordinal));
    }

    /// <summary>What a browser address bar shows for the current page, reduced to a host (the scheme may be omitted by the app). Null for searches and unreadable text.</summary>
    public static string? HostFromAddressBar(string? shown)
    {
        if (string.IsNullOrWhiteSpace(shown)) { return null; }
        var text = shown.Trim();
        if (!text.Contains("://", StringComparison.Ordinal)) { text = "https://" + text; }
        return Uri.TryCreate(text, UriKind.Absolute, out var parsed)
            && (parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeHttp)
            && parsed.HostNameType == UriHostNameType.Dns
            ? parsed.Host.ToLowerInvariant() : null;
    }
}
