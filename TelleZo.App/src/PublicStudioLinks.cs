using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TelleZo.App;

/// <summary>
/// Holds the download and tutorial links, starting from built-in fallbacks and replaced only by
/// values that pass IsValid.
/// </summary>
public sealed class PublicStudioLinks
{
    public const string DownloadFallback = "https://downloads.example/download-suite/";
    public const string TutorialFallback = "https://www.youtube.com/playlist?list=PLACEHOLDER_PLAYLIST_ID";
    public static PublicStudioLinks Shared { get; } = new();
    private readonly HttpClient http;
    private string download = DownloadFallback;
    private string tutorial = TutorialFallback;

    /// <summary>
    /// Redirects are off, so a reply can't lead the fetch to another host, and the 3-second timeout
    /// keeps a slow refresh from hanging.
    /// </summary>
    public PublicStudioLinks(HttpClient? client = null) => http = client ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
    { Timeout = TimeSpan.FromSeconds(3) };

    /// <summary>
    /// Volatile reads pair with the writes in Apply, so a UI thread sees a link swapped in by a
    /// background refresh.
    /// </summary>
    public string Download => Volatile.Read(ref download);
    public string Tutorial => Volatile.Read(ref tutorial);
    /// <summary>
    /// Accepts only absolute HTTPS links of 1 to 2048 characters, with a host, no control
    /// characters and no user-info part.
    /// </summary>
    public static bool IsValid(string? value) => value is { Length: > 0 and <= 2048 }
        && !value.Any(char.IsControl)
        && Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps && !string.IsNullOrEmpty(uri.Host) && string.IsNullOrEmpty(uri.UserInfo);

    /// <summary>
    /// Expects an array of {key, value} rows; a row with a missing field, a non-string value or an
    /// invalid link is skipped, and an unknown key is ignored.
    /// </summary>
    public void Apply(string json)
    {
        // A malformed payload throws JsonException here, which RefreshAsync swallows.
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
            return;
        foreach (var row in document.RootElement.EnumerateArray())
        {
            if (!row.TryGetProperty("key", out var key) || !row.TryGetProperty("value", out var value) || value.ValueKind != JsonValueKind.String)
                continue;
            var next = value.GetString();
            if (!IsValid(next))
                continue;
            if (key.GetString() == "downloads") Volatile.Write(ref download, next!);
            else if (key.GetString() == "tutorials") Volatile.Write(ref tutorial, next!);
        }
    }
    public async Task RefreshAsync()
    {
        try
        {
            // A set environment variable replaces the network fetch with a local file.
            var file = Environment.GetEnvironmentVariable("TELLEZO_LINKS_FILE");
            if (file is { Length: > 0 })
            {
                Apply(await File.ReadAllTextAsync(file).ConfigureAwait(false));
                return;
            }
            using var request = new HttpRequestMessage(HttpMethod.Get,
                "https://links.example/rest/v1/studio_public_links?select=key,value&key=in.(downloads,tutorials)");
            request.Headers.Add("apikey", "<SUPABASE_PUBLISHABLE_KEY>");
            using var response = await http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return;
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Replies longer than 8192 characters are dropped, and the current links stay.
            if (json.Length <= 8192) Apply(json);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException or JsonException or InvalidOperationException) { }
    }
    /// <summary>
    /// Validates again because the shell opens whatever string it is given.
    /// </summary>
    public static void Open(string url)
    {
        if (!IsValid(url))
            throw new ArgumentException("Invalid HTTPS link");
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
    }
}
