using System.Diagnostics;
using System.Security.Cryptography;

namespace Lannora.Broker;

// The engine runs from a copy in a folder of the broker's own, checked against the copy the broker ships with.
static class EngineStage
{
    public static string DirectoryPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lannora", "Engine");

    // Program disposes its own engine first, so any winws2 still running was started by someone else.
    public static void CheckConflicts()
    {
        var others = Process.GetProcessesByName("winws2");
        foreach (var other in others) other.Dispose();
        if (others.Length > 0) throw new InvalidOperationException("ENGINE_CONFLICT");
    }

    public static async Task PrepareAsync(CancellationToken token)
    {
        var source = Path.Combine(AppContext.BaseDirectory, "engine");
        if (!File.Exists(Path.Combine(source, "winws2.exe"))) throw new InvalidOperationException("ENGINE_MISSING");
        var stage = new DirectoryInfo(DirectoryPath);
        // A link or junction would let the elevated copy write, and the engine run, from somewhere else.
        if (stage.Exists && new FileSystemInfo[] { stage }.Concat(stage.EnumerateFileSystemInfos())
                .Any(info => info.Attributes.HasFlag(FileAttributes.ReparsePoint)))
            throw new InvalidOperationException("STAGE_UNSAFE");
        stage.Create();
        foreach (var file in Directory.EnumerateFiles(source))
        {
            var copy = Path.Combine(DirectoryPath, Path.GetFileName(file));
            await using (var from = File.OpenRead(file))
            await using (var to = File.Create(copy))
                await from.CopyToAsync(to, token);
            var (expected, actual) = (await HashAsync(file, token), await HashAsync(copy, token));
            if (!expected.SequenceEqual(actual))
                throw new InvalidOperationException("ENGINE_INTEGRITY");
        }
    }

    public static bool Cleanup()
    {
        try { Directory.Delete(DirectoryPath, true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        return !Directory.Exists(DirectoryPath);
    }

    private static async Task<byte[]> HashAsync(string path, CancellationToken token)
    {
        await using var stream = File.OpenRead(path);
        return await SHA256.HashDataAsync(stream, token);
    }
}
