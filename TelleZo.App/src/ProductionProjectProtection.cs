/*
 * Sets up access to protected projects at startup on macOS or Windows. It loads an embedded ECDSA
 * public key, opens the platform's authorization cache and makes sure a Premier account session
 * exists. It then passes ProjectProtection a key provider built from four parts: a backend, the
 * cache, a grant verifier and an identity callback. The identity callback reads the suite status
 * and the project context again on every call, passes the trusted time on to the clock, and fails
 * if the two replies disagree on owner or revision. AccountBackend asks for key grants with a
 * fresh nonce and rejects replies whose grant version or nonce do not match.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using TelleZo.Project;

namespace TelleZo.App;

public static class ProductionProjectProtection
{
    public static void Initialize()
    {
        // Other platforms stop here, before any resource or cache is touched.
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException("Unsupported project protection platform.");
        // A missing key resource ends initialization with a CryptographicException before any
        // cache is opened.
        using var stream = typeof(ProductionProjectProtection).Assembly.GetManifestResourceStream("TelleZo.ProjectGrantPublicKey.pem") ?? throw new CryptographicException("A proteção comercial de projetos ainda não foi configurada. Nenhum projeto foi alterado.");
        using var reader = new StreamReader(stream);
        using var verifier = ECDsa.Create();
        // The verifier is disposed when this method returns, so only the SubjectPublicKeyInfo
        // bytes exported below outlive it.
        verifier.ImportFromPem(reader.ReadToEnd());
        // cacheOwner keeps a disposable view of the same cache so the catch block can release it
        // on failure.
        IProjectAuthorizationCache cache; IDisposable cacheOwner; Guid deviceId;
        if (OperatingSystem.IsMacOS())
        {
            var item = new MacProjectCache(SuitePlatform.Services.ProjectCache(SuitePlatform.Paths));
            cache = item; cacheOwner = item; deviceId = item.DeviceId;
        }
        else if (OperatingSystem.IsWindows())
        {
            var item = new WindowsProjectCache(SuitePlatform.Services.ProjectCache(SuitePlatform.Paths));
            cache = item; cacheOwner = item; deviceId = item.DeviceId;
        }
        else throw new PlatformNotSupportedException();
        var account = new PremierAccountProcess();
        var time = new TrustedAuthorizationTime();
        try
        {
            // Running the async work through Task.Run and blocking on it keeps its continuations
            // off the caller's synchronization context. The status delegate counts only a literal
            // JSON true for "ok".
            Task.Run(() => ProjectAccountStartup.EnsureAsync(() => account.ProjectContextAsync(), () => account.LoginAsync(), async () => { var v = await account.SuiteStatusAsync(); return v.TryGetProperty("ok", out var ok) && ok.ValueKind == System.Text.Json.JsonValueKind.True; })).GetAwaiter().GetResult();
            // This local function runs once below as an early check, and is then passed as a
            // delegate so it runs again whenever authorization needs the identity.
            ProjectGrantIdentity identity()
            {
                var status = Task.Run(() => account.SuiteStatusAsync()).GetAwaiter().GetResult();
                if (!status.TryGetProperty("ok", out var ok) || ok.ValueKind != System.Text.Json.JsonValueKind.True) throw new CryptographicException("Conecte à internet para validar seu acesso Premier.");
                // trustedNow is required, and GetProperty throws if it is absent. The degraded
                // flag is set only when backendUnavailable is literally true.
                time.Accept(status.GetProperty("trustedNow").GetInt64(), status.TryGetProperty("backendUnavailable", out var degraded) && degraded.ValueKind == System.Text.Json.JsonValueKind.True);
                var context = Task.Run(() => account.ProjectContextAsync()).GetAwaiter().GetResult();
                if (!context.TryGetProperty("ok", out var contextOk) || contextOk.ValueKind != System.Text.Json.JsonValueKind.True) throw new CryptographicException("Entre na Conta Premier para acessar projetos protegidos.");
                var owner = context.GetProperty("owner").GetGuid(); var revision = context.GetProperty("account_revision").GetString() ?? "";
                // The status and the context are fetched in two separate calls, so a switch of
                // account between them shows up as a mismatch here.
                if (status.GetProperty("owner").GetGuid() != owner || status.GetProperty("accountRevision").GetString() != revision) throw new CryptographicException("Account changed during authorization.");
                return new ProjectGrantIdentity(owner, deviceId, revision);
            }
            // The result is discarded; the call only makes a missing login or connection fail
            // before Configure.
            identity();
            ProjectProtection.Configure(new AuthorizedProjectKeys(new AccountBackend(new PremierAccountProcess()), cache, new ProjectGrantVerifier(verifier.ExportSubjectPublicKeyInfo()), identity, timeAuthority: time));
        }
        catch { account.Dispose(); cacheOwner.Dispose(); throw; }
    }
    private sealed class AccountBackend(PremierAccountProcess account) : IProjectAuthorizationBackend
    {
        /// <summary>
        /// A null wrapped value gives a null envelope, which is sent as a JSON null.
        /// </summary>
        public ProjectAuthorization Authorize(Guid project, byte[]? wrapped, ProjectGrantIdentity identity)
        {
            using var envelope = wrapped is null ? null : System.Text.Json.JsonDocument.Parse(wrapped);
            // A new nonce is made for each request and checked against the signed grant below, so
            // an older reply cannot be reused.
            var nonce = Guid.NewGuid().ToString("D");
            System.Text.Json.JsonElement response;
            // Cancellation and I/O failures become ProjectBackendUnavailableException, which keeps
            // "cannot reach" apart from a refusal.
            try { response = Task.Run(() => account.ProjectKeysAsync(new { policy = "desktop-7d-grace48-v1", nonce, project = project.ToString("D"), device = identity.Device.ToString("D"), account_revision = identity.AccountRevision, envelope = envelope?.RootElement })).GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { throw new ProjectBackendUnavailableException(); }
            catch (IOException) { throw new ProjectBackendUnavailableException(); }
            if (!response.TryGetProperty("ok", out var ok) || ok.ValueKind != System.Text.Json.JsonValueKind.True)
            { if (response.TryGetProperty("code", out var code) && code.GetString() == "project_backend_unavailable") throw new ProjectBackendUnavailableException(); if (code.ValueKind == System.Text.Json.JsonValueKind.String && code.GetString() == "project_renewal_denied") throw new ProjectRenewalDeniedException(); throw new CryptographicException("Project authorization refused."); }
            // The grant is base64-encoded JSON; it must have v equal to 3 and echo this request's
            // nonce.
            var data = response.GetProperty("data"); using var grant=System.Text.Json.JsonDocument.Parse(Convert.FromBase64String(data.GetProperty("grant").GetString()!)); if(grant.RootElement.GetProperty("v").GetInt32()!=3 || grant.RootElement.GetProperty("nonce").GetString()!=nonce) throw new CryptographicException("Project authorization response does not match request.");
            // wrapped is kept as the UTF-8 bytes of its raw JSON text, not decoded; dek, grant and
            // signature are decoded from base64 and returned.
            return new(Encoding.UTF8.GetBytes(data.GetProperty("wrapped").GetRawText()),Convert.FromBase64String(data.GetProperty("dek").GetString()!),Convert.FromBase64String(data.GetProperty("grant").GetString()!),Convert.FromBase64String(data.GetProperty("signature").GetString()!));
        }
    }
}

public static class ProjectAccountStartup
{
    /// <summary>
    /// Returns at once if the context is already authenticated. Otherwise it logs in and requires
    /// an authenticated context afterwards; if login reported false, a status check with ok true
    /// still lets it through.
    /// </summary>
    public static async Task EnsureAsync(Func<Task<System.Text.Json.JsonElement>> context, Func<Task<bool>> login, Func<Task<bool>> authorizedStatus)
    {
        if (Authenticated(await context())) return;
        var accepted = await login();
        if (!Authenticated(await context())) throw new System.Security.Cryptography.CryptographicException("Entre na Conta Premier para acessar projetos protegidos.");
        if (!accepted && !await authorizedStatus()) throw new System.Security.Cryptography.CryptographicException("Não foi possível validar o acesso da Conta Premier. Verifique a conexão e tente novamente.");
    }
    /// <summary>
    /// Needs ok to be true, owner to be a string holding a non-empty GUID, and account_revision to
    /// be a string.
    /// </summary>
    internal static bool Authenticated(System.Text.Json.JsonElement value) => value.TryGetProperty("ok", out var ok) && ok.ValueKind == System.Text.Json.JsonValueKind.True && value.TryGetProperty("owner", out var owner) && owner.ValueKind == System.Text.Json.JsonValueKind.String && owner.TryGetGuid(out var guid) && guid != Guid.Empty && value.TryGetProperty("account_revision", out var revision) && revision.ValueKind == System.Text.Json.JsonValueKind.String;
}
