/*
 * Builds a fixed-size installer window with a shaded image banner above a panel of text and one
 * button, and runs the launcher install when that button is clicked. The click handler disables
 * the button while LauncherMaintenance.InstallAsync runs. It then shows either a success message
 * or the exception message in the note text. On success it rewires the same button so the next
 * click closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuanoMex.App;

public sealed class InstallerWindow : Window
{
    private readonly Button install;
    private readonly TextBlock note;

    public InstallerWindow()
    {
        // FindResource throws if a key is not found, so the constructor needs "Bg", "Ink", "Muted"
        // and "Primary" defined in reachable resources.
        Background = (Brush)FindResource("Bg");
        Foreground = (Brush)FindResource("Ink");
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14;
        Title = "Install QuanoMex";
        Width = 680;
        Height = 530;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var root = new Grid();
        // Row 0 is a fixed 205-pixel banner, and row 1 takes whatever height remains for the
        // panel.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(205) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var hero = new Border
        {
            Background = new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/Assets/garnenia-hero.png"))) {Stretch = Stretch.UniformToFill}
        };
        var heroShade = new Border
        {
            Background = new LinearGradientBrush(Color.FromArgb(180, 13, 17, 22), Color.FromArgb(5, 13, 17, 22), 0),
            Child = new TextBlock
            {
                Text = "GARNENIA\nLAUNCHER",
                FontSize = 37,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(35, 43, 0, 0)
            }
        };
        // Nesting the shade inside the hero border keeps both in grid row 0 by default.
        hero.Child = heroShade;
        root.Children.Add(hero);

        var panel = new StackPanel { Margin = new Thickness(35, 25, 35, 25) };
        Grid.SetRow(panel, 1);
        root.Children.Add(panel);
        panel.Children.Add(new TextBlock { Text = "Install QuanoMex", FontSize = 21, FontWeight = FontWeights.SemiBold });
        note = new TextBlock
        {
            Text = "Install the launcher for your Windows account. Your worlds and game saves stay where they are.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource("Muted"),
            Margin = new Thickness(0, 12, 0, 13),
            LineHeight = 21
        };
        panel.Children.Add(note);
        panel.Children.Add(new TextBlock
        {
            Text = LauncherMaintenance.InstallRoot,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource("Muted")
        });
        install = new Button
        {
            Content = "Install launcher",
            Style = (Style)FindResource("Primary"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(28, 12, 28, 12),
            Margin = new Thickness(0, 22, 0, 0)
        };
        panel.Children.Add(install);
        install.Click += Install_Click;
        Content = root;
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // Disabling first stops a second click from starting an overlapping install while the
        // first is awaited.
        install.IsEnabled = false;
        note.Text = "Installing your launcher...";
        try
        {
            await LauncherMaintenance.InstallAsync();
            note.Text = "You're ready. A Garnenia shortcut is on your desktop and Start menu.";
            install.Content = "Done";
            // The install handler is removed before the close lambda is added, so a click after
            // success only closes the window.
            install.Click -= Install_Click;
            install.Click += (_, _) => Close();
            install.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // On failure the original handler stays attached and the button is re-enabled, so the
            // user can retry.
            App.Log(ex);
            note.Text = ex.Message;
            install.IsEnabled = true;
        }
    }
}
