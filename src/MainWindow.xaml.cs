/*
 * Runs the launcher window: it loads settings, fetches and checks the signed update feed, builds
 * the news pages and drives install, update, repair, launch and launcher self-update. The feed
 * path is fetch, verify, cache to disk, and on failure fall back to the cached copy for the same
 * address; only a verified result is stored in `envelope` and `feed`. Long work goes through
 * `RunOperation`, which owns the `busy` flag and the cancellation source. `UpdatePlayState` reads
 * the shared `online`, `feed` and installed release to decide the status text and the play button.
 * It does nothing while `busy` or `refreshing` is set, so each flag must be cleared before it is
 * called.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QuanoMex.Core;
using Microsoft.Win32;

namespace QuanoMex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// In review mode the library lives under the state folder, and closing during an operation
    /// cancels it instead of blocking the close.
    /// </summary>
    private readonly bool review;
    private readonly DistributionClient client = new();
    /// <summary>
    /// Polls every 3 seconds so the play button follows changes made outside the window, such as
    /// the game process exiting.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Non-null only while `RunOperation` runs; the cancel button, closing and `Closed` all cancel
    /// through it.
    /// </summary>
    private CancellationTokenSource? operation;
    private LauncherSettings settings = new();
    /// <summary>
    /// The raw signed feed, kept so it can be handed to installs and self-update, while `feed`
    /// holds what `FeedSecurity.Verify` returned for it.
    /// </summary>
    private SignedFeed? envelope;
    private Feed? feed;
    /// <summary>
    /// `busy` covers install, repair and self-update, and `refreshing` covers a feed check; while
    /// either is set, `UpdatePlayState` and the timer leave the UI alone.
    /// </summary>
    private bool busy;
    private bool online;
    private bool refreshing;
    public bool Ready { get; private set; }
    public bool Busy => busy;
    public string Status => StatusTitle.Text;
    /// <summary>
    /// Builds a fresh `GameLibrary` on each access, so a changed `settings.LibraryPath` takes
    /// effect at once.
    /// </summary>
    public GameLibrary Library => new(settings.LibraryPath, App.PublicKey, client);
    private string SettingsPath => Path.Combine(App.StateRoot, "settings.json");

    public MainWindow(bool review = false)
    {
        this.review = review;
        InitializeComponent();
        // A missing settings file, or one that fails to read or parse, gives defaults pointing at
        // `App.DefaultFeed`.
        try { settings = File.Exists(SettingsPath) ? Json.Read<LauncherSettings>(File.ReadAllText(SettingsPath)) : new() { FeedUrl = App.DefaultFeed }; }
        catch (Exception x) { App.Log(x); settings = new() { FeedUrl = App.DefaultFeed }; }
        if (review) settings.LibraryPath = Path.Combine(App.StateRoot, "Game");
        LibraryPathBox.Text = settings.LibraryPath;
        FeedUrlBox.Text = settings.FeedUrl;
        CloseOnPlayBox.IsChecked = settings.CloseOnPlay;
        // Shows the first 24 hex characters (12 bytes) of the SHA-256 of the public key text, so
        // users can compare keys.
        KeyFingerprint.Text = "Release signing key: " + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(App.PublicKey))).Substring(0, 24);
        LauncherVersionLabel.Text = "LAUNCHER " + App.LauncherVersion;
        SizeChanged += (_, _) =>
        {
            // Below 800 pixels of height the hero card and headline shrink, for example from 430
            // to 330 pixels tall.
            var compact = ActualHeight < 800;
            HeroCard.Height = compact ? 330 : 430;
            HeroHeadline.FontSize = compact ? 46 : 60;
            HeroHeadline.LineHeight = compact ? 51 : 66;
            HeroHeadline.MaxHeight = compact ? 102 : 132;
            HeroCopy.MaxWidth = compact ? 570 : 620;
        };
        ShowPage("Home");
        // The first feed check waits until the window is loaded, because it writes to named
        // controls.
        Loaded += async (_, _) => await RefreshAsync();
        timer.Tick += (_, _) => { if (!busy && !refreshing) UpdatePlayState(); };
        timer.Start();
        Closing += (_, e) =>
        {
            // Closing is only held back while an operation runs; idle windows close at once.
            if (!busy) return;
            if (review) operation?.Cancel();
            else { e.Cancel = true; SetStatus("An operation is still running", "Cancel it before closing the launcher."); }
        };
        // Stops polling, cancels any running operation and disposes the shared HTTP client once
        // the window is gone.
        Closed += (_, _) => { timer.Stop(); operation?.Cancel(); client.Dispose(); };
    }

    public async Task RefreshAsync()
    {
        // Returns at once if a check or operation is already running, so two checks never race to
        // set `feed`.
        if (busy || refreshing) return;
        refreshing = true;
        SetStatus("Checking for updates", "Connecting to Garnenia Studio.");
        // Play stays disabled during the check, and `UpdatePlayState` in the finally block turns
        // it back on.
        PlayButton.IsEnabled = false;
        try
        {
            var uri = FeedSecurity.TransportUri(settings.FeedUrl);
            // The 20-second limit covers only the feed fetch, not later downloads.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var next = await client.FetchFeedAsync(uri, timeout.Token);
            // `envelope` and `feed` are assigned only after verification returns, so a feed that
            // fails it throws and never replaces the current one.
            var verified = FeedSecurity.Verify(next, App.PublicKey);
            envelope = next;
            feed = verified;
            online = true;
            // The cache stores the normalized address along with the envelope; the offline path
            // compares that address with the current setting.
            Json.AtomicWrite(Path.Combine(App.StateRoot, "feed-cache.json"), Json.Write(new InstallRecord(uri.AbsoluteUri, next)));
            ConnectionNote.Text = uri.IsLoopback ? "Local preview connected. News and releases are served from this PC." : "Connected to Garnenia Studio.";
        }
        catch (Exception x)
        {
            App.Log(x);
            online = false;
            try
            {
                var cached = Json.Read<InstallRecord>(File.ReadAllText(Path.Combine(App.StateRoot, "feed-cache.json")));
                // A cache for a different address is ignored, so switching feeds never shows the
                // old feed's releases.
                if (cached.FeedUrl == settings.FeedUrl)
                {
                    // The cached envelope is verified again before use, so a changed cache file
                    // fails here and is logged.
                    feed = FeedSecurity.Verify(cached.Envelope, App.PublicKey);
                    envelope = cached.Envelope;
                }
            }
            catch (Exception cacheError) when (cacheError is IOException or JsonException or CryptographicException or InvalidDataException)
            {
                App.Log(cacheError);
            }
            ConnectionNote.Text = "Offline. Your installed game is still available. " +
                (Uri.TryCreate(settings.FeedUrl, UriKind.Absolute, out var parsed) && parsed.IsLoopback
                    ? "Start the local publisher to receive news and downloads."
                    : "Check your connection to receive new updates.");
        }
        finally
        {
            // Clearing `refreshing` comes before `UpdatePlayState`, which would otherwise return
            // without doing anything.
            refreshing = false;
            Ready = true;
            BuildNews();
            UpdatePlayState();
            // The self-update button appears only when online and the feed's launcher version is
            // strictly newer, e.g. 1.4.0 against 1.3.2.
            SelfUpdateButton.Visibility = online && feed?.Launcher is { } next && Version.Parse(next.Version) > Version.Parse(App.LauncherVersion) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Shows exactly one page; an article page highlights the News tab, since articles are opened
    /// from there.
    /// </summary>
    public void ShowPage(string page)
    {
        HomePage.Visibility = page == "Home" ? Visibility.Visible : Visibility.Collapsed;
        NewsPage.Visibility = page == "News" ? Visibility.Visible : Visibility.Collapsed;
        ArticlePage.Visibility = page == "Article" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = page == "Settings" ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (nav, name) in new[] { (HomeNav, "Home"), (NewsNav, "News"), (SettingsNav, "Settings") })
        {
            var active = name == page || (page == "Article" && name == "News");
            nav.Background = Brushes.Transparent;
            nav.BorderBrush = active ? (Brush)FindResource("Gold") : Brushes.Transparent;
            nav.Foreground = (Brush)FindResource(active ? "Ink" : "Muted");
        }
        ContentScroll.ScrollToTop();
    }

    private void BuildNews()
    {
        HomeCards.Children.Clear();
        NewsList.Children.Clear();
        // Unpublished posts (no `PublishedAt`) are dropped, and a missing feed gives an empty
        // list.
        var posts = feed?.Posts.Where(x => x.PublishedAt != null).ToList() ?? [];
        if (posts.Count == 0)
        {
            HomeCards.Children.Add(new TextBlock
            {
                Text = "News will appear here when the publishing feed is connected.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("Muted"),
                Margin = new(0, 15, 24, 15)
            });
            NewsList.Children.Add(new TextBlock
            {
                Text = "You're all caught up. Connect the update feed to see studio posts.",
                Foreground = (Brush)FindResource("Muted"),
                TextWrapping = TextWrapping.Wrap
            });
        }
        // The Home page gets compact cards for the first three posts, and the News page gets full
        // cards for every post.
        for (var index = 0; index < posts.Count; index++)
        {
            var post = posts[index];
            if (index < 3) HomeCards.Children.Add(NewsCard(post, index, true));
            NewsList.Children.Add(NewsCard(post, index, false));
        }
        HeroNewsButton.IsEnabled = posts.Count > 0;
        ChannelLabel.Text = feed?.Game is { } release ? "STABLE / " + release.Version : "STABLE RELEASE";
        // The first published post drives the hero; with none, fixed default text is shown.
        if (posts.FirstOrDefault() is { } hero)
        {
            var title = hero.Title.ToUpperInvariant();
            var sentence = title.IndexOf(". ", StringComparison.Ordinal);
            // Splits the upper-cased title after its first ". " onto two lines, so "NEW LANDS. NEW
            // RULES" becomes "NEW LANDS." and "NEW RULES"; a title that starts with ". " is not
            // split.
            HeroHeadline.Text = sentence > 0 ? title[..(sentence + 1)] + "\n" + title[(sentence + 2)..] : title;
            HeroSummary.Text = hero.Summary;
            HeroEyebrow.Text = hero.Category.ToUpperInvariant() + (feed?.Game is { } game ? " / V" + game.Version : "");
            HeroNewsButton.Content = hero.Category == "Update" ? "READ PATCH NOTES  →" : "READ STORY  →";
        }
        else
        {
            HeroHeadline.Text = "GARNENIA";
            HeroSummary.Text = "Install Garnenia to get started.";
            HeroEyebrow.Text = "GARNENIA FOR WINDOWS";
        }
    }

    /// <summary>
    /// Builds one clickable row: a date and category column (98 or 142 pixels wide), a star-sized
    /// text column and a 32-pixel arrow column.
    /// </summary>
    private Button NewsCard(NewsPost post, int index, bool compact)
    {
        var button = new Button
        {
            Padding = new(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Background = Brushes.Transparent,
            BorderBrush = (Brush)FindResource("Line"),
            BorderThickness = new(0, 1, 0, 0)
        };
        // Gives the button the post title as its accessible name, since its content is a layout
        // grid.
        AutomationProperties.SetName(button, post.Title);
        button.Click += (_, _) => OpenArticle(post);
        var grid = new Grid { Margin = new(0, compact ? 13 : 23, 0, compact ? 13 : 23) };
        grid.ColumnDefinitions.Add(new() { Width = new(compact ? 98 : 142) });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new(32) });
        var date = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        date.Children.Add(new TextBlock { Text = post.PublishedAt?.ToLocalTime().ToString("dd MMM").ToUpperInvariant(), FontFamily = new("Bahnschrift"), FontSize = compact ? 13 : 16, Foreground = (Brush)FindResource("Muted") });
        date.Children.Add(new TextBlock { Text = post.Category.ToUpperInvariant(), FontSize = 9, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("Gold"), Margin = new(0, 5, 0, 0) });
        grid.Children.Add(date);
        var copy = new StackPanel { Margin = new(0, 0, 20, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(copy, 1);
        // Compact cards keep the title and summary on one line with an ellipsis, and full cards
        // wrap them.
        copy.Children.Add(new TextBlock { Text = post.Title, FontSize = compact ? 17 : 23, FontWeight = FontWeights.SemiBold, TextWrapping = compact ? TextWrapping.NoWrap : TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis });
        copy.Children.Add(new TextBlock { Text = post.Summary, FontSize = compact ? 12 : 14, Foreground = (Brush)FindResource("Muted"), TextWrapping = compact ? TextWrapping.NoWrap : TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new(0, 6, 0, 0) });
        grid.Children.Add(copy);
        var arrow = new TextBlock { Text = "↗", FontSize = 20, Foreground = (Brush)FindResource("Gold"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(arrow, 2);
        grid.Children.Add(arrow);
        button.Content = grid;
        return button;
    }

    public void OpenLatest()
    {
        var latest = feed?.Posts.FirstOrDefault(x => x.PublishedAt != null);
        if (latest != null) OpenArticle(latest);
    }

    /// <summary>
    /// Fills the article page at once with a bundled placeholder image, then replaces it with the
    /// post image only when one is given and the feed is online.
    /// </summary>
    private async void OpenArticle(NewsPost post)
    {
        ArticleTitle.Text = post.Title;
        ArticleSummary.Text = post.Summary;
        ArticleBody.Text = post.Body;
        ArticleMeta.Text = post.Category.ToUpperInvariant() + "  /  " + post.PublishedAt?.ToLocalTime().ToString("MMMM d, yyyy");
        ArticleImage.Background = new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/Assets/garnenia-hero.png"))) { Stretch = Stretch.UniformToFill };
        ShowPage("Article");
        if (!string.IsNullOrEmpty(post.ImageUrl) && online)
        {
            try
            {
                // The image address is checked by `FeedSecurity.TransportUri` together with the
                // feed address, and redirects are turned off, so only that checked address is
                // fetched.
                var uri = FeedSecurity.TransportUri(post.ImageUrl, new Uri(settings.FeedUrl));
                using var handler = new HttpClientHandler { AllowAutoRedirect = false };
                using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
                using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                // Images over 8 MiB are refused, first by the declared length and then while
                // streaming for responses with no or wrong length; either way the placeholder
                // stays.
                if (response.Content.Headers.ContentLength > 8 * 1024 * 1024) return;
                using var stream = await response.Content.ReadAsStreamAsync();
                using var memory = new MemoryStream();
                var buffer = new byte[16384];
                int read;
                while ((read = await stream.ReadAsync(buffer)) > 0)
                {
                    if (memory.Length + read > 8 * 1024 * 1024) return;
                    memory.Write(buffer, 0, read);
                }
                memory.Position = 0;
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // `OnLoad` decodes the whole stream during `EndInit`, so the memory stream can be
                // disposed when this method leaves; decoding at 1400 pixels wide limits memory
                // use.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = memory;
                bitmap.DecodePixelWidth = 1400;
                bitmap.EndInit();
                // Freezing makes the finished bitmap read-only before it goes into the brush.
                bitmap.Freeze();
                // If another article was opened during the download, the title differs and the
                // image is dropped.
                if (ArticleTitle.Text == post.Title)
                    ArticleImage.Background = new ImageBrush(bitmap) { Stretch = Stretch.UniformToFill };
            }
            catch (Exception x) { App.Log(x); }
        }
    }

    private void SetStatus(string title, string detail)
    {
        StatusTitle.Text = title;
        StatusDetail.Text = detail;
    }

    public void UpdatePlayState()
    {
        if (busy || refreshing) return;
        try
        {
            // A running game wins over every other state, even when an update is available.
            var local = Library.CurrentRelease();
            if (Library.IsRunning())
            {
                SetStatus("Garnenia is running", "Your adventure is open in another window.");
                PlayButton.Content = "GAME RUNNING";
                PlayButton.IsEnabled = false;
                return;
            }
            // An update is offered only when online and the feed version is strictly newer than
            // the installed one, or nothing is installed; e.g. installed 1.2.0 with feed 1.3.0
            // shows "UPDATE".
            var update = online && feed?.Game != null && (local == null || Version.Parse(feed.Game.Version) > Version.Parse(local.Version));
            if (update)
            {
                SetStatus(local == null ? "Ready to install" : "Update available", local == null ? $"Install Garnenia {feed!.Game.Version}  ·  {FormatBytes(feed.Game.Bytes)}" : $"Installed {local.Version}  →  {feed!.Game.Version}");
                PlayButton.Content = local == null ? "INSTALL  →" : "UPDATE  →";
                PlayButton.IsEnabled = true;
            }
            else if (local != null)
            {
                SetStatus("Ready to play", "Garnenia " + local.Version + (online ? "  ·  Up to date" : "  ·  Offline play available"));
                PlayButton.Content = "PLAY  ▶";
                PlayButton.IsEnabled = true;
            }
            else
            {
                SetStatus("Update feed unavailable", "Start the local publisher, or connect your official update feed in Settings.");
                PlayButton.Content = "CONNECT TO INSTALL";
                PlayButton.IsEnabled = false;
            }
        }
        catch (Exception x)
        {
            App.Log(x);
            SetStatus("Installation needs attention", x.Message);
            PlayButton.Content = "CHECK SETTINGS";
            PlayButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// Below 1 MiB the size shows in whole kilobytes, e.g. 512000 bytes gives "500 KB"; from 1 MiB
    /// up, 1572864 bytes gives "1.5 MB".
    /// </summary>
    private static string FormatBytes(long n) => n < 1024 * 1024 ? (n / 1024.0).ToString("0") + " KB" : (n / 1048576.0).ToString("0.0") + " MB";
    /// <summary>
    /// `Progress&lt;T&gt;` created on the UI thread runs its callback there, so the bar and status
    /// can be set directly.
    /// </summary>
    private IProgress<TransferProgress> Progress() => new Progress<TransferProgress>(p =>
    {
        DownloadBar.Value = p.Percent;
        SetStatus(p.Stage, p.Stage == "Downloading" ? FormatBytes(p.Completed) + " of " + FormatBytes(p.Total) + "  ·  " + p.Percent.ToString("0") + "%" : p.Percent.ToString("0") + "% complete");
    });

    /// <summary>
    /// Runs one cancellable operation with the progress bar and cancel button shown; a second call
    /// while busy returns without running its action.
    /// </summary>
    private async Task RunOperation(Func<CancellationToken, Task> action)
    {
        if (busy) return;
        busy = true;
        operation = new();
        PlayButton.IsEnabled = false;
        DownloadBar.Visibility = Visibility.Visible;
        DownloadBar.Value = 0;
        CancelButton.Visibility = Visibility.Visible;
        try
        {
            await action(operation.Token);
            // Each path clears `busy` before `UpdatePlayState`, which ignores calls while busy,
            // and sets its own status after it so the message is not overwritten.
            busy = false;
            UpdatePlayState();
        }
        catch (OperationCanceledException)
        {
            busy = false;
            UpdatePlayState();
            SetStatus("Paused safely", "Your installed game is unchanged. Retry to resume the download.");
        }
        catch (Exception x)
        {
            busy = false;
            App.Log(x);
            UpdatePlayState();
            SetStatus("We couldn't finish that", x.Message);
        }
        finally
        {
            busy = false;
            DownloadBar.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = Visibility.Collapsed;
            operation.Dispose();
            operation = null;
        }
    }

    public async Task InstallGameAsync()
    {
        // Installs need the envelope from a live fetch; a cached one is used only for offline
        // display.
        if (envelope == null || !online) throw new InvalidOperationException("Connect to the update feed first.");
        var record = new InstallRecord(settings.FeedUrl, envelope);
        await RunOperation(token => Library.InstallAsync(record, Progress(), token));
    }

    public async Task RepairGameAsync() => await RunOperation(async token =>
    {
        var issues = await Library.VerifyAsync(Progress(), token);
        // With nothing wrong, the success message stays up for 1.2 seconds before `RunOperation`
        // replaces it with the play state.
        if (issues.Count == 0) { SetStatus("Everything is in place", "All game files passed verification."); await Task.Delay(1200, token); return; }
        if (!online) throw new InvalidOperationException("Reconnect to repair " + issues.Count + " missing or changed files.");
        // Repair reinstalls from the stored install record, so it needs a connection whenever
        // verification finds issues.
        await Library.InstallAsync(Library.Current()!, Progress(), token);
    });

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        var local = Library.CurrentRelease();
        // Uses the same update test as `UpdatePlayState`, so the click does what the button label
        // says.
        if (online && feed?.Game != null && (local == null || Version.Parse(feed.Game.Version) > Version.Parse(local.Version))) { await InstallGameAsync(); return; }
        // Launches the game, refreshes the button to "running", and closes the launcher if the
        // user chose that.
        try { Library.Launch(); UpdatePlayState(); if (settings.CloseOnPlay) Close(); }
        catch (Exception x) { App.Log(x); SetStatus("Couldn't start Garnenia", x.Message); }
    }

    private void SaveSettings() => Json.AtomicWrite(SettingsPath, Json.Write(settings));
    private void Home_Click(object sender, RoutedEventArgs e) => ShowPage("Home");
    private void News_Click(object sender, RoutedEventArgs e) => ShowPage("News");
    private void Settings_Click(object sender, RoutedEventArgs e) => ShowPage("Settings");
    private void Latest_Click(object sender, RoutedEventArgs e) => OpenLatest();
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();
    private async void Repair_Click(object sender, RoutedEventArgs e) => await RepairGameAsync();
    private void Cancel_Click(object sender, RoutedEventArgs e) => operation?.Cancel();
    /// <summary>
    /// Saves right away, so the close-on-play choice lasts across restarts.
    /// </summary>
    private void Preferences_Click(object sender, RoutedEventArgs e) { settings.CloseOnPlay = CloseOnPlayBox.IsChecked == true; SaveSettings(); }
    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // The library folder cannot change mid-operation, because `Library` is rebuilt from
        // `settings` on each access.
        if (busy) { SetStatus("An operation is in progress", "Wait or cancel before changing the installation folder."); return; }
        var dialog = new OpenFolderDialog { Title = "Choose a Garnenia library folder" };
        if (dialog.ShowDialog(this) != true) return;
        settings.LibraryPath = dialog.FolderName;
        LibraryPathBox.Text = dialog.FolderName;
        SaveSettings();
        UpdatePlayState();
    }
    private async void SaveFeed_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        // A refresh still running for the old address would skip the new one and then show its feed.
        if (refreshing) { SetStatus("Checking for updates", "Wait for the check to finish before changing the update address."); return; }
        try
        {
            // Stores the normalized absolute address returned by `FeedSecurity.TransportUri`; an
            // address it rejects throws and is reported without saving.
            settings.FeedUrl = FeedSecurity.TransportUri(FeedUrlBox.Text.Trim()).AbsoluteUri;
            SaveSettings();
            // Dropping the old feed first means a failed fetch of the new address falls back only
            // to a matching cache, or to nothing.
            feed = null;
            envelope = null;
            await RefreshAsync();
        }
        catch (Exception x) { SetStatus("Check the update address", x.Message); }
    }
    private static void OpenFolder(string path)
    {
        // Creates the folder first so the shell open works even before anything has been written
        // there.
        Directory.CreateDirectory(path);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
    private void OpenGameFolder_Click(object sender, RoutedEventArgs e) => OpenFolder(settings.LibraryPath);
    private void OpenSaves_Click(object sender, RoutedEventArgs e) => OpenFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "Garnenia Studio", "Garnenia", "Worlds"));
    private void OpenLogs_Click(object sender, RoutedEventArgs e) => OpenFolder(App.StateRoot);
    private void InstallLauncher_Click(object sender, RoutedEventArgs e) => new InstallerWindow { Owner = this }.ShowDialog();
    private async void SelfUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (feed?.Launcher is not { } release || envelope == null || !online) return;
        await RunOperation(async token =>
        {
            await LauncherMaintenance.PrepareUpdateAsync(new(settings.FeedUrl, envelope), client, Progress(), token);
            // Clears `busy` before closing, because the `Closing` handler blocks closing while an
            // operation is marked running.
            busy = false;
            Close();
        });
    }
    private void Minimize_Click(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);
    /// <summary>
    /// Toggles between maximized and restored.
    /// </summary>
    private void Maximize_Click(object sender, RoutedEventArgs e) { if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this); else SystemCommands.MaximizeWindow(this); }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
