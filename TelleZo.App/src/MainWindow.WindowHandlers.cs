/*
 * Window-level event handlers for the main window. Playlist deletion of the selected entry goes
 * through the guarded async UI path with a localized error message, Space key release and focus
 * loss both clear the shared spaceHeld flag, opening the window runs the startup loads in a fixed
 * awaited order, and timer ticks forward to Tick. The nested analyzer faults every analysis with
 * the message it was built with.
 */
namespace TelleZo.App;
using System.Diagnostics.CodeAnalysis;
using TelleZo.Audio;
using TelleZo.Audio.Interop;
using TelleZo.Analyzer;
using TelleZo.Contracts;
using TelleZo.Core;
using TelleZo.Export;
using TelleZo.Localization;
using TelleZo.Metadata;
using TelleZo.Platform;
using TelleZo.Project;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Text.Json;
public sealed partial class MainWindow : Window
{
    [SuppressMessage(
        "Style",
        "IDE0060:Remove unused parameter",
        Justification = "Avalonia's event signature provides the unused caller.")]
    void DeletePlaylistSong(object? _, RoutedEventArgs __)
    {
        // A SelectedIndex of -1 means no row is selected, so nothing is removed.
        if (playlist.SelectedIndex >= 0)
            GuardUiAsync(() => DeletePlaylistSongAsync(playlist.SelectedIndex),
                Loc.T("Ui.CouldNotRemoveTheSong"));
    }

    [SuppressMessage(
        "Style",
        "IDE0060:Remove unused parameter",
        Justification = "Avalonia's event signature provides the unused sender.")]
    void WindowKeyUp(object? _, KeyEventArgs e)
    {
        if (e.Key == Key.Space)
        {
            // The release is marked handled only when a Space press was being tracked, and the
            // flag is cleared either way.
            if (spaceHeld)
                e.Handled = true;
            spaceHeld = false;
        }
    }
    [SuppressMessage(
        "Style",
        "IDE0060:Remove unused parameter",
        Justification = "Avalonia's event signature provides the unused sender and event argument.")]
    void WindowLostFocus(object? _, EventArgs __)
        => spaceHeld = false;

    [SuppressMessage(
        "Style",
        "IDE0060:Remove unused parameter",
        Justification = "Avalonia's event signature provides the unused sender and event argument.")]
    async void WindowOpened(object? _, EventArgs __)
    {
        // Saved calibrations are restored only when the project grid is not being preserved.
        if (!PreserveProjectGrid)
        {
            RestoreSavedCalibrations();
        }
        await LoadInitialAudioAsync();
        // History is enabled only after the initial audio has loaded, and before the waveforms
        // load and automatic analysis starts.
        historyReady = true;
        await LoadWaveformsAsync();
        StartAutomaticAnalysis();
    }
    [SuppressMessage(
        "Style",
        "IDE0060:Remove unused parameter",
        Justification = "Avalonia's event signature provides the unused sender and event argument.")]
    void UiTimerTick(object? _, EventArgs __)
        => Tick();

    sealed class UnavailableAnalyzer : IAnalyzer
    {
        readonly string message;

        public UnavailableAnalyzer(string message)
        {
            this.message = message;
        }

        /// <summary>
        /// This returns a faulted task instead of throwing, so callers see the exception when they
        /// await the result.
        /// </summary>
        public Task<AnalysisResult> AnalyzeAsync(string sourcePath, CancellationToken cancellationToken = default)
            => Task.FromException<AnalysisResult>(new InvalidOperationException(message));
    }
}
