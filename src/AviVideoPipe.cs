/*
 * Frames H.264 video as a streaming AVI. On the writing side, WriteHeader emits a fixed header
 * once and WriteFrame then appends each frame as a 00dc chunk. The reading side mirrors this:
 * ReadHeader must be called first to validate RIFF/AVI and skip chunks up to the movi list, after
 * which each ReadFrame call returns one chunk body. ValidateLength bounds chunk lengths on both
 * sides, and odd-length chunks carry one padding byte.
 */
using System.Buffers.Binary;

namespace DrariLia.Core;

public static class AviVideoPipe
{
    /// <summary>
    /// Built once and shared by every WriteHeader call, which only reads it.
    /// </summary>
    private static readonly byte[] Header = CreateHeader();

    public static async Task WriteHeader(Stream stream, CancellationToken cancel = default) =>
        await stream.WriteAsync(Header, cancel);

    public static async Task WriteFrame(Stream stream, byte[] frame, CancellationToken cancel = default)
    {
        ValidateLength(frame.Length);
        byte[] header = new byte[8];
        "00dc"u8.CopyTo(header);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), frame.Length);
        await stream.WriteAsync(header, cancel);
        await stream.WriteAsync(frame, cancel);
        // RIFF chunks are word-aligned, so an odd length such as 5 is followed by one zero byte,
        // making the chunk 8 + 5 + 1 = 14 bytes.
        if ((frame.Length & 1) != 0) await stream.WriteAsync(new byte[1], cancel);
        // Flushing after every frame hands it to the stream's consumer without waiting for later
        // writes.
        await stream.FlushAsync(cancel);
    }

    public static async Task ReadHeader(Stream stream, CancellationToken cancel = default)
    {
        byte[] header = new byte[12];
        await stream.ReadExactlyAsync(header, cancel);
        if (!header.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !header.AsSpan(8).SequenceEqual("AVI "u8))
            throw new InvalidDataException("The encoder returned an invalid AVI header.");
        while (true) {
            await stream.ReadExactlyAsync(header.AsMemory(0, 8), cancel);
            int length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
            bool list = header.AsSpan(0, 4).SequenceEqual("LIST"u8);
            if (list) {
                await stream.ReadExactlyAsync(header.AsMemory(8, 4), cancel);
                // The movi check runs before ValidateLength, so the zero size that CreateHeader
                // writes for movi is accepted.
                if (header.AsSpan(8).SequenceEqual("movi"u8)) return;
            }
            ValidateLength(length);
            if (list && length < 4) throw new InvalidDataException("Invalid AVI list.");
            // Skips the chunk body plus its pad byte; a LIST's 4-byte type was already read, so a
            // list of length 10 skips 10 + 0 - 4 = 6 bytes.
            await stream.ReadExactlyAsync(new byte[length + (length & 1) - (list ? 4 : 0)], cancel);
        }
    }

    public static async Task<byte[]> ReadFrame(Stream stream, CancellationToken cancel = default)
    {
        byte[] header = new byte[8];
        await stream.ReadExactlyAsync(header, cancel);
        if (!header.AsSpan(0, 4).SequenceEqual("00dc"u8))
            throw new InvalidDataException("The encoder returned an invalid video chunk.");
        int length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
        ValidateLength(length);
        byte[] frame = new byte[length];
        await stream.ReadExactlyAsync(frame, cancel);
        if ((length & 1) != 0) await stream.ReadExactlyAsync(new byte[1], cancel);
        return frame;
    }

    private static void ValidateLength(int length)
    {
        // Rejects zero, negative, and 16 MiB-or-larger lengths, which also keeps length + 1 from
        // overflowing in the skip arithmetic.
        if (length <= 0 || length >= 16 * 1024 * 1024) throw new InvalidDataException("Invalid video chunk length.");
    }

    private static byte[] CreateHeader()
    {
        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream, System.Text.Encoding.ASCII, true);
        void put(string value) => writer.Write(System.Text.Encoding.ASCII.GetBytes(value));
        void uint32(params uint[] values) { foreach (uint value in values) writer.Write(value); }
        // RIFF and movi sizes are left at 0, which ReadHeader does not check; hdrl's 192 is 4 for
        // its type, 64 for the avih chunk and 124 for the strl list.
        put("RIFF"); writer.Write(0); put("AVI "); put("LIST"); writer.Write(192); put("hdrl");
        put("avih"); writer.Write(56);
        uint32(100_000, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0);
        // strl's 116 is 4 for its type plus 64 for strh and 48 for strf; strh's 56 covers two
        // four-character codes and twelve uint32 values.
        put("LIST"); writer.Write(116); put("strl"); put("strh"); writer.Write(56); put("vids"); put("H264");
        uint32(0, 0, 0, 1, 10, 0, 0, 0, uint.MaxValue, 0, 0, 0);
        // strf's 40 equals three uint32 values, two ushort values, one four-character code and
        // five more uint32 values.
        put("strf"); writer.Write(40);
        uint32(40, 0, 0);
        writer.Write((ushort)1); writer.Write((ushort)24); put("H264"); uint32(0, 0, 0, 0, 0);
        put("LIST"); writer.Write(0); put("movi");
        return stream.ToArray();
    }
}
