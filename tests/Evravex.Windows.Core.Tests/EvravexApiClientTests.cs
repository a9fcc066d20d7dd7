/*
 * Each test drives EvravexApiClient against the backend program run in-process by
 * WebApplicationFactory, with ids and titles from its backend-data.json. The factory is shared by
 * every test in the class, so server state such as reviews and poll votes carries across tests,
 * while each NewInstallation gets a fresh temporary folder and so its own session. xUnit builds
 * the class anew for each test, and Dispose deletes the folders that test made.
 */
using System.Net;
using System.Net.Sockets;
using Evravex.Windows.Core.Models;
using Evravex.Windows.Core.Services;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Evravex.Windows.Core.Tests;

// Each job of the app through EvravexApiClient, against the backend stand-in of stubs/ started inside the test run.
public sealed class EvravexApiClientTests(WebApplicationFactory<Program> backend) : IClassFixture<WebApplicationFactory<Program>>, IDisposable
{
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Folders made during one test, removed in Dispose.
    /// </summary>
    private readonly List<string> _folders = [];

    // One installation: its own session store on a temporary folder, as App.xaml.cs builds it.
    private EvravexApiClient NewInstallation(string? folder = null)
    {
        // A fresh folder holds no token, so the first call that needs a session creates one.
        folder ??= Directory.CreateTempSubdirectory("evravex-session-").FullName;
        _folders.Add(folder);
        // The factory's client reaches the in-process server and carries its own BaseAddress,
        // which the constructor takes over EVRAVEX_API_URL.
        return new EvravexApiClient(backend.CreateClient(), new InstallationSessionStore(folder));
    }

    public void Dispose()
    {
        // Distinct because one folder can be registered twice, as in the session test; folders
        // already gone are skipped.
        foreach (var folder in _folders.Distinct().Where(Directory.Exists)) Directory.Delete(folder, true);
    }

    [Fact]
    public async Task HomeShelvesHoldTheTitlesInTheirOrder()
    {
        var home = await NewInstallation().GetHomeAsync(None);

        // Trending follows the backend's popularity order and the shelves its vote-average order,
        // both descending.
        Assert.Equal([201, 101, 105, 204, 102, 202, 103, 203, 104, 106], home.Trending.Select(item => item.Id));
        Assert.Equal([103, 106, 101, 104, 102, 105], home.PopularMovies.Select(item => item.Id));
        Assert.Equal(["Cidade Submersa", "Sinal Perdido", "Os Herdeiros do Vale", "Plantão 24"], home.PopularTv.Select(item => item.DisplayTitle));
        // These items come typed as tv, so NormalizedMediaType keeps that type.
        Assert.All(home.PopularTv, item => Assert.Equal("tv", item.NormalizedMediaType));
    }

    [Fact]
    public async Task SearchFindsAPartOfATitleOrNameIgnoringCase()
    {
        var api = NewInstallation();

        // The backend matches by Contains ignoring case on Title or Name, so the upper-case FAROL
        // still finds one title and a word in no title gives an empty Data.
        Assert.Equal("O Farol de Vidro", Assert.Single(await api.SearchAsync("FAROL", None)).DisplayTitle);
        Assert.Equal(204, Assert.Single(await api.SearchAsync("sinal", None)).Id);
        Assert.Empty(await api.SearchAsync("xilofone", None));
    }

    [Fact]
    public async Task DetailsCarryCastTrailerProvidersRecommendationsAndSeasons()
    {
        var api = NewInstallation();

        var movie = await api.GetDetailsAsync(101, "movie", None);
        Assert.Equal(3, movie.Credits!.Cast.Count);
        Assert.Contains(movie.Videos!.Results, video => video is { Site: "YouTube", Type: "Trailer", Key.Length: > 0 });
        Assert.NotEmpty(movie.WatchProviders!.Results["BR"].Flatrate);
        // Recommendations are stored as ids and come back as summaries in that stored order.
        Assert.Equal([102, 103], movie.Recommendations!.Results.Select(item => item.Id));

        var series = await api.GetDetailsAsync(201, "tv", None);
        Assert.Equal([1, 2], series.Seasons.Select(season => season.SeasonNumber));
        var season = await api.GetSeasonAsync(series.Id, 2, None);
        Assert.Equal([1, 2, 3], season.Episodes.Select(episode => episode.EpisodeNumber));
        // The backend fills each episode's SeasonNumber from the requested season, so all carry 2.
        Assert.All(season.Episodes, episode => Assert.Equal(2, episode.SeasonNumber));

        var missing = await Assert.ThrowsAsync<EvravexApiException>(() => api.GetDetailsAsync(999, "movie", None));
        // The backend's 404 text reaches Message through the error field unchanged.
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Equal("Título não encontrado.", missing.Message);
    }

