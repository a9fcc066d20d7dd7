/*
 * Built from the player's URI, it judges single resource requests and navigations and produces a
 * script for the page. Blocking matches a listed host or any subdomain of it, lowercased, and
 * never the player's own host; navigation is allowed only over https to exactly the player host.
 */
using System.Text.Json;

namespace Evravex.Windows.Core.Services;

// Keeps the embedded player on its own host: ad and pop-up networks are refused, top-level
// navigation stays on the player's https host, and pages may not open windows or leave by a link.
public sealed class PlayerSecurityPolicy
{
    private static readonly string[] DefaultBlockedHosts =
    [
        "doubleclick.net", "googlesyndication.com", "googleadservices.com", "adnxs.com", "popads.net",
        "popcash.net", "propellerads.com", "adsterra.com", "exoclick.com", "juicyads.com", "onclickads.net"
    ];

    private readonly string _playerHost;
    private readonly string[] _blockedHosts;

    public PlayerSecurityPolicy(Uri playerUri, IEnumerable<string>? blockedHosts)
    {
        _playerHost = playerUri.Host;
        // A supplied list replaces the defaults instead of adding to them; entries are trimmed,
        // stripped of leading dots and lowercased, so such entries still match.
        _blockedHosts = (blockedHosts ?? DefaultBlockedHosts).Select(host => host.Trim().TrimStart('.').ToLowerInvariant()).ToArray();
    }

    public bool IsBlockedResource(string uri)
    {
        // Relative or unparsable URIs are not blocked, and the player host passes even when it is
        // listed.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed) || IsPlayerHost(parsed)) return false;
        var host = parsed.Host.ToLowerInvariant();
        // The dot before the suffix keeps a host that merely ends in the same letters from
        // matching.
        return _blockedHosts.Any(blocked => host == blocked || host.EndsWith("." + blocked, StringComparison.Ordinal));
    }

    /// <summary>
    /// A subdomain of the player host, or an http URL to it, is refused.
    /// </summary>
    public bool IsAllowedTopLevelNavigation(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && parsed.Scheme == Uri.UriSchemeHttps && IsPlayerHost(parsed);

    /// <summary>
    /// The host is JSON-serialized into a quoted script string. Links are checked in the capture
    /// phase, before page handlers; one is stopped if its target names another window or its
    /// resolved hostname differs from the player host, and window.open gives null.
    /// </summary>
    public string CreateClickGuardScript() =>
        "(() => {\n" +
        "  const playerHost = " + JsonSerializer.Serialize(_playerHost) + ";\n" +
        "  window.open = () => null;\n" +
        "  document.addEventListener(\"click\", event => {\n" +
        "    const link = event.target instanceof Element ? event.target.closest(\"a[href]\") : null;\n" +
        "    if (!link) return;\n" +
        "    const opensWindow = link.target !== \"\" && !/^_(self|parent|top)$/i.test(link.target);\n" +
        "    if (opensWindow || new URL(link.href, location.href).hostname !== playerHost) {\n" +
        "      event.preventDefault();\n" +
        "      event.stopImmediatePropagation();\n" +
        "    }\n" +
        "  }, true);\n" +
        "})();";

    private bool IsPlayerHost(Uri uri) => uri.Host.Equals(_playerHost, StringComparison.OrdinalIgnoreCase);
}
