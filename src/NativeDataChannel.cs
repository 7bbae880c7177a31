/*
 * Wraps a native WebRTC data-channel library and buffers the bytes it delivers. RtcNative loads
 * the library once from an explicit path and installs an import resolver so that every DllImport
 * in the class binds to that handle. Native calls return integer ids or negative error codes, and
 * Check turns the error codes into exceptions. RtcReceiveBuffer is a bounded, lock-guarded ring
 * buffer. Writers append through TryWrite, which has a pointer overload matching the native
 * message callback's bytes and size, a reader blocks in Read until bytes arrive, and End
 * permanently stops both sides.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace DrariLia.Core;

/// <summary>Demand-loads the primitive WebRTC data-channel ABI.</summary>
internal static class RtcNative
{
    private const string Library = "drarilia-datachannel";
    private static readonly object LoadGate = new();
    private static nint library;

    public static void Load(string path)
    {
        lock (LoadGate)
        {
            // A second call returns here and ignores its path, so the first successful load wins.
            // If NativeLibrary.Load throws, library stays zero and a later call can retry. This
            // guard also keeps SetDllImportResolver from running twice, which the runtime rejects
            // for the same assembly.
            if (library != 0) return;
            library = NativeLibrary.Load(path);
            // Returning zero for any other library name lets the runtime fall back to its default
            // probing.
            NativeLibrary.SetDllImportResolver(typeof(RtcNative).Assembly, (name, _, _) =>
                name == Library ? library : 0);
        }
    }
    /// <summary>
    /// Native calls report failure as a negative integer; zero and positive values, such as new
    /// ids, pass through unchanged.
    /// </summary>
    internal static void Check(int result) { if (result < 0) throw new IOException($"WebRTC operation failed ({result})."); }
    /// <summary>
    /// A null native pointer yields an empty string rather than null.
    /// </summary>
    internal static string Text(nint value) => Marshal.PtrToStringUTF8(value) ?? "";

    /// <summary>
    /// Field order and types must mirror the native configuration struct exactly, since it is
    /// passed by reference without conversion.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Configuration
    {
        public nint IceServers; public int IceServersCount; public nint ProxyServer;
        public nint BindAddress; public int CertificateType; public int IceTransportPolicy;
        public byte EnableIceTcp; public byte EnableIceUdpMux; public byte DisableAutoNegotiation;
        public byte ForceMediaTransport; public ushort PortRangeBegin; public ushort PortRangeEnd;
        public int Mtu; public int MaxMessageSize;
    }
    /// <summary>
    /// Each callback receives the connection or channel id plus the user pointer. A delegate
    /// instance handed to native code must stay referenced by the caller for as long as the library
    /// may invoke it, or the garbage collector can reclaim it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Description(int id, nint sdp, nint type, nint user);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Candidate(int id, nint candidate, nint mid, nint user);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void State(int id, int state, nint user);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Channel(int id, int channel, nint user);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Notify(int id, nint user);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Error(int id, nint error, nint user);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Message(int id, nint bytes, int size, nint user);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcCreatePeerConnection(ref Configuration config);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcDeletePeerConnection(int pc);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcDeleteDataChannel(int dc);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetLocalDescriptionCallback(int pc, Description callback);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetLocalCandidateCallback(int pc, Candidate callback);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetStateChangeCallback(int pc, State callback);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetGatheringStateChangeCallback(int pc, State callback);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetDataChannelCallback(int pc, Channel callback);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetOpenCallback(int dc, Notify callback);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetClosedCallback(int dc, Notify callback);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetErrorCallback(int dc, Error callback);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetMessageCallback(int dc, Message callback);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetLocalDescription(int pc, [MarshalAs(UnmanagedType.LPUTF8Str)] string type);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetRemoteDescription(int pc, [MarshalAs(UnmanagedType.LPUTF8Str)] string sdp, [MarshalAs(UnmanagedType.LPUTF8Str)] string type);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcAddRemoteCandidate(int pc, [MarshalAs(UnmanagedType.LPUTF8Str)] string candidate, [MarshalAs(UnmanagedType.LPUTF8Str)] string mid);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcCreateDataChannel(int pc, [MarshalAs(UnmanagedType.LPUTF8Str)] string label);
    /// <summary>
    /// The StringBuilder's capacity should be at least the size argument, because native code
    /// writes the text into that buffer.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcGetDataChannelLabel(int dc, StringBuilder buffer, int size);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcGetSelectedCandidatePair(int pc, StringBuilder local, int localSize, StringBuilder remote, int remoteSize);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcGetBufferedAmount(int dc);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSendMessage(int dc, byte[] bytes, int size);
    /// <summary>
    /// The native return is a one-byte boolean, so I1 marshaling replaces the four-byte default.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] internal static extern bool rtcIsOpen(int dc);
}

/// <summary>A byte budget protects the heap if a peer ignores backpressure.</summary>
internal sealed class RtcReceiveBuffer
{
    /// <summary>
    /// Upper bound on buffered bytes; the backing array starts at no more than 16 KiB and grows
    /// toward this bound only on demand.
    /// </summary>
    private readonly int maximumBytes;
    private readonly object gate = new();
    private byte[] bytes;
    /// <summary>
    /// start indexes the oldest unread byte and count is the unread length; data wraps from the end
    /// of bytes back to index 0.
    /// </summary>
    private int start, count;
    private bool ended; private string? reason;

    public RtcReceiveBuffer(int maximumBytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumBytes);
        this.maximumBytes = maximumBytes;
        bytes = new byte[Math.Min(maximumBytes, 16 * 1024)];
    }

    public int Count { get { lock (gate) return count; } }

    /// <summary>
    /// Copies from native memory in at most two pieces around the wrap point. Example: capacity
    /// 16384, start 16000 and count 300 give target 16300, so a 200-byte write copies 84 bytes to
    /// the tail and 116 to index 0. Returns false and writes nothing when the buffer has ended or
    /// the budget would be exceeded.
    /// </summary>
    public bool TryWrite(nint source, int length)
    {
        lock (gate)
        {
            if (!Reserve(length)) return false;
            int target = (start + count) % bytes.Length, first = Math.Min(length, bytes.Length - target);
            Marshal.Copy(source, bytes, target, first);
            if (first < length) Marshal.Copy(source + first, bytes, 0, length - first);
            Added(length);
            return true;
        }
    }
    internal bool TryWrite(ReadOnlySpan<byte> source)
    {
        lock (gate)
        {
            if (!Reserve(source.Length)) return false;
            int target = (start + count) % bytes.Length, first = Math.Min(source.Length, bytes.Length - target);
            // The second copy is empty unless the write wraps, so both statements can run
            // unconditionally.
            source[..first].CopyTo(bytes.AsSpan(target)); source[first..].CopyTo(bytes);
            Added(source.Length);
            return true;
        }
    }
    /// <summary>
    /// Must run under gate. Rejects negative lengths and any write that would push count past
    /// maximumBytes. Otherwise it doubles capacity, capped at maximumBytes, until the unread data
    /// plus the new bytes fit, then unwraps the ring so start becomes 0. Example: maximum 40000,
    /// capacity 32768 and needed 39000 grow the array to 40000, not 65536.
    /// </summary>
    private bool Reserve(int length)
    {
        if (ended || length < 0 || length > maximumBytes - count) return false;
        int needed = count + length;
        if (needed <= bytes.Length) return true;
        int desired = bytes.Length;
        while (desired < needed) desired = (int)Math.Min(maximumBytes, (long)desired * 2);
        var copy = new byte[desired];
        // first is the unread part before the wrap; the remainder comes from the front of the old
        // array.
        int first = Math.Min(count, bytes.Length - start);
        bytes.AsSpan(start, first).CopyTo(copy);
        bytes.AsSpan(0, count - first).CopyTo(copy.AsSpan(first));
        bytes = copy; start = 0;
        return true;
    }
    /// <summary>
    /// Only a non-empty write wakes readers waiting in Read.
    /// </summary>
    private void Added(int length) { count += length; if (length > 0) Monitor.PulseAll(gate); }
    /// <summary>
    /// Blocks until at least one byte is buffered or End is called, then returns up to
    /// destination.Length bytes, possibly fewer than requested. An empty destination returns 0 at
    /// once, without waiting or checking whether the buffer has ended.
    /// </summary>
    public int Read(Span<byte> destination)
    {
        if (destination.IsEmpty) return 0;
        lock (gate)
        {
            while (count == 0 && !ended) Monitor.Wait(gate);
            // Once ended, Read throws with the first reason passed to End, including for callers
            // that were already waiting.
            if (ended) throw new IOException(reason ?? "The connection has ended.");
            int amount = Math.Min(destination.Length, count), first = Math.Min(amount, bytes.Length - start);
            bytes.AsSpan(start, first).CopyTo(destination);
            bytes.AsSpan(0, amount - first).CopyTo(destination[first..]);
            start = (start + amount) % bytes.Length; count -= amount; return amount;
        }
    }
    /// <summary>
    /// Only the first call has an effect. It discards any unread bytes, releases the array, makes
    /// later writes fail and wakes every blocked reader.
    /// </summary>
    public void End(string? text)
    {
        lock (gate) { if (ended) return; ended = true; reason = text; count = start = 0; bytes = []; Monitor.PulseAll(gate); }
    }
}
