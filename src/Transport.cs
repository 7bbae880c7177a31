/*
 * Frames packets on a stream as a four-byte big-endian length, one kind byte, then the payload,
 * where the length counts the kind byte too. Read reverses Encode, rejecting lengths outside 1 to
 * 16777216 and kinds other than 1 or 2.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrariLia.Core;

public record Packet(PacketKind Kind, byte[] Payload);

public static class PacketFraming
{
    public static byte[] Encode(Packet packet)
    {
        // This keeps the length field at most 16777216, Read's upper bound. For example, a 3-byte
        // payload writes length 4 in an 8-byte buffer.
        if (packet.Payload.Length >= 16777216) throw new InvalidDataException("The packet is too large.");
        var output = new byte[packet.Payload.Length + 5];
        BinaryPrimitives.WriteInt32BigEndian(output, packet.Payload.Length + 1);
        output[4] = (byte)packet.Kind;
        packet.Payload.CopyTo(output, 5);
        return output;
    }

    public static Packet Read(Stream stream)
    {
        Span<byte> header = stackalloc byte[4];
        stream.ReadExactly(header);
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        if (length < 1 || length > 16777216) throw new InvalidDataException("Invalid packet length.");
        // At end of stream this is -1, so the next check rejects it.
        var rawKind = stream.ReadByte();
        if (rawKind is < 1 or > 2) throw new InvalidDataException("Unknown packet type.");
        var payload = new byte[length - 1];
        stream.ReadExactly(payload);
        return new Packet((PacketKind)rawKind, payload);
    }
}
