using TelleZo.Contracts;
using TelleZo.Localization;
using TelleZo.Metadata;

namespace TelleZo.App;

/// <summary>
/// The account button's blocking view of the account companion: one companion connection shared by
/// every window. Calls run on a pool thread (the button wraps them in Task.Run).
/// </summary>
public sealed class PremierLicense
{
    public static PremierLicense Shared { get; } = new();
    private PremierAccountProcess? account;
    private readonly object sync = new();

    /// <summary>Created on first use, so a missing companion or platform fails the call, not start-up.</summary>
    private PremierAccountProcess Account() { lock (sync) return account ??= new PremierAccountProcess(); }

    /// <summary>
    /// Asks the companion for the licence status; any failure to reach it (here the platform
    /// refuses) reads as inactive, never as active.
    /// </summary>
    public PremierLicenseStatus GetStatus()
    {
        try { return Account().StatusAsync().GetAwaiter().GetResult(); }
        catch { return new PremierLicenseStatus(false, null, 0); }
    }

    public OperationResult SignOut()
    {
        try { Account().LogoutAsync().GetAwaiter().GetResult(); return new OperationResult(true, ""); }
        catch (Exception ex) { return new OperationResult(false, Loc.Error(ex)); }
    }
}
