// Stand-in for Garnenia Studio's publishing server, which can't be had here: it serves a signed
// update feed built from a content folder, the game package, the launcher and news images, on this
// PC only. signing-key.pem is a key for this stand-in alone; src/trusted-public.pem is its public half.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.FileProviders;
using QuanoMex.Core;

namespace QuanoMex.Publisher;

public static class LocalPublisher
{
    public static async Task Main(string[] args) { await using var app = await StartAsync(args); await app.WaitForShutdownAsync(); }

    /// <summary>
    /// args: content folder, game version, then optionally the launcher executable and its version;
    /// host options such as --urls follow them.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string[] args)
    {
        var values = args.TakeWhile(x => !x.StartsWith("--", StringComparison.Ordinal)).ToArray();
        if (values.Length is not (2 or 4)) throw new ArgumentException("Usage: <content folder> <game version> [<launcher exe> <launcher version>] [--urls <address>]");
        var content = Path.GetFullPath(values[0]);
        var builder = WebApplication.CreateBuilder(args.Skip(values.Length).ToArray());
        if (builder.Configuration["urls"] == null) builder.WebHost.UseUrls("http://localhost:5080");
        var app = builder.Build();

        var game = Path.Combine(content, "game");
        var files = Directory.GetFiles(game, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
            .Select(x => new ReleaseFile(Path.GetRelativePath(game, x).Replace('\\', '/'), new FileInfo(x).Length, Hash(File.ReadAllBytes(x)))).ToList();
        using var zip = new MemoryStream();
        ZipFile.CreateFromDirectory(game, zip);
        var package = zip.ToArray();
        var packageName = "garnenia-" + values[1] + ".zip";
        var feed = new Feed
        {
            Posts = Json.Read<List<NewsPost>>(File.ReadAllText(Path.Combine(content, "news.json"))),
            Game = new(values[1], "packages/" + packageName, package.Length, Hash(package), files),
            Launcher = values.Length == 4 ? new(values[3], "launcher/QuanoMex.exe", new FileInfo(values[2]).Length, Hash(File.ReadAllBytes(values[2]))) : null
        };
        var signed = Json.Write(Sign(Json.Write(feed)));

        app.MapGet("/feed.json", () => Results.Text(signed, "application/json"));
        app.MapGet("/packages/" + packageName, () => Results.Bytes(package, "application/zip", enableRangeProcessing: true));
        if (values.Length == 4) { var launcher = Path.GetFullPath(values[2]); app.MapGet("/launcher/QuanoMex.exe", () => Results.File(launcher, "application/octet-stream", enableRangeProcessing: true)); }
        if (Directory.Exists(Path.Combine(content, "images"))) app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.Combine(content, "images")), RequestPath = "/images" });
        await app.StartAsync();
        return app;
    }
    /// <summary>
    /// Signs a feed payload with signing-key.pem, as the studio's publisher does.
    /// </summary>
    public static SignedFeed Sign(string payload)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "signing-key.pem")));
        return new(payload, Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256)));
    }
    private static string Hash(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));
}
