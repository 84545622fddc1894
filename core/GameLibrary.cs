/*
 * Installs, checks and launches a game kept in one root folder, using installed.json as the only
 * record of what is installed. InstallAsync verifies the record's signature, then has
 * DistributionClient download the package into staging. It extracts the package, checks every
 * listed file with MismatchedAsync, moves the files into root, and then writes the record.
 * VerifyAsync runs the same check over root against the release in the stored record. Current,
 * CurrentRelease and Launch all read that record.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;

namespace QuanoMex.Core;

/// <summary>
/// The game installs directly into root; installed.json there holds the signed record of the
/// installed release and is written last.
/// </summary>
public sealed class GameLibrary(string root, string publicKey, DistributionClient client)
{
    private string RecordPath => Path.Combine(root, "installed.json");
    /// <summary>
    /// The full path lets IsRunning compare it directly with a process's module path.
    /// </summary>
    private string Executable => Path.GetFullPath(Path.Combine(root, "Garnenia.exe"));

    public InstallRecord? Current() => File.Exists(RecordPath) ? Json.Read<InstallRecord>(File.ReadAllText(RecordPath)) : null;
    /// <summary>
    /// The stored envelope is verified again on every call, so an edited record throws instead of
    /// returning a release.
    /// </summary>
    public Release? CurrentRelease() => Current() is { } record ? FeedSecurity.Verify(record.Envelope, publicKey).Game : null;

    /// <summary>
    /// Downloads and checks the package in a staging folder; the installed game and its record are
    /// touched only once every file has passed, and a partial download stays there for a retry.
    /// </summary>
    public async Task InstallAsync(InstallRecord record, IProgress<TransferProgress>? progress, CancellationToken token)
    {
        var release = FeedSecurity.Verify(record.Envelope, publicKey).Game ?? throw new InvalidDataException("The update feed publishes no game release.");
        var staging = Path.Combine(root, "staging");
        // The package name contains the release hash, so a .partial file left by a cancelled try
        // is resumed only by the same release.
        var package = Path.Combine(staging, "garnenia-" + release.Sha256 + ".zip");
        var extracted = Path.Combine(staging, "files");
        Directory.CreateDirectory(staging);
        // A relative release URL is resolved against the feed address saved in the record, and
        // TransportUri enforces the same scheme rules on the result.
        await client.DownloadAsync(FeedSecurity.TransportUri(release.Url, new(record.FeedUrl)), release, package, progress, token).ConfigureAwait(false);
        // This clears files from an earlier try, which would otherwise mix with the new package or
        // block extraction onto existing files.
        if (Directory.Exists(extracted)) Directory.Delete(extracted, true);
        await ZipFile.ExtractToDirectoryAsync(package, extracted, token).ConfigureAwait(false);
        // Only the files listed in the release are checked and moved. Anything else in the package
        // stays in staging and is deleted with it.
        var mismatched = await MismatchedAsync(extracted, release, progress, token).ConfigureAwait(false);
        if (mismatched.Count != 0) throw new InvalidDataException("The game package does not match its signed files: " + string.Join(", ", mismatched));
        for (var index = 0; index < release.Files.Count; index++)
        {
            var target = Path.Combine(root, release.Files[index].Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(Path.Combine(extracted, release.Files[index].Path), target, true);
            progress?.Report(new("Installing", index + 1, release.Files.Count));
        }
        // The record is written after every file is in place, so Current reports the new release
        // only once the install is complete.
        Json.AtomicWrite(RecordPath, Json.Write(record));
        // The package is deleted too, so a later repair downloads it again.
        Directory.Delete(staging, true);
    }

    /// <summary>
    /// The relative paths of the installed release's files that are missing or differ in size or hash.
    /// </summary>
    public async Task<IReadOnlyList<string>> VerifyAsync(IProgress<TransferProgress>? progress, CancellationToken token)
    {
        var release = CurrentRelease() ?? throw new InvalidOperationException("Garnenia is not installed yet. Install it before verifying its files.");
        return await MismatchedAsync(root, release, progress, token).ConfigureAwait(false);
    }

    private static async Task<List<string>> MismatchedAsync(string folder, Release release, IProgress<TransferProgress>? progress, CancellationToken token)
    {
        var mismatched = new List<string>();
        for (var index = 0; index < release.Files.Count; index++)
        {
            var file = release.Files[index];
            var path = Path.Combine(folder, file.Path);
            // The size test runs first, so a file of the wrong size is never hashed.
            if (!File.Exists(path) || new FileInfo(path).Length != file.Bytes || !(await FeedSecurity.FileSha256Async(path, token).ConfigureAwait(false)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) mismatched.Add(file.Path);
            progress?.Report(new("Verifying", index + 1, release.Files.Count));
        }
        return mismatched;
    }

    public void Launch()
    {
        if (Current() == null) throw new InvalidOperationException("Install Garnenia before playing.");
        // The process handle is released at once, and the game keeps running on its own.
        using var process = Process.Start(new ProcessStartInfo(Executable) { WorkingDirectory = root, UseShellExecute = false });
    }

    public bool IsRunning()
    {
        // MainModule throws Win32Exception for processes it cannot inspect, and those processes
        // are skipped.
        foreach (var process in Process.GetProcessesByName("Garnenia"))
            using (process)
                try { if (string.Equals(process.MainModule?.FileName, Executable, StringComparison.OrdinalIgnoreCase)) return true; }
                catch (Win32Exception) { }
        return false;
    }
}
