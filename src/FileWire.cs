using System.Text.Json.Serialization;

namespace DrariLia.Core;

/// <summary>A file-transfer protocol payload.</summary>
public sealed record FileWire
{
    /// <summary>Protocol operation.</summary>
    public required string Op { get; init; }
    /// <summary>Exchange identifier.</summary>
    public required string Id { get; init; }
    /// <summary>Requested path.</summary>
    public string? Path { get; init; }
    /// <summary>Leaf base name corresponding to a path.</summary>
    public string? Name { get; init; }
    /// <summary>Total byte length.</summary>
    public long? Size { get; init; }
    /// <summary>Zero-based byte offset of a data chunk.</summary>
    public long? Offset { get; init; }
    /// <summary>Base64 chunk data.</summary>
    public string? Data { get; init; }
    /// <summary>Digest of the data.</summary>
    public string? Hash { get; init; }
    /// <summary>Listing entries.</summary>
    public FileEntry[]? Entries { get; init; }
    /// <summary>Listing position.</summary>
    public int? Cursor { get; init; }
    /// <summary>Next listing position.</summary>
    public int? NextCursor { get; init; }
    /// <summary>Failure description.</summary>
    public string? Error { get; init; }
    /// <summary>Destination directory.</summary>
    public string? Destination { get; init; }
}

/// <summary>One entry of a folder listing.</summary>
public sealed record FileEntry(string Name, string Path, bool Directory, long? Size = null);

public static class FileTransfers
{
    /// <summary>A plain file name: no folder part, not "." or "..", no control characters.</summary>
    public static bool ValidName(string name) => name.Length > 0 && name is not ("." or "..") &&
        name.IndexOfAny(['/', '\\']) < 0 && !name.Any(char.IsControl);
}
