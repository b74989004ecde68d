/*
 * Drives the built programs end to end under Wine: a Session starts the launcher, types commands
 * and compares each JSON reply line with an expected Reply, while some tests run the engine or the
 * broker directly.
 */
using System.Diagnostics;
using System.Text.Json;
using Lannora.Core;
using Xunit;

namespace Lannora.Tests;

// Everything that runs under Wine stays in this class, so its tests run one at a time: the broker takes a
// machine-wide semaphore and stages the engine in one folder. stubs/build must have run first.
public class BrokerTests
{
    private static readonly string Win =
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../out/win"));
    /// <summary>
    /// The host path of the broker's staging folder, inside WINEPREFIX or else the default ~/.wine.
    /// </summary>
    private static readonly string Stage = Path.Combine(Environment.GetEnvironmentVariable("WINEPREFIX")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".wine"),
        "drive_c/ProgramData/Lannora/Engine");
    /// <summary>
    /// Records compare by value, so a match also needs ExitCode to be null.
    /// </summary>
    private static readonly Reply Off = new(true, "Off", "OK"), Running = new(true, "Running", "OK");

    private static Reply Error(string code) => new(false, "Error", code);

    private static Process Wine(params string[] arguments)
    {
        var start = new ProcessStartInfo("wine", arguments)
            { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment["WINEDEBUG"] = "-all";
        return Process.Start(start)!;
    }

    // The launcher stand-in, driven as a user would drive it: a command a line, a JSON reply a line.
    private sealed class Session : IDisposable
    {
        private readonly Process launcher = Wine(Path.Combine(Win, "Lannora.Launcher.exe"));

        public string Line()
        {
            // A reply that never comes fails the test after 60 seconds instead of hanging it.
            var line = launcher.StandardOutput.ReadLineAsync();
            Assert.True(line.Wait(TimeSpan.FromSeconds(60)), "no reply");
            return line.Result ?? "";
        }

        public Reply Read() => JsonSerializer.Deserialize<Reply>(Line())!;

        public Reply Send(string command)
        {
            launcher.StandardInput.WriteLine(command);
            return Read();
        }

        // The launcher ends only after its broker, so the next test finds the semaphore free.
        public void Dispose()
        {
            // Writing throws IOException once the launcher has ended and closed its input.
            try { launcher.StandardInput.WriteLine("exit"); } catch (IOException) { }
            if (!launcher.WaitForExit(30000)) launcher.Kill(true);
            launcher.Dispose();
        }
    }

    [Fact]
    public void SessionRunsStrategiesStopsCleansUpAndExits()
    {
        using var session = new Session();
        // The broker sends Off as soon as it connects, before any command.
        Assert.Equal(Off, session.Read());
        Assert.Equal(Running, session.Send("start split"));
        Assert.True(File.Exists(Path.Combine(Stage, "winws2.exe")));
        Assert.Equal(Running, session.Send("status"));
        Assert.Equal(Running, session.Send("start fake"));
        Assert.Equal(Off, session.Send("stop"));
        Assert.Equal(Off, session.Send("status"));
        Assert.Equal(Off, session.Send("cleanup"));
        Assert.False(Directory.Exists(Stage));
        Assert.Equal(Off, session.Send("exit"));
        // After the exit reply the launcher prints the broker's exit code.
        Assert.Equal("exit code 0", session.Line());
    }

    [Fact]
    public void MistakesAreAnsweredAndServingGoesOn()
    {
        using var session = new Session();
        session.Read();
        // Catalog rejects the unknown name; the later status shows the broker goes on serving
        // after both errors.
        Assert.Equal(Error("UNKNOWN_STRATEGY"), session.Send("start nope"));
        Assert.Equal(Error("UNKNOWN_COMMAND"), session.Send("launch"));
        Assert.Equal(Off, session.Send("status"));
    }

    [Fact]
    public void SecondBrokerFindsTheEngineHeld()
    {
        using var first = new Session();
        Assert.Equal(Off, first.Read());
        // The second broker starts while the first session still holds its own, so it reports the
        // conflict and ends with code 6.
        using var second = new Session();
        Assert.Equal(Error("ENGINE_CONFLICT"), second.Read());
        Assert.Equal("exit code 6", second.Line());
    }

    [Fact]
    public void ForeignEngineIsAConflict()
    {
        // With no arguments the engine runs until it is ended, leaving a winws2 process that no
        // broker owns; the finally kills it so later tests do not find it.
        using var foreign = Wine(Path.Combine(Win, "engine", "winws2.exe"));
        try
        {
            using var session = new Session();
            session.Read();
            Assert.Equal(Error("ENGINE_CONFLICT"), session.Send("start split"));
        }
        finally { foreign.Kill(true); }
    }

    [Fact]
    public void MissingEngineIsReported()
    {
        var engine = Path.Combine(Win, "engine");
        // Without the engine folder the staging step finds no winws2.exe; the finally puts the
        // folder back.
        Directory.Move(engine, engine + ".aside");
        try
        {
            using var session = new Session();
            session.Read();
            Assert.Equal(Error("ENGINE_MISSING"), session.Send("start split"));
        }
        finally { Directory.Move(engine + ".aside", engine); }
    }

    [Fact]
    public void BadArgumentsEndWithTwo()
    {
        // Run directly with a first argument that is not a GUID, the broker must exit with code 2.
        using var broker = Wine(Path.Combine(Win, "Lannora.Broker.exe"), "not-a-guid", "1");
        Assert.True(broker.WaitForExit(60000));
        Assert.Equal(2, broker.ExitCode);
    }
}
