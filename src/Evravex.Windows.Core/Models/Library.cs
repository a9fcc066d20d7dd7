/*
 * Records the backend sends or takes for pages, saved lists, history and the session; an absent
 * Data reads as empty, an absent media type as movie.
 */
using System.Collections.Generic;

namespace Evravex.Windows.Core.Models;

public sealed record BackendPage<T>
{
    public IReadOnlyList<T> Data { get; init; } = [];
}

public sealed record LibraryEntry
{
    public int TmdbId { get; init; }
    public string MediaType { get; init; } = "movie";
}

public sealed record ListToggleResult
{
    public bool Saved { get; init; }
}

public sealed record SessionUser
{
    public string Nickname { get; init; } = "";
}
