using System.Text;

namespace ScriptingAPI;

/// <summary>
/// Client side of the apps' pipe framing (DORRIBEX.Shared.WPF.Helpers.StreamString): a two-byte
/// big-endian length followed by that many UTF-16LE bytes.
/// </summary>
public class StreamString
{
    private readonly Stream _ioStream;

    public StreamString(Stream ioStream)
    {
        _ioStream = ioStream;
    }

    public async Task<string> ReadStringAsync(CancellationToken token)
    {
        var header = new byte[2];
        await _ioStream.ReadExactlyAsync(header, token);
        var buffer = new byte[header[0] * 256 + header[1]];
        await _ioStream.ReadExactlyAsync(buffer, token);
        return Encoding.Unicode.GetString(buffer);
    }

    public async Task WriteStringAsync(string text, CancellationToken token)
    {
        var buffer = Encoding.Unicode.GetBytes(text ?? "");
        // The length field holds at most 65535 bytes, as on the server side.
        var len = Math.Min(buffer.Length, ushort.MaxValue);
        await _ioStream.WriteAsync(new[] { (byte)(len / 256), (byte)(len & 255) }, token);
        await _ioStream.WriteAsync(buffer.AsMemory(0, len), token);
        await _ioStream.FlushAsync(token);
    }
}
