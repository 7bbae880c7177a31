/*
 * Reads one BMP file from a stream by checking its 54-byte header and then reading the rest of the
 * file into a single buffer that keeps the header.
 */
namespace DrariLia.Core;

using System.Buffers.Binary;

public static class BmpStream
{
    public static async Task<byte[]> Read(Stream stream, CancellationToken cancel = default)
    {
        var header = new byte[54];
        await stream.ReadExactlyAsync(header, cancel);
        var fileSize = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(2));
        var offset = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(10));
        var width = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(18));
        var height = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(22));
        // A negative height is accepted because it marks top-down rows. The 64 MiB file-size cap
        // bounds the allocation below, and the offset must lie inside the file.
        if (header[0] != (byte)'B' || header[1] != (byte)'M' ||
            fileSize < 54 || fileSize > 64 * 1024 * 1024 ||
            offset < 54 || offset > fileSize ||
            width < 1 || width > 8_192 || height < -8_192 || height > 8_192 || height == 0)
            throw new InvalidDataException("The decoder returned an invalid image.");
        var bitmap = new byte[fileSize];
        header.CopyTo(bitmap, 0);
        // Waits for exactly fileSize − 54 more bytes; a stream that ends early throws
        // EndOfStreamException.
        await stream.ReadExactlyAsync(bitmap.AsMemory(54), cancel);
        return bitmap;
    }
}
