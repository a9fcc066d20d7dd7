/*
 * Community records: a poll with its options and vote total, and the settings that switch features
 * on. MyOptionId is null until the caller's session votes, and Percentage is out of 100, such as
 * 50 for one of two votes.
 */
using System.Collections.Generic;

namespace Evravex.Windows.Core.Models;

public sealed record Poll
{
    public int Id { get; init; }
    public string Type { get; init; } = "poll";
    public string Question { get; init; } = "";
    public string? Description { get; init; }
    public bool Featured { get; init; }
    public int TotalVotes { get; init; }
    public int? MyOptionId { get; init; }
    public IReadOnlyList<PollOption> Options { get; init; } = [];
}

public sealed record PollOption
{
    public int Id { get; init; }
    public string Label { get; init; } = "";
    public double Percentage { get; init; }
}

public sealed record CommunityConfig
{
    public bool Enabled { get; init; }
    public CommunityFeatures Features { get; init; } = new();
}

public sealed record CommunityFeatures
{
    public bool Polls { get; init; }
}
