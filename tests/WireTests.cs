/*
 * Checks that a Request survives a write and a read, and that truncated or non-JSON frames surface
 * as IOException.
 */
using Lannora.Core;
using Xunit;

namespace Lannora.Tests;

public class WireTests
{
    [Fact]
    public async Task RequestRoundTripsAndBrokenFramesThrowIOException()
    {
        using var stream = new MemoryStream();
        await Wire.WriteAsync(stream, new Request("start", "split"), default);
        var frame = stream.ToArray();
        stream.Position = 0;
        Assert.Equal(new Request("start", "split"), await Wire.ReadAsync<Request>(stream, default));
        // One byte short, the body read reaches the end of the stream.
        await Assert.ThrowsAnyAsync<IOException>(() =>
            Wire.ReadAsync<Request>(new MemoryStream(frame[..^1]), default));
        // The header promises one body byte, and that byte is not JSON.
        await Assert.ThrowsAnyAsync<IOException>(() => Wire.ReadAsync<Request>(new MemoryStream([1, 0, 0, 0, 42]),
            default));
    }
}
