using Avalonia;
using Avalonia.Headless;
using TelleZo.Localization;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(TelleZo.Tests.TestApplication))]

namespace TelleZo.Tests;

/// <summary>The studio's App on Avalonia's headless platform; the tests read the English texts.</summary>
public static class TestApplication
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void English() => Loc.Use("en");

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TelleZo.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
