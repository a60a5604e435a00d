namespace TelleZo.Tests.App;

/// <summary>
/// A temporary folder that every path setting the studio window reads points into, with background
/// analysis off and the account executable at <paramref name="account"/> (a missing file unless given).
/// </summary>
internal sealed class StudioWindowFixture(string? account = null) : IDisposable
{
    public string Folder { get; } = Set(Directory.CreateTempSubdirectory("tellezo-studio-").FullName, account);

    /// <summary>The companion stand-in the build places beside the account bridge (011_part/bin/&lt;configuration&gt;/net10.0).</summary>
    public static string AccountStandIn
    {
        get
        {
            var here = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var root = here;
            while (!File.Exists(Path.Combine(root.FullName, "TelleZo.sln"))) root = root.Parent!;
            return Path.Combine(root.FullName, "011_part", "bin", here.Parent!.Name, here.Name, "Premier Account.exe");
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
}
