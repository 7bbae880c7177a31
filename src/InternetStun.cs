using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace DrariLia.Core;

/// <summary>
/// Keeps the STUN servers that answer a binding request in time, so the native library is not
/// handed servers it would wait on in vain.
/// </summary>
public static class InternetStun
{
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    public static async Task<string[]> Select(string[] urls, CancellationToken cancel)
    {
        var answers = await Task.WhenAll(urls.Select(url => Answers(url, cancel)));
        cancel.ThrowIfCancellationRequested();
        return [.. urls.Where((_, i) => answers[i])];
    }

    /// <summary>"stun:host[:port]", port 3478 by default; an IPv6 host is written in brackets.</summary>
    static (string Host, int Port) Parse(string url)
    {
        var address = url["stun:".Length..];
        var colon = address.LastIndexOf(':');
        if (colon > address.LastIndexOf(']') && int.TryParse(address[(colon + 1)..], out var port))
            return (address[..colon].Trim('[', ']'), port);
        return (address.Trim('[', ']'), 3478);
    }

    static async Task<bool> Answers(string url, CancellationToken cancel)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(Timeout);
        try
        {
            var (host, port) = Parse(url);
            var address = (await Dns.GetHostAddressesAsync(host, timeout.Token))[0];
            using var socket = new UdpClient(address.AddressFamily);
            // A binding request: type 1, no attributes, the magic cookie and a random
            // transaction id that the success response (type 0x0101) must echo.
            var request = new byte[20];
            BinaryPrimitives.WriteUInt16BigEndian(request, 0x0001);
            BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(4), 0x2112A442);
            RandomNumberGenerator.Fill(request.AsSpan(8));
            await socket.SendAsync(request, new IPEndPoint(address, port), timeout.Token);
            while (true)
            {
                var reply = (await socket.ReceiveAsync(timeout.Token)).Buffer;
                if (reply.Length >= 20 && BinaryPrimitives.ReadUInt16BigEndian(reply) == 0x0101 &&
                    reply.AsSpan(4, 16).SequenceEqual(request.AsSpan(4, 16))) return true;
            }
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or IndexOutOfRangeException or ArgumentException)
        {
            return false;
        }
    }
}
