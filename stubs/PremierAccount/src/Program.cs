// Stand-in for the "Premier Account" companion, the suite's sign-in service. It holds no account
// and signs nobody in: every request is answered signed out / refused. It speaks the companion's
// line protocol as the studio (PremierAccountProcess) and the account bridge (011) use it: connect
// to the pipe named by --premier-account-pipe=, send P360_ACCOUNT_READY, read one JSON request
// line, answer one P360_ACCOUNT_RESULT: line, exit.
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

const string PipeArgument = "--premier-account-pipe=";
var argument = args.FirstOrDefault(a => a.StartsWith(PipeArgument, StringComparison.Ordinal));
if (argument is null) { Console.Error.WriteLine("usage: \"Premier Account\" " + PipeArgument + "<pipe>"); return 2; }
// The pipe arrives in its Windows form \\.\pipe\<name>; the client connects by the bare name.
var name = argument[PipeArgument.Length..];
if (name.StartsWith(@"\\.\pipe\", StringComparison.Ordinal)) name = name[@"\\.\pipe\".Length..];
using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
await pipe.ConnectAsync(30000);
using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
await writer.WriteLineAsync("P360_ACCOUNT_READY");
var line = await reader.ReadLineAsync();
string? command = null;
try { using var request = JsonDocument.Parse(line ?? ""); command = request.RootElement.TryGetProperty("command", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null; }
catch (JsonException) { }
// A readable request is refused as signed out; anything else as an invalid request.
await writer.WriteLineAsync("P360_ACCOUNT_RESULT:" + JsonSerializer.Serialize(new { ok = false, code = command is null ? "invalid_request" : "signed_out" }));
return 0;
