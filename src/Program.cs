/*
 * Runs as an elevated helper that a parent process launches with a pipe token and its own process
 * id, then serves commands over that named pipe to start, stop, query and clean up one external
 * engine process. Main connects to the pipe, checks that the pipe server's process id equals the
 * given parent id, and takes a machine-wide semaphore so that only one helper holds the engine at
 * a time. Each request is read with a 60-second limit and handled with a 12-second limit, both
 * linked to a lifetime token that a watcher cancels when the parent exits. The engine handle is a
 * local shared by all commands; it is disposed before each restart and in the finally block.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using Lannora.Core;

namespace Lannora.Broker;

static class Program
{
    static async Task<int> Main(string[] args)
    {
        // Exit code 2 unless there are exactly two arguments: a GUID in "N" form (32 hex digits,
        // no dashes, so a dashed GUID is rejected) and an integer parent process id.
        if (args.Length != 2 || !Guid.TryParseExact(args[0], "N", out _) || !int.TryParse(args[1], out var parentId))
            return 2;
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 0, 0) || !Environment.Is64BitProcess) return 3;
        using var identity = WindowsIdentity.GetCurrent();
        var elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        if (!elevated) return 4;
        // The name is in the Global namespace, so helpers in every session see the same semaphore;
        // the slot is only claimed later, after the pipe peer is verified.
        using var semaphore = new Semaphore(1, 1, "Global\\LannoraWindowsTestEngine-v1");
        // Tracks whether this process took the slot, so finally releases only a slot it holds.
        var owns = false;
        OwnedProcess? engine = null;
        using var lifetime = new CancellationTokenSource();
        // Anonymous impersonation keeps the pipe server from acting with this elevated client's
        // identity.
        using var client = new NamedPipeClientStream(".", "LannoraWindows-" + args[0],
            PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Anonymous);
        try
        {
            await client.ConnectAsync(15000, lifetime.Token);
            // Exit code 5 when the process serving the pipe is not the parent named on the command
            // line, so a same-named pipe from another process is refused.
            if (!Native.GetNamedPipeServerProcessId(client.SafePipeHandle, out var serverId) || serverId != parentId)
                return 5;
            using var parent = Process.GetProcessById(parentId);
            // Not awaited; the watcher cancels lifetime when the parent exits, which cancels
            // pending reads, writes and operations.
            _ = WatchParentAsync(parent, lifetime);
            // Non-blocking take: if another helper holds the slot, the client gets ENGINE_CONFLICT
            // and the helper exits with 6.
            owns = semaphore.WaitOne(0);
            if (!owns)
            {
                await Wire.WriteAsync(client, new Reply(false,"Error","ENGINE_CONFLICT"), lifetime.Token);
                return 6;
            }
            await Wire.WriteAsync(client, new Reply(true,"Off","OK"), lifetime.Token);
            while (!lifetime.IsCancellationRequested)
            {
                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                // The read is outside the inner try, so a read that throws goes to the outer catch
                // or out of Main instead of getting a reply.
                readCts.CancelAfter(TimeSpan.FromSeconds(60));
                var request = await Wire.ReadAsync<Request>(client, readCts.Token);
                using var opCts = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                // This 12-second budget covers the whole start sequence: preparation, the 5-second
                // dry run and the 1-second settle delay.
                opCts.CancelAfter(TimeSpan.FromSeconds(12));
                Reply reply;
                try
                {
                    switch (request.Command)
                    {
                        case "start":
                            var strategy = Catalog.Get(request.Strategy ?? "");
                            // The previous engine is disposed before any checks, so a restart
                            // never leaves two engines running.
                            engine?.Dispose(); engine = null;
                            EngineStage.CheckConflicts();
                            await EngineStage.PrepareAsync(opCts.Token);
                            var executable = Path.Combine(EngineStage.DirectoryPath, "winws2.exe");
                            // Проверка параметров идентична настоящему запуску.
                            using (var probe = OwnedProcess.Start(
                                       executable,
                                       EngineStage.DirectoryPath,
                                       strategy.Arguments.Append("--dry-run")))
                            {
                                // Any nonzero exit from the dry run maps to STRATEGY_INVALID.
                                if (await probe.WaitAsync(TimeSpan.FromSeconds(5), opCts.Token) != 0)
                                    throw new InvalidOperationException("STRATEGY_INVALID");
                            }
                            engine = OwnedProcess.Start(executable, EngineStage.DirectoryPath,
                                strategy.Arguments);
                            await Task.Delay(1000, opCts.Token);
                            // After one second a null exit code means the engine is still running;
                            // an exit code means it stopped early and is reported as ENGINE_START
                            // with that code.
                            var exit = engine.ExitCode;
                            reply = exit is null ? new Reply(true, "Running", "OK") :
                                new Reply(false, "Error", "ENGINE_START", exit);
                            // A failed engine is dropped so a later status reports Off.
                            if (!reply.Ok) { engine.Dispose(); engine = null; }
                            break;
                        case "stop":
                            engine?.Dispose(); engine = null;
                            reply = new Reply(true, "Off", "OK");
                            break;
                        case "status":
                            // No engine gives Off, a live one gives Running, and one that has
                            // exited gives Error with its exit code until stop or start clears it.
                            reply = engine is null ? new Reply(true, "Off", "OK") : engine.ExitCode is null
                                ? new Reply(true, "Running", "OK")
                                : new Reply(false, "Error", "ENGINE_START", engine.ExitCode);
                            break;
                        case "cleanup":
                            engine?.Dispose(); engine = null;
                            var cleaned = EngineStage.Cleanup();
                            reply = new Reply(cleaned, "Off", cleaned ? "OK" : "CLEANUP_PENDING");
                            break;
                        case "exit":
                            engine?.Dispose(); engine = null;
                            // Replies here and returns 0 before the shared write at the end of the
                            // loop.
                            await Wire.WriteAsync(client, new Reply(true, "Off", "OK"), lifetime.Token);
                            return 0;
                        default:
                            reply = new Reply(false, "Error", "UNKNOWN_COMMAND");
                            break;
                    }
                }
                catch (Exception exception) when (!(exception is OperationCanceledException)
                    || !lifetime.IsCancellationRequested)
                {
                    // The filter handles every exception except a cancellation that comes from
                    // lifetime; so a 12-second timeout still gets a reply, while parent exit goes
                    // to the outer catch.
                    engine?.Dispose(); engine = null;
                    // Only these known codes pass through; any other message becomes ENGINE_START,
                    // so arbitrary exception text never reaches the client.
                    var safe = new[] { "ENGINE_CONFLICT","ENGINE_INTEGRITY","ENGINE_MISSING","STAGE_UNSAFE",
                        "STRATEGY_INVALID","UNKNOWN_STRATEGY","ENGINE_STOP" };
                    reply = new Reply(false, "Error", safe.Contains(exception.Message) ? exception.Message : "ENGINE_START");
                }
                await Wire.WriteAsync(client, reply, lifetime.Token);
            }
            return 0;
        }
        catch (Exception exception) when (exception is IOException || exception is OperationCanceledException
            || exception is UnauthorizedAccessException || exception is ArgumentException
            || exception is InvalidOperationException)
        {
            // These exception kinds end the helper with 1; other kinds propagate out of Main.
            return 1;
        }
        finally
        {
            // Cancelling first stops the parent watcher; then the engine is disposed and the slot
            // released only if it was taken.
            lifetime.Cancel();
            engine?.Dispose();
            if (owns) semaphore.Release();
        }
    }

    private static async Task WatchParentAsync(Process parent, CancellationTokenSource lifetime)
    {
        // If lifetime is cancelled first, the wait throws OperationCanceledException, which is
        // swallowed.
        try { await parent.WaitForExitAsync(lifetime.Token); lifetime.Cancel(); }
        catch (OperationCanceledException) { }
    }
}

/// <summary>
/// Kernel32 P/Invoke declarations for job objects, suspended process creation, exit codes,
/// termination and pipe server lookup, plus the structures they marshal.
/// </summary>
internal static class Native
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern SafeFileHandle CreateJobObject(nint security, string? name);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool SetInformationJobObject(SafeFileHandle job, int kind,
        ref ExtendedLimits limits, uint length);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool AssignProcessToJobObject(SafeFileHandle job, SafeFileHandle process);
    /// <summary>
    /// The command line is a StringBuilder because the Unicode CreateProcess may modify that buffer
    /// in place.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool CreateProcess(string? app, StringBuilder command, nint processAttributes,
        nint threadAttributes, bool inherit, uint flags, nint environment, string? directory,
        ref StartupInfo startup, out ProcessInfo info);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern uint ResumeThread(nint thread);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetExitCodeProcess(SafeFileHandle process, out uint code);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool TerminateProcess(SafeFileHandle process, uint code);
    [DllImport("kernel32.dll")]
    internal static extern uint WaitForSingleObject(SafeFileHandle handle, uint timeout);
    [DllImport("kernel32.dll")]
    internal static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint id);
    /// <summary>
    /// Mirrors STARTUPINFOW field by field; Size must hold the structure's byte size before the
    /// call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct StartupInfo
    {
        public int Size;
        public string? Reserved, Desktop, Title;
        public uint X, Y, XSize, YSize, XChars, YChars, FillAttribute, Flags;
        public ushort ShowWindow, Reserved2;
        public nint ReservedPtr, Input, Output, Error;
    }
    /// <summary>
    /// Receives raw process and thread handles that the caller has to close with CloseHandle.
    /// </summary>
    internal struct ProcessInfo { public nint Process, Thread; public uint ProcessId, ThreadId; }
    [StructLayout(LayoutKind.Sequential)]
    internal struct BasicLimits
    {
        /// <summary>
        /// The nuint fields follow pointer width, so this layout matches the native structure only
        /// in the 64-bit process that Main requires.
        /// </summary>
        public long PerProcess, PerJob; public uint LimitFlags; public nuint MinimumWorkingSet,
            MaximumWorkingSet; public uint ActiveProcessLimit; public nuint Affinity; public uint PriorityClass,
            SchedulingClass;
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct IoCounters
    {
        public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount,
            WriteTransferCount, OtherTransferCount;
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct ExtendedLimits
    {
        /// <summary>
        /// The basic limits are followed by I/O counters and memory fields, in the order of the
        /// native extended limit structure.
        /// </summary>
        public BasicLimits Basic; public IoCounters Io; public nuint ProcessMemory, JobMemory,
            PeakProcessMemory, PeakJobMemory;
    }
}
