/*
 * Chooses one of three UI languages, loads that language's key-to-text table from an embedded JSON
 * resource and formats lookups from it. Initialize picks the language from an environment
 * variable, then a saved preference file, then the installed UI culture, and hands it to Use.
 * External maps Portuguese message text back to keys to show it in the active language.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace TelleZo.Localization;

public static class Loc
{
    public static string Language { get; private set; } = "pt-BR";
    /// <summary>
    /// Anything other than "es" or "en" gives pt-BR.
    /// </summary>
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(
        Language == "es" ? "es-ES" : Language == "en" ? "en-US" : "pt-BR");
    private static IReadOnlyDictionary<string,string> strings = null!;
    /// <summary>
    /// Reverse lookup from Portuguese text to key; when several keys share one text, the first key
    /// read wins.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> ExternalKeys = new(() =>
    {
        using var portuguese = Assembly.GetExecutingAssembly().GetManifestResourceStream("TelleZo.Localization.Resources.pt-BR.json")!;
        return JsonSerializer.Deserialize<Dictionary<string,string>>(portuguese)!
            .GroupBy(p => p.Value)
            .ToDictionary(g => g.Key, g => g.First().Key);
    });

    public static string PreferencePath => Environment.GetEnvironmentVariable("TELLEZO_LANGUAGE_FILE")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TelleZo", "language.json");

    /// <summary>
    /// Case-insensitive prefix match: "PT-pt" gives "pt-BR", "es-MX" gives "es", and null or
    /// "fr-FR" gives "en".
    /// </summary>
    public static string Normalize(string? value) =>
        value?.StartsWith("pt", StringComparison.OrdinalIgnoreCase) == true ? "pt-BR"
        : value?.StartsWith("es", StringComparison.OrdinalIgnoreCase) == true ? "es"
        : "en";

    public static void Initialize()
    {
        var configured = Environment.GetEnvironmentVariable("TELLEZO_LANGUAGE");
        if (configured is null)
        {
            try { if (File.Exists(PreferencePath)) configured = JsonSerializer.Deserialize<string>(File.ReadAllText(PreferencePath)); }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
            {
                // Ignore invalid local preferences; the system language remains a safe fallback.
            }
        }
        Use(configured ?? CultureInfo.InstalledUICulture.Name);
    }

    public static void Use(string? language)
    {
        Language = Normalize(language);
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"TelleZo.Localization.Resources.{Language}.json")
            ?? throw new InvalidOperationException($"Missing language resources: {Language}");
        strings = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
        // Setting the default thread cultures too makes threads started later use the chosen
        // culture.
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture =
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = Culture;
    }

    public static void SavePreference(string? language)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(PreferencePath))!);
        var temp = PreferencePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(Normalize(language)));
        // The text is written to a side file first, so a failed write leaves any existing
        // preference untouched.
        File.Move(temp, PreferencePath, true);
    }

    public static string T(string key, params object[] arguments)
    {
        // If Use was never called, this loads the default pt-BR table.
        if (strings is null) Use(Language);
        return strings.TryGetValue(key, out var value)
            ? arguments.Length == 0 ? value : string.Format(Culture, value, arguments)
            : throw new InvalidOperationException($"Missing localization key: {key}");
    }

    /// <summary>
    /// Known Portuguese text is shown in the current language, text already in the current table is
    /// returned as is, and anything else becomes the generic failure text.
    /// </summary>
    public static string External(string message) =>
        ExternalKeys.Value.TryGetValue(message, out var key) ? T(key)
        : strings?.Values.Contains(message) == true ? message : T("Common.OperationFailed");

    public static string Error(Exception error) => External(error.Message);
}
