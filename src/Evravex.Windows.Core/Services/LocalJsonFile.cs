/*
 * Reads and writes one whole value per file with System.Text.Json's default options, so names are
 * stored as the C# properties spell them, not in snake_case. A missing file reads as default, null
 * for the reference types the stores use, and a file that does not parse throws. Nothing here
 * locks, so callers order their own reads and writes.
 */
using System.IO;
using System.Text.Json;

namespace Evravex.Windows.Core.Services;

// The stores keep one JSON file each under LocalApplicationData/EVRAVEX, or under the folder given.
internal static class LocalJsonFile
{
    public static string PathFor(string? directory, string fileName) => Path.Combine(
        directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVRAVEX"),
        fileName);

    public static async Task<T?> ReadAsync<T>(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return default;
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream, cancellationToken: cancellationToken);
    }

    public static async Task WriteAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        // The folder is created on first write; File.Create then truncates any earlier content.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, value, cancellationToken: cancellationToken);
    }
}
