/*
 * One record serves both short listings and full details: the nested parts are nullable and stay
 * null when a response omits them, while Seasons defaults to empty. DisplayTitle and
 * NormalizedMediaType give one title and one lowercase type whichever field is filled; a MediaType
 * of " TV " reads as tv, and so does a missing type with only Name set. WatchProviders keys
 * regions by code, such as BR, each splitting providers into flatrate, rent and buy lists.
 */
using System.Collections.Generic;

namespace Evravex.Windows.Core.Models;

public sealed record MediaItem
{
    public int Id { get; init; }
    public string? MediaType { get; init; }
    public string? Title { get; init; }
    public string? Name { get; init; }
    public string? Overview { get; init; }
    public string? PosterPath { get; init; }
    public string? BackdropPath { get; init; }
    public double? VoteAverage { get; init; }
    public ResultList<Video>? Videos { get; init; }
    public Credits? Credits { get; init; }
    public WatchProviders? WatchProviders { get; init; }
    public ResultList<MediaItem>? Recommendations { get; init; }
    public IReadOnlyList<Season> Seasons { get; init; } = [];

    /// <summary>
    /// Title wins when both are set; with neither, the result is an empty string rather than null.
    /// </summary>
    public string DisplayTitle => Title ?? Name ?? "";

    // Movies carry a title and series a name, so an item without a known type is told by those.
    public string NormalizedMediaType => MediaType?.Trim().ToLowerInvariant() switch
    {
        "tv" => "tv",
        "movie" => "movie",
        _ => Title is null && Name is not null ? "tv" : "movie"
    };
}

public sealed record ResultList<T>
{
    public IReadOnlyList<T> Results { get; init; } = [];
}

public sealed record Video
{
    public string Key { get; init; } = "";
    public string? Site { get; init; }
    public string? Type { get; init; }
}

public sealed record Credits
{
    public IReadOnlyList<CastMember> Cast { get; init; } = [];
}

public sealed record CastMember
{
    public string Name { get; init; } = "";
    public string? Character { get; init; }
    public string? ProfilePath { get; init; }
}

public sealed record WatchProviders
{
    public IReadOnlyDictionary<string, WatchProviderRegion> Results { get; init; } = new Dictionary<string, WatchProviderRegion>();
}

public sealed record WatchProviderRegion
{
    public IReadOnlyList<WatchProvider> Flatrate { get; init; } = [];
    public IReadOnlyList<WatchProvider> Rent { get; init; } = [];
    public IReadOnlyList<WatchProvider> Buy { get; init; } = [];
}

public sealed record WatchProvider
{
    public int ProviderId { get; init; }
    public string ProviderName { get; init; } = "";
}
