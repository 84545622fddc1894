/*
 * Runs GameLibrary against a new temporary root for each test, while sharing the publisher fixture
 * for the class. The tests cover a first install, file checks, repair, launch, resuming a
 * cancelled update, and refusing packages that differ from their signed hashes. Dispose closes the
 * client and removes the root.
 */
using System.Security.Cryptography;
using QuanoMex.Core;
using QuanoMex.Publisher;

namespace QuanoMex.Tests;

public sealed class LibraryTests(Server server) : IClassFixture<Server>, IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("quanomex-").FullName;
    private readonly DistributionClient client = new();
    /// <summary>
    /// A new library is built on each use; it keeps no state beyond its constructor arguments.
    /// </summary>
    private GameLibrary Library => new(root, Server.PublicKey, client);
    /// <summary>
    /// The record keeps the absolute feed address, which InstallAsync later uses to resolve the
    /// package URL.
    /// </summary>
    private async Task<InstallRecord> RecordAsync(Server from) => new(from.FeedUri.AbsoluteUri, await client.FetchFeedAsync(from.FeedUri, default));

    [Fact]
    public async Task InstallsVerifiesAndRepairs()
    {
        // With no record present, there is nothing to report, verify or launch.
        Assert.Null(Library.CurrentRelease());
        await Assert.ThrowsAsync<InvalidOperationException>(() => Library.VerifyAsync(null, default));
        Assert.Throws<InvalidOperationException>(() => Library.Launch());
        await Library.InstallAsync(await RecordAsync(server), null, default);
        Assert.Equal("0.40.0", Library.CurrentRelease()!.Version);
        Assert.Empty(await Library.VerifyAsync(null, default));
        // Appending text changes the file's size, and deleting the other file makes it missing.
        // Both are reported, in release order.
        File.AppendAllText(Path.Combine(root, "Data", "worlds.txt"), "Changed\n");
        File.Delete(Path.Combine(root, "Garnenia.exe"));
        Assert.Equal(["Data/worlds.txt", "Garnenia.exe"], await Library.VerifyAsync(null, default));
        // A repair reinstalls from the stored record.
        await Library.InstallAsync(Library.Current()!, null, default);
        Assert.Empty(await Library.VerifyAsync(null, default));
    }

    [Fact]
    public async Task LaunchStartsTheInstalledGame()
    {
        await Library.InstallAsync(await RecordAsync(server), null, default);
        Library.Launch();
        var started = Path.Combine(root, "started.txt");
        // Polls up to 100 times, 100 ms apart, or about 10 seconds, for the file that the started
        // game is expected to write.
        for (var tries = 0; tries < 100 && !File.Exists(started); tries++) await Task.Delay(100);
        Assert.Contains("started in " + root, File.ReadAllText(started));
    }

    [Fact]
    public async Task CancelledDownloadKeepsTheInstallAndTheRetryResumes()
    {
        await Library.InstallAsync(await RecordAsync(server), null, default);
        var content = Directory.CreateTempSubdirectory("quanomex-content-").FullName;
        Directory.CreateDirectory(Path.Combine(content, "game"));
        // 4 << 20 is 4,194,304 random, incompressible bytes, far more than one 81,920-byte buffer,
        // so the cancel lands partway through the download.
        File.WriteAllBytes(Path.Combine(content, "game", "Garnenia.exe"), RandomNumberGenerator.GetBytes(4 << 20));
        File.WriteAllText(Path.Combine(content, "news.json"), "[]");
        await using var larger = new Server();
        await larger.StartAsync(content, "0.41.0");
        var update = await RecordAsync(larger);
        using var cancel = new CancellationTokenSource();
        // The cancel fires after the first chunk reaches the .partial file, before any file is
        // moved or the record is written.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Library.InstallAsync(update, new Reports(x => { if (x.Completed > 0) cancel.Cancel(); }), cancel.Token));
        // The earlier release is still recorded and its files still match.
        Assert.Equal("0.40.0", Library.CurrentRelease()!.Version);
        Assert.Empty(await Library.VerifyAsync(null, default));
        var resumedAt = -1L;
        // The first report on the retry is the one made before reading, which carries the length
        // already on disk, so a value above zero shows the download resumed.
        await Library.InstallAsync(update, new Reports(x => { if (resumedAt < 0) resumedAt = x.Completed; }), default);
        Assert.True(resumedAt > 0);
        Assert.Equal("0.41.0", Library.CurrentRelease()!.Version);
        Assert.Empty(await Library.VerifyAsync(null, default));
        Directory.Delete(content, true);
    }

    [Fact]
    public async Task PackageOrFileThatDiffersFromTheSignedHashIsRefused()
    {
        var record = await RecordAsync(server);
        var game = FeedSecurity.Verify(record.Envelope, Server.PublicKey).Game!;
        // Both releases are signed with the publisher key, so they pass Verify. The first fails
        // the package hash check in DownloadAsync, and the second fails the per-file check after
        // extraction.
        foreach (var release in new[] { game with { Sha256 = new('0', 64) }, game with { Files = [game.Files[0] with { Sha256 = new('0', 64) }, game.Files[1]] } })
        {
            var forged = record with { Envelope = LocalPublisher.Sign(Json.Write(new Feed { Game = release })) };
            await Assert.ThrowsAsync<InvalidDataException>(() => Library.InstallAsync(forged, null, default));
            // A refused install leaves no record and no game files in root.
            Assert.Null(Library.Current());
            Assert.False(File.Exists(Path.Combine(root, "Garnenia.exe")));
        }
    }

    public void Dispose() { client.Dispose(); Directory.Delete(root, true); }
}
