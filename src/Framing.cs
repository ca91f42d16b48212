using System.Buffers.Binary;

namespace Pointer.Core;

public static class Framing
{
    public static byte[] Frame(byte[] payload)
    {
        var output = new byte[4 + payload.Length];
        BinaryPrimitives.WriteUInt32BigEndian(output, (uint)payload.Length);
        payload.CopyTo(output, 4);
        return output;
    }

    public static async Task<byte[]?> ReadAsync(Stream stream, CancellationToken cancellation)
    {
        var header = new byte[4];
        if (!await ReadExactlyOrEndAsync(stream, header, cancellation)) return null;
        var length = BinaryPrimitives.ReadUInt32BigEndian(header);
        if (length > PointerProtocol.MaxFrameLength) throw new InvalidDataException("frame too large");
        var payload = new byte[(int)length];
        await stream.ReadExactlyAsync(payload, cancellation);
        return payload;
    }

    static async Task<bool> ReadExactlyOrEndAsync(Stream stream, byte[] buffer, CancellationToken cancellation)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            var count = await stream.ReadAsync(buffer.AsMemory(read), cancellation);
            if (count == 0)
            {
                if (read == 0) return false;
                throw new EndOfStreamException("truncated frame");
            }
            read += count;
        }
        return true;
    }
}
