using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using TelleZo.Localization;

namespace TelleZo.App;

public static class StudioBranding
{
    public const string Name = "Cadenza Sound Editor";
    public static string Version
    {
        get
        {
            // Drops build metadata after '+' from the informational version, then falls back to
            // the assembly version, then to a dash.
            var informational = typeof(StudioBranding).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
                .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion.Split('+')[0];
            return informational ?? (typeof(StudioBranding).Assembly.GetName().Version?.ToString() ?? "—");
        }
    }

    public static WindowIcon CreateIcon()
    {
        using var stream = AssetLoader.Open(new Uri("avares://TelleZo.App/Assets/Branding/premier-p.ico"));
        return new WindowIcon(stream);
    }

    public static Window CreateAbout()
    {
        // The logo bitmap must outlive the stream, so it is disposed when the window closes.
        using var source = AssetLoader.Open(new Uri("avares://TelleZo.App/Assets/Branding/tellezo-logo.png"));
        var logo = new Bitmap(source);
        var panel = new StackPanel
        {
            Spacing = 12,
            Margin = new Thickness(24),
            Children =
            {
                new Image { Source = logo, Height = 140, Stretch = Stretch.Uniform },
                new TextBlock { Text = Name, FontSize = 14, Foreground = Brushes.LightGray, HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock { Name = "AboutVersion", Text = (Loc.Language switch { "en" => "Version", "es" => "Versión", _ => "Versão" }) + " " + Version, FontSize = 12, Foreground = Brushes.LightGray, HorizontalAlignment = HorizontalAlignment.Center }
            }
        };
        var updates = new Button
        {
            Name = "StudioUpdateLink",
            Content = "Confira se há uma versão atualizada",
            Foreground = Brush.Parse("#00bce5"),
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // A rejected link shows its error as the button tooltip instead of letting the exception
        // escape the click.
        updates.Click += (_, _) =>
        {
            try { PublicStudioLinks.Open(PublicStudioLinks.Shared.Download); }
            catch (Exception error) { ToolTip.SetTip(updates, error.Message); }
        };
        panel.Children.Add(updates);
        // This button only closes the window.
        var close = new Button
        {
            Content = Loc.T("Ui.Close"),
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(14, 5)
        };
        panel.Children.Add(close);
        var window = new Window
        {
            Title = Loc.T("Ui.About_B402CF") + Name,
            Icon = CreateIcon(),
            RequestedThemeVariant = ThemeVariant.Dark,
            Width = 450,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush.Parse("#18252e"),
            Content = panel
        };
        close.Click += (_, _) => window.Close();
        // Escape closes the window as well as the close button.
        window.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) window.Close(); };
        window.Closed += (_, _) => logo.Dispose();
        return window;
    }
}
