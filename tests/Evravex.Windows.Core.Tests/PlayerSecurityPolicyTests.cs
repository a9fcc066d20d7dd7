/*
 * Tests PlayerSecurityPolicy, built from the player URI and an optional host list, on which
 * resources it blocks and which top-level navigations it allows.
 */
using Evravex.Windows.Core.Services;

namespace Evravex.Windows.Core.Tests;

public class PlayerSecurityPolicyTests
{
    private static readonly Uri PlayerUri = new("https://player.evravex.example/embed/movie/27205");

    [Fact]
    public void BlocksListedHostsAndTheirSubdomainsButNeverThePlayer()
    {
        // Passing null for the list selects a built-in list that includes doubleclick.net, matched
        // without regard to case.
        var builtIn = new PlayerSecurityPolicy(PlayerUri, null);
        Assert.True(builtIn.IsBlockedResource("https://doubleclick.net/ad.js"));
        Assert.True(builtIn.IsBlockedResource("https://static.DoubleClick.net/pixel.gif"));
        // Hosts match on whole labels, so a name that merely ends in the same text is not blocked.
        Assert.False(builtIn.IsBlockedResource("https://notdoubleclick.net/ad.js"));
        Assert.False(builtIn.IsBlockedResource("https://cdn.videos.example/stream.m3u8"));
        Assert.False(builtIn.IsBlockedResource("not a uri"));

        // A custom list replaces the built-in one. The player's own host stays allowed even though
        // evravex.example covers it.
        var custom = new PlayerSecurityPolicy(PlayerUri, [".ads.example", "evravex.example"]);
        Assert.True(custom.IsBlockedResource("https://pop.ads.example/open"));
        Assert.True(custom.IsBlockedResource("https://tracker.evravex.example/t"));
        Assert.False(custom.IsBlockedResource("https://player.evravex.example/embed/tv/1/1/1"));
        Assert.False(custom.IsBlockedResource("https://doubleclick.net/ad.js"));
    }

    [Fact]
    public void AllowsTopLevelNavigationOnlyOverHttpsOnThePlayersHost()
    {
        var policy = new PlayerSecurityPolicy(PlayerUri, null);
        Assert.True(policy.IsAllowedTopLevelNavigation("https://player.evravex.example/embed/movie/550"));
        // An uppercase host and the explicit default port 443 still match.
        Assert.True(policy.IsAllowedTopLevelNavigation("https://PLAYER.evravex.example:443/embed/tv/1/1/2"));
        // Plain http, subdomains of the player host, other hosts and relative paths are all
        // refused.
        Assert.False(policy.IsAllowedTopLevelNavigation("http://player.evravex.example/embed/movie/550"));
        Assert.False(policy.IsAllowedTopLevelNavigation("https://ads.player.evravex.example/"));
        Assert.False(policy.IsAllowedTopLevelNavigation("https://popads.net/landing"));
        Assert.False(policy.IsAllowedTopLevelNavigation("/embed/movie/550"));
    }
}
