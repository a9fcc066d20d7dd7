/*
 * Persists the installation's session token and nickname as one JSON file through LocalJsonFile.
 * Nothing is cached or locked: each getter reads the file afresh and gives null when it is absent,
 * SaveAsync overwrites it whole, and Clear deletes it, so clients sharing a folder see the latest
 * session.
 */
using System.IO;

namespace Evravex.Windows.Core.Services;

public sealed class InstallationSessionStore(string? directory)
{
    private readonly string _path = LocalJsonFile.PathFor(directory, "session.json");

    public async Task<string?> GetTokenAsync(CancellationToken cancellationToken) =>
        (await LocalJsonFile.ReadAsync<StoredSession>(_path, cancellationToken))?.Token;

    public async Task<string?> GetNicknameAsync(CancellationToken cancellationToken) =>
        (await LocalJsonFile.ReadAsync<StoredSession>(_path, cancellationToken))?.Nickname;

    public Task SaveAsync(string token, string nickname, CancellationToken cancellationToken) =>
        LocalJsonFile.WriteAsync(_path, new StoredSession(token, nickname), cancellationToken);

    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }

    private sealed record StoredSession(string Token, string? Nickname);
}