    [Fact]
    public async Task PlayerIsOfferedOnlyForPlayableTitlesAndExistingEpisodes()
    {
        var api = NewInstallation();

        // The named argument skips the optional season and episode.
        var movie = await api.GetPlayerConfigAsync(101, "movie", cancellationToken: None);
        Assert.True(movie.Enabled);
        // With no PlayerBaseUrl configured, the backend builds the embed URL from its default base
        // plus movie and the id.
        Assert.Equal("https://player.evravex.example/embed/movie/101", movie.EmbedUrl);
        var episode = await api.GetPlayerConfigAsync(201, "tv", 1, 2, None);
        Assert.True(episode.Enabled);
        Assert.Equal(Uri.UriSchemeHttps, new Uri(episode.EmbedUrl).Scheme);
        // 103 is in the catalog, as the home shelves show, so it is refused by its playable flag.
        Assert.False((await api.GetPlayerConfigAsync(103, "movie", cancellationToken: None)).Enabled);
        // Series 201 has only seasons 1 and 2, so season 3 has no episode 1 to offer.
        Assert.False((await api.GetPlayerConfigAsync(201, "tv", 3, 1, None)).Enabled);
    }

    [Fact]
    public async Task ListsToggleTitlesAndEnrichThemNewestFirst()
    {
        var api = NewInstallation();

        // Each toggle that adds puts the title at the front, so favorites becomes 101, then 201
        // before it, then 104 before both.
        Assert.True((await api.ToggleListAsync("favorites", 101, "movie", None)).Saved);
        Assert.True((await api.ToggleListAsync("favorites", 201, "tv", None)).Saved);
        Assert.True((await api.ToggleListAsync("favorites", 104, "movie", None)).Saved);
        Assert.True((await api.ToggleListAsync("watchlist", 102, "movie", None)).Saved);
        // A second toggle of 104 removes it and answers false, leaving favorites as 201, 101.
        Assert.False((await api.ToggleListAsync("favorites", 104, "movie", None)).Saved);

        // 12 exceeds the two entries, so both are loaded, in list order.
        var favorites = await api.EnrichAsync((await api.GetListAsync("favorites", None)).Data, 12, None);
        Assert.Equal(["Cidade Submersa", "O Farol de Vidro"], favorites.Select(item => item.DisplayTitle));
        Assert.Equal(102, Assert.Single((await api.GetListAsync("watchlist", None)).Data).TmdbId);
    }

    [Fact]
    public async Task HistoryKeepsOneEntryATitleNewestFirst()
    {
        var api = NewInstallation();

        await api.RecordHistoryAsync(101, "movie", None);
        await api.RecordHistoryAsync(201, "tv", None);
        // Recording 101 again removes its earlier entry and puts it in front, so history is 101,
        // 201 with no repeat.
        await api.RecordHistoryAsync(101, "movie", None);

        var history = await api.EnrichAsync((await api.GetHistoryAsync(None)).Data, 12, None);
        Assert.Equal(["O Farol de Vidro", "Cidade Submersa"], history.Select(item => item.DisplayTitle));
    }

    [Fact]
    public async Task ReviewsArePublishedAndAShortOneIsRefusedWithTheBackendsMessage()
    {
        var api = NewInstallation();

        // The content is 29 characters, above the backend's minimum of 10, and the rating lies
        // within 0.5 to 10.
        await api.CreateReviewAsync(new ReviewRequest { TmdbId = 104, MediaType = "movie", Rating = 8.5, Content = "Uma vila inteira em silêncio." }, None);
        // Single holds only while no other test in the class reviews 104, since reviews live in
        // the shared backend across tests.
        var review = Assert.Single((await api.GetReviewsAsync(104, "movie", None)).Data);
        Assert.Equal(8.5, review.Rating);
        Assert.Equal("Uma vila inteira em silêncio.", review.Content);

        var refused = await Assert.ThrowsAsync<EvravexApiException>(() =>
            api.CreateReviewAsync(new ReviewRequest { TmdbId = 104, MediaType = "movie", Rating = 5, Content = "Curto." }, None));
        Assert.Equal("A avaliação precisa ter pelo menos 10 caracteres.", refused.Message);
    }

