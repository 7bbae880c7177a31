/*
 * Declares shared contracts and enums for the core namespace: packet kinds, interfaces for account
 * signaling, app action targets, saved internet state and task requests, plus note, voice and
 * layout values and a Git authentication callback. Nothing here holds state or logic; implementers
 * supply all behaviour.
 */
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace DrariLia.Core;

/// <summary>
/// The byte backing lets each kind be stored in a single byte.
/// </summary>
public enum PacketKind : byte { Control = 1, Video = 2 }

public interface IAccountSignaling
{
    bool SignedIn { get; }
    string DeviceId { get; }
    string SignalingScope { get; }
    Task<AccountSignalingHello> SignalingHello(string audience, string nonce);
    string[] LoadSignalingEnds();
    /// <summary>
    /// Accepts the same string-array shape that LoadSignalingEnds returns.
    /// </summary>
    void SaveSignalingEnds(string[] sessions);
}

public interface IAppActionTarget
{
    RemoteAppAction Action { get; }
    string Identity { get; }
    bool Press(Func<bool> isCurrent);
}

public interface IInternetStore
{
    InternetSavedState Load();
    void Save(InternetSavedState state);
}

public interface ITaskTransport
{
    Task<JsonObject> Request(string path, JsonObject body, CancellationToken cancellation);
}

public enum SharedNoteState { Disconnected, Unsupported, Local, Syncing, Synced, Failed }

public enum VoiceApplication { ChatGPT, Claude }

public enum WorkspaceLayout { Tabs, Horizontal, Vertical, Grid }

public delegate Task<string> GitAuthenticationHandler(GitWire prompt, CancellationToken cancel);
