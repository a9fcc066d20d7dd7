// Stands in for the EVRAVEX backend, which cannot be had here. It answers what EvravexApiClient
// sends from the catalog, polls and community settings in backend-data.json beside it,
// and keeps sessions, lists, history, reviews, votes and reports in memory until it stops.
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

// Serves a small JSON HTTP API with snake_case property names. Catalog, search, season, community
// and player routes read only data loaded once at start, while list, history, review, vote and
// report routes go through WithSession, which holds the lock on the sessions dictionary and
// resolves the Bearer token to a Session. Tokens come from POST /sessions with an increasing id,
// and deleting a session also drops its reviews. Poll percentages are recomputed from every
// session's votes on each request. Lists and history put the newest entry first, and a report
// counts as a duplicate when it matches an earlier one apart from Details.
var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();

var playerBase = (app.Configuration["PlayerBaseUrl"] ?? "https://player.evravex.example/embed").TrimEnd('/');
var data = JsonSerializer.Deserialize<BackendData>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "backend-data.json")),
    new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })!;
var sessions = new Dictionary<string, Session>();
var reviews = new List<(Session Author, ReviewBody Review)>();
var lastSessionId = 0;

CatalogTitle? Find(int id, string mediaType) => data.Catalog.FirstOrDefault(title => title.Id == id && title.MediaType == mediaType);

object Summary(CatalogTitle title) =>
    new { title.Id, title.MediaType, title.Title, title.Name, title.Overview, title.PosterPath, title.BackdropPath, title.VoteAverage };

CatalogTitle[] Ranked(string mediaType) => data.Catalog.Where(title => title.MediaType == mediaType).OrderByDescending(title => title.VoteAverage).ToArray();

static IResult Error(int status, string message) => Results.Json(new { Error = message }, statusCode: status);

object UserView(Session session) => new { session.Id, Nickname = $"Espectador {session.Id}" };

object PollView(Poll poll, Session? caller)
{
    var votes = sessions.Values.Where(session => session.Votes.ContainsKey(poll.Id)).Select(session => session.Votes[poll.Id]).ToArray();
    return new
    {
        poll.Id, poll.Type, poll.Question, poll.Description, poll.Featured, TotalVotes = votes.Length,
        MyOptionId = caller?.Votes.TryGetValue(poll.Id, out var mine) == true ? mine : (int?)null,
        Options = poll.Options.Select(option => new
        {
            option.Id, option.Label,
            Percentage = votes.Length == 0 ? 0 : Math.Round(100.0 * votes.Count(vote => vote == option.Id) / votes.Length, 1)
        }).ToArray()
    };
}

