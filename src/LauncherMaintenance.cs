/*
 * Installs, self-updates and exercises the launcher. InstallAsync copies the running executable
 * into a per-user folder, adds Start menu and desktop shortcuts through the WScript.Shell COM
 * object, and records the install in installation.json. Updating spans two processes.
 * PrepareUpdateAsync, in the running launcher, verifies the signed feed, downloads the new build
 * into a fresh state subfolder and starts a copy of itself with the apply flag. ApplyUpdateAsync,
 * in that copy, verifies everything again, waits for the old process, swaps the executable and
 * starts it. The second class drives a MainWindow through installation, file checks and page
 * changes, saving PNG captures and a JSON result.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using QuanoMex.Core;

namespace QuanoMex.App;

public static class LauncherMaintenance
{
    /// <summary>
    /// Default per-user install folder under local application data, used by InstallAsync when no
    /// root is passed.
    /// </summary>
    public static string InstallRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "QuanoMex");
    /// <summary>
    /// Each root defaults to the real folder, so a caller can install into isolated folders
    /// instead, as LauncherReview.Run does. Returns the installed executable path.
    /// </summary>
    public static async Task<string> InstallAsync(string? installRoot = null, string? desktopRoot = null, string? startMenuRoot = null)
    {
        var current = Environment.ProcessPath ?? throw new IOException("The launcher executable could not be located.");
        // A running file shorter than 10,485,760 bytes is refused before anything is written.
        if (new FileInfo(current).Length < 10_485_760) throw new InvalidOperationException("Use the packaged GarneniaSetup.exe to install the launcher.");
        var root = installRoot ?? InstallRoot;
        var target = Path.Combine(root, "QuanoMex.exe");
        // When the launcher already runs from the target path, the copy is skipped but the
        // shortcuts and installation.json are still rewritten. The comparison ignores case, as
        // Windows paths do.
        if (!string.Equals(current, target, StringComparison.OrdinalIgnoreCase))
        {
            // Only another process whose main module is the target blocks the install. A
            // Win32Exception from reading MainModule just skips that process, while the
            // InvalidOperationException thrown here is not caught and aborts the install.
            foreach (var process in Process.GetProcessesByName("QuanoMex"))
                using (process)
                    try { if (process.Id != Environment.ProcessId && string.Equals(process.MainModule?.FileName, target, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Close the installed launcher before installing a new copy."); }
                    catch (System.ComponentModel.Win32Exception) { }
            Directory.CreateDirectory(root);
            // Writing to a ".new" sibling and then moving it over the target with overwrite means
            // the target never holds a half-copied file. A failed copy leaves only the stage file
            // behind.
            var stage = target + ".new";
            await using (var input = File.OpenRead(current)) await using (var output = File.Create(stage)) await input.CopyToAsync(output);
            File.Move(stage, target, true);
        }
        CreateShortcut(Path.Combine(startMenuRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs"), "Garnenia.lnk"), target);
        CreateShortcut(Path.Combine(desktopRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Garnenia.lnk"), target);
        // This runs after both shortcuts, so a shortcut failure leaves no installation record.
        Json.AtomicWrite(Path.Combine(root, "installation.json"), Json.Write(new { Version = App.LauncherVersion, InstalledUtc = DateTimeOffset.UtcNow, Path = target }));
        return target;
    }
    /// <summary>
    /// Builds a .lnk through late-bound COM, creating the parent folder first so Save has somewhere
    /// to write. Each COM object is released in its own finally, so the shell is released even when
    /// setting up the shortcut throws.
    /// </summary>
    private static void CreateShortcut(string path, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows shortcuts are unavailable.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            dynamic shortcut = shell.CreateShortcut(path);
            try { shortcut.TargetPath = target; shortcut.WorkingDirectory = Path.GetDirectoryName(target)!; shortcut.Description = "Your next adventure in Garnenia"; shortcut.Save(); }
            finally { Marshal.FinalReleaseComObject(shortcut); }
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }
    public static async Task PrepareUpdateAsync(InstallRecord record, DistributionClient client, IProgress<TransferProgress>? progress, CancellationToken token)
    {
        // The envelope is verified against the embedded public key before any release field is
        // used. A missing launcher entry, or a version not above the running one, stops the update
        // before anything is downloaded.
        var release = FeedSecurity.Verify(record.Envelope, App.PublicKey).Launcher ?? throw new InvalidOperationException("No launcher update is published.");
        if (Version.Parse(release.Version) <= Version.Parse(App.LauncherVersion)) throw new InvalidOperationException("The launcher is already up to date.");
        var destination = Environment.ProcessPath ?? throw new IOException("The launcher executable could not be located.");
        // Only a running file named QuanoMex.exe of at least 10,485,760 bytes can be updated.
        // ApplyUpdateAsync demands the same file name for its target.
        if (Path.GetFileName(destination) != "QuanoMex.exe" || new FileInfo(destination).Length < 10_485_760) throw new InvalidOperationException("Install the packaged launcher before updating it.");
        // Each attempt gets its own folder named by a GUID in "N" format (32 hex digits, no
        // dashes) under self-update. ApplyUpdateAsync requires the folder to sit beneath
        // self-update.
        var directory = Path.Combine(App.StateRoot, "self-update", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var package = Path.Combine(directory, "new-launcher.exe");
        await client.DownloadAsync(FeedSecurity.TransportUri(release.Url, new(record.FeedUrl)), release, package, progress, token);
        // The whole record, envelope included, is saved so the updater can check the signature
        // itself rather than rely on this process.
        Json.AtomicWrite(Path.Combine(directory, "release.json"), Json.Write(record));
        var updater = Path.Combine(directory, "apply.exe");
        // A copy of the running executable acts as the updater, since Windows will not let the
        // running QuanoMex.exe be replaced.
        File.Copy(destination, updater);
        var startInfo = new ProcessStartInfo(updater) { UseShellExecute = false, CreateNoWindow = true };
        // The order is process id, target, folder. ApplyUpdateAsync reads them at the flag's index
        // plus 1, 2 and 3. A review run hands on its flag and state folder, which holds the folder.
        startInfo.ArgumentList.Add("--apply-launcher-update"); startInfo.ArgumentList.Add(Environment.ProcessId.ToString()); startInfo.ArgumentList.Add(destination); startInfo.ArgumentList.Add(directory);
        if (Environment.GetCommandLineArgs().Contains("--review")) { startInfo.ArgumentList.Add("--review"); startInfo.ArgumentList.Add(App.StateRoot); }
        // The updater is not waited on here, because it waits for this process id itself.
        if (Process.Start(startInfo) == null) throw new IOException("The launcher updater could not be started.");
    }
    public static async Task ApplyUpdateAsync(string[] args)
    {
        var operationIndex = Array.IndexOf(args, "--apply-launcher-update");
        // For example, with the flag at index 0, args needs at least four entries, since 0 + 3
        // must be below the length.
        if (operationIndex < 0 || operationIndex + 3 >= args.Length) throw new InvalidDataException("Invalid update request.");
        var parent = int.Parse(args[operationIndex + 1]);
        var target = Path.GetFullPath(args[operationIndex + 2]);
        var directory = Path.GetFullPath(args[operationIndex + 3]);
        // Both paths are made absolute before the check, so ".." segments cannot climb out of
        // self-update. The appended separator keeps a sibling such as "self-update2" from passing.
        if (!directory.StartsWith(Path.Combine(App.StateRoot, "self-update") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(target) != "QuanoMex.exe") throw new InvalidDataException("Invalid update location.");
        var record = Json.Read<InstallRecord>(File.ReadAllText(Path.Combine(directory, "release.json")));
        var release = FeedSecurity.Verify(record.Envelope, App.PublicKey).Launcher ?? throw new InvalidDataException("No signed launcher release.");
        // This process is a copy of the old launcher, so App.LauncherVersion still reports the old
        // version here.
        if (Version.Parse(release.Version) <= Version.Parse(App.LauncherVersion)) throw new InvalidDataException("The launcher update must be a newer version.");
        var package = Path.Combine(directory, "new-launcher.exe");
        await using (var stream = File.OpenRead(package))
            if (stream.Length != release.Bytes || !Convert.ToHexStringLower(await SHA256.HashDataAsync(stream)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Launcher verification failed.");
        // GetProcessById throws ArgumentException when the parent has already exited, which is
        // treated as finished. Otherwise the wait is limited to 45 seconds.
        try { using var process = Process.GetProcessById(parent); using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45)); await process.WaitForExitAsync(timeout.Token); }
        catch (ArgumentException) { }
        var previous = target + ".previous";
        // Only one backup is kept: an older ".previous" file is deleted before the current
        // executable takes its name.
        if (File.Exists(previous)) File.Delete(previous);
        File.Move(target, previous);
        try
        {
            // The package is copied rather than moved, so it stays in the update folder.
            File.Copy(package, target);
            var startInfo = new ProcessStartInfo(target) { UseShellExecute = true };
            // With the flag, the new launcher gets the after-update folder as its state argument
            // and starts hidden.
            if (args.Contains("--review")) { startInfo.ArgumentList.Add("--review"); startInfo.ArgumentList.Add(Path.Combine(App.StateRoot, "after-update")); startInfo.WindowStyle = ProcessWindowStyle.Hidden; }
            if (Process.Start(startInfo) == null) throw new IOException("The updated launcher could not start.");
        }
        catch { if (File.Exists(target)) File.Delete(target); File.Move(previous, target); throw; }
    }
}

public static class LauncherReview
{
    /// <summary>
    /// A check text is added only after its condition passes, so review.json lists exactly what
    /// succeeded before a failure. The finally block always writes the result and closes the
    /// window.
    /// </summary>
    public static async Task Run(MainWindow window, string root)
    {
        var checks = new List<string>(); string? failure = null;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            while (!window.Ready) await Task.Delay(100, timeout.Token);
            await Capture(window, root, "01-home");
            // Installs the game only when nothing is installed yet.
            if (window.Library.Current() == null) await window.InstallGameAsync();
            if (window.Library.CurrentRelease()?.Version != "0.40.0") throw new InvalidDataException("The real game package did not install.");
            checks.Add("Signed real game 0.40.0 installed");
            var issues = await window.Library.VerifyAsync(null, timeout.Token); if (issues.Count != 0) throw new InvalidDataException("Installed files failed verification: " + issues.Count);
            checks.Add("Every installed game file matches its signed hash");
            window.UpdatePlayState(); if (window.Status != "Ready to play") throw new InvalidDataException("Launcher did not become ready to play: " + window.Status); checks.Add("Play available after installation");
            await Capture(window, root, "02-ready");
            window.ShowPage("News"); await Capture(window, root, "03-news");
            window.OpenLatest(); await Task.Delay(600, timeout.Token); await Capture(window, root, "04-article");
            window.ShowPage("Settings"); await Capture(window, root, "05-settings");
            // The window is set to Normal first so that Width and Height take effect. The check
            // below allows 2 pixels of difference.
            window.WindowState = System.Windows.WindowState.Normal; window.Width = 1080; window.Height = 720; window.ShowPage("Home"); await Capture(window, root, "06-compact");
            if (Math.Abs(window.ActualWidth - 1080) > 2 || Math.Abs(window.ActualHeight - 720) > 2) throw new InvalidOperationException("Compact capture used " + window.ActualWidth + "x" + window.ActualHeight + " in state " + window.WindowState);
            // The button's bounds in HeroCard coordinates. For example, in a card 400 high, a
            // button bottom at 380 exceeds 373 and fails.
            var heroRect = window.HeroNewsButton.TransformToAncestor(window.HeroCard).TransformBounds(new System.Windows.Rect(window.HeroNewsButton.RenderSize));
            if (heroRect.Bottom > window.HeroCard.ActualHeight - 27) throw new InvalidOperationException("Compact hero action is clipped.");
            checks.Add("Home, news, article, settings and compact layouts rendered; hero action remains inside its visible panel");
            // Install checks run only from an executable larger than 10,485,760 bytes, which also
            // clears InstallAsync's own size check.
            if (new FileInfo(Environment.ProcessPath!).Length > 10_485_760)
            {
                var installer = new InstallerWindow { ShowActivated = false, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -5000, Top = 0 }; installer.Show(); await Capture(installer, root, "07-installer"); installer.Close();
                // Every root is under the output folder, so the user's real desktop and Start menu
                // are untouched.
                var installPath = await LauncherMaintenance.InstallAsync(Path.Combine(root, "LauncherInstall"), Path.Combine(root, "Desktop"), Path.Combine(root, "StartMenu"));
                if (!File.Exists(installPath) || !File.Exists(Path.Combine(root, "Desktop", "Garnenia.lnk")) || !File.Exists(Path.Combine(root, "StartMenu", "Garnenia.lnk"))) throw new IOException("Installer did not create the executable and shortcuts.");
                checks.Add("Standalone launcher installation and both Windows shortcuts verified in isolated folders");
            }
        }
        catch (Exception exception) { failure = exception.ToString(); App.Log(exception); }
        finally { Json.AtomicWrite(Path.Combine(root, "review.json"), Json.Write(new { Passed = failure == null, Checks = checks, Error = failure })); window.Close(); }
    }
    /// <summary>
    /// Waits 150 ms and forces layout so pending size changes apply before rendering. At 96 DPI the
    /// bitmap's pixels match the window's device-independent size, and File.Create overwrites any
    /// earlier capture with the same name.
    /// </summary>
    private static async Task Capture(System.Windows.Window window, string root, string name)
    {
        await Task.Delay(150);
        window.UpdateLayout();
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var stream = File.Create(Path.Combine(root, name + ".png"));
        encoder.Save(stream);
    }
}
