/*
 * Keeps resume positions for many items in one progress.json dictionary keyed by the caller's
 * string. Each save reads the whole file, sets its key and rewrites it, so saving key x over a
 * file that holds key a keeps both. The semaphore makes gets and saves of one instance take turns,
 * so two saves cannot drop each other's key; separate instances on one folder do not share it.
 */
using Evravex.Windows.Core.Models;

namespace Evravex.Windows.Core.Services;

public sealed class PlaybackProgressStore(string? directory)
{
    private readonly string _path = LocalJsonFile.PathFor(directory, "progress.json");
    private readonly SemaphoreSlim _lock = new(1, 1);

    public async Task<PlaybackProgress?> GetAsync(string key, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var saved = await LocalJsonFile.ReadAsync<Dictionary<string, PlaybackProgress>>(_path, cancellationToken);
            return saved is not null && saved.TryGetValue(key, out var progress) ? progress : null;
        }
        finally { _lock.Release(); }
    }

    public async Task SaveAsync(string key, double positionSeconds, double durationSeconds, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            // A missing file starts an empty dictionary.
            var saved = await LocalJsonFile.ReadAsync<Dictionary<string, PlaybackProgress>>(_path, cancellationToken) ?? new();
            saved[key] = new PlaybackProgress(positionSeconds, durationSeconds);
            await LocalJsonFile.WriteAsync(_path, saved, cancellationToken);
        }
        finally { _lock.Release(); }
    }
}
