/*
 * Bundles three read-only media item lists into one immutable value.
 */
using System.Collections.Generic;
using Evravex.Windows.Core.Models;

namespace Evravex.Windows.Core.Models;

/// <summary>
/// Record equality compares each list through its own Equals, usually by reference.
/// </summary>
public sealed record HomeSections(
    IReadOnlyList<MediaItem> Trending,
    IReadOnlyList<MediaItem> PopularMovies,
    IReadOnlyList<MediaItem> PopularTv);
