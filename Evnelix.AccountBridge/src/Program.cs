/*
 * Relays one JSON request line from standard input to a companion executable beside the program
 * and prints its answer to standard output. A uniquely named, current-user-only pipe is created
 * before the companion starts, and its name is passed as an argument. The companion must connect,
 * send a ready line, receive the request, then return one prefixed result line. Any failure prints
 * a fixed JSON error and sets exit code 1.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

internal class Program
{
    private static async Task Main(string[] args)
    {
        Console.InputEncoding = new UTF8Encoding(false, throwOnInvalidBytes: true);
        Console.OutputEncoding = new UTF8Encoding(false, throwOnInvalidBytes: true);
        try {
        var request = await Console.In.ReadLineAsync();
        // A null line means input ended; lines over 2,097,152 characters are rejected before
        // parsing.
        if (request is null || request.Length > 2 * 1024 * 1024) throw new InvalidDataException();
        using var doc = JsonDocument.Parse(request);
        // A missing "command" property throws and reaches the outer handler.
        var op = doc.RootElement.GetProperty("command").GetString();
        var target = Path.Combine(AppContext.BaseDirectory, "Premier Account.exe");
        if (!File.Exists(target)) throw new FileNotFoundException();
        // The "N" format gives 32 hex digits without hyphens, so each run uses a fresh pipe name.
        var channelName = "EvnelixAccount-" + Guid.NewGuid().ToString("N");
        using var channel = new NamedPipeServerStream(channelName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        var startInfo = new ProcessStartInfo(target) {
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = AppContext.BaseDirectory
        };
        startInfo.ArgumentList.Add("--premier-account-pipe=\\\\.\\pipe\\" + channelName);
        using var companion = Process.Start(startInfo) ?? throw new IOException();
        // A companion that stalls or answers wrongly is stopped before the failure is reported.
        try {
        // This single 30-second budget covers connecting, the ready line and sending the request
        // together.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await channel.WaitForConnectionAsync(timeout.Token);
        using var reader = new StreamReader(channel, Encoding.UTF8, false, 4096, leaveOpen: true);
        using var writer = new StreamWriter(channel, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
        var ready = await reader.ReadLineAsync(timeout.Token);
        if (ready != "P360_ACCOUNT_READY") throw new InvalidDataException();
        await writer.WriteLineAsync(request.AsMemory(), timeout.Token);
        // The deadline restarts from now: 20 minutes for "login", 90 seconds for any other
        // command.
        timeout.CancelAfter(op == "login" ? TimeSpan.FromMinutes(20) : TimeSpan.FromSeconds(90));
        var line = await reader.ReadLineAsync(timeout.Token);
        if (line is null || line.Length > 4 * 1024 * 1024 || !line.StartsWith("P360_ACCOUNT_RESULT:", StringComparison.Ordinal)) throw new InvalidDataException();
        // Only the text after the prefix is printed, so "P360_ACCOUNT_RESULT:{}" prints "{}".
        Console.WriteLine(line["P360_ACCOUNT_RESULT:".Length..]);
        } catch {
            // The companion's child processes are stopped too, and rethrowing lets the outer
            // handler print the error.
            companion.Kill(entireProcessTree: true);
            throw;
        }
        } catch {
            Console.WriteLine("{\"ok\":false,\"code\":\"account_bridge_failed\"}");
            Environment.ExitCode = 1;
        }
    }
}
