/*
 * Builds the window's language, help, account and file menus and its status footer, and runs the
 * autosave cycle for the open project. InitializeProjectFiles creates the recovery store, starts
 * InitializePreservationAsync and a one-second timer that calls CaptureRecovery, which either
 * queues snapshots into durableRecovery or writes them through WriteRecoveryAsync. The close, save
 * and clear paths await preservationReady and recoveryWrite before touching recovery state. The
 * flags closed, closePending, savingProject and clearingRecovery pause capture. The
 * lastSavedProject and lastRecoveryProject references are compared by identity to skip snapshots
 * that are already stored.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Threading;
using TelleZo.Audio;
using TelleZo.Audio.Interop;
using TelleZo.Core;
using TelleZo.Export;
using TelleZo.Analyzer;
using TelleZo.Localization;
using TelleZo.Metadata;
using TelleZo.Platform;
using TelleZo.Project;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TelleZo.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Only stores the chosen language and shows a notice, and nothing here relabels the open
    /// window. The button opens a context menu with a Language submenu of three entries.
    /// </summary>
    private Button CreateLanguageMenu()
    {
        var button = new Button
        {
            Name = "LanguageSettings",
            Content = Loc.T("Settings.Title") + " ▾",
            Height = 28,
            FontSize = 12,
            Padding = new Thickness(8, 3)
        };

        var languages = new List<MenuItem>();
        foreach (var (code, label) in new[]
        {
            ("pt-BR", "Português (Brasil)"),
            ("es", "Español"),
            ("en", "English")
        })
        {
            var item = new MenuItem
            {
                Header = (code == Loc.Language ? "✓ " : "   ") + label
            };
            // GuardUi runs the handler and reports a failure under Common.OperationFailed.
            item.Click += (_, _) => GuardUi(() =>
            {
                Loc.SavePreference(code);
                status.Text = Loc.T("Settings.Restart");

                var closeNotice = new Button { Content = Loc.T("Ui.Close"), HorizontalAlignment = HorizontalAlignment.Right };
                var notice = new Window
                {
                    Title = Loc.T("Settings.Language"),
                    Width = 430,
                    Height = 170,
                    CanResize = false,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark,
                    Background = Brush.Parse("#18252e"),
                    Content = new StackPanel
                    {
                        Margin = new Thickness(18),
                        Spacing = 16,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = Loc.T("Settings.Restart"),
                                TextWrapping = TextWrapping.Wrap
                            },
                            closeNotice
                        }
                    }
                };

                // The Close button is created before the window so it can sit in the panel, and
                // its handler is attached afterwards because it needs the notice variable.
                closeNotice.Click += (_, _) => notice.Close();
                // The notice is modal and owned by this window, which CenterOwner needs for
                // placement, and it is not awaited.
                notice.ShowDialog(this);
            }, Loc.T("Common.OperationFailed"));
            languages.Add(item);
        }

        var settings = new MenuItem
        {
            Header = Loc.T("Settings.Language"),
            ItemsSource = languages
        };
        button.ContextMenu = new ContextMenu { ItemsSource = new[] { settings } };
        // A left click opens the same context menu that a right click would.
        button.Click += (_, _) => { button.ContextMenu.Open(button); };
        ToolTip.SetTip(button, Loc.T("Settings.Tooltip"));
        return button;
    }

    /// <summary>
    /// Maps a zero-based lane to a Guid whose first field is lane + 1 and whose other fields are
    /// zero. Lane 0 gives 00000001-0000-0000-0000-000000000000, so no lane maps to Guid.Empty.
    /// </summary>
    private static Guid MonitoringLaneIdentity(int lane) => new(lane + 1, 0, 0, new byte[8]);

    /// <summary>
    /// Sends every muted monitoring lane to the audio engine as its Guid, and does nothing when no
    /// audio engine exists.
    /// </summary>
    private void ApplyMonitoring()
        => audio?.SetMonitoringMuted(timeline.MonitoringMutedLanes.Select(MonitoringLaneIdentity));

    /// <summary>
    /// Does nothing unless CanEdit allows it. It computes a new project with the planned OUT moved
    /// to target and optionally to a given occurrence, and applies it to both edit states and the
    /// layout.
    /// </summary>
    private async Task ApplyPlannedOutAsync(Guid id, MusicalTuple target, double? occurrence = null)
    {
        if (!CanEdit()) return;
        var updated = SongOutPlanning.Select(edits.Project, id, target, occurrence);
        // The history name is set ahead of the synchronize calls, where the change enters the edit
        // state.
        nextHistoryName = Loc.T("Ui.MoveOUT");
        edits.Synchronize(updated);
        // Both edit stacks receive the same project instance so they stay in step.
        inEdits.Synchronize(updated);
        RefreshLayout(updated);
        if (audio is not null)
        {
            // The loading flag is raised before the preview rebuild, which starts from the current
            // playhead position.
            loadingPreview = true;
            await RebuildVolumePreviewAsync(updated, timeline.PlayheadSeconds);
        }
        status.Text = Loc.T("Ui.PlannedOutDefined");
    }

    /// <summary>
    /// The footer's user label mirrors every change of the status text, and column 0 of the grid is
    /// left empty here.
    /// </summary>
    private Control CreateUserFooter()
    {
        var userStatus = new TextBlock
        {
            Name = "UserStatus",
            FontSize = 11,
            Foreground = Brush.Parse("#91a7b5"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(10, 0)
        };
        // Read once when the footer is built, so changing the variable later has no effect. Only
        // the exact value "1" shows raw status text, and otherwise the text goes through
        // StudioPresentation.UserStatus.
        var diagnostic = Environment.GetEnvironmentVariable("TELLEZO_DIAGNOSTICS") == "1";
        status.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBlock.TextProperty)
                userStatus.Text = diagnostic ? status.Text : StudioPresentation.UserStatus(status.Text);
        };

        var footer = new Grid
        {
            Height = 30,
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            Background = Brush.Parse("#101b24")
        };
        Grid.SetColumn(playbackStatus, 1);
        footer.Children.Add(playbackStatus);
        Grid.SetColumn(userStatus, 2);
        footer.Children.Add(userStatus);
        return footer;
    }

    /// <summary>
    /// Active with an expiry date shows a day count, singular only for exactly 1. Active without
    /// one shows License.Active. Inactive with an expiry date and 0 days left shows
    /// License.Expired. For example, inactive with 3 days left falls through to License.Inactive.
    /// </summary>
    private static string LicenseCaption(PremierLicenseStatus license)
    {
        if (license.Active)
            return license.ExpiresAt is { } expires
                ? Loc.T(license.DaysRemaining == 1 ? "License.Day" : "License.Days", license.DaysRemaining)
                : Loc.T("License.Active");

        return Loc.T(license.ExpiresAt is not null && license.DaysRemaining == 0
            ? "License.Expired" : "License.Inactive");
    }

    private Button CreateHelpMenu()
    {
        // Refreshes the public links in the background each time the window opens, and the task is
        // not awaited.
        Opened += (_, _) => _ = PublicStudioLinks.Shared.RefreshAsync();
        var help = new Button { Name = "HelpMenu", Content = Loc.T("Ui.Help_F9F74A"), Height = 28, Padding = new Thickness(8, 3), FontSize = 12 };
        var tutorial = new MenuItem { Header = Loc.T("Ui.Premier360StudioTutorial") };
        // Portuguese uses the base file name, and any other language adds its code, so "en" opens
        // "Tutorial Premier 360 Studio.en.txt" from the app directory through the shell.
        tutorial.Click += (_, _) => GuardUi(() => Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, Loc.Language == "pt-BR" ? "Tutorial Premier 360 Studio.txt" : $"Tutorial Premier 360 Studio.{Loc.Language}.txt")) { UseShellExecute = true }), Loc.T("Ui.CouldNotOpenTheTutorial"));
        var videos = new MenuItem
        {
            Name = "PremierTutorialVideos",
            Header = Loc.T("Ui.Premier360Tutorials")
        };
        // The link is read at click time, so it reflects whatever the last completed refresh
        // stored.
        videos.Click += (_, _) => GuardUi(() => Process.Start(new ProcessStartInfo(PublicStudioLinks.Shared.Tutorial) { UseShellExecute = true }), Loc.T("Ui.CouldNotOpenTheTutorial"));
        help.ContextMenu = new ContextMenu { ItemsSource = new[] { tutorial, videos } };
        help.Click += (_, _) => { help.ContextMenu.Open(help); };
        return help;
    }

    /// <summary>
    /// The busy flag keeps the refresh item, sign-out and window activation from running
    /// overlapping license queries. The handler on Opened does not check it. Each query runs on the
    /// thread pool and returns to the UI through Refresh.
    /// </summary>
    private Button CreateAccountButton()
    {
        var account = new Button { Name = "PremierAccount", Content = Loc.T("Ui.PremierAccountSignIn"), Height = 28, FontSize = 12, Padding = new Thickness(9, 3) };
        var refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        var busy = false;
        var refreshItem = new MenuItem { Header = Loc.T("Account.Refresh") }; refreshItem.Click += async (_, _) =>
        {
            if (busy) return; busy = true; account.Content = Loc.T("Account.Updating"); var status = await Task.Run(() => PremierLicense.Shared.GetStatus()); Refresh(status, refresh); busy = false;
        };
        var signOut = new MenuItem { Header = Loc.T("Account.SignOut") }; signOut.Click += async (_, _) =>
        {
            // Sign-out and the follow-up status query run in one background task. The UI update is
            // posted to the UI thread, and this.status is qualified because the local status
            // variable shadows the field.
            if (busy) return; busy = true; account.Content = Loc.T("Account.Updating"); TelleZo.Contracts.OperationResult result = null!; PremierLicenseStatus status = null!; await Task.Run(() => { result = PremierLicense.Shared.SignOut(); status = PremierLicense.Shared.GetStatus(); }); Dispatcher.UIThread.Post(() => { Refresh(status, refresh); if (!result.Success) this.status.Text = result.UserMessage; }); busy = false;
        };
        account.ContextMenu = new ContextMenu { ItemsSource = new[] { refreshItem, signOut } };
        account.Click += (_, _) => account.ContextMenu.Open(account);
        // The timer keeps ticking every two seconds, so the panel caption stays until Refresh
        // restarts it.
        refresh.Tick += (_, _) => account.Content = Loc.T("Account.Panel");
        Opened += async (_, _) => { var status = await Task.Run(() => PremierLicense.Shared.GetStatus()); Refresh(status, refresh); };
        // Activation fires whenever the window regains focus, so the license is queried again each
        // time unless a query is already in progress.
        Activated += async (_, _) => { if (busy) return; busy = true; account.Content = Loc.T("Account.Updating"); var status = await Task.Run(() => PremierLicense.Shared.GetStatus()); Refresh(status, refresh); busy = false; };
        Closed += (_, _) => refresh.Stop();
        return account;
        // Shows the status caption, then the timer puts the panel caption back after 2 seconds.
        void Refresh(PremierLicenseStatus status, DispatcherTimer timer) { account.Content = LicenseCaption(status); timer.Stop(); timer.Start(); }
    }

    public string? ProjectFilePath
    {
        get => projectFilePath;
        set
        {
            projectFilePath = value;
            // A blank or null path shows the brand header, and any other path shows only its file
            // name, so a path ending in show.tz gives "show.tz — Premier 360 Studio".
            Title = String.IsNullOrWhiteSpace(value) ? Loc.T("Brand.Header") : $"{Path.GetFileName(value)} — Premier 360 Studio";
        }
    }
    public bool PreserveProjectGrid { get; set; }
    /// <summary>
    /// Clearing the saved reference makes the current project differ from it, so CaptureRecovery
    /// treats the recovered copy as unsaved work.
    /// </summary>
    internal void MarkRecoveredCopy() => lastSavedProject = null;

    /// <summary>
    /// True when no recovery store exists, and otherwise only once durableRecovery exists and
    /// reports usage allowed.
    /// </summary>
    private bool PreservationAllowsUse => recovery is null || (durableRecovery?.UsageAllowed ?? false);

    /// <summary>
    /// Starts protected preservation off the UI thread. If the window closed meanwhile, it disposes
    /// the new recovery at once, and otherwise it takes a first capture. It relies on
    /// InitializeProjectFiles having set recovery, and any failure is reported in the status line.
    /// </summary>
    private async Task InitializePreservationAsync()
    {
        try
        {
            var project = edits.Project.ProjectId;
            var preservation = await Task.Run(() => ProjectProtection.Store.BeginPreservation(project));
            durableRecovery = new DurableProjectRecovery(preservation, recovery!.SnapshotPath(recoverySession));
            if (closed)
            {
                await durableRecovery.DisposeAsync();
                return;
            }
            CaptureRecovery();
        }
        catch (Exception)
        {
            status.Text = Loc.T("Ui.CouldNotWriteAutosaveSaveTheProjectInAnAvailableFolder");
        }
    }

    private void QueueRecovery(PremierProject snapshot)
    {
        // Snapshots are dropped after close, during a clear, or before durable recovery exists.
        if (!closed && !clearingRecovery && durableRecovery is not null)
            durableRecovery.Queue(snapshot);
    }

    /// <summary>
    /// Only IOException is swallowed, and other disposal failures reach the caller.
    /// </summary>
    private async Task ReleasePreservationAsync()
    {
        try
        {
            if (durableRecovery is not null)
                await durableRecovery.DisposeAsync();
        }
        catch (IOException)
        {
        }
    }

    private async Task PreserveBeforeCloseAsync()
    {
        // Waits for preservation setup so durableRecovery has its final value before it is
        // checked.
        await preservationReady;
        if (recovery is not null && ProjectIsDirty)
        {
            // Throws instead of closing silently when a dirty project cannot be preserved.
            if (durableRecovery is null)
                throw new InvalidOperationException("Protected recovery is unavailable.");
            await durableRecovery.FlushAsync(edits.Project);
        }
    }

    private Button CreateProjectMenu()
    {
        // Each entry goes through Item, so a failure in any action is reported instead of escaping
        // the click handler.
        var button = new Button { Name = "ProjectMenu", Content = Loc.T("Ui.File_55E0BC"), Height = 28, MinHeight = 0, Padding = new Thickness(8, 3), FontSize = 12 };
        button.ContextMenu = new ContextMenu { ItemsSource = new[] {
            Item(Loc.T("Ui.NewProject"), () => {
                // Opens a separate window holding an empty version 8 project with a fresh id.
                new MainWindow(new PremierProject(Guid.NewGuid(), ProjectVersion.V8, new Playlist([], []), [], [])).Show(); return Task.CompletedTask; }),
            Item(Loc.T("Ui.OpenProject_46B599"), OpenProjectAsync),
            Item(Loc.T("Ui.SaveCtrlS"), () => SaveProjectAsync(false)),
            Item(Loc.T("Ui.SaveAs_CB5B46"), () => SaveProjectAsync(true)),

            Item(Loc.T("Ui.RecoverAutosave_BD7420"), RecoverProjectAsync),
            Item(Loc.T("Ui.ExportMP3_4BDF52"), ExportProjectAsync),
            Item(Loc.T("Export.ExcelMenu"), ExportLabelsExcelAsync),
            Item(Loc.T("Ui.AboutPremier360Studio"), () => StudioBranding.CreateAbout().ShowDialog(this))
        } };
        button.Click += (_, _) => { button.ContextMenu.Open(button); };
        return button;
    }

    private MenuItem Item(string header, Func<Task> action)
    {
        var item = new MenuItem { Header = header };
        // The action is started without being awaited, and GuardUiAsync reports failures under a
        // shared message.
        item.Click += (_, _) => _ = GuardUiAsync(action, Loc.T("Ui.FileOperationWasNotCompleted"));
        return item;
    }

    private void InitializeProjectFiles()
    {
        // The loaded project becomes the saved baseline, so an untouched project is never
        // autosaved.
        lastSavedProject = edits.Project;
        // Tunnel routing lets the window see Ctrl+S before the focused control does. Adding Shift
        // turns it into Save As.
        AddHandler(KeyDownEvent, (_, e) => { if (e.Key == Key.S && e.KeyModifiers.HasFlag(KeyModifiers.Control)) { e.Handled = true; _ = GuardUiAsync(() => SaveProjectAsync(e.KeyModifiers.HasFlag(KeyModifiers.Shift)), Loc.T("Ui.CouldNotSave")); } }, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: false);
        // Outside a classic desktop lifetime, recovery stays null and no autosave timer starts.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime)
            return;
        // TELLEZO_RECOVERY_DIR overrides the default folder TelleZo/Recovery under local
        // application data.
        recovery = new ProjectRecovery(Environment.GetEnvironmentVariable("TELLEZO_RECOVERY_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelleZo", "Recovery"));
        preservationReady = InitializePreservationAsync();
        autosaveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        autosaveTimer.Tick += (_, _) => CaptureRecovery(); autosaveTimer.Start();
        Opened += (_, _) => { if (recovery.Candidates().Count > 0) status.Text = Loc.T("Ui.RecoverableProjectsAreAvailableUnderFileRecoverAutosave"); };
    }

    private void CaptureRecovery()
    {
        var candidate = edits.Project;
        // Capture pauses while the window is closing, saving or clearing recovery.
        if (closed || closePending || savingProject || clearingRecovery)
            return;
        if (durableRecovery is not null && !closed)
        {
            // Usage is refreshed at most every 15 seconds and never while a refresh is still
            // running. A tick at time t sets the next refresh to t + 15 s, and ticks before then
            // skip it.
            if (DateTimeOffset.UtcNow >= nextAuthorizationRefresh && authorizationRefresh.IsCompleted)
            {
                nextAuthorizationRefresh = DateTimeOffset.UtcNow.AddSeconds(15);
                authorizationRefresh = RefreshPreservationUsageAsync();
            }
            // Queue the in-memory snapshot before participating in the disk
            // activity gate. The newest draft must not be lost behind an
            // older exact checkpoint that is still being written.
            if (!ReferenceEquals(candidate, lastSavedProject))
                QueueRecovery(candidate);
            // When protected usage is not allowed, the snapshot is also written directly, but only
            // if it is new and no direct write is in flight.
            if (!durableRecovery.UsageAllowed && !ReferenceEquals(candidate, lastSavedProject) && !ReferenceEquals(candidate, lastRecoveryProject) && recoveryWrite.IsCompleted)
                recoveryWrite = WriteRecoveryAsync(candidate);
            return;
        }
        // Without durable recovery, a write starts only when none is running and the snapshot
        // differs from both saved and recovered references.
        if (closed || closePending || savingProject || clearingRecovery || recovery is null || !recoveryWrite.IsCompleted
            || ReferenceEquals(candidate, lastSavedProject) || ReferenceEquals(candidate, lastRecoveryProject)) return;
        recoveryWrite = WriteRecoveryAsync(candidate);
    }

    private async Task RefreshPreservationUsageAsync()
    {
        var failed = false;
        try
        {
            await durableRecovery!.RefreshUsageAsync();
        }
        catch
        {
            failed = true;
        }
        // A failed usage refresh falls back to flushing the current project directly, unless the
        // window has closed.
        if (failed && !closed)
            await WriteRecoveryAsync(edits.Project);
    }

    private async Task WriteRecoveryAsync(PremierProject snapshot)
    {
        try
        {
            if (durableRecovery is null) return;
            await durableRecovery.FlushAsync(snapshot);
            // The recovered reference is updated only on success, so a failed snapshot is retried
            // on the next tick.
            if (!closed) lastRecoveryProject = snapshot;
        }
        catch (Exception)
        {
            if (!closed) status.Text = Loc.T("Ui.CouldNotWriteAutosaveSaveTheProjectInAnAvailableFolder");
        }
    }

    private async Task ClearRecoveryAsync()
    {
        // Raising the flag first stops CaptureRecovery and QueueRecovery from adding work while
        // the clear runs.
        clearingRecovery = true;
        try
        {
            // Waits for setup, the in-flight write and the queue to drain, in that order, before
            // deleting files, so no pending write lands after the clear.
            await preservationReady;
            await recoveryWrite;
            if (durableRecovery is not null)
                await durableRecovery.DrainAsync();
            if (recovery is not null)
                await Task.Run(() => recovery.Clear(recoverySession));
            durableRecovery?.ForgetCheckpoint();
            lastRecoveryProject = null;
        }
        finally { clearingRecovery = false; }
    }

    private Task<bool> SaveProjectAsync(bool saveAs)
    {
        var save = activeSave;
        // A save already running is returned as is, so a second request joins it and its own
        // saveAs value is ignored.
        if (save is not null && !save.IsCompleted) return save;
        return activeSave = SaveProjectCoreAsync(saveAs);
    }
}
