/*
 * Tests feed fetching, signature checks and address rules against the local publisher that the
 * shared Server fixture runs with its sample content.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuanoMex.Core;
using QuanoMex.Publisher;

namespace QuanoMex.Tests;

public sealed class FeedTests(Server server) : IClassFixture<Server>
{
    [Fact]
    public async Task FetchesAndVerifiesTheSignedFeed()
    {
        using var client = new DistributionClient();
        var feed = FeedSecurity.Verify(await client.FetchFeedAsync(server.FeedUri, default), Server.PublicKey);
        // These values come from the sample content. The files are listed in ordinal path order,
        // and there is no launcher because the fixture passes only the two required arguments.
        Assert.Equal(3, feed.Posts.Count);
        Assert.Equal("Update", feed.Posts[0].Category);
        Assert.Null(feed.Posts[2].PublishedAt);
        Assert.Equal("0.40.0", feed.Game!.Version);
        Assert.Equal(["Data/worlds.txt", "Garnenia.exe"], feed.Game.Files.Select(x => x.Path));
        Assert.Null(feed.Launcher);
        // A 404 reaches EnsureSuccessStatusCode, which throws HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.FetchFeedAsync(new(server.FeedUri, "missing.json"), default));
    }

    [Fact]
    public async Task RefusesTamperedForeignAndMalformedFeeds()
    {
        using var client = new DistributionClient();
        var envelope = await client.FetchFeedAsync(server.FeedUri, default);
        // Changing the payload after signing makes verification fail.
        Assert.Throws<CryptographicException>(() => FeedSecurity.Verify(envelope with { Payload = envelope.Payload.Replace("0.40.0", "0.41.0") }, Server.PublicKey));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The signature is well formed but comes from a different P-256 key, so it is still
        // refused.
        Assert.Throws<CryptographicException>(() => FeedSecurity.Verify(envelope with { Signature = Convert.ToBase64String(other.SignData(Encoding.UTF8.GetBytes(envelope.Payload), HashAlgorithmName.SHA256)) }, Server.PublicKey));
        Assert.Throws<InvalidDataException>(() => FeedSecurity.Verify(envelope with { Signature = "not base64!" }, Server.PublicKey));
        Assert.Throws<InvalidDataException>(() => FeedSecurity.Verify(null, Server.PublicKey));
        // Signed, but not a feed.
        Assert.Throws<InvalidDataException>(() => FeedSecurity.Verify(LocalPublisher.Sign("null"), Server.PublicKey));
        // A null list in a non-nullable member is rejected because the options respect nullable
        // annotations.
        Assert.Throws<JsonException>(() => FeedSecurity.Verify(LocalPublisher.Sign("{\"posts\": null}"), Server.PublicKey));
        // A release missing its required constructor values, such as url, bytes and sha256, is
        // rejected rather than half filled.
        Assert.Throws<JsonException>(() => FeedSecurity.Verify(LocalPublisher.Sign("{\"game\": {\"version\": \"0.40.0\"}}"), Server.PublicKey));
    }

    [Fact]
    public void TransportUriAcceptsHttpsAndLocalHttpOnly()
    {
        // The surrounding spaces are trimmed before parsing.
        Assert.Equal("https://updates.garnenia.test/feed.json", FeedSecurity.TransportUri(" https://updates.garnenia.test/feed.json ").AbsoluteUri);
        Assert.Equal("http://localhost:5080/feed.json", FeedSecurity.TransportUri("http://localhost:5080/feed.json").AbsoluteUri);
        var local = new Uri("http://127.0.0.1:5080/feed.json");
        Assert.Equal("http://127.0.0.1:5080/images/a.png", FeedSecurity.TransportUri("images/a.png", local).AbsoluteUri);
        // A leading slash resolves from the root of the base host, not from the feed's folder.
        Assert.Equal("http://127.0.0.1:5080/packages/b.zip", FeedSecurity.TransportUri("/packages/b.zip", local).AbsoluteUri);
        // An absolute https address overrides a loopback base.
        Assert.Equal("https://cdn.garnenia.test/c.zip", FeedSecurity.TransportUri("https://cdn.garnenia.test/c.zip", local).AbsoluteUri);
        // This covers empty and blank input, a relative address with no base, text that is not an
        // address, plain http to a remote host, and schemes other than http and https.
        foreach (var address in new[] { "", " ", "feed.json", "not an address", "http://updates.garnenia.test/feed.json", "ftp://localhost/feed.json", "file:///etc/feed.json" })
            Assert.Throws<InvalidDataException>(() => FeedSecurity.TransportUri(address));
        // The scheme rule applies to the resolved address, so a loopback base does not permit
        // plain http elsewhere.
        Assert.Throws<InvalidDataException>(() => FeedSecurity.TransportUri("http://cdn.garnenia.test/c.zip", local));
    }
}
