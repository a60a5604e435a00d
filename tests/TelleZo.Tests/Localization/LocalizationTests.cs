/*
 * Checks Loc's process-wide language handling. A requested tag is mapped to a supported language,
 * with lookups and number formatting following it, and unknown keys throw. A saved preference
 * takes effect only on Initialize and an environment variable overrides it. Thrown messages are
 * shown in the current language, and the embedded JSON resources stay aligned. Each test instance
 * captures the language and cultures when it is constructed and puts them back in Dispose, so one
 * test's switch does not reach the next.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using TelleZo.Localization;
using Xunit;

namespace TelleZo.Tests.Localization;

/// <summary>Loc is process-wide state (language, cultures, environment), so these tests run alone.</summary>
[CollectionDefinition(nameof(LocalizationTests), DisableParallelization = true)]
public sealed class LocalizationCollection { }

[Collection(nameof(LocalizationTests))]
public sealed class LocalizationTests : IDisposable
{
    /// <summary>
    /// Captured at construction, before the test body runs, so Dispose can restore the state the
    /// test started from.
    /// </summary>
    private readonly string language = Loc.Language;
    private readonly CultureInfo culture = CultureInfo.CurrentCulture, uiCulture = CultureInfo.CurrentUICulture;
    /// <summary>
    /// The default thread cultures can be null, meaning none is set; Dispose restores that null as
    /// well.
    /// </summary>
    private readonly CultureInfo? defaultCulture = CultureInfo.DefaultThreadCurrentCulture, defaultUiCulture = CultureInfo.DefaultThreadCurrentUICulture;

    public void Dispose()
    {
        Loc.Use(language);
        CultureInfo.CurrentCulture = culture; CultureInfo.CurrentUICulture = uiCulture;
        CultureInfo.DefaultThreadCurrentCulture = defaultCulture; CultureInfo.DefaultThreadCurrentUICulture = defaultUiCulture;
    }

    [Theory]
    [InlineData("pt-BR", "pt-BR", "Música 3", "1,5")]
    [InlineData("pt-PT", "pt-BR", "Música 3", "1,5")]
    [InlineData("es-MX", "es", "Canción 3", "1,5")]
    [InlineData("en-US", "en", "Song 3", "1.5")]
    [InlineData("fr-FR", "en", "Song 3", "1.5")]
    public void UseSwitchesLanguageTextsAndCulture(string requested, string expected, string song, string number)
    {
        // The data shows pt-PT falling back to pt-BR, es-MX to es and fr-FR to en.
        Loc.Use(requested);
        Assert.Equal(expected, Loc.Language);
        Assert.Equal(song, Loc.T("Ui.Song0", 3));
        // Switching language also switches the current culture: the Portuguese and Spanish cases
        // format 1.5 as 1,5.
        Assert.Equal(number, 1.5.ToString(CultureInfo.CurrentCulture));
        // A missing key throws instead of returning a placeholder text.
        Assert.Throws<InvalidOperationException>(() => Loc.T("Ui.NoSuchKey"));
    }

    [Fact]
    public void SavedPreferenceAppliesAtNextStartUnlessTheEnvironmentOverridesIt()
    {
        var folder = Directory.CreateTempSubdirectory();
        // The current variables are kept so the finally block can restore them even if an
        // assertion fails.
        var file = Environment.GetEnvironmentVariable("TELLEZO_LANGUAGE_FILE");
        var forced = Environment.GetEnvironmentVariable("TELLEZO_LANGUAGE");
        try
        {
            Environment.SetEnvironmentVariable("TELLEZO_LANGUAGE_FILE", Path.Combine(folder.FullName, "TelleZo", "language.json"));
            // Setting null removes the variable, so no language is forced during the first
            // Initialize.
            Environment.SetEnvironmentVariable("TELLEZO_LANGUAGE", null);
            Loc.Use("pt-BR");
            // Saving only writes the preference; the active language stays pt-BR until the next
            // Initialize.
            Loc.SavePreference("es-AR");
            Assert.Equal("pt-BR", Loc.Language);
            Loc.Initialize();
            // The saved es-AR resolves to es when Initialize reads the preference file.
            Assert.Equal("es", Loc.Language);
            Assert.Equal("Idioma", Loc.T("Settings.Language"));
            // A forced language in the environment wins over the saved preference on the next
            // Initialize.
            Environment.SetEnvironmentVariable("TELLEZO_LANGUAGE", "en");
            Loc.Initialize();
            Assert.Equal("Language", Loc.T("Settings.Language"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TELLEZO_LANGUAGE_FILE", file);
            Environment.SetEnvironmentVariable("TELLEZO_LANGUAGE", forced);
            folder.Delete(true);
        }
    }

    [Theory]
    [InlineData("en", "Selecione um trecho da música.", "Select a segment of the song.")]
    [InlineData("es", "Sua licença Premier não está ativa.", "Tu licencia Premier no está activa.")]
    [InlineData("en", "Select a segment of the song.", "Select a segment of the song.")]
    [InlineData("en", "Volume point was not found.", "The operation could not be completed")]
    [InlineData("pt-BR", "Caminho inválido.", "Caminho inválido.")]
    public void ErrorShowsThrownMessagesInTheCurrentLanguage(string current, string thrown, string shown)
    {
        Loc.Use(current);
        // Per the data, a message is translated in either direction or kept if already in the
        // current language; an unknown English message becomes the generic operation-failed text.
        Assert.Equal(shown, Loc.Error(new InvalidOperationException(thrown)));
    }

    [Fact]
    public void LanguageFilesHoldTheSameKeysAndPlaceholders()
    {
        static Dictionary<string, string> Read(string language)
        {
            using var stream = typeof(Loc).Assembly.GetManifestResourceStream($"TelleZo.Localization.Resources.{language}.json")!;
            return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
        }
        static string Placeholders(string text) =>
            string.Join(",", Regex.Matches(text, @"\{(\d+)[^}]*\}").Select(m => m.Groups[1].Value).Distinct().Order());
        var portuguese = Read("pt-BR");
        foreach (var other in new[] { Read("en"), Read("es") })
        {
            // All three languages must define exactly the same keys.
            Assert.Equal(portuguese.Keys.Order(), other.Keys.Order());
            foreach (var (key, text) in portuguese)
            {
                // Comparing index sets lets each language order and format its placeholders
                // differently; formatting with ten null arguments then throws for any index above
                // 9 or any malformed brace.
                Assert.True(Placeholders(text) == Placeholders(other[key]), key);
                // Every text must format with as many arguments as it has placeholders.
                _ = string.Format(CultureInfo.InvariantCulture, other[key], new object[10]);
            }
        }
    }
}
