using System.Buffers.Binary;

namespace WelvoRa.Shared.Pipes;

/// <summary>
/// Frames pipe messages: a 4-byte little-endian length, then that many bytes of UTF-8 JSON.
/// </summary>
public static class PipeMessageFraming
{
    /// <summary>Largest frame accepted; anything longer is treated as a corrupt stream.</summary>
    public const int MaxMessageBytes = 16 * 1024 * 1024;

    public static async Task WriteMessageAsync(Stream stream, byte[] data, CancellationToken cancellationToken)
    {
        var frame = new byte[4 + data.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, data.Length);
        data.CopyTo(frame, 4);
        await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one frame; returns null when the stream closes cleanly before a new frame starts.
    /// </summary>
    public static async Task<byte[]?> ReadMessageAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        var read = await stream.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
        if (read == 0) return null;
        if (read < 4) throw new EndOfStreamException("Pipe closed inside a frame header.");

        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length < 0 || length > MaxMessageBytes)
            throw new InvalidOperationException($"Invalid pipe frame length {length}.");

        var data = new byte[length];
        await stream.ReadExactlyAsync(data, cancellationToken).ConfigureAwait(false);
        return data;
    }
}
