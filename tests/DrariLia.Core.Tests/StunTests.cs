using System.Net;
using System.Net.Sockets;
using DrariLia.Core;

namespace DrariLia.Core.Tests;

public class StunTests
{
    [Fact]
    public async Task SelectKeepsOnlyServersThatAnswer()
    {
        using var responder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _ = Task.Run(async () =>
        {
            var request = await responder.ReceiveAsync();
            var reply = request.Buffer[..20];
            reply[0] = 1; reply[1] = 1;
            await responder.SendAsync(reply, request.RemoteEndPoint);
        });
        string answering = $"stun:127.0.0.1:{((IPEndPoint)responder.Client.LocalEndPoint!).Port}";
        string quiet = $"stun:127.0.0.1:{((IPEndPoint)silent.Client.LocalEndPoint!).Port}";
        Assert.Equal([answering], await InternetStun.Select([quiet, answering], CancellationToken.None));
    }
}
