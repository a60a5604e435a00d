/*
 * Builds a borderless, fixed-width window that shows a license's state, its customer email, expiry
 * date and identifier, followed by subscription help text and a button that opens the subscription
 * page. The whole visual tree is put together in the constructor. A custom title bar with its own
 * close button stands in for the system decorations, and a local helper adds the caption/value
 * rows to a shared content panel. The manage button passes the page address to the caller's
 * openLink callback when one is given, and otherwise to the operating system shell.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TelleZo.Localization;
using TelleZo.Metadata;

namespace TelleZo.App;

public sealed class AccessDialog : Window
{
    /// <summary>
    /// One address serves both for opening the page and as the fallback tooltip when opening fails.
    /// </summary>
    public static readonly Uri SubscriptionUri = new("https://consumer.hotmart.com/");

    /// <summary>
    /// openLink lets a caller replace the default shell launch; passing null falls back to
    /// Process.Start with shell execution.
    /// </summary>
    public AccessDialog(PremierLicenseStatus license, Action<Uri>? openLink = null)
    {
        Title = Loc.T("License.DialogTitle");
        Width = 480;
        // Only the height follows the content, while the width stays at 480, so wrapped text grows
        // the window downward.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // With no system decorations there is no native title bar, so the close button and the
        // Escape handler below provide the way to close the window.
        SystemDecorations = SystemDecorations.None;
        Background = Brush.Parse("#162031");
        Foreground = Brush.Parse("#f1f4fa");

        var close = new Button
        {
            Content = "×",
            Foreground = Brushes.White,
            Width = 32,
            Height = 32,
            Background = Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        ToolTip.SetTip(close, Loc.T("Ui.Close"));
        close.Click += (_, _) => Close();
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
                // Marking the key handled stops Escape from reaching further handlers after the
                // window closes.
                e.Handled = true;
            }
        };
        var titleBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Avalonia.Thickness(20, 16)
        };
        // Reuses Title, so the header shows the same localized text as the window title.
        titleBar.Children.Add(new TextBlock { Text = Title, FontSize = 18, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(close, 1);
        titleBar.Children.Add(close);

        var content = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 16 };
        // Without an expiry date the banner shows only active or inactive; with one, the text
        // always comes from DesktopAccessText.Subscription, whatever Active holds.
        var state = license.ExpiresAt is null ? license.Active ? Loc.T("License.Active") : Loc.T("License.Inactive") : DesktopAccessText.Subscription(license);
        content.Children.Add(new Border
        {
            Background = Brush.Parse("#213f80"),
            BorderBrush = Brush.Parse("#3971e6"),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(9),
            Padding = new Avalonia.Thickness(12, 16),
            Child = new TextBlock { Text = state, FontSize = 15, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center }
        });
        // Each row has a 125-pixel caption column; null, empty or whitespace values display an em
        // dash, so a license with no Email shows "—".
        void Row(string caption, string? value) {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("125,*") };
            row.Children.Add(new TextBlock { Text = caption, Foreground = Brush.Parse("#a9b8cf"), FontWeight = FontWeight.SemiBold });
            var text = new TextBlock { Text = string.IsNullOrWhiteSpace(value) ? "—" : value, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            content.Children.Add(row);
        }

        Row(Loc.T("License.Customer"), license.Email);
        // Expiry is converted to local time and formatted as a short date in the UI culture; a
        // null expiry becomes the dash.
        Row(Loc.T("License.Expiry"), license.ExpiresAt?.ToLocalTime().ToString("d", Loc.Culture));
        Row(Loc.T("License.Identifier"), license.LicenseId);
        content.Children.Add(new Border { Height = 1, Background = Brush.Parse("#33445f"), Margin = new Avalonia.Thickness(0, 4) });
        content.Children.Add(new TextBlock { Text = Loc.T("License.SubscriptionTitle"), FontWeight = FontWeight.SemiBold, FontSize = 15 });
        content.Children.Add(new TextBlock { Text = Loc.T("License.SubscriptionInfo"), TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#cbd5e5"), FontSize = 13 });
        content.Children.Add(new TextBlock { Text = Loc.T("License.SubscriptionHelp"), TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#cbd5e5"), FontSize = 13 });
        var manage = new Button
        {
            Name = "ManageSubscription",
            Foreground = Brushes.White,
            Content = Loc.T("License.ManageSubscription"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Background = Brush.Parse("#294faf"),
            BorderBrush = Brush.Parse("#4778d9"),
            Padding = new Avalonia.Thickness(12),
            FontWeight = FontWeight.SemiBold
        };
        manage.Click += (_, _) =>
        {
            try
            {
                if (openLink is not null) openLink(SubscriptionUri);
                else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(SubscriptionUri.AbsoluteUri) { UseShellExecute = true });
            }
            catch
            {
                // Any launch failure is swallowed, and the address is put in the button's tooltip
                // so the user can still read it.
                ToolTip.SetTip(manage, SubscriptionUri.AbsoluteUri);
            }
        };
        content.Children.Add(manage);

        var rootPanel = new StackPanel();
        rootPanel.Children.Add(new Border { Background = Brush.Parse("#1d2b46"), Child = titleBar });
        rootPanel.Children.Add(content);
        // ClipToBounds keeps the title bar's background inside the rounded corners.
        Content = new Border { CornerRadius = new Avalonia.CornerRadius(12), BorderBrush = Brush.Parse("#425575"), BorderThickness = new Avalonia.Thickness(1), ClipToBounds = true, Child = rootPanel };
    }
}
