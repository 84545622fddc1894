/*
 * Starts the WPF application. It picks a per-user state folder, or a path given after --review,
 * then either applies a launcher update, opens the installer, or opens the main window under a
 * per-user named mutex. Embedded resources supply the public key and default feed text, and
 * exceptions are appended to a log file in the state folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using QuanoMex.Core;

namespace QuanoMex.App;

public partial class App : Application
{
  private Mutex? instance;
  public static string LauncherVersion => typeof(App).Assembly.GetName().Version!.ToString(3);
  public static string StateRoot { get; private set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garnenia", "Launcher");
  public static string PublicKey => Resource("trusted-public.pem");
  public static string DefaultFeed => Resource("default-feed.txt").Trim();
  /// <summary>
  /// Single throws if zero or several resource names end with the suffix.
  /// </summary>
  static string Resource(string suffix) { var assembly = Assembly.GetExecutingAssembly(); using var stream = assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().Single(x => x.EndsWith(suffix, StringComparison.Ordinal)))!; using var reader = new StreamReader(stream); return reader.ReadToEnd(); }
  protected override async void OnStartup(StartupEventArgs e)
  {
    base.OnStartup(e);
    var review = Array.IndexOf(e.Args, "--review");
    // The path is taken only when an argument follows the flag. Without one, the default root
    // stays but the --review mode still applies.
    if (review >= 0 && review + 1 < e.Args.Length) StateRoot = Path.GetFullPath(e.Args[review + 1]);
    Directory.CreateDirectory(StateRoot);
    DispatcherUnhandledException += (_, a) => { Log(a.Exception); MessageBox.Show(a.Exception.Message, "Garnenia", MessageBoxButton.OK, MessageBoxImage.Information); a.Handled = true; };
    // This runs before the mutex is taken. Under --review a failure writes update-error.json and
    // exits with code 2.
    if (e.Args.Contains("--apply-launcher-update")) { try { await LauncherMaintenance.ApplyUpdateAsync(e.Args); } catch (Exception error) { Log(error); if (review >= 0) { Json.AtomicWrite(Path.Combine(StateRoot, "update-error.json"), error.ToString()); Shutdown(2); return; } MessageBox.Show(error.Message, "Launcher update"); } Shutdown(); return; }
    // The --review suffix gives it a mutex apart from a normal instance.
    instance = new Mutex(false, "Local\\QuanoMex." + Environment.UserName + (review >= 0 ? ".Review" : ""));
    // WaitOne(0) returns at once, false when another process holds the mutex.
    if (!instance.WaitOne(0)) { MessageBox.Show("QuanoMex is already open.", "Garnenia"); Shutdown(); return; }
    if (Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "").Contains("Setup", StringComparison.OrdinalIgnoreCase) || e.Args.Contains("--install")) { new InstallerWindow().Show(); return; }
    var main = new MainWindow(review >= 0); MainWindow = main; if (review >= 0) main.ShowActivated = false; main.Show(); if (review >= 0) await LauncherReview.Run(main, StateRoot);
  }
  /// <summary>
  /// Logging failures are swallowed so the error handler cannot throw.
  /// </summary>
  public static void Log(Exception e) { try { File.AppendAllText(Path.Combine(StateRoot, "launcher.log"), DateTimeOffset.Now + " " + e + Environment.NewLine); } catch { } }
  protected override void OnExit(ExitEventArgs e) { instance?.Dispose(); base.OnExit(e); }
}
