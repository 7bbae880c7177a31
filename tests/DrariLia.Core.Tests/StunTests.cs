/*
 * Checks that InternetStun.Select keeps only STUN servers that answer. The candidates are a stub
 * responder, a bound UDP socket that never replies, and a URL with the out-of-range port 99999.
 * Only the responder's URL is expected back.
 */
using System.Net;
using System.Net.Sockets;
using DrariLia.Core;
using DrariLia.Stubs;

namespace DrariLia.Core.Tests;

public class StunTests
{
    [Fact]
    public async Task SelectKeepsOnlyServersThatAnswer()
    {
        using var responder = new StunResponder();
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        string quiet = $"stun:127.0.0.1:{((IPEndPoint)silent.Client.LocalEndPoint!).Port}";
        Assert.Equal([responder.Url], await InternetStun.Select([quiet, responder.Url, "stun:127.0.0.1:99999"], CancellationToken.None));
    }
}
