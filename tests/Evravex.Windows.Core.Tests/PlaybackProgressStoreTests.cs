/*
 * Checks that a PlaybackProgressStore keeps playback progress in a folder, so that a new instance
 * on the same folder reads what an earlier one saved.
 */
using Evravex.Windows.Core.Services;

namespace Evravex.Windows.Core.Tests;

public class PlaybackProgressStoreTests
{
    [Fact]
    public async Task ProgressSavedByOneStoreIsReadByTheNextOnTheSameFolder()
    {
        var folder = Directory.CreateTempSubdirectory("evravex-progress-").FullName;
        try
        {
            var first = new PlaybackProgressStore(folder);
            await first.SaveAsync("movie:27205:0:0", 100, 8880, CancellationToken.None);
            await first.SaveAsync("tv:1399:1:2", 42.5, 3300, CancellationToken.None);
            // Saving the same key again replaces the 100-second entry, so the read below sees
            // 1234.5.
            await first.SaveAsync("movie:27205:0:0", 1234.5, 8880, CancellationToken.None);

            var afterRestart = new PlaybackProgressStore(folder);
            var movie = await afterRestart.GetAsync("movie:27205:0:0", CancellationToken.None);
            Assert.Equal(1234.5, movie!.PositionSeconds);
            Assert.Equal(8880, movie.DurationSeconds);
            Assert.Equal(42.5, (await afterRestart.GetAsync("tv:1399:1:2", CancellationToken.None))!.PositionSeconds);
            // A key that was never saved reads back as null.
            Assert.Null(await afterRestart.GetAsync("tv:1399:1:3", CancellationToken.None));
        }
        finally { Directory.Delete(folder, true); }
    }
}
