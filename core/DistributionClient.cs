using System.Net;
using System.Net.Http.Headers;

namespace QuanoMex.Core;

public sealed class DistributionClient : IDisposable
{
    // Redirects are not followed, so only the address that TransportUri accepted is contacted.
    private readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false });

    public async Task<SignedFeed> FetchFeedAsync(Uri uri, CancellationToken token)
    {
        using var response = await http.GetAsync(uri, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return Json.Read<SignedFeed>(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
    }

    /// <summary>
    /// Downloads into path + ".partial", resuming a partial file left by an earlier try, and moves it
    /// to path only once its size and SHA-256 match the release.
    /// </summary>
    public async Task DownloadAsync(Uri uri, Release release, string path, IProgress<TransferProgress>? progress, CancellationToken token)
    {
        var partial = path + ".partial";
        var completed = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        if (completed < release.Bytes)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            if (completed > 0) request.Headers.Range = new RangeHeaderValue(completed, null);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // A server that ignores the range sends the whole file, which starts over.
            if (response.StatusCode != HttpStatusCode.PartialContent) completed = 0;
            await using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            await using var output = new FileStream(partial, completed > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write);
            var buffer = new byte[81920];
            int read;
            progress?.Report(new("Downloading", completed, release.Bytes));
            while ((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                completed += read;
                progress?.Report(new("Downloading", completed, release.Bytes));
            }
        }
        if (new FileInfo(partial).Length != release.Bytes || !(await FeedSecurity.FileSha256Async(partial, token).ConfigureAwait(false)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(partial);
            throw new InvalidDataException("The download does not match its signed size and hash.");
        }
        File.Move(partial, path, true);
    }

    public void Dispose() => http.Dispose();
}