    [Fact]
    public async Task PollVotesSetMyOptionAndPercentagesAndASecondVoteMovesIt()
    {
        // Two folders, so two separate sessions and two voters.
        var first = NewInstallation();
        var second = NewInstallation();

        var config = await first.GetCommunityConfigAsync(None);
        Assert.True(config.Enabled && config.Features.Polls);
        // No session exists yet for first, so no token is sent and MyOptionId stays null.
        var polls = (await first.GetPollsAsync(None)).Data;
        // The backend lists featured polls before the rest.
        Assert.True(polls[0].Featured);
        var battle = Assert.Single(polls, poll => poll.Type == "battle");
        Assert.Null(battle.MyOptionId);

        // With this the only vote on the battle, option 21 has 1 of 1 votes, 100, and the other 0;
        // no other test in the class may vote here.
        var voted = await first.VotePollAsync(battle.Id, 21, None);
        Assert.Equal(21, voted.MyOptionId);
        Assert.Equal([100.0, 0.0], voted.Options.Select(option => option.Percentage));
        await second.VotePollAsync(battle.Id, 21, None);

        // A second vote replaces the first one's earlier choice, so votes are 22 from first and 21
        // from second: 2 in total, 1 of 2 each, 50 and 50.
        var moved = await first.VotePollAsync(battle.Id, 22, None);
        Assert.Equal(22, moved.MyOptionId);
        Assert.Equal(2, moved.TotalVotes);
        Assert.Equal([50.0, 50.0], moved.Options.Select(option => option.Percentage));
        // Moving first's vote leaves second's choice untouched.
        Assert.Equal(21, Assert.Single((await second.GetPollsAsync(None)).Data, poll => poll.Id == battle.Id).MyOptionId);
    }

    [Fact]
    public async Task ASecondReportOfTheSameProblemIsADuplicate()
    {
        var api = NewInstallation();
        var report = new PlayerReportRequest { TmdbId = 201, MediaType = "tv", Season = 1, Episode = 2, Reason = "audio", Details = "Sem som." };

        Assert.False((await api.ReportPlayerAsync(report, None)).Duplicate);
        // The backend compares reports with Details set aside, so changed details still count as
        // the same problem.
        Assert.True((await api.ReportPlayerAsync(report with { Details = "Ainda sem som." }, None)).Duplicate);
    }

    [Fact]
    public async Task OneStoreSharesOneSessionThatIsRenewedWhenForgottenOrDeleted()
    {
        var folder = Directory.CreateTempSubdirectory("evravex-session-").FullName;
        var first = NewInstallation(folder);
        var second = NewInstallation(folder);
        // A token the backend never issued, so the first check gets a 401 and the store is
        // cleared.
        await new InstallationSessionStore(folder).SaveAsync("forgotten-by-a-restart", "Antigo", None);

        // Both calls run on one client, so its semaphore orders them: the first creates the
        // session and the second confirms the saved token.
        var users = await Task.WhenAll(first.EnsureSessionAsync(None), first.EnsureSessionAsync(None));
        Assert.Equal(users[0].Nickname, users[1].Nickname);
        Assert.NotEqual("Antigo", users[0].Nickname);
        // second shares the folder, reads the saved token and gets the same user without creating
        // a session.
        Assert.Equal(users[0].Nickname, (await second.EnsureSessionAsync(None)).Nickname);
        Assert.Equal(users[0].Nickname, await new InstallationSessionStore(folder).GetNicknameAsync(None));
        // Gives the shared session a favorite, so an empty list later proves a different session.
        await second.ToggleListAsync("favorites", 101, "movie", None);

        // Deletes the session on the backend and its file, so second's next call finds no token
        // and creates a session with fresh, empty lists.
        await first.DeleteSessionAsync(None);
        var renewed = await second.EnsureSessionAsync(None);
        Assert.NotEqual(users[0].Nickname, renewed.Nickname);
        Assert.Empty((await second.GetListAsync("favorites", None)).Data);
    }

    [Fact]
    public async Task HealthIsTrueAgainstTheBackendAndFalseWhereNothingListens()
    {
        Assert.True(await NewInstallation().IsHealthyAsync(None));

        // Port 0 lets the system pick a free port; stopping the listener frees it, so connecting
        // there is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // A null folder points the store at the default location, which the health check never
        // reads.
        var nowhere = new EvravexApiClient(new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") }, new InstallationSessionStore(null));
        Assert.False(await nowhere.IsHealthyAsync(None));
    }
}
