/*
 * Gathers the current platform services and the app's path roots in one place; each read of Paths
 * builds a new roots value.
 */
using TelleZo.Platform;

namespace TelleZo.App;

internal static class SuitePlatform
{
    public static PlatformServices Services => PlatformServices.Current;
    public static SuitePathRoots Paths => new(
        AppContext.BaseDirectory,
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
}
