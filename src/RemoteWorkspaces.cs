/*
 * Defines the multi-workspace capability names, the workspace limits and the set of message types
 * scoped to a workspace, plus helpers that frame video with a four-byte big-endian generation
 * prefix. Video writes that prefix, Generation reads it back, and Payload strips it only when it
 * matches the generation the receiver expects. The records carry workspace state and its wire
 * form.
 */
using System.Buffers.Binary;

namespace DrariLia.Core;

/// <summary>Stable workspace metadata and the opaque video prefix used while multiple captures run at once.</summary>
public static class RemoteWorkspaces
{
    public const string Capability = "multiAppV1";
    public const string SimultaneousCapability = "multiAppStreamingV1";
    public const string FourAppCapability = "multiAppFourV1";
    public const int Limit = 3, ExpandedLimit = 4;

    public static readonly HashSet<string> Scoped = new()
    { "pointer", "mouse", "scroll", "text", "key", "keyboard", "windowsKeyboard", "releaseInput", "focusedText", "keyframe" };

    /// <summary>
    /// A packet of four bytes or fewer, or one whose prefix is zero, yields null; for example,
    /// bytes 00 00 00 07 AA give 7.
    /// </summary>
    public static uint? Generation(byte[] packet) => packet.Length <= 4 ? null :
        BinaryPrimitives.ReadUInt32BigEndian(packet) is var value && value > 0 ? value : null;

    public static byte[] Video(byte[] payload, uint generation)
    {
        // Zero is refused because Generation and Payload both treat a zero prefix as absent, so
        // the packet could never be read back.
        if (generation == 0) throw new ArgumentOutOfRangeException(nameof(generation));
        var output = new byte[payload.Length + 4];
        BinaryPrimitives.WriteUInt32BigEndian(output, generation);
        payload.CopyTo(output, 4);
        return output;
    }

    /// <summary>
    /// A null or zero generation, a short packet or a different prefix gives null; otherwise the
    /// bytes after the prefix come back as a new array.
    /// </summary>
    public static byte[]? Payload(byte[] packet, uint? generation) =>
        generation is > 0 && packet.Length > 4 && BinaryPrimitives.ReadUInt32BigEndian(packet) == generation
            ? packet[4..] : null;
}

public record RemoteWorkspace(string Id, string Name, SessionConfiguration Configuration, DeskSize Size, int? ProcessID)
{
    public uint? StreamGeneration { get; init; }
    public EncodingInfo? Encoding { get; init; }
    public string? GroupID { get; init; }

    public override string ToString() => Name;
}

public sealed record WorkspaceWire
{
    public required string Op { get; init; }
    public string? RequestID { get; init; }
    public string? Id { get; init; }
    public SessionConfiguration? Configuration { get; init; }
    public RemoteWorkspace[]? Workspaces { get; init; }
    public string? ActiveID { get; init; }
    public uint? Generation { get; init; }
    public EncodingInfo? Encoding { get; init; }
    public string? Text { get; init; }
}
