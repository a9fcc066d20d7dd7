/*
 * A published review and the request that publishes one; the request adds the title's id and media
 * type, and Rating takes fractions such as 8.5.
 */
namespace Evravex.Windows.Core.Models;

public sealed record Review
{
    public double Rating { get; init; }
    public string? Title { get; init; }
    public string Content { get; init; } = "";
    public bool ContainsSpoiler { get; init; }
}

public sealed record ReviewRequest
{
    public int TmdbId { get; init; }
    public string MediaType { get; init; } = "movie";
    public double Rating { get; init; }
    public string? Title { get; init; }
    public string Content { get; init; } = "";
    public bool ContainsSpoiler { get; init; }
}
