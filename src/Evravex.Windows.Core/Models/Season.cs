/*
 * A series season with its episodes; each episode also carries its own season number, so it can be
 * used apart from its season.
 */
using System.Collections.Generic;

namespace Evravex.Windows.Core.Models;

public sealed record Season
{
    public int SeasonNumber { get; init; }
    public string Name { get; init; } = "";
    public IReadOnlyList<Episode> Episodes { get; init; } = [];
}

public sealed record Episode
{
    public int SeasonNumber { get; init; }
    public int EpisodeNumber { get; init; }
    public string Name { get; init; } = "";
    public string? Overview { get; init; }
    public string? StillPath { get; init; }
}
