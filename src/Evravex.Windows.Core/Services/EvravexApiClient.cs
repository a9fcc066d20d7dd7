/*
 * Turns each app request into one HTTP call against a base address fixed at construction. Catalog,
 * review reading, community config and player lookups go out without a token; list, history,
 * review writing, voting, reporting and session calls first get one through EnsureTokenAsync,
 * which confirms or replaces the token held by InstallationSessionStore. Every call but the health
 * check goes through SendRawAsync, which adds the bearer header and JSON body and turns a failed
 * status into an exception, and SendAsync then reads the typed body. Polls send the stored token
 * as it is, or none.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Evravex.Windows.Core.Models;

namespace Evravex.Windows.Core.Services;

// Speaks the EVRAVEX backend's contract: snake_case JSON, an anonymous session per
// installation sent as a bearer token, and EvravexApiException with the backend's own message.
public sealed class EvravexApiClient
{
    /// <summary>
    /// Used only when the HttpClient has no BaseAddress and EVRAVEX_API_URL is unset or empty.
    /// </summary>
    private const string DefaultBaseAddress = "https://api.evravex.example/";

    /// <summary>
    /// Shared by request bodies and responses: the Web defaults make reading case-insensitive, and
    /// snake_case maps TmdbId to tmdb_id and PosterPath to poster_path in both directions.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    private readonly HttpClient _http;
    private readonly InstallationSessionStore _sessionStore;
    /// <summary>
    /// Allows one holder, so EnsureTokenAsync runs one caller at a time per client; two clients on
    /// the same session folder each have their own semaphore and are not serialized against each
    /// other.
    /// </summary>
    private readonly SemaphoreSlim _sessionLock = new(1, 1);
    private readonly Uri _baseAddress;

    public EvravexApiClient(HttpClient http, InstallationSessionStore sessionStore)
    {
        _http = http;
        _sessionStore = sessionStore;
        // The HttpClient's own BaseAddress wins, then a non-empty EVRAVEX_API_URL, then the
        // default.
        var address = http.BaseAddress?.ToString()
            ?? (Environment.GetEnvironmentVariable("EVRAVEX_API_URL") is { Length: > 0 } configured ? configured : DefaultBaseAddress);
        // The trailing slash matters because new Uri(base, path) replaces the last segment of a
        // base without one: a base ending in /api joined with health gives /health, while one
        // ending in /api/ gives /api/health.
        _baseAddress = new Uri(address.EndsWith('/') ? address : address + "/");
    }

    /// <summary>
    /// Reports reachability instead of throwing: a refused connection or an HttpClient timeout
    /// gives false, and so does a failed status, since this bypasses SendRawAsync; only a cancelled
    /// caller token lets the exception out.
    /// </summary>
    public async Task<bool> IsHealthyAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _http.GetAsync(new Uri(_baseAddress, "health"), cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    public Task<HomeSections> GetHomeAsync(CancellationToken cancellationToken) =>
        SendAsync<HomeSections>(HttpMethod.Get, "catalog/home", null, null, cancellationToken);

    /// <summary>
    /// The query is escaped so spaces and ampersands stay inside the parameter; only the page's
    /// Data list is returned.
    /// </summary>
    public async Task<IReadOnlyList<MediaItem>> SearchAsync(string query, CancellationToken cancellationToken) =>
        (await SendAsync<BackendPage<MediaItem>>(HttpMethod.Get, $"catalog/search?query={Uri.EscapeDataString(query)}", null, null, cancellationToken)).Data;

    /// <summary>
    /// mediaType goes into the path exactly as given, so pass the lowercase tv or movie form that
    /// NormalizedMediaType gives.
    /// </summary>
    public Task<MediaItem> GetDetailsAsync(int id, string mediaType, CancellationToken cancellationToken) =>
        SendAsync<MediaItem>(HttpMethod.Get, $"catalog/{mediaType}/{id}", null, null, cancellationToken);

    public Task<Season> GetSeasonAsync(int id, int seasonNumber, CancellationToken cancellationToken) =>
        SendAsync<Season>(HttpMethod.Get, $"catalog/tv/{id}/seasons/{seasonNumber}", null, null, cancellationToken);

    /// <summary>
    /// Gives the user of the stored session once the backend confirms it, or of a session created
    /// on the spot.
    /// </summary>
    public async Task<SessionUser> EnsureSessionAsync(CancellationToken cancellationToken) =>
        (await EnsureTokenAsync(cancellationToken)).User;

    /// <summary>
    /// Because this goes through EnsureTokenAsync, an installation without a valid session first
    /// gets one and then deletes it. A failing DELETE throws before Clear, so the stored token
    /// stays.
    /// </summary>
    public async Task DeleteSessionAsync(CancellationToken cancellationToken)
    {
        var (token, _) = await EnsureTokenAsync(cancellationToken);
        // The empty block only disposes the response; its body is not read.
        using (await SendRawAsync(HttpMethod.Delete, "sessions/me", null, token, cancellationToken)) { }
        _sessionStore.Clear();
    }

    /// <summary>
    /// The token is awaited before SendAsync is called, so a missing session is created before the
    /// list request goes out.
    /// </summary>
    public async Task<BackendPage<LibraryEntry>> GetListAsync(string list, CancellationToken cancellationToken) =>
        await SendAsync<BackendPage<LibraryEntry>>(HttpMethod.Get, $"lists/{list}", null, (await EnsureTokenAsync(cancellationToken)).Token, cancellationToken);

    public async Task<ListToggleResult> ToggleListAsync(string list, int id, string mediaType, CancellationToken cancellationToken) =>
        await SendAsync<ListToggleResult>(HttpMethod.Post, $"lists/{list}/toggle", new LibraryEntry { TmdbId = id, MediaType = mediaType },
            (await EnsureTokenAsync(cancellationToken)).Token, cancellationToken);

    public async Task<BackendPage<LibraryEntry>> GetHistoryAsync(CancellationToken cancellationToken) =>
        await SendAsync<BackendPage<LibraryEntry>>(HttpMethod.Get, "history", null, (await EnsureTokenAsync(cancellationToken)).Token, cancellationToken);

    public async Task RecordHistoryAsync(int id, string mediaType, CancellationToken cancellationToken)
    {
        var (token, _) = await EnsureTokenAsync(cancellationToken);
        using (await SendRawAsync(HttpMethod.Post, "history", new LibraryEntry { TmdbId = id, MediaType = mediaType }, token, cancellationToken)) { }
    }

    // Loads the details of the first entries in their order; a title the catalog no longer has is left out.
    public async Task<IReadOnlyList<MediaItem>> EnrichAsync(IReadOnlyList<LibraryEntry> entries, int max, CancellationToken cancellationToken)
    {
        // All detail requests start at once, and Task.WhenAll keeps results in input order however
        // they finish; with max 2 and entries 201, 101, 104 only 201 and 101 are fetched. A 404
        // becomes null, but any other failure faults the whole call.
        var details = await Task.WhenAll(entries.Take(max).Select(async entry =>
        {
            try { return await GetDetailsAsync(entry.TmdbId, entry.MediaType, cancellationToken); }
            catch (EvravexApiException exception) when (exception.StatusCode == HttpStatusCode.NotFound) { return null; }
        }));
        // OfType drops the nulls of missing titles, so the result can be shorter than the entries
        // taken.
        return details.OfType<MediaItem>().ToArray();
    }

    public Task<BackendPage<Review>> GetReviewsAsync(int id, string mediaType, CancellationToken cancellationToken) =>
        SendAsync<BackendPage<Review>>(HttpMethod.Get, $"reviews?tmdb_id={id}&media_type={mediaType}", null, null, cancellationToken);

    public async Task<Review> CreateReviewAsync(ReviewRequest review, CancellationToken cancellationToken) =>
        await SendAsync<Review>(HttpMethod.Post, "reviews", review, (await EnsureTokenAsync(cancellationToken)).Token, cancellationToken);

    public Task<CommunityConfig> GetCommunityConfigAsync(CancellationToken cancellationToken) =>
        SendAsync<CommunityConfig>(HttpMethod.Get, "community/config", null, null, cancellationToken);

    /// <summary>
    /// This call neither creates nor checks a session: a stored token goes out even if the backend
    /// has dropped it, and with none no Authorization header is sent.
    /// </summary>
    public async Task<BackendPage<Poll>> GetPollsAsync(CancellationToken cancellationToken) =>
        await SendAsync<BackendPage<Poll>>(HttpMethod.Get, "polls", null, await _sessionStore.GetTokenAsync(cancellationToken), cancellationToken);

    /// <summary>
    /// The anonymous body is written as option_id through the snake_case options.
    /// </summary>
    public async Task<Poll> VotePollAsync(int pollId, int optionId, CancellationToken cancellationToken) =>
        await SendAsync<Poll>(HttpMethod.Post, $"polls/{pollId}/votes", new { OptionId = optionId },
            (await EnsureTokenAsync(cancellationToken)).Token, cancellationToken);

    /// <summary>
    /// Season and episode are appended only when given, so a movie request carries neither; as they
    /// come before the token, callers name cancellationToken when they leave them out.
    /// </summary>
    public Task<PlayerConfig> GetPlayerConfigAsync(int id, string mediaType, int? season = null, int? episode = null,
        CancellationToken cancellationToken = default) =>
        SendAsync<PlayerConfig>(HttpMethod.Get,
            $"player?tmdb_id={id}&media_type={mediaType}" + (season is null ? "" : $"&season={season}") + (episode is null ? "" : $"&episode={episode}"),
            null, null, cancellationToken);

    public async Task<PlayerReportResult> ReportPlayerAsync(PlayerReportRequest report, CancellationToken cancellationToken) =>
        await SendAsync<PlayerReportResult>(HttpMethod.Post, "player/reports", report, (await EnsureTokenAsync(cancellationToken)).Token, cancellationToken);

    // One caller at a time, so pages that ask at once share the single session created here. A
    // stored token the backend no longer knows (401) is dropped and a new session is started.
    private async Task<(string Token, SessionUser User)> EnsureTokenAsync(CancellationToken cancellationToken)
    {
        // The wait sits outside try, so a cancelled wait, which never took the slot, does not
        // release it.
        await _sessionLock.WaitAsync(cancellationToken);
        try
        {
            // The file is re-read on every call and a stored token is confirmed with sessions/me,
            // so even a valid session costs one round trip.
            var token = await _sessionStore.GetTokenAsync(cancellationToken);
            if (token is not null)
            {
                // Only a 401 discards the token; any other failure, network or server, propagates
                // and leaves it stored.
                try { return (token, await SendAsync<SessionUser>(HttpMethod.Get, "sessions/me", null, token, cancellationToken)); }
                catch (EvravexApiException exception) when (exception.StatusCode == HttpStatusCode.Unauthorized) { _sessionStore.Clear(); }
            }

            // A new session is asked for without a token; the answer carries the token and its
            // user together.
            var created = await SendAsync<CreatedSession>(HttpMethod.Post, "sessions", null, null, cancellationToken);
            // Saved before returning, so other clients reading the same folder pick up this
            // session instead of making their own.
            await _sessionStore.SaveAsync(created.Token, created.User.Nickname, cancellationToken);
            return (created.Token, created.User);
        }
        finally { _sessionLock.Release(); }
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, string? token, CancellationToken cancellationToken)
    {
        // The response is disposed once its body is read.
        using var response = await SendRawAsync(method, path, body, token, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken))!;
    }

    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, object? body, string? token, CancellationToken cancellationToken)
    {
        // The request is disposed after sending; the response it produces is not.
        using var request = new HttpRequestMessage(method, new Uri(_baseAddress, path));
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The body is serialized by its runtime type, so an anonymous object such as the vote body
        // keeps its properties.
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        var response = await _http.SendAsync(request, cancellationToken);
        // On success the response goes back undisposed and the caller owns it, as SendAsync and
        // the empty using blocks show.
        if (response.IsSuccessStatusCode) return response;

        using (response)
        {
            string? message = null;
            // The text comes from the error field of a JSON body; a body that does not parse as
            // JSON, or lacks that field, falls back to the generic message with the numeric
            // status, for example 502.
            try { message = (await response.Content.ReadFromJsonAsync<ErrorBody>(Json, cancellationToken))?.Error; }
            catch (JsonException) { }
            throw new EvravexApiException(message ?? $"O servidor respondeu com o código {(int)response.StatusCode}. Tente novamente.", response.StatusCode);
        }
    }

    /// <summary>
    /// Shape of the answer to POST sessions: the token plus its user.
    /// </summary>
    private sealed record CreatedSession(string Token, SessionUser User);

    /// <summary>
    /// Reads only the error field of a failed response.
    /// </summary>
    private sealed record ErrorBody(string? Error);
}
