using TelleZo.Core;

namespace TelleZo.Project;

/// <summary>Encrypted autosave snapshots, one <c>&lt;session&gt;.p360s</c> per window session, in one folder.</summary>
public sealed class ProjectRecovery(string directory)
{
    private readonly string directory = Path.GetFullPath(directory);

    /// <summary>Snapshot paths, newest first; none when the folder does not exist.</summary>
    public IReadOnlyList<string> Candidates() => Directory.Exists(directory)
        ? new DirectoryInfo(directory).EnumerateFiles("*.p360s").OrderByDescending(f => f.LastWriteTimeUtc).Select(f => f.FullName).ToArray()
        : [];

    public string SnapshotPath(Guid session) => Path.Combine(directory, session.ToString("N") + ".p360s");

    public PremierProject Recover(string path) => ProjectProtection.Store.Load(path);

    public void Clear(Guid session)
    {
        foreach (var path in new[] { SnapshotPath(session), SnapshotPath(session) + ".bak" })
            if (File.Exists(path)) File.Delete(path);
    }
}
