using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace Lannora.Broker;

// A process held in a job object of its own that kills it when the job's handle closes, so the engine never
// outlives the broker, even when the broker is killed.
sealed class OwnedProcess : IDisposable
{
    private readonly SafeFileHandle job, process;
    private bool disposed;

    private OwnedProcess(SafeFileHandle job, SafeFileHandle process) { this.job = job; this.process = process; }

    public static OwnedProcess Start(string executable, string directory, IEnumerable<string> arguments)
    {
        var command = new StringBuilder(Quote(executable));
        foreach (var argument in arguments)
            command.Append(' ').Append(argument.Any(c => c is ' ' or '"') ? Quote(argument) : argument);
        // JobObjectExtendedLimitInformation (9) with JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE.
        var limits = new Native.ExtendedLimits { Basic = { LimitFlags = 0x2000 } };
        var startup = new Native.StartupInfo { Size = Marshal.SizeOf<Native.StartupInfo>() };
        var job = Native.CreateJobObject(0, null);
        // CREATE_SUSPENDED | CREATE_NO_WINDOW: the engine runs no code before it is in the job.
        if (job.IsInvalid || !Native.SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf(limits))
            || !Native.CreateProcess(executable, command, 0, 0, false, 0x08000004, 0, directory, ref startup,
                out var info))
        {
            var error = new Win32Exception();
            job.Dispose();
            throw error;
        }
        var owned = new OwnedProcess(job, new SafeFileHandle(info.Process, true));
        var failure = Native.AssignProcessToJobObject(job, owned.process)
            && Native.ResumeThread(info.Thread) != uint.MaxValue ? null : new Win32Exception();
        Native.CloseHandle(info.Thread);
        if (failure is null) return owned;
        owned.Dispose();
        throw failure;
    }

    // GetExitCodeProcess gives STILL_ACTIVE (259) while the process runs.
    public int? ExitCode => !Native.GetExitCodeProcess(process, out var code) ? throw new Win32Exception()
        : code == 259 ? null : (int)code;

    public async Task<int?> WaitAsync(TimeSpan timeout, CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            if (ExitCode is { } code) return code;
            if (clock.Elapsed >= timeout) return null;
            await Task.Delay(50, token);
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Terminating a process that has already ended fails harmlessly; the wait (0 is WAIT_OBJECT_0) tells
        // whether it is gone.
        Native.TerminateProcess(process, 1);
        var ended = Native.WaitForSingleObject(process, 5000) == 0;
        process.Dispose();
        job.Dispose();
        if (!ended) throw new InvalidOperationException("ENGINE_STOP");
    }

    // Quoted as the C runtime splits a command line: backslashes before a quote are doubled and the quote escaped.
    private static string Quote(string value) =>
        "\"" + Regex.Replace(value, @"(\\*)(?=""|$)", "$1$1").Replace("\"", "\\\"") + "\"";
}
