/*
 * Sends requests to a remote Git peer through a caller-supplied send function and matches each
 * reply to its waiting caller by request ID. It also passes authentication prompts from the peer
 * to a handler registered for that request. Alongside this are an input-driven wake signal and the
 * identity, invitation and message-authentication helpers used for internet pairing.
 * GitRemoteClient keeps its sender, pending requests, handlers and in-flight prompts under one
 * lock. Connect must run before Request, and Disconnect fails every pending request.
 * InternetIdentity signs challenges with an Ed25519 key made from a 32-byte seed and computes
 * HMACs over signal text, encoding all bytes as unpadded URL-safe base64.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
namespace DrariLia.Core;
public sealed class GitRemoteClient
{
 /// <summary>
 /// Every read or write of pending, authentication, prompting and send happens under this lock.
 /// </summary>
 readonly object gate=new();
 readonly Dictionary<string,TaskCompletionSource<GitWire>> pending=[];
 readonly Dictionary<string,(GitAuthenticationHandler Handler,CancellationTokenSource Cancel)> authentication=[];
 /// <summary>
 /// Holds the request IDs whose prompt is being answered, so Receive ignores further prompts for
 /// that request until Answer removes the ID.
 /// </summary>
 readonly HashSet<string> prompting=[];
 Func<GitWire,Task>? send;
 public bool Available{get{lock(gate)return send is not null;}}
 /// <summary>
 /// Disconnect runs first, so requests still waiting from the previous sender are failed before the
 /// new sender is installed.
 /// </summary>
 public void Connect(Func<GitWire,Task> sender){Disconnect();lock(gate)send=sender;}
 public void Disconnect(){lock(gate){send=null;foreach(var t in pending.Values)t.TrySetException(new IOException("The remote computer disconnected. Reconnect and refresh to confirm the operation result."));pending.Clear();foreach(var v in authentication.Values){v.Cancel.Cancel();v.Cancel.Dispose();}authentication.Clear();prompting.Clear();}}
 /// <summary>
 /// A prompt is answered only if its request is still pending, has a handler and is not already
 /// being prompted. Echoed authResponse messages are dropped. Any other reply completes and removes
 /// its pending request, and replies with unknown IDs are ignored.
 /// </summary>
 public void Receive(GitWire response){lock(gate){if(response.Op=="authPrompt"){if(response.PromptID is not null&&pending.ContainsKey(response.RequestID)&&authentication.TryGetValue(response.RequestID,out var v)&&prompting.Add(response.RequestID))_=Answer(response,v.Handler,v.Cancel.Token,send!);return;}if(response.Op=="authResponse")return;if(pending.Remove(response.RequestID,out var t))t.TrySetResult(response);}}
 /// <summary>
 /// The handler may finish after the request has completed or the connection has dropped, so both
 /// are checked again under the lock before replying. Clearing prompting lets a later prompt be
 /// answered. A null value, or a handler that fails, is sent as a cancellation.
 /// </summary>
 async Task Answer(GitWire prompt,GitAuthenticationHandler handler,CancellationToken cancel,Func<GitWire,Task> sender){try{string? value;try{value=await handler(prompt,cancel);}catch{value=null;}lock(gate)if(cancel.IsCancellationRequested||!pending.ContainsKey(prompt.RequestID))return;else prompting.Remove(prompt.RequestID);await sender(new GitWire{Op="authResponse",RequestID=prompt.RequestID,PromptID=prompt.PromptID,Secret=value,Cancelled=value is null});}catch(OperationCanceledException){}catch{}}
 public async Task<GitWire> Request(GitWire request,GitAuthenticationHandler? authenticate=null)
 {
  // Running continuations asynchronously keeps the caller's code from running inside Receive's
  // lock when TrySetResult completes this task.
  var source=new TaskCompletionSource<GitWire>(TaskCreationOptions.RunContinuationsAsynchronously);
  Func<GitWire,Task> sender;
  lock(gate)
  {
   // The sender is captured under the lock but awaited outside it, so a slow send never blocks
   // Receive. Adding a duplicate request ID throws here.
   sender=send??throw new IOException("The remote computer is disconnected or does not support Git. Update DrariLia on both computers.");
   pending.Add(request.RequestID,source);
   if(authenticate is not null)authentication.Add(request.RequestID,(authenticate,new()));
  }
  // Tells the peer whether this request can have its prompts answered.
  request=request with{Authentication=authenticate is not null};
  // Clone and authenticated requests wait up to 610 seconds and all others 100. When the wait runs
  // out, WaitAsync throws, and the finally block still removes the entry and cancels its handler.
  try{await sender(request);return await source.Task.WaitAsync(TimeSpan.FromSeconds(request.Op=="clone"||authenticate is not null?610:100));}
  finally{lock(gate){pending.Remove(request.RequestID);prompting.Remove(request.RequestID);if(authentication.Remove(request.RequestID,out var v)){v.Cancel.Cancel();v.Cancel.Dispose();}}}
 }
}
public sealed class InputVideoRefresh
{
 /// <summary>
 /// With capacity one and DropWrite, any number of wake-ups collapse into at most one unread
 /// signal.
 /// </summary>
 readonly Channel<byte> wake=Channel.CreateBounded<byte>(new BoundedChannelOptions(1){SingleReader=true,FullMode=BoundedChannelFullMode.DropWrite});
 long activeUntil;
 public bool Active=>Stopwatch.GetTimestamp()<Interlocked.Read(ref activeUntil);
 /// <summary>
 /// Each input pushes the active window to half a second from now. A wake is written only if the
 /// old window had already expired. For example, inputs at 0 s and 0.2 s wake the reader once and
 /// leave it active until 0.7 s.
 /// </summary>
 public void NotifyInput(){var now=Stopwatch.GetTimestamp();if(Interlocked.Exchange(ref activeUntil,now+Stopwatch.Frequency/2)<=now)_=wake.Writer.TryWrite(0);}
 public ValueTask<byte> WaitForInput(CancellationToken cancel)=>wake.Reader.ReadAsync(cancel);
}
public sealed record InternetPair(string Id,string Server,string Role,string PeerId,string PeerKey,string Name,string Secret)
{
 /// <summary>
 /// Lists and pickers show the pair's display name.
 /// </summary>
 public override string ToString()=>Name;
}
public sealed record InternetSavedState(string PrivateKey,InternetPair[] Pairs);
public sealed record InternetInvitation(string Server,string HostKey,string Secret)
{
 /// <summary>
 /// SHA-256 hex of the decoded secret, so a secret that is not 32 canonical bytes throws here.
 /// </summary>
 public string Id=>InternetIdentity.Hash(InternetIdentity.Decode(Secret,32));
 public string Link=>$"drarilia://pair?server={Uri.EscapeDataString(Server)}&host={HostKey}&secret={Secret}";
 public static InternetInvitation Parse(string text)
 {
  if(text.Length>2048||!Uri.TryCreate(text.Trim(),UriKind.Absolute,out var uri)||uri.Scheme!="drarilia"||uri.Host!="pair"||uri.UserInfo.Length>0||uri.Fragment.Length>0||uri.AbsolutePath is not ("" or"/"))throw new FormatException("Invalid invitation. Copy the complete invitation.");
  var fields=new Dictionary<string,string>();
  foreach(var pair in uri.Query.TrimStart('?').Split('&'))
  {
   var parsed=pair.Split('=',2);
   // Each query part needs an '=', and keys must be unique after unescaping, so bare or repeated
   // keys throw.
   if(parsed.Length!=2||!fields.TryAdd(Uri.UnescapeDataString(parsed[0]),Uri.UnescapeDataString(parsed[1])))throw new FormatException("Invalid invitation fields.");
  }
  // Exactly the three expected fields are allowed; extra fields are rejected.
  if(fields.Count!=3||!fields.TryGetValue("server",out var server)||!fields.TryGetValue("host",out var hostKey)||!fields.TryGetValue("secret",out var secret))throw new FormatException("Missing invitation fields.");
  // The decoded bytes are discarded; the call only checks that the value is 32 canonical bytes.
  InternetIdentity.Decode(hostKey,32);
  InternetIdentity.Decode(secret,32);
  return new(InternetIdentity.ServerURL(server).AbsoluteUri,hostKey,secret);
 }
}
public sealed class InternetIdentity
{
 readonly Ed25519PrivateKeyParameters key;
 public string PrivateKey{get;}
 public string PublicKey{get;}
 public string DeviceId{get;}
 public InternetIdentity(string? seed=null)
 {
  // A fresh random seed, or the decoded saved PrivateKey, so passing PrivateKey back in restores
  // the same key pair and DeviceId.
  var bytes=seed is null?RandomNumberGenerator.GetBytes(32):Decode(seed,32);
  key=new(bytes,0);
  PrivateKey=Encode(bytes);
  var publicKey=key.GeneratePublicKey().GetEncoded();
  PublicKey=Encode(publicKey);
  // The device ID is the SHA-256 hex of the raw public key.
  DeviceId=Hash(publicKey);
 }
 public string SignChallenge(string host,string nonce)
 {
  Decode(nonce,32);
  // The peer must rebuild exactly these newline-separated bytes (label, host, nonce) to verify the
  // signature.
  var data=Encoding.UTF8.GetBytes("DrariLiaAuth/2\n"+host+"\n"+nonce);
  var signer=new Ed25519Signer();
  signer.Init(true,key);
  signer.BlockUpdate(data,0,data.Length);
  return Encode(signer.GenerateSignature());
 }
 public static Uri ServerURL(string address)
 {
  if(!Uri.TryCreate(address.Trim(),UriKind.Absolute,out var uri)||uri.Scheme is not("https"or"wss")||uri.Host.Length==0||uri.UserInfo.Length>0||uri.Query.Length>0||uri.Fragment.Length>0||uri.AbsolutePath is not ("" or"/" or"/ws"))throw new FormatException("Enter a valid HTTPS server address.");
  return new UriBuilder(uri){Scheme="wss",Host=uri.Host.ToLowerInvariant(),Path="/ws",Port=uri.IsDefaultPort?-1:uri.Port}.Uri;
 }
 /// <summary>
 /// The newline-separated fields are the exact bytes that Mac and Verify authenticate.
 /// </summary>
 public static byte[] SignalText(string session,string pair,string from,string to,string kind,string payload)
  =>Encoding.UTF8.GetBytes($"DrariLiaSignal/2\n{session}\n{pair}\n{from}\n{to}\n{kind}\n{payload}");
 public static string Mac(byte[] data,string secret)=>Encode(HMACSHA256.HashData(Decode(secret,32),data));
 public static bool Verify(string mac,byte[] data,string secret)
 {
  // The MAC must decode to 32 bytes, and the comparison takes fixed time. A malformed MAC or
  // secret gives false instead of throwing.
  try{return CryptographicOperations.FixedTimeEquals(Decode(mac,32),HMACSHA256.HashData(Decode(secret,32),data));}
  catch(FormatException){return false;}
 }
 public static string Hash(byte[] bytes)=>Convert.ToHexStringLower(SHA256.HashData(bytes));
 public static string Encode(byte[] bytes)=>Convert.ToBase64String(bytes).TrimEnd('=').Replace('+','-').Replace('/','_');
 public static byte[] Decode(string text,int? length=null)
 {
  if(text.Length==0||text.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c is not('-' or'_')))throw new FormatException("Invalid encoding.");
  // Padding is restored, for example one '=' for a 43-character key (4 - 43 % 4 = 1).
  var bytes=Convert.FromBase64String(text.Replace('-','+').Replace('_','/')+new string('=',(4-text.Length%4)%4));
  // Re-encoding must reproduce the input, which rejects text whose last character carries nonzero
  // unused bits.
  if((length is not null&&bytes.Length!=length)||Encode(bytes)!=text)throw new FormatException("Invalid key or encoding length.");
  return bytes;
 }
 public static string[] StunServers(JsonElement servers,string signalingHost)
 {
  var values=new List<string>();
  foreach(var server in servers.EnumerateArray())
  {
   var urls=server.GetProperty("urls");
   foreach(var item in urls.EnumerateArray())
   {
    var url=item.GetString();
    // Only "stun:" URLs shorter than 512 characters and without '@' are kept.
    if(url is not null&&url.Length<512&&url.StartsWith("stun:",StringComparison.Ordinal)&&!url.Contains('@',StringComparison.Ordinal))values.Add(url);
    // Checked after each URL, so the seventeenth accepted URL throws.
    if(values.Count>16)throw new FormatException("The ICE configuration is too large.");
   }
  }
  // For this one signaling host, two fixed public STUN servers are appended, and duplicates are
  // then removed.
  if(signalingHost.Equals("relay.example",StringComparison.OrdinalIgnoreCase))values.AddRange(["stun:stun.cloudflare.com:3478","stun:stun.l.google.com:19302"]);
  return values.Distinct().ToArray();
 }
}
