using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrariLia.Core;

/// <summary>
/// One flat record carries every control message. Type selects the kind, and only the fields that
/// kind uses are set; the rest stay null.
/// </summary>
public sealed record DeskMessage
{
    public required string Type { get; init; }
    public int? Version { get; init; }
    public string? DeviceName { get; init; }
    public string? AccountDeviceID { get; init; }
    public string[]? Capabilities { get; init; }
    public string? SourceName { get; init; }
    public RemoteWindow[]? Windows { get; init; }
    public RemoteDisplay[]? Displays { get; init; }
    public string? Platform { get; init; }
    public SessionConfiguration? Configuration { get; init; }
    public DeskSize? Size { get; init; }
    public string? Text { get; init; }
    public string? Phase { get; init; }
    public double? X { get; init; }
    public double? Y { get; init; }
    public double? Dx { get; init; }
    public double? Dy { get; init; }
    public string? Key { get; init; }
    public int? ClickCount { get; init; }
    public ulong? Modifiers { get; init; }
    public HardwareKey? HardwareKey { get; init; }
    public WindowsKey? WindowsKey { get; init; }
    public EncodingInfo? Encoding { get; init; }
    public ulong? PingID { get; init; }
    public ClipboardWire? Clipboard { get; init; }
    public FileWire? File { get; init; }
    public GitWire? Git { get; init; }
    public SharedNoteWire? SharedNote { get; init; }
    public WorkspaceWire? Workspace { get; init; }
    public string? WorkspaceID { get; init; }
    public uint? StreamGeneration { get; init; }
    public RemoteAuthWire? RemoteAuth { get; init; }
    public int? AudioPort { get; init; }
    public string? AudioToken { get; init; }
    public AppActionsWire? AppActions { get; init; }
    public MicrophoneWire? Microphone { get; init; }

    public byte[] Serialize() => JsonSerializer.SerializeToUtf8Bytes(this, DeskProtocol.Json);

    /// <summary>
    /// Returns null instead of throwing for input over 131072 bytes, malformed JSON, a missing
    /// required Type, or a JSON null literal. The size check runs before any parsing.
    /// </summary>
    public static DeskMessage? Parse(byte[] data)
    {
        if (data.Length > 131072) return null;
        try { return JsonSerializer.Deserialize<DeskMessage>(data, DeskProtocol.Json); }
        catch (JsonException) { return null; }
    }
}

/// <summary>A window the host offers; its ID is what SessionConfiguration.WindowID selects.</summary>
public sealed record RemoteWindow(uint ID, string Title);

/// <summary>A display the host offers; its ID is what SessionConfiguration.DisplayID selects.</summary>
public sealed record RemoteDisplay(string ID, string Name);

public static class DeskProtocol
{
    /// <summary>
    /// Shared by every wire record and the saved note: camel-case names, and null fields left out
    /// of what is written.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Exactly six ASCII digits.</summary>
    public static bool ValidCode(string? code) => code is { Length: 6 } && code.All(char.IsAsciiDigit);

    /// <summary>
    /// The 32-byte TLS pre-shared key: SHA-256 of the prefixed code, as AuthenticateSession derives
    /// its key from a token.
    /// </summary>
    public static byte[] Psk(string code) => ValidCode(code)
        ? System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("MobileDesk/1/" + code))
        : throw new ArgumentException("Enter the six-digit connection code.");
}