Session? Caller(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ", StringComparison.Ordinal)
        && sessions.TryGetValue(header["Bearer ".Length..], out var session) ? session : null;

// Every call that needs a session answers 401 without a known token; the lock keeps the in-memory state whole.
IResult WithSession(HttpRequest request, Func<Session, IResult> handle)
{
    lock (sessions) return Caller(request) is { } session ? handle(session) : Error(401, "Sessão inválida ou expirada.");
}

app.MapGet("/health", () => new { Status = "ok" });

app.MapGet("/catalog/home", () => new
{
    Trending = data.Catalog.OrderByDescending(title => title.Popularity).Select(Summary),
    PopularMovies = Ranked("movie").Select(Summary),
    PopularTv = Ranked("tv").Select(Summary)
});

app.MapGet("/catalog/search", (string? query) => new
{
    Data = data.Catalog.Where(title => (title.Title ?? title.Name ?? "").Contains(query ?? "", StringComparison.OrdinalIgnoreCase)).Select(Summary)
});

app.MapGet("/catalog/{mediaType}/{id:int}", (string mediaType, int id) => Find(id, mediaType) is not { } title
    ? Error(404, "Título não encontrado.")
    : Results.Json(new
    {
        title.Id, title.MediaType, title.Title, title.Name, title.Overview, title.PosterPath, title.BackdropPath, title.VoteAverage,
        title.Videos, title.Credits, title.WatchProviders,
        Recommendations = new { Results = title.Recommendations.Select(id => Summary(data.Catalog.Single(other => other.Id == id))) },
        Seasons = (title.Seasons ?? []).Select(season => new { season.SeasonNumber, season.Name })
    }));

app.MapGet("/catalog/tv/{id:int}/seasons/{number:int}", (int id, int number) =>
    Find(id, "tv")?.Seasons?.FirstOrDefault(season => season.SeasonNumber == number) is not { } season
        ? Error(404, "Temporada não encontrada.")
        : Results.Json(new
        {
            season.SeasonNumber, season.Name,
            Episodes = season.Episodes.Select(episode => new { SeasonNumber = number, episode.EpisodeNumber, episode.Name, episode.Overview, episode.StillPath })
        }));

app.MapPost("/sessions", () =>
{
    lock (sessions)
    {
        var session = new Session(++lastSessionId, Guid.NewGuid().ToString("N"));
        sessions[session.Token] = session;
        return Results.Json(new { session.Token, User = UserView(session) }, statusCode: StatusCodes.Status201Created);
    }
});

app.MapGet("/sessions/me", (HttpRequest request) => WithSession(request, session => Results.Json(UserView(session))));

app.MapDelete("/sessions/me", (HttpRequest request) => WithSession(request, session =>
{
    sessions.Remove(session.Token);
    reviews.RemoveAll(review => review.Author == session);
    return Results.NoContent();
}));

app.MapGet("/lists/{list}", (string list, HttpRequest request) => WithSession(request, session =>
    session.Lists.TryGetValue(list, out var entries) ? Results.Json(new { Data = entries.ToArray() }) : Error(404, "Lista não encontrada.")));

app.MapPost("/lists/{list}/toggle", (string list, Entry entry, HttpRequest request) => WithSession(request, session =>
{
    if (!session.Lists.TryGetValue(list, out var entries)) return Error(404, "Lista não encontrada.");
    var saved = !entries.Remove(entry);
    if (saved) entries.Insert(0, entry);
    return Results.Json(new { Saved = saved });
}));

app.MapGet("/history", (HttpRequest request) => WithSession(request, session => Results.Json(new { Data = session.History.ToArray() })));

app.MapPost("/history", (Entry entry, HttpRequest request) => WithSession(request, session =>
{
    session.History.Remove(entry);
    session.History.Insert(0, entry);
    return Results.NoContent();
}));

app.MapGet("/reviews", ([FromQuery(Name = "tmdb_id")] int tmdbId, [FromQuery(Name = "media_type")] string mediaType) =>
{
    lock (sessions)
        return new { Data = reviews.Where(entry => entry.Review.TmdbId == tmdbId && entry.Review.MediaType == mediaType).Select(entry => entry.Review.View()).ToArray() };
});

app.MapPost("/reviews", (ReviewBody review, HttpRequest request) => WithSession(request, session =>
{
    if ((review.Content ?? "").Trim().Length < 10) return Error(400, "A avaliação precisa ter pelo menos 10 caracteres.");
    if (review.Rating is < 0.5 or > 10) return Error(400, "A nota precisa estar entre 0,5 e 10.");
    reviews.Insert(0, (session, review));
    return Results.Json(review.View(), statusCode: StatusCodes.Status201Created);
}));

app.MapGet("/community/config", () => data.Community);

app.MapGet("/polls", (HttpRequest request) =>
{
    lock (sessions) return new { Data = data.Polls.OrderByDescending(poll => poll.Featured).Select(poll => PollView(poll, Caller(request))).ToArray() };
});

app.MapPost("/polls/{id:int}/votes", (int id, VoteBody vote, HttpRequest request) => WithSession(request, session =>
{
    if (data.Polls.FirstOrDefault(poll => poll.Id == id) is not { } poll || poll.Options.All(option => option.Id != vote.OptionId))
        return Error(404, "Enquete ou opção não encontrada.");
    session.Votes[id] = vote.OptionId;
    return Results.Json(PollView(poll, session));
}));

app.MapGet("/player", ([FromQuery(Name = "tmdb_id")] int tmdbId, [FromQuery(Name = "media_type")] string mediaType, int? season, int? episode) =>
{
    var title = Find(tmdbId, mediaType);
    var enabled = title is { Playable: true } && (mediaType == "movie"
        || title.Seasons?.FirstOrDefault(stored => stored.SeasonNumber == season)?.Episodes.Any(stored => stored.EpisodeNumber == episode) == true);
    return new
    {
        Enabled = enabled,
        EmbedUrl = !enabled ? null : mediaType == "movie" ? $"{playerBase}/movie/{tmdbId}" : $"{playerBase}/tv/{tmdbId}/{season}/{episode}"
    };
});

app.MapPost("/player/reports", (ReportBody report, HttpRequest request) => WithSession(request, session =>
{
    var duplicate = session.Reports.Any(earlier => earlier with { Details = null } == report with { Details = null });
    if (!duplicate) session.Reports.Add(report);
    return Results.Json(new { Duplicate = duplicate });
}));

app.Run();

sealed record BackendData(JsonElement Community, Poll[] Polls, CatalogTitle[] Catalog);

sealed record CatalogTitle(int Id, string MediaType, string? Title, string? Name, string Overview, string PosterPath, string BackdropPath,
    double VoteAverage, double Popularity, bool Playable, JsonElement Videos, JsonElement Credits, JsonElement WatchProviders,
    int[] Recommendations, StoredSeason[]? Seasons);

sealed record StoredSeason(int SeasonNumber, string Name, StoredEpisode[] Episodes);

sealed record StoredEpisode(int EpisodeNumber, string Name, string Overview, string StillPath);

sealed record Poll(int Id, string Type, string Question, string? Description, bool Featured, PollOption[] Options);

sealed record PollOption(int Id, string Label);

sealed record Entry(int TmdbId, string MediaType);

sealed record VoteBody(int OptionId);

sealed record ReviewBody(int TmdbId, string MediaType, double Rating, string? Title, string Content, bool ContainsSpoiler)
{
    public object View() => new { Rating, Title, Content, ContainsSpoiler };
}

sealed record ReportBody(int TmdbId, string MediaType, int? Season, int? Episode, string Reason, string? Details);

sealed class Session(int id, string token)
{
    public int Id { get; } = id;
    public string Token { get; } = token;
    public Dictionary<string, List<Entry>> Lists { get; } = new() { ["favorites"] = [], ["watchlist"] = [] };
    public List<Entry> History { get; } = [];
    public Dictionary<int, int> Votes { get; } = [];
    public List<ReportBody> Reports { get; } = [];
}
