/*
 * Runs the built account bridge as a child process under dotnet, sends it one JSON request line on
 * standard input, then checks its exit code and the single trimmed line it prints. Each case runs
 * the bridge from its build folder, or, when companion is false, from a fresh temp folder that
 * holds only its dll and runtime config and that Dispose deletes.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

namespace TelleZo.Tests.Account;

/// <summary>The account bridge (011) as built, beside the companion stand-in (stubs/PremierAccount).</summary>
public sealed class AccountBridgeTests : IDisposable
{
    private const string Failed = "{\"ok\":false,\"code\":\"account_bridge_failed\"}";
    private readonly string bare = Directory.CreateTempSubdirectory("tellezo-bridge-").FullName;
    public void Dispose() => Directory.Delete(bare, true);

    /// <summary>Evnelix.AccountBridge/bin/&lt;configuration&gt;/net10.0, found from this test's own output folder.</summary>
    private static string BridgeFolder()
    {
        // Trimming the trailing separator makes Name the framework folder and Parent the
        // configuration folder, so a test output path ending in bin/Debug/net10.0/ maps to
        // Evnelix.AccountBridge/bin/Debug/net10.0 under the folder that holds TelleZo.sln.
        var here = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = here;
        while (!File.Exists(Path.Combine(root.FullName, "TelleZo.sln"))) root = root.Parent!;
        return Path.Combine(root.FullName, "Evnelix.AccountBridge", "bin", here.Parent!.Name, here.Name);
    }

    [Theory]
    [InlineData("{\"command\":\"status\"}", true, 0, "{\"ok\":false,\"code\":\"signed_out\"}")]
    [InlineData("{\"operation\":\"status\"}", true, 1, Failed)]
    [InlineData("{\"command\":\"status\"}", false, 1, Failed)]
    public void BridgeRelaysOneRequestToTheCompanionAndPrintsItsAnswer(string request, bool companion, int exitCode, string printed)
    {
        var folder = BridgeFolder();
        // Without a companion: the bridge alone in a folder of its own.
        if (!companion)
        {
            foreach (var file in new[] { "Evnelix.AccountBridge.dll", "Evnelix.AccountBridge.runtimeconfig.json" }) File.Copy(Path.Combine(folder, file), Path.Combine(bare, file));
            folder = bare;
        }
        // Uses the dotnet host that is running the tests when there is one, and otherwise the
        // dotnet on PATH. UTF-8 without a byte order mark keeps the request line plain JSON.
        var start = new ProcessStartInfo(Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath! : "dotnet")
        { RedirectStandardInput = true, RedirectStandardOutput = true, StandardInputEncoding = new UTF8Encoding(false) };
        start.ArgumentList.Add(Path.Combine(folder, "Evnelix.AccountBridge.dll"));
        using var bridge = Process.Start(start)!;
        bridge.StandardInput.WriteLine(request);
        // Closing input tells the bridge the request is complete, and the output is read to its
        // end before waiting for the exit.
        bridge.StandardInput.Close();
        var output = bridge.StandardOutput.ReadToEnd().Trim();
        Assert.True(bridge.WaitForExit(60_000));
        Assert.Equal((exitCode, printed), (bridge.ExitCode, output));
    }
}
