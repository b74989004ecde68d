using System.Buffers.Binary;
using System.Text.Json;

namespace Lannora.Core;

// One message a frame: a 4-byte little-endian length, then the message as UTF-8 JSON.
public static class Wire
{
    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken token)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message);
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, token);
        await stream.FlushAsync(token);
    }

    // A stream that ends or a frame cut short throws EndOfStreamException, an IOException; a body that is not JSON
    // of T is turned into one too, so that every broken frame ends the reader as a closed pipe does.
    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken token)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, token);
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
        await stream.ReadExactlyAsync(body, token);
        try { return JsonSerializer.Deserialize<T>(body) ?? throw new IOException("Empty message"); }
        catch (JsonException exception) { throw new IOException("Malformed message", exception); }
    }
}
