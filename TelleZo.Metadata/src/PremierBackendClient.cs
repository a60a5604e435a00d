using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TelleZo.Metadata;

/// <summary>TLS API surface; no secret crosses this boundary.</summary>
public sealed class PremierBackendClient : IPremierMetadataService, IDisposable
{
    private readonly HttpClient http;
    private readonly Uri supabaseUrl;
    private readonly string publishableKey;
    private string? accessToken;
    private readonly IPremierAccount? account;

    public PremierBackendClient(HttpClient http, Uri supabaseUrl, string publishableKey,
        IPremierAccount? account = null)
    {
        this.http = http; this.supabaseUrl = supabaseUrl; this.publishableKey = publishableKey;
        this.account = account;
    }

    public void Dispose() => (account as IDisposable)?.Dispose();
    /// <summary>
    /// When an account is present its state decides, and the local access token is ignored.
    /// </summary>
    public bool SignedIn => account?.SignedIn ?? accessToken != null;
    public Task<bool> LoginAsync(CancellationToken token = default) =>
        account?.LoginAsync(token) ?? Task.FromResult(false);
    public async Task LogoutAsync(CancellationToken token = default)
    {
        if (account != null) await account.LogoutAsync(token);
        accessToken = null;
        LastLicenseStatus = null;
    }
    /// <summary>Portable Premier license state captured from the verified server response.</summary>
    public PremierLicenseStatus? LastLicenseStatus { get; private set; }

    /// <summary>
    /// Revalidates the paid subscription/license against Premier's server-owned RPC.
    /// The verifier exposes only active state plus the next billing date; payment ids and
    /// other account internals never become portable export or project identity.
    /// </summary>
    public async Task<PremierLicenseStatus> GetLicenseStatusAsync(CancellationToken token = default)
    {
        // The Supabase plugin keeps the client's refreshed, verifier-owned session. Calling
        // project-token verification here would replace SignedIn with a server-only template
        // token and fail the product subscription check before the plugin can send its session.
        var status = account is null
            ? PremierLicenseStatus.Parse(
                await Send("functions/v1/license-status", new { }, true, token), DateTimeOffset.UtcNow)
            : await account.StatusAsync(token);
        // Caches whichever status was last fetched, whether it is active or not.
        return LastLicenseStatus = status;
    }
    /// <summary>Fetches the licence status again and refuses unless it is active right now.</summary>
    public async Task EnsureAuthorizedAsync(CancellationToken token = default)
    {
        if (!(await GetLicenseStatusAsync(token)).Active)
            throw new InvalidOperationException("Sua licença Premier não está ativa.");
    }
    private async Task<JsonElement> Send(string route, object body, bool authenticated,
        CancellationToken token)
    {
        // The link plugin authenticates against the same native Premier verifier, with the
        // refreshed Supabase session supplied by that client.
        if (account != null && route == "functions/v1/premier-metadata") return await account.MetadataAsync(body, token);
        // The API key and bearer are never sent over plain HTTP.
        if (supabaseUrl.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("Premier backend requires HTTPS.");
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(supabaseUrl, route));
        request.Headers.Add("apikey", publishableKey);
        // Keep the authenticated bearer opaque. Do not decode, signal, or enable its claims;
        // Supabase verifies signature, exp, iat/nbf/iss/aud and revocation for every request.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authenticated
            ? accessToken ?? throw new InvalidOperationException("Entre na sua conta Premier para exportar.")
            : publishableKey);
        request.Content = JsonContent.Create(body, options: PremierPayload.Json);
        HttpResponseMessage sent;
        try
        {
            // Only the headers are awaited here, so the body is read later under the size limit.
            sent = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        }
        catch (HttpRequestException)
        {
            throw new InvalidOperationException("Conecte-se à internet para proteger ou ler os dados Premier. Seu projeto local continua disponível.");
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new InvalidOperationException("A conexão demorou demais. Tente novamente. Seu projeto local continua disponível.");
        }
        using var response = sent;
        if (!response.IsSuccessStatusCode)
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // The stored token was rejected, so it is dropped and SignedIn becomes false
                // unless an account decides it.
                accessToken = null;
                throw new InvalidOperationException("Entre novamente na sua conta Premier.");
            }
            if (response.StatusCode == HttpStatusCode.Forbidden)
                throw new InvalidOperationException("Sua licença Premier não está ativa.");
            throw new InvalidOperationException("Não foi possível proteger ou ler os dados Premier. Verifique sua conexão e tente novamente.");
        }
        var bytes = await response.Content.ReadAsByteArrayAsync(token);
        // The body is fully buffered before the check, so this caps parsing, not download.
        if (bytes.Length > 4_000_000) throw new InvalidDataException("Backend response too large.");
        return JsonSerializer.Deserialize<JsonElement>(bytes);
    }

    public async Task RequestCodeAsync(string email, CancellationToken token = default)
    => await Send("functions/v1/request-access-code", new { email }, false, token);
    public async Task VerifyCodeAsync(string email, string code, CancellationToken token = default)
    {
        // Both are cleared first so a failed verification never leaves the previous user's session
        // or status behind.
        accessToken = null;
        LastLicenseStatus = null;
        var session = await Send("auth/v1/verify", new { email, token = code, type = "email" }, false, token);
        accessToken = session.GetProperty("access_token").GetString()
                      ?? throw new InvalidDataException("Missing session.");
        // A valid OTP is not proof of current entitlement. Gate immediately with the
        // server RPC; failures clear the temporary session so export stays unavailable.
        try
        {
            if (!(await GetLicenseStatusAsync(token)).Active)
                throw new InvalidOperationException("Sua licença Premier não está ativa.");
        }
        catch
        {
            accessToken = null;
            throw;
        }
    }
    public async Task<byte[]> SealAsync(PremierPayload payload, CancellationToken cancellationToken = default)
    {
        payload.Validate();
        var response = await Send("functions/v1/premier-metadata",
            new { action = "seal", payload }, true, cancellationToken);
        // Fails on a missing or non-string blob or bad base64. The decoded envelope is checked
        // before it is returned.
        var blob = Convert.FromBase64String(response.GetProperty("blob").GetString()!);
        SealedEnvelope.Parse(blob);
        return blob;
    }
    public async Task<PremierPayload> UnsealAsync(byte[] blob, string audioFingerprint,
        double audioDuration, CancellationToken cancellationToken = default)
    {
        SealedEnvelope.Parse(blob);
        var response = await Send("functions/v1/premier-metadata", new
        {
            action = "unseal", blob = Convert.ToBase64String(blob), audioFingerprint, audioDuration
        }, true, cancellationToken);
        var payload = response.GetProperty("payload").Deserialize<PremierPayload>(PremierPayload.Json)
                      ?? throw new InvalidDataException("Missing Premier metadata.");
        payload.Validate();
        var envelope = SealedEnvelope.Parse(blob);
        // The server's payload must name the same export as the envelope and match this audio's
        // fingerprint, and its duration must agree within 1 ms.
        if (payload.ExportId != envelope.ExportId ||
            payload.AudioFingerprint != audioFingerprint ||
            Math.Abs(payload.AudioDuration - audioDuration) > 0.001)
            throw new InvalidDataException("Premier audio fingerprint mismatch.");
        return payload;
    }
}
