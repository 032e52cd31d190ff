using System.Net.Http;
using System.Text.RegularExpressions;

namespace VGamepad.Core;

/// <summary>
/// Linux port Network ▸ "Check For Updates": fetch the GitHub project page HTML and match the advertised server version.
/// </summary>
public static class UpdateCheck
{
    /// <summary>
    /// The pattern takes the first "VGamepad-Server.Linux V" followed by dotted digits on the page;
    /// group 1 holds only the number, e.g. "1.3.1".
    /// </summary>
    private static readonly Regex VersionRegex = new(
        @"VGamepad-Server\.Linux\s+V([0-9]+(?:\.[0-9]+)*)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public static async Task<string?> FindAvailableVersionAsync(CancellationToken cancellationToken = default)
    {
        using var client = new HttpClient();
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent",
            $"Mozilla/5.0 (compatible; {AppVersion.ProductLabel}/{AppVersion.Number})");
        client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "text/html, application/xhtml+xml, */*");
        client.Timeout = TimeSpan.FromSeconds(15);

        // Network and HTTP failures, the 15-second timeout and cancellation all surface as
        // exceptions to the caller.
        var html = await client.GetStringAsync(AppVersion.ReleasesUrl, cancellationToken).ConfigureAwait(false);
        var m = VersionRegex.Match(html);
        return m.Success ? m.Groups[1].Value : null;
    }

    public static bool IsNewerThanCurrent(string? availableVersion)
    {
        if (string.IsNullOrWhiteSpace(availableVersion))
            return false;
        // Compared as numbers with missing parts read as 0, so only a version above
        // AppVersion.Number reports true; an unreadable one reports false.
        static Version? Parse(string v) =>
            Version.TryParse(string.Join('.', (v.Trim() + ".0.0.0").Split('.').Take(4)), out var n) ? n : null;
        return Parse(availableVersion) > Parse(AppVersion.Number);
    }
}
