// Stand-in for the STUN server that the signaling and coordination servers advertise: answers a
// binding request on UDP with a success response carrying the sender's address
// (XOR-MAPPED-ADDRESS), which is what InternetStun.Select checks for.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace DrariLia.Stubs;

public sealed class StunResponder : IDisposable
{
    readonly UdpClient socket = new(new IPEndPoint(IPAddress.Loopback, 0));
    readonly CancellationTokenSource stop = new();

    public string Url => $"stun:127.0.0.1:{((IPEndPoint)socket.Client.LocalEndPoint!).Port}";

    public StunResponder() => _ = Task.Run(Serve);

    async Task Serve()
    {
        while (!stop.IsCancellationRequested)
        {
            UdpReceiveResult request;
            try { request = await socket.ReceiveAsync(stop.Token); }
            catch (Exception) when (stop.IsCancellationRequested) { return; }
            catch (SocketException) { continue; }
            var data = request.Buffer;
            if (data.Length < 20 || BinaryPrimitives.ReadUInt16BigEndian(data) != 0x0001 || BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(4)) != 0x2112A442) continue;
            var reply = new byte[32];
            BinaryPrimitives.WriteUInt16BigEndian(reply, 0x0101);
            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2), 12);
            data.AsSpan(4, 16).CopyTo(reply.AsSpan(4));
            // XOR-MAPPED-ADDRESS, IPv4: the port and address XORed with the magic cookie.
            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(20), 0x0020);
            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(22), 8);
            reply[25] = 1;
            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(26), (ushort)(request.RemoteEndPoint.Port ^ 0x2112));
            var address = request.RemoteEndPoint.Address.MapToIPv4().GetAddressBytes();
            for (var i = 0; i < 4; i++) reply[28 + i] = (byte)(address[i] ^ data[4 + i]);
            try { await socket.SendAsync(reply, request.RemoteEndPoint, stop.Token); } catch (Exception) when (!stop.IsCancellationRequested) { }
        }
    }

    public void Dispose() { stop.Cancel(); socket.Dispose(); }
}
