/*
 * The embed answer for a title or episode, a problem report with optional season and episode,
 * whether that report repeated an earlier one, and a local resume point in seconds.
 */
namespace Evravex.Windows.Core.Models;

public sealed record PlayerConfig
{
    public bool Enabled { get; init; }
    public string EmbedUrl { get; init; } = "";
}

public sealed record PlayerReportRequest
{
    public int TmdbId { get; init; }
    public string MediaType { get; init; } = "movie";
    public int? Season { get; init; }
    public int? Episode { get; init; }
    public string Reason { get; init; } = "other";
    public string? Details { get; init; }
}

public sealed record PlayerReportResult
{
    public bool Duplicate { get; init; }
}

public sealed record PlaybackProgress(double PositionSeconds, double DurationSeconds);
