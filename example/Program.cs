using System.Net;
using System.Net.Sockets;
using DrariLia.Core;

// A host app's Main starts like this: when git runs it as the SSH askpass helper, it answers the
// prompt and ends.
if (GitAskPass.TryRun(args)) return;

const string code = "482913";
var listener = new TcpListener(IPAddress.Loopback, 0);
listener.Start();
var port = ((IPEndPoint)listener.LocalEndpoint).Port;

var accepting = Task.Run(async () => await PskTransport.Authenticate(await listener.AcceptTcpClientAsync(), code, server: true));
using var controller = await PskTransport.Connect("localhost", code, port: port);
using var host = await accepting;
listener.Stop();

var arrived = new TaskCompletionSource[] { new(), new() };
void Receive(DeskPeer peer, string side, TaskCompletionSource done) => peer.OnPacket = packet =>
{
    var message = DeskMessage.Parse(packet.Payload);
    Console.WriteLine($"{side} received {message?.Type}: {message?.Text}");
    done.TrySetResult();
    return Task.CompletedTask;
};
Receive(host, "host", arrived[0]);
Receive(controller, "controller", arrived[1]);
host.Start();
controller.Start();

await controller.Send(new DeskMessage { Type = "hello", Text = "from the controller" });
await host.Send(new DeskMessage { Type = "hello", Text = "from the host" });
await Task.WhenAll(arrived.Select(a => a.Task)).WaitAsync(TimeSpan.FromSeconds(10));
