using TelleZo.Localization;

namespace TelleZo.App;

public static class ExportDestination
{
    /// <summary>
    /// Asks the picker first; when it gives no local path (unavailable here, cancelled, or not a
    /// local file) the fallback is asked. Null means no destination was chosen.
    /// </summary>
    public static async Task<string?> ChooseAsync(Func<Task<string?>> picker, Func<Task<string?>> fallback)
        => await picker() ?? await fallback();

    /// <summary>
    /// The project's name with characters a file name cannot hold replaced by '_', as an .mp3; a
    /// blank name takes the default class name.
    /// </summary>
    public static string DefaultFileName(string? projectName)
        => (string.IsNullOrWhiteSpace(projectName)
            ? Path.GetFileNameWithoutExtension(Loc.T("Ui.MyClassP360s"))
            : string.Concat(projectName.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c))) + ".mp3";
}
