/*
 * Connects two peers through a native WebRTC library. The offerer creates the main data channel
 * and an offer, the answerer replies through Receive, and both sides pass descriptions and
 * candidates out through OnSignal. Native events arrive at static delegates keyed by native id,
 * and the shared Owners map routes each one to its session. Once the main channel opens, Ready
 * yields a Stream: its reads come from a bounded buffer and its writes are chunked and throttled
 * by Send. Up to four extra "drarilia-audio" channels become DeskPeer objects. Close is idempotent
 * and tears down native handles on the thread pool.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
namespace DrariLia.Core;
public sealed class InternetRtcSession:IInternetRtcSession,IDisposable
{
 /// <summary>
 /// Maps both peer-connection ids and data-channel ids to their session so the static callbacks can
 /// find it. Entries are removed when a channel or the connection is deleted.
 /// </summary>
 private static readonly ConcurrentDictionary<int,InternetRtcSession> Owners=new();
 public Action<string,object>? OnSignal{get;set;}
 public Action<string>? OnRoute{get;set;}
 public Action<string>? OnClosed{get;set;}
 public Task<Stream> Ready=>ready.Task;
 private readonly bool offerer;
 private readonly Action<string> log;
 /// <summary>
 /// nativeGate guards the native handles and the channel collections, and signalGate keeps emitted
 /// descriptions and candidates in order. Monitor locks are reentrant, so Begin and
 /// OpenAudioChannel can call Attach while already holding nativeGate.
 /// </summary>
 private readonly object nativeGate=new(),signalGate=new();
 /// <summary>
 /// Continuations run asynchronously, so code awaiting Ready does not resume inside a native
 /// callback or while a lock is held.
 /// </summary>
 private readonly TaskCompletionSource<Stream> ready=new(TaskCreationOptions.RunContinuationsAsynchronously);
 /// <summary>
 /// Local candidates wait until the local description has been emitted, and remote ones wait until
 /// the remote description is set. Each queue holds at most 128 entries.
 /// </summary>
 private readonly List<(string Candidate,string Mid)> localCandidates=[],remoteCandidates=[];
 private readonly HashSet<int> openedChannels=[];
 private readonly Dictionary<int,RtcStream> auxiliaryStreams=[];
 private readonly HashSet<int> openedAuxiliary=[];
 /// <summary>
 /// Audio channels created by OpenAudioChannel whose open event has not arrived yet.
 /// </summary>
 private readonly Dictionary<int,TaskCompletionSource<DeskPeer>> openingAuxiliary=[];
 /// <summary>
 /// pc and channel stay -1 until they are created. reflexiveCandidates only feeds the gathering log
 /// line.
 /// </summary>
 private int closed;private int pc=-1,channel=-1;private int reflexiveCandidates;
 private bool descriptionSent,remoteSet;
 public bool IsEstablished=>ready.Task.IsCompletedSuccessfully;
 public Action<DeskPeer>? OnAuxiliary{get;set;}
 public static void LoadNativeLibrary(string path)=>RtcNative.Load(path);
 public InternetRtcSession(bool offerer,string[] iceServers,Action<string> log)
 {
  this.offerer=offerer;this.log=log;
  stream=new(this);
  // The UTF-8 strings and the pointer array only need to live through rtcCreatePeerConnection, and
  // the finally block frees them on success or failure.
  nint[] servers=iceServers.Select(Marshal.StringToCoTaskMemUTF8).ToArray();
  nint list=Marshal.AllocHGlobal(IntPtr.Size*servers.Length);
  try
  {
   for(int i=0;i<servers.Length;i++)Marshal.WriteIntPtr(list,i*IntPtr.Size,servers[i]);
   // Automatic negotiation is off, so offers and answers are created only by Begin and Receive.
   RtcNative.Configuration configuration=new(){IceServers=list,IceServersCount=servers.Length,DisableAutoNegotiation=1,MaxMessageSize=65536};
   pc=RtcNative.rtcCreatePeerConnection(ref configuration);
   RtcNative.Check(pc);
   // The session is registered before any callback is set, so an event fired during setup already
   // finds it.
   Owners[pc]=this;
   RtcNative.Check(RtcNative.rtcSetLocalDescriptionCallback(pc,DescriptionCallback));
   RtcNative.Check(RtcNative.rtcSetLocalCandidateCallback(pc,CandidateCallback));
   RtcNative.Check(RtcNative.rtcSetStateChangeCallback(pc,StateCallback));
   RtcNative.Check(RtcNative.rtcSetGatheringStateChangeCallback(pc,GatheringCallback));
   RtcNative.Check(RtcNative.rtcSetDataChannelCallback(pc,ChannelCallback));
  }
  catch{Dispose();throw;}
  finally{Marshal.FreeHGlobal(list);foreach(nint server in servers)Marshal.FreeCoTaskMem(server);}
 }
 /// <summary>
 /// Drops events for unknown ids or a closed session. Any exception in the handler closes the whole
 /// session instead of propagating into native code.
 /// </summary>
 private static void Callback(int id,Action<InternetRtcSession> action)
 {
  if(!Owners.TryGetValue(id,out var session)||Volatile.Read(ref session.closed)!=0)return;
  try{action(session);}catch{session.Close("Could not process the internet connection.");}
 }
 /// <summary>
 /// Static fields keep these delegates reachable for as long as native code may call them.
 /// </summary>
 private static readonly RtcNative.Description DescriptionCallback=(id,sdp,type,_)=>Callback(id,s=>s.LocalDescription(RtcNative.Text(type),RtcNative.Text(sdp)));
 private static readonly RtcNative.Candidate CandidateCallback=(id,candidate,mid,_)=>Callback(id,s=>s.LocalCandidate(RtcNative.Text(candidate),RtcNative.Text(mid)));
 /// <summary>
 /// State 4 closes the session with a reconnect message, and state 5 closes it without a reason.
 /// </summary>
 private static readonly RtcNative.State StateCallback=(id,state,_)=>Callback(id,s=>{s.log($"ICE connection state={state}");if(state==4)s.Close("The internet connection was interrupted. Reconnect.");else if(state==5)s.Close(null);});
 private static readonly RtcNative.State GatheringCallback=(id,state,_)=>Callback(id,s=>s.log($"ICE gathering state={state}; local srflx={Volatile.Read(ref s.reflexiveCandidates)}"));
 /// <summary>
 /// Unlike the other callbacks, this one runs even for a closed session, and Attach then deletes
 /// the channel. A channel for an unknown peer connection is deleted on the thread pool rather than
 /// inside the callback.
 /// </summary>
 private static readonly RtcNative.Channel ChannelCallback=(id,dc,user)=>{if(!Owners.TryGetValue(id,out var session)){Task.Run(()=>RtcNative.rtcDeleteDataChannel(dc));return;}try{session.Attach(dc);}catch{session.Close("Invalid internet data channel.");}};
 private static readonly RtcNative.Notify OpenCallback=(id,_)=>Callback(id,s=>s.Opened(id));
 private static readonly RtcNative.Notify ClosedCallback=(id,_)=>Callback(id,s=>s.ChannelClosed(id));
 /// <summary>
 /// An error on the main channel ends the session, while an error on an audio channel closes only
 /// that channel.
 /// </summary>
 private static readonly RtcNative.Error ErrorCallback=(id,_,_)=>Callback(id,s=>{if(id==s.channel)s.Close("Internet data transfer failed.");else s.CloseAuxiliary(id);});
 private static readonly RtcNative.Message MessageCallback=(id,bytes,size,_)=>Callback(id,s=>s.ReceiveChannel(id,bytes,size));
 /// <summary>
 /// There is one instance per channel: -1 means the main stream and any other value an audio
 /// channel. Incoming data is buffered up to 8388608 bytes.
 /// </summary>
 private sealed class RtcStream:Stream
 {
  private InternetRtcSession owner;private int channel;private readonly RtcReceiveBuffer incoming;
  public RtcStream(InternetRtcSession owner,int channel=-1){this.owner=owner;this.channel=channel;incoming=new(8388608);}
  /// <summary>
  /// Messages must be 1 to 65536 bytes, matching MaxMessageSize, and empty ones are ignored. An
  /// oversized message or a full buffer closes the whole session for the main stream, or only the
  /// channel for audio.
  /// </summary>
  private void Reject(string reason){owner.log($"RTC receive rejected: bufferedBytes={incoming.Count}, limitBytes={8388608}; {reason}");if(channel<0)owner.Close(reason);else owner.CloseAuxiliary(channel);}public void Receive(nint bytes,int size){if(size<0||size>65536){Reject("Received invalid or excessive internet data.");return;}if(size==0)return;if(!incoming.TryWrite(bytes,size))Reject("Received invalid or excessive internet data.");}public void End(string? reason){incoming.End(reason);}
  public override int Read(byte[] buffer,int start,int count)=>incoming.Read(buffer.AsSpan(start,count));
  public override int Read(Span<byte> buffer)=>incoming.Read(buffer);
  /// <summary>
  /// Write blocks inside Send until every chunk has been queued, so Flush has nothing left to do.
  /// </summary>
  public override void Write(byte[] buffer,int offset,int count)=>owner.Send(buffer.AsSpan(offset,count).ToArray(),channel);public override void Flush(){}
  /// <summary>
  /// Disposing the main stream closes the whole session, while disposing an audio stream closes
  /// only its channel.
  /// </summary>
  protected override void Dispose(bool disposing){if(disposing){if(channel<0)owner.Dispose();else owner.CloseAuxiliary(channel);}base.Dispose(disposing);}
  public override bool CanRead=>true;public override bool CanWrite=>true;public override bool CanSeek=>false;
  public override long Length=>throw new NotSupportedException();public override long Position{get=>throw new NotSupportedException();set=>throw new NotSupportedException();}
  public override long Seek(long offset,SeekOrigin origin)=>throw new NotSupportedException();public override void SetLength(long value)=>throw new NotSupportedException();
 }
 private readonly RtcStream stream;
 public void Begin()
 {
  lock(nativeGate)
  {
   ThrowIfClosed();
   // Only the offerer creates the main channel and the offer. The answerer waits for the remote
   // offer in Receive.
   if(!offerer)return;
   Attach(RtcNative.rtcCreateDataChannel(pc,"drarilia"));
   RtcNative.Check(RtcNative.rtcSetLocalDescription(pc,"offer"));
  }
 }
 /// <summary>
 /// Accepts a channel only if its label is "drarilia" and no main channel exists yet, or
 /// "drarilia-audio" with fewer than four audio channels. Any other channel is deleted on the
 /// thread pool. Accepted channels get per-channel callbacks that are routed through Owners.
 /// </summary>
 private void Attach(int dc)
 {
  RtcNative.Check(dc);
  lock(nativeGate)
  {
   if(closed!=0){Task.Run(()=>RtcNative.rtcDeleteDataChannel(dc));return;}
   openedChannels.Add(dc);
   StringBuilder label=new(128);
   if(RtcNative.rtcGetDataChannelLabel(dc,label,label.Capacity)<0||label.ToString()!="drarilia"&&label.ToString()!="drarilia-audio"||label.ToString()=="drarilia"&&channel>=0||label.ToString()=="drarilia-audio"&&auxiliaryStreams.Count>=4)
   {
    openedChannels.Remove(dc);
    Task.Run(()=>RtcNative.rtcDeleteDataChannel(dc));
    return;
   }
   if(label.ToString()=="drarilia")channel=dc;
   else auxiliaryStreams[dc]=new(this,dc);
   Owners[dc]=this;
   RtcNative.Check(RtcNative.rtcSetClosedCallback(dc,ClosedCallback));RtcNative.Check(RtcNative.rtcSetErrorCallback(dc,ErrorCallback));RtcNative.Check(RtcNative.rtcSetMessageCallback(dc,MessageCallback));RtcNative.Check(RtcNative.rtcSetOpenCallback(dc,OpenCallback));
   // A channel that is already open when its callbacks are set is handled immediately.
   if(RtcNative.rtcIsOpen(dc))Opened(dc);
  }
 }
 private void Opened(int id)
 {
  lock(nativeGate)
   if(auxiliaryStreams.TryGetValue(id,out RtcStream? extra))
   {
    // openedAuxiliary.Add lets each audio channel open at most once. The DeskPeer is built on the
    // thread pool and handed to a waiting OpenAudioChannel caller, or else to OnAuxiliary, or else
    // disposed.
    if(openedAuxiliary.Add(id))
    {
     openingAuxiliary.Remove(id,out TaskCompletionSource<DeskPeer>? pending);
     _=Task.Run(()=>{DeskPeer peer=new DeskPeer(extra);if(pending is not null)pending.TrySetResult(peer);else if(OnAuxiliary is null)peer.Dispose();else OnAuxiliary(peer);});
    }
    return;
   }
  if(id!=channel)return;
  // Only the first open of the main channel completes Ready. Later calls, or a Ready already
  // failed by Close, stop here.
  if(!ready.TrySetResult(stream))return;
  log("Peer data channel open");
  // Queries the selected candidate pair in the background and reports the route only if the query
  // succeeds while the session is still open.
  _=Task.Run(()=>{lock(nativeGate){if(closed!=0)return;StringBuilder local=new(4096),remote=new(4096);if(RtcNative.rtcGetSelectedCandidatePair(pc,local,local.Capacity,remote,remote.Capacity)>=0){log("Selected candidate pair: "+CandidateType(local.ToString())+"/"+CandidateType(remote.ToString()));OnRoute?.Invoke("Direct P2P");}}});
 }
 /// <summary>
 /// Reads the " typ" token of a candidate line. For example, "... typ relay ..." gives "relay", and
 /// a line with no recognised type counts as host.
 /// </summary>
 private static string CandidateType(string value)=>value.Contains(" typ srflx")?"srflx":value.Contains(" typ prflx")?"prflx":value.Contains(" typ relay")?"relay":"host";
 private void LocalDescription(string type,string sdp)
 {
  lock(signalGate)
  {
   // Queued candidates are flushed only after the description, so the peer never receives a
   // candidate ahead of its description.
   OnSignal?.Invoke(type,new{type,sdp});
   descriptionSent=true;
   foreach(var c in localCandidates)EmitCandidate(c.Candidate,c.Mid);
   localCandidates.Clear();
  }
 }
 private void LocalCandidate(string candidate,string mid)
 {
  // Candidates produced before the description goes out are queued, and a 129th queued candidate
  // closes the session.
  if(CandidateType(candidate)=="srflx")Interlocked.Increment(ref reflexiveCandidates);log("Local candidate: "+CandidateType(candidate));
  lock(signalGate)
  {
   if(descriptionSent)EmitCandidate(candidate,mid);
   else if(localCandidates.Count<128)localCandidates.Add((candidate,mid));
   else Close("Too many internet connection candidates.");
  }
 }
 /// <summary>
 /// sdpMLineIndex is always sent as 0.
 /// </summary>
 private void EmitCandidate(string candidate,string mid)=>OnSignal?.Invoke("candidate",new{candidate,sdpMid=mid,sdpMLineIndex=0});
 /// <summary>
 /// Handles signaling from the peer under nativeGate. Malformed input throws FormatException, and a
 /// closed session throws IOException.
 /// </summary>
 public void Receive(string? kind,JsonElement data)
 {
  lock(nativeGate)
  {
   ThrowIfClosed();
   if(kind=="candidate")
   {
    // A null candidate payload is ignored.
    if(data.ValueKind==JsonValueKind.Null)return;
    string candidate=data.GetProperty("candidate").GetString()??"";
    if(candidate.Length>4096)throw new FormatException("Invalid connection candidate.");
    // Relay candidates from the peer are dropped, both here and in the remote SDP below.
    if(candidate.Contains(" typ relay"))return;
    // A missing or non-string sdpMid falls back to "0".
    string mid=data.TryGetProperty("sdpMid",out JsonElement m)&&m.ValueKind==JsonValueKind.String?m.GetString()!:"0";
    if(mid.Length>64)throw new FormatException("Invalid connection candidate.");
    log("Remote candidate: "+CandidateType(candidate));
    if(remoteSet)RtcNative.Check(RtcNative.rtcAddRemoteCandidate(pc,candidate,mid));
    else if(remoteCandidates.Count<128)remoteCandidates.Add((candidate,mid));
    else throw new FormatException("Too many connection candidates.");
    return;
   }
   // The offerer accepts only an answer and the answerer only an offer, and the inner "type" must
   // match the signal kind.
   string expected=offerer?"answer":"offer";
   if(kind!=expected||data.GetProperty("type").GetString()!=kind)throw new FormatException("Invalid negotiation role.");
   string sdp=data.GetProperty("sdp").GetString()??"";if(!sdp.StartsWith("v=0",StringComparison.Ordinal)||sdp.Length>60000)throw new FormatException("Invalid negotiation data.");
   // Splits on CRLF or LF, drops a=candidate lines containing " typ relay", and rejoins with CRLF.
   // For example, a " typ host" candidate line is kept and a " typ relay" one removed.
   sdp=string.Join("\r\n",sdp.Split(["\r\n","\n"],StringSplitOptions.None).Where(line=>!line.StartsWith("a=candidate:",StringComparison.Ordinal)||!line.Contains(" typ relay")));
   RtcNative.Check(RtcNative.rtcSetRemoteDescription(pc,sdp,kind));remoteSet=true;
   // Candidates queued before the remote description are applied now, in arrival order.
   foreach(var c in remoteCandidates)RtcNative.Check(RtcNative.rtcAddRemoteCandidate(pc,c.Candidate,c.Mid));remoteCandidates.Clear();
   // descriptionSent is reset before the answer is requested, so candidates gathered for the
   // answer queue until LocalDescription emits it.
   if(!offerer){lock(signalGate)descriptionSent=false;RtcNative.Check(RtcNative.rtcSetLocalDescription(pc,"answer"));}
  }
 }
 private void ReceiveChannel(int id,nint bytes,int size)
 {
  // The destination is picked under the lock but data is delivered outside it. Messages for
  // unknown channel ids are dropped.
  RtcStream? destination;lock(nativeGate)destination=id==channel?stream:auxiliaryStreams.GetValueOrDefault(id);destination?.Receive(bytes,size);
 }
 private void ChannelClosed(int id){if(id==channel)Close(null);else CloseAuxiliary(id);}
 /// <summary>
 /// Fails unless Ready has completed and fewer than four audio channels exist. The pending task is
 /// registered before Attach so that an immediate open inside Attach finds it.
 /// </summary>
 internal Task<DeskPeer> OpenAudioChannel()
 {
  lock(nativeGate)
  {
   ThrowIfClosed();
   if(!IsEstablished||auxiliaryStreams.Count>=4)throw new IOException("The audio channel is temporarily unavailable.");
   int dc=RtcNative.rtcCreateDataChannel(pc,"drarilia-audio");RtcNative.Check(dc);
   TaskCompletionSource<DeskPeer> pending=new(TaskCreationOptions.RunContinuationsAsynchronously);openingAuxiliary[dc]=pending;Attach(dc);return pending.Task;
  }
 }
 private void CloseAuxiliary(int id)
 {
  // Removes the channel from every collection, fails a pending opener, and ends its receive buffer
  // outside the lock.
  RtcStream? disposedStream;TaskCompletionSource<DeskPeer>? pending;lock(nativeGate){auxiliaryStreams.Remove(id,out disposedStream);openedAuxiliary.Remove(id);openedChannels.Remove(id);if(openingAuxiliary.Remove(id,out pending))pending.TrySetException(new IOException("The audio channel is closed."));}disposedStream?.End(null);
  // Only the call that removes the Owners entry deletes the native channel, so a repeated close
  // deletes it once.
  if(Owners.TryRemove(id,out _))Task.Run(()=>RtcNative.rtcDeleteDataChannel(id));
 }
 /// <summary>
 /// Sends in chunks of at most 16384 bytes, each only while the native buffer is below 262144 bytes
 /// (main) or 32768 (audio). Otherwise it sleeps 5 ms outside the lock and retries. A 40000-byte
 /// write goes out as 16384, 16384 and 7232.
 /// </summary>
 private void Send(byte[] bytes,int destination=-1)
 {
  long started=System.Diagnostics.Stopwatch.GetTimestamp();
  int offset=0;while(offset<bytes.Length)
  {
   bool send=false;lock(nativeGate)
   {
    ThrowIfClosed();
    int target=destination<0?channel:destination;
    if(destination>=0&&!auxiliaryStreams.ContainsKey(destination))throw new IOException("The audio channel is closed.");
    // An audio send still unfinished after 200 ms closes that audio channel instead of waiting
    // longer.
    if(destination>=0&&System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds>200){CloseAuxiliary(destination);throw new IOException("The audio channel is congested. Reconnect.");}
    int buffered=RtcNative.rtcGetBufferedAmount(target);RtcNative.Check(buffered);
    if(buffered<(destination>=0?32768:262144))
    {int n=Math.Min(16384,bytes.Length-offset);RtcNative.Check(RtcNative.rtcSendMessage(target,bytes.AsSpan(offset,n).ToArray(),n));offset+=n;send=true;}
   }
   if(!send)System.Threading.Thread.Sleep(5);
  }
 }
 private void ThrowIfClosed(){if(Volatile.Read(ref closed)!=0)throw new IOException("The internet connection has ended.");}
 public void Close(string? reason)
 {
  // Only the first call proceeds. Ready fails, the main stream ends and OnClosed runs on the
  // calling thread, while native teardown runs on the thread pool.
  if(Interlocked.Exchange(ref closed,1)!=0)return;
  ready.TrySetException(new IOException(reason??"The connection was canceled."));stream.End(reason);OnClosed?.Invoke(reason);
  // Handles are copied and cleared under the lock, then deleted outside it, channels before the
  // peer connection. Each Owners entry is removed before its handle is deleted, so late callbacks
  // are ignored.
  _=Task.Run(()=>{int p;int[] dcs;lock(nativeGate){p=pc;pc=-1;dcs=[.. openedChannels];openedChannels.Clear();foreach(var auxiliary in auxiliaryStreams.Values)auxiliary.End(reason);auxiliaryStreams.Clear();openedAuxiliary.Clear();foreach(var pending in openingAuxiliary.Values)pending.TrySetException(new IOException("The connection has ended."));openingAuxiliary.Clear();}foreach(int dc in dcs){Owners.TryRemove(dc,out _);RtcNative.rtcDeleteDataChannel(dc);}if(p>=0){Owners.TryRemove(p,out _);RtcNative.rtcDeletePeerConnection(p);}});
 }
 /// <summary>
 /// A null reason makes Ready fail with "The connection was canceled."
 /// </summary>
 public void Dispose()=>Close(null);
}
