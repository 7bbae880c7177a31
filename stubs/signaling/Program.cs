// Starts the signaling (protocol 2) and coordination (protocol 3) stand-ins on fixed localhost
// ports until Enter is pressed. Clients trust them through SSL_CERT_FILE=stubs/signaling/localhost.crt.
using DrariLia.Stubs;

await using var signaling = await SignalingServer.Start(port: args.Length > 0 ? int.Parse(args[0]) : 8443);
await using var coordination = await SignalingServer.Start(new AccountService(), args.Length > 1 ? int.Parse(args[1]) : 8444);
Console.WriteLine($"signaling (protocol 2): {signaling.Address}, STUN {signaling.StunUrl}");
Console.WriteLine($"coordination (protocol 3): {coordination.Address}, STUN {coordination.StunUrl}");
Console.ReadLine();
