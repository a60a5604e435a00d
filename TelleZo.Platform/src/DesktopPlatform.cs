/*
 * Maps each desktop platform to its suite settings: secure-store choice, data folders, component
 * executable paths, the account pipe endpoint and the native engine import name. Each
 * PlatformServices method first checks for macOS, requiring both the stored platform and the
 * running OS to agree. If neither has a macOS answer, it calls RequireImplemented, which throws on
 * anything but Windows, and then returns the Windows value.
 */
using System;
using System.IO;
using System.IO.Pipes;

namespace TelleZo.Platform;

public enum SuiteComponent { Account, AccountBridge, Mp3Encoder, AudioEngine }
/// <summary>
/// Built by AccountIpc: Name is the bare pipe name, and Argument is the command-line switch that
/// carries the full pipe path.
/// </summary>
public sealed record AccountEndpoint(string Name, string Argument, PipeOptions Options);
public enum DesktopPlatform { Windows, MacOS, Unsupported }

public interface ISecureLocalStore
{
    byte[] Protect(byte[] plaintext, byte[] purpose);
    byte[] Unprotect(byte[] ciphertext, byte[] purpose);
}

public sealed class PlatformServices
{
    public const string EngineImportName = "PremierAudioEngine";
    public PlatformServices(DesktopPlatform platform) => Platform = platform;
    public DesktopPlatform Platform { get; }

    /// <summary>
    /// Builds a new instance on every read. Windows is tested first, and any other OS such as Linux
    /// becomes Unsupported, so every guarded method throws there.
    /// </summary>
    public static PlatformServices Current => new(OperatingSystem.IsWindows()
        ? DesktopPlatform.Windows
        : OperatingSystem.IsMacOS() ? DesktopPlatform.MacOS : DesktopPlatform.Unsupported);

    /// <summary>
    /// Passes only for Windows; MacOS and Unsupported both throw PlatformNotSupportedException
    /// naming the feature.
    /// </summary>
    public void RequireImplemented(string feature)
    {
        if (Platform != DesktopPlatform.Windows)
            throw new PlatformNotSupportedException(
                $"{feature}: {Platform} adapter awaits native implementation and validation.");
    }

    public ISecureLocalStore SecureLocalStore(Func<ISecureLocalStore> windowsFactory)
    {
        // An instance built with MacOS on a non-macOS host fails this test and throws in
        // RequireImplemented.
        if (Platform == DesktopPlatform.MacOS && OperatingSystem.IsMacOS())
            return new MacSecureLocalStore("com.evnelix.local.v1");
        RequireImplemented("secure-local-store");
        // Invoked only after the check, so the Windows store is never built on another platform.
        return windowsFactory();
    }

    public string AccountData(SuitePathRoots roots)
    {
        if (Platform == DesktopPlatform.MacOS && OperatingSystem.IsMacOS())
            return MacSuitePaths.Account;
        RequireImplemented("suite-paths");
        return Path.Combine(roots.RoamingData, "Premier 360", "Account");
    }

    public string ProjectCache(SuitePathRoots roots)
    {
        if (Platform == DesktopPlatform.MacOS && OperatingSystem.IsMacOS())
            return MacSuitePaths.Projects;
        RequireImplemented("suite-paths");
        return Path.Combine(roots.LocalData, "TelleZo", "ProjectProtection");
    }

    /// <summary>
    /// On macOS only Mp3Encoder and Account resolve; AccountBridge and AudioEngine throw.
    /// </summary>
    public string Component(SuitePathRoots roots, SuiteComponent component)
    {
        if (Platform == DesktopPlatform.MacOS && OperatingSystem.IsMacOS() &&
            component == SuiteComponent.Mp3Encoder)
            return Path.Combine(roots.ApplicationBase, "PremierMp3Encoder");
        // Find the Account host relative to Studio, never by ambient PATH.
        if (Platform == DesktopPlatform.MacOS && OperatingSystem.IsMacOS() &&
            component == SuiteComponent.Account)
            return Path.GetFullPath(Path.Combine(roots.ApplicationBase, "..", "Account",
                "Premier Account.app", "Contents", "MacOS", "Premier Account"));
        RequireImplemented(component.ToString());
        // Account and AccountBridge sit in a sibling Account folder; GetFullPath collapses "..",
        // so C:\S\Studio gives C:\S\Account\Premier Account.exe.
        return component switch
        {
            SuiteComponent.Account => Path.GetFullPath(Path.Combine(roots.ApplicationBase, "..", "Account", "Premier Account.exe")),
            SuiteComponent.AccountBridge => Path.GetFullPath(Path.Combine(roots.ApplicationBase, "..", "Account", "Evnelix.AccountBridge.exe")),
            SuiteComponent.Mp3Encoder => Path.Combine(roots.ApplicationBase, "PremierMp3Encoder.exe"),
            SuiteComponent.AudioEngine => Path.Combine(roots.ApplicationBase, "PremierAudioEngine.dll"),
            _ => throw new ArgumentOutOfRangeException(nameof(component)),
        };
    }

    public AccountEndpoint AccountIpc(Guid attempt)
    {
        RequireImplemented("account-ipc");
        // The platform check runs first, so on non-Windows an empty Guid yields
        // PlatformNotSupportedException, not ArgumentException.
        if (attempt == Guid.Empty) throw new ArgumentException("A unique attempt is required.", nameof(attempt));
        // The "N" format gives 32 hex digits with no dashes, e.g. "EvnelixAccount-" followed by
        // 32 characters, which keeps the name valid inside the pipe path.
        var endpoint = "EvnelixAccount-" + attempt.ToString("N");
        // CurrentUserOnly limits the pipe to the same user account.
        return new AccountEndpoint(
            endpoint,
            "--premier-account-pipe=" + @"\\.\pipe\" + endpoint,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
    }

    public string NativeEngineImport()
    {
        RequireImplemented("native-engine-loader");
        return EngineImportName;
    }

    /// <summary>
    /// Unlike Component, this expects the Account host in applicationBase itself, not in a sibling
    /// folder.
    /// </summary>
    public string AccountHostFromBridge(string applicationBase)
    {
        if (Platform == DesktopPlatform.MacOS && OperatingSystem.IsMacOS())
            return Path.Combine(applicationBase, "Premier Account.app", "Contents",
                                "MacOS", "Premier Account");
        RequireImplemented("account-launch");
        return Path.Combine(applicationBase, "Premier Account.exe");
    }
}
