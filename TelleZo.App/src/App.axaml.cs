/*
 * Registers localization and app-wide styles, then opens a small status window while project
 * protection initializes on a background thread. On success it builds the studio window, makes it
 * the lifetime's main window and shows it before closing the status window; on failure it records
 * a diagnostic, explains the failure and offers a retry. OpenStudio decides what to open. A
 * project named on the command line comes first. Otherwise LoadProject supplies the project. If
 * the backend is unavailable, an offline start window offers open, recover and retry buttons
 * instead.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using TelleZo.Core;
using TelleZo.Localization;
using TelleZo.Project;
using System.Security.Cryptography;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using System.IO;
using System.Linq;

namespace TelleZo.App;

public sealed class App : Application
{
    public override void Initialize()
    {
        Loc.Initialize();
        Styles.Add(new FluentTheme());
        // A style setter gives every Window the branding icon, so the status, error and offline
        // windows built below get it without setting Icon themselves.
        Styles.Add(new Style(s => s.Is<Window>()) { Setters = { new Setter(Window.IconProperty, StudioBranding.CreateIcon()) } });
        Styles.Add(new Style(s => s.Is<ContextMenu>()) { Setters = { new Setter(InputElement.CursorProperty, Cursor.Default) } });
        Styles.Add(new Style(s => s.Is<MenuItem>()) { Setters = { new Setter(InputElement.CursorProperty, Cursor.Default) } });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var desktop = ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        ProductHelp.Install();
        if (desktop is not null)
        {
            var message = new TextBlock { Text = Loc.T("Startup.Checking"), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            var retry = new Button { Content = Loc.T("Startup.Retry"), IsVisible = false };
            var startup = new Window
            {
                Title = "Premier 360 Studio",
                Width = 580,
                Height = 240,
                Content = new StackPanel { Margin = new Thickness(20), Spacing = 16, Children = { message, retry } }
            };
            // The status window starts as the main window. Check replaces it through OpenStudio
            // and shows the replacement before closing the status window, so another window is
            // already open when it closes.
            desktop.MainWindow = startup;
            // The closed flag lets Check abandon its work if the user closes the status window
            // while initialization is still running, so nothing is opened or written into a dead
            // window.
            bool closed = false;
            startup.Closed += (_, _) => closed = true;
            // This is async void because only event handlers call it, and every exception is
            // caught inside. The stage variable records which step was running when a failure
            // occurred.
            async void Check()
            {
                retry.IsVisible = false;
                message.Text = Loc.T("Startup.Checking");
                var stage = "ProjectProtection.Initialize";
                try
                {
                    await Task.Run(ProductionProjectProtection.Initialize);
                    if (closed) return;
                    stage = "MainWindow.Open";
                    OpenStudio(desktop);
                    desktop.MainWindow!.Show();
                    startup.Close();
                }
                catch (Exception exception)
                {
                    if (closed) return;
                    var diagnostic = StartupDiagnostic.Record(exception, stage);
                    // A CryptographicException from either stage selects the access message.
                    // Otherwise the stage picks between the window-open and general messages, and
                    // the recorded diagnostic is appended when Record returns one.
                    message.Text = Loc.T(exception is CryptographicException ? "Startup.AccessFailed"
                        : stage == "MainWindow.Open" ? "Startup.WindowFailed" : "Startup.Failed")
                        + (diagnostic is null ? "" : "\n\n" + Loc.T("Startup.Diagnostic") + diagnostic);
                    retry.IsVisible = true;
                }
            }
            retry.Click += (_, _) => Check();
            // Running Check on Opened means the status window is visible before work starts; Retry
            // reruns the same sequence from the beginning.
            startup.Opened += (_, _) => Check();
        }
        base.OnFrameworkInitializationCompleted();
    }

    private static void OpenStudio(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Takes the first argument that doesn't start with '-', so for args "--verbose", "a.p360s"
        // the project path is "a.p360s".
        var argument = desktop.Args?.FirstOrDefault(a => !a.StartsWith("-", StringComparison.Ordinal));
        if (argument is not null)
            try
            {
                var path = Path.GetFullPath(argument);
                // The extension check ignores case, so "A.P360S" is accepted. Any other file
                // raises here and falls into the error window below.
                if (!path.EndsWith(".p360s", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(Loc.T("Ui.ChooseAP360sProject"));
                desktop.MainWindow = new MainWindow(PremierProjectCodec.Load(path)) { ProjectFilePath = path, PreserveProjectGrid = true };
                return;
            }
            catch (Exception e)
            {
                // A named project that fails to open shows this error window rather than falling
                // back to LoadProject, and the return stops that fallback.
                desktop.MainWindow = new Window { Title = "Premier 360 Studio", Width = 480, Height = 180, Content = new TextBlock { Margin = new Thickness(20), TextWrapping = Avalonia.Media.TextWrapping.Wrap, Text = Loc.T("Ui.CouldNotOpenTheProject") + Loc.Error(e) } };
                return;
            }
        try
        {
            desktop.MainWindow = new MainWindow(LoadProject());
        }
        catch (ProjectBackendUnavailableException)
        {
            // Only backend unavailability leads to the offline window. Other exceptions propagate
            // to Check, where stage "MainWindow.Open" selects the window-failed message.
            desktop.MainWindow = OfflineStart(desktop);
        }
    }


    private static Window OfflineStart(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var text = new TextBlock { Text = DesktopAccessText.OfflineStart, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var panel = new StackPanel { Margin = new Thickness(24), Spacing = 16 }; panel.Children.Add(text);
        var window = new Window { Title = "Premier 360 Studio", Width = 650, Height = 330, Content = panel };
        // Each button is disabled while its action runs, which prevents a second click from
        // starting another. A null result means nothing was opened, so the offline window stays.
        // Errors are shown in the text block, and finally re-enables the button.
        void Add(string caption, Func<Task<MainWindow?>> action)
        {
            var button = new Button { Content = caption }; panel.Children.Add(button);
            button.Click += async (_, _) =>
            {
                button.IsEnabled = false;
                try
                {
                    var opened = await action();
                    if (opened is not null) { desktop.MainWindow = opened; opened.Show(); window.Close(); }
                }
                catch (Exception exception) { text.Text = Loc.T("Ui.CouldNotOpenTheProject") + Loc.Error(exception); }
                finally { button.IsEnabled = true; }
            };
        }
        Add(Loc.T("Ui.OpenProject"), async () =>
        {
            var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            { Title = Loc.T("Ui.OpenProject"), AllowMultiple = false, FileTypeFilter = new[] { new FilePickerFileType(Loc.T("Ui.TelleZoProject")) { Patterns = new[] { "*.p360s" } } } });
            var f = files.FirstOrDefault(); if (f is null) return null;
            // Picked items without a local file path are treated like a cancelled pick.
            var path = f.TryGetLocalPath(); if (path is null) return null;
            // The project loads on the thread pool, but MainWindow is constructed after the await,
            // back on the UI thread.
            return new MainWindow(await Task.Run(() => PremierProjectCodec.Load(path))) { ProjectFilePath = path, PreserveProjectGrid = true };
        });
        Add(Loc.T("Ui.RecoverAutosave"), async () =>
        {
            // TELLEZO_RECOVERY_DIR overrides the default recovery folder under local application
            // data.
            var recovery = new ProjectRecovery(Environment.GetEnvironmentVariable("TELLEZO_RECOVERY_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelleZo", "Recovery"));
            if (recovery.Candidates().Count == 0) { text.Text = Loc.T("Ui.NoAutosaveIsAvailable"); return null; }
            return await MainWindow.RecoverAsync(recovery, window);
        });
        Add(Loc.T("Startup.Retry"), async () =>
        {
            // Repeats protection initialization before loading; any failure reaches Add's catch
            // and is shown in the text block.
            await Task.Run(ProductionProjectProtection.Initialize);
            return new MainWindow(LoadProject());
        });
        return window;
    }

    private static PremierProject LoadProject()
    {
        // Setting TELLEZO_EMPTY_CLASS to "1" skips the QA project override and always gives
        // an empty project. A QA path that is set but missing also falls through to empty.
        if (Environment.GetEnvironmentVariable("TELLEZO_EMPTY_CLASS") != "1")
        {
            var path = Environment.GetEnvironmentVariable("TELLEZO_QA_PROJECT");
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                return PremierProjectCodec.Load(path);
        }
        // The fallback project has no songs, transitions, tempo nodes or labels, plus a fresh Guid
        // and version V8.
        var empty = new Playlist(Array.Empty<SongInstance>(), Array.Empty<Transition>());
        return new PremierProject(Guid.NewGuid(), ProjectVersion.V8, empty, Array.Empty<TempoNode>(), Array.Empty<LabelEvent>());
    }
}
