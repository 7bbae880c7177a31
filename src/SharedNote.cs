/*
 * Defines a shared text note and the flat message used to exchange it. A document is identified by
 * a counter clock, a lowercase GUID author and a SHA-256 hash of its UTF-8 text, which together
 * form its Revision string. Valid checks ranges and size, and IsNewer picks a deterministic winner
 * between two versions. In SharedNoteWire, Op is the only required member.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace DrariLia.Core;

/// <summary>A shared UTF-8 note document.</summary>
public sealed record SharedNoteDocument(string Text, long Clock, string Author, long SavedAt)
{
    public const int MaximumBytes = 128 * 1024;
    /// <summary>
    /// (1L &lt;&lt; 53) - 2 equals 9007199254740990; Valid requires both Clock and SavedAt to lie
    /// between 0 and this value.
    /// </summary>
    public const long MaximumClock = (1L << 53) - 2;
    /// <summary>
    /// Writes no byte-order mark, and invalid UTF-16 such as a lone surrogate throws instead of
    /// being replaced, so ByteCount, Hash and Valid can throw on such text.
    /// </summary>
    internal static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Guid.Empty formats as a lowercase hyphenated GUID, so this document passes Valid.
    /// </summary>
    public static readonly SharedNoteDocument Empty = new("", 0, Guid.Empty.ToString(), 0);

    [JsonIgnore] public int ByteCount => Utf8.GetByteCount(Text);
    /// <summary>
    /// Recomputed from the full text on every access, as are Revision and ByteCount.
    /// </summary>
    [JsonIgnore] public string Hash => Digest(Utf8.GetBytes(Text));
    [JsonIgnore] public string Revision => $"{Clock}:{Author}:{Hash}";
    /// <summary>
    /// Author must be a 36-character hyphenated GUID in lowercase only; an uppercase GUID parses
    /// but fails the comparison.
    /// </summary>
    [JsonIgnore] public bool Valid => Text is not null && Clock is >= 0 and <= MaximumClock
        && SavedAt is >= 0 and <= MaximumClock && Author is not null && Guid.TryParseExact(Author, "D", out _)
        && Author == Author.ToLowerInvariant() && ByteCount <= MaximumBytes;

    /// <summary>Larger clocks survive, clock ties compare authors, then compare bytes by hash.</summary>
    public bool IsNewer(SharedNoteDocument other) => Clock == other.Clock
        ? Author != other.Author ? string.CompareOrdinal(Author, other.Author) > 0
            : string.CompareOrdinal(Hash, other.Hash) > 0
        : Clock > other.Clock;

    public static string Digest(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}

public sealed record SharedNoteWire
{
    public const string Capability = "sharedNoteV1";
    public required string Op { get; init; }
    public string? Id { get; init; }
    public long? Clock { get; init; }
    public string? Author { get; init; }
    public long? SavedAt { get; init; }
    public int? Size { get; init; }
    public string? Hash { get; init; }
    public int? Offset { get; init; }
    public string? Data { get; init; }
    public string? Revision { get; init; }
    public string? Error { get; init; }
}
