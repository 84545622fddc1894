/*
 * Starts the publisher on port 0, so the system picks a free loopback port, and exposes the feed
 * address and the repository's public key. xUnit calls InitializeAsync with the sample content at
 * 0.40.0 and calls DisposeAsync afterwards. Tests may also call StartAsync for other content.
 */
using Microsoft.AspNetCore.Builder;
using QuanoMex.Core;
using QuanoMex.Publisher;

namespace QuanoMex.Tests;

/// <summary>
/// The local publisher stand-in, started on a free loopback port.
/// </summary>
public sealed class Server : IAsyncLifetime
{
    public static string Repository { get; } = FindRepository(AppContext.BaseDirectory);
    public static string PublicKey { get; } = File.ReadAllText(Path.Combine(Repository, "src", "trusted-public.pem"));
    private WebApplication? app;
    public Uri FeedUri { get; private set; } = null!;

    public async Task StartAsync(string content, string version)
    {
        app = await LocalPublisher.StartAsync([content, version, "--urls", "http://127.0.0.1:0"]);
        // After start, app.Urls holds the bound address with its real port, and feed.json resolves
        // at its root.
        FeedUri = new(new Uri(app.Urls.Single()), "feed.json");
    }
    public Task InitializeAsync() => StartAsync(Path.Combine(Repository, "stubs", "publisher", "sample"), "0.40.0");
    public async Task DisposeAsync() { if (app != null) await app.DisposeAsync(); }
    /// <summary>
    /// Walks up through parent folders until it finds the one holding the solution file.
    /// </summary>
    private static string FindRepository(string folder) => File.Exists(Path.Combine(folder, "QuanoMex.slnx")) ? folder : FindRepository(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(folder))!);
}

/// <summary>
/// Calls the given action synchronously on the reporting thread, so a test sees each report before
/// the download continues.
/// </summary>
public sealed class Reports(Action<TransferProgress> report) : IProgress<TransferProgress>
{
    public void Report(TransferProgress value) => report(value);
}
