// Stand-in for the app that starts the broker: it serves the pipe, starts Lannora.Broker.exe from its own folder,
// sends the commands typed on standard input and prints each reply as a JSON line, then the broker's exit code.
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using Lannora.Core;

var name = Guid.NewGuid().ToString("N");
using var pipe = new NamedPipeServerStream("LannoraWindows-" + name, PipeDirection.InOut, 1,
    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
using var broker = Process.Start(Path.Combine(AppContext.BaseDirectory, "Lannora.Broker.exe"),
    [name, Environment.ProcessId.ToString()]);
var ended = broker.WaitForExitAsync();
if (await Task.WhenAny(pipe.WaitForConnectionAsync(), ended) == ended) await End();
// Replies are read apart from the typed commands, so a broker that ends by itself (after exit or ENGINE_CONFLICT)
// is reported without waiting for another line.
_ = Task.Run(async () =>
{
    try { while (true) Console.WriteLine(JsonSerializer.Serialize(await Wire.ReadAsync<Reply>(pipe, default))); }
    catch (IOException) { await End(); }
});
try
{
    while (Console.ReadLine() is { } line)
        await Wire.WriteAsync(pipe, line.StartsWith("start ") ? new Request("start", line[6..]) : new Request(line),
            default);
}
catch (IOException) { await Task.Delay(Timeout.Infinite); }

async Task End()
{
    await ended;
    Console.WriteLine($"exit code {broker.ExitCode}");
    Environment.Exit(0);
}
