/*
 * Names the remote audio capabilities and checks the size of incoming microphone data.
 */
using System.Buffers.Binary;
using System.Text.Json.Serialization;

namespace DrariLia.Core;

public sealed record MicrophoneWire(string Op, string Id, bool? Needed = null, string Text = null);

public static class RemoteAudioFormat
{
    public const string MicrophoneCapability = "remoteMicrophoneV1", PlaybackCapability = "systemAudioV1";
    /// <summary>
    /// A chunk must be non-empty, at most 9,600 bytes and an even number of bytes.
    /// </summary>
    public static bool ValidMicrophone(byte[] data) => data.Length is > 0 and <= 9_600 && data.Length % 2 == 0;
}
