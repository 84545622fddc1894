namespace QuanoMex.Core;

public sealed class LauncherSettings
{
    public string LibraryPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garnenia", "Game");
    public string FeedUrl { get; set; } = "";
    public bool CloseOnPlay { get; set; }
}

/// <summary>
/// Payload is the feed's JSON text; Signature the base64 ECDSA P-256 / SHA-256 signature of its UTF-8 bytes.
/// </summary>
public sealed record SignedFeed(string Payload, string Signature);

/// <summary>
/// A feed address and the signed feed it served.
/// </summary>
public sealed record InstallRecord(string FeedUrl, SignedFeed Envelope);

public sealed class Feed
{
    public List<NewsPost> Posts { get; init; } = [];
    public Release? Game { get; init; }
    public Release? Launcher { get; init; }
}

/// <summary>
/// ImageUrl is absolute or relative to the feed address.
/// </summary>
public sealed record NewsPost(string Title, string Summary, string Body, string Category, DateTimeOffset? PublishedAt = null, string? ImageUrl = null);

/// <summary>
/// Url is absolute or relative to the feed address; Bytes and Sha256 (hex) describe the download, and
/// Files each file of a game package.
/// </summary>
public sealed record Release(string Version, string Url, long Bytes, string Sha256, List<ReleaseFile>? Files = null)
{
    public List<ReleaseFile> Files { get; init; } = Files ?? [];
}

/// <summary>
/// Path is relative to the game folder, with forward slashes.
/// </summary>
public sealed record ReleaseFile(string Path, long Bytes, string Sha256);

public sealed record TransferProgress(string Stage, long Completed, long Total)
{
    public double Percent => Total <= 0 ? 0 : Math.Clamp(100.0 * Completed / Total, 0, 100);
}
