using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TelleZo.App;
using TelleZo.Core;
using TelleZo.Tests.Core;
using TelleZo.Tests.Library;
using Xunit;

namespace TelleZo.Tests.App;

/// <summary>
/// A temporary folder that every path setting the studio window reads points into, with background
/// analysis off and the account executable at <paramref name="account"/> (a missing file unless given).
/// </summary>
internal sealed class StudioWindowFixture(string? account = null) : IDisposable
{
    public string Folder { get; } = Set(Directory.CreateTempSubdirectory("tellezo-studio-").FullName, account);

    /// <summary>The companion stand-in the build places beside the account bridge (Evnelix.AccountBridge/bin/&lt;configuration&gt;/net10.0).</summary>
    public static string AccountStandIn
    {
        get
        {
            var here = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var root = here;
            while (!File.Exists(Path.Combine(root.FullName, "TelleZo.sln"))) root = root.Parent!;
            return Path.Combine(root.FullName, "Evnelix.AccountBridge", "bin", here.Parent!.Name, here.Name, "Premier Account.exe");
        }
    }

    private static string Set(string folder, string? account)
    {
        foreach (var (name, file) in new[] { ("TELLEZO_RECOVERY_DIR", "Recovery"), ("TELLEZO_LIBRARY_STATE", "library.json"), ("TELLEZO_LIBRARY_PREFERENCES", "library-preferences.json"),
            ("TELLEZO_LAYOUT_PREFERENCES", "layout.json"), ("TELLEZO_VISUAL_PREFERENCES", "visual.json"), ("TELLEZO_EDITING_PREFERENCES", "editing.json"), ("TELLEZO_DESTINATIONS", "Destinations"),
            ("TELLEZO_LINKS_FILE", "links.json"), ("TELLEZO_LANGUAGE_FILE", "language.json"), ("PREMIER_ACCOUNT_EXECUTABLE", "no-account") })
            Environment.SetEnvironmentVariable(name, Path.Combine(folder, file));
        File.WriteAllText(Path.Combine(folder, "links.json"), "[]");
        Environment.SetEnvironmentVariable("TELLEZO_BACKGROUND_ANALYSIS", "0");
        if (account is not null) Environment.SetEnvironmentVariable("PREMIER_ACCOUNT_EXECUTABLE", account);
        return folder;
    }

    public void Dispose() => Directory.Delete(Folder, true);

    /// <summary>Click-track songs at the given tempi on real WAV files, joined as <see cref="CoreClass.Project"/> joins them.</summary>
    public PremierProject Songs(params double[] bpms)
    {
        var project = CoreClass.Project(bpms);
        var songs = project.Playlist.Songs.Select((s, i) => s with { SourceReference = ClickTrack.Write(Path.Combine(Folder, $"song{i}.wav"), s.OriginalBpm, 72) }).ToArray();
        return project with { Playlist = project.Playlist with { Songs = songs } };
    }

    /// <summary>Shows the studio window on the project, ready once the audio is connected and the waveforms are in (their arrival rebuilds the layout).</summary>
    public static async Task<(MainWindow Window, TimelineControl Timeline)> Open(PremierProject project)
    {
        var window = new MainWindow(project);
        window.Show();
        var timeline = window.GetVisualDescendants().OfType<TimelineControl>().Single();
        await Until(() => timeline.CanEditPlannedOut!() && timeline.Layout.Songs.All(s => s.Waveform.SourceDurationSeconds is not null));
        return (window, timeline);
    }

    public static async Task Until(Func<bool> done, int tries = 500)
    {
        for (var i = 0; !done(); i++) { Assert.True(i < tries, "timed out"); Dispatcher.UIThread.RunJobs(); await Task.Delay(20); }
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Closing asks nothing for an unchanged class; it ends (and saves the layout) before the folder goes.</summary>
    public static async Task Close(Window window)
    {
        window.Close();
        await Until(() => !window.IsVisible);
    }

    public static T Named<T>(Window window, string name) where T : Control => window.GetLogicalDescendants().OfType<T>().Single(control => control.Name == name);
}
