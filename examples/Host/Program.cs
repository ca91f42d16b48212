using Pointer.Core;

// The wrapper's part in short: the library's classes, joined and run.
// Arguments: a data folder (default pointer-data) and a port (default 0, any).
var data = args.Length > 0 ? args[0] : "pointer-data";
var port = args.Length > 1 ? int.Parse(args[1]) : 0;
var version = typeof(Program).Assembly.GetName().Version!.ToString(3);

var id = HostIdentity.LoadOrCreate(Path.Combine(data, "host-id"));
var store = new PairingStore(Path.Combine(data, "pairings.json"), new PlainSecretProtector());
using var server = new RemoteServer(id, Environment.MachineName, store.SecretFor, port);
PairingRequest? pending = null;

server.PairingRequested += request =>
{
    pending = request;
    Console.WriteLine($"{request.DeviceName} asks to pair, code {request.Code}: y/n?");
};
server.PairingCancelled += request => Console.WriteLine($"{request.DeviceName} stopped pairing");
server.Paired += (deviceId, name, secret) =>
{
    store.Save(secret, deviceId, name);
    Console.WriteLine($"paired with {name} ({deviceId})");
};
server.Connected += peer =>
{
    Console.WriteLine($"{peer.DeviceName} connected");
    peer.Send(new ServerMessage.Welcome(new HostInfo(
        Environment.MachineName, PointerProtocol.WindowsPlatform, version, [], 0, [])));
    peer.Send(new ServerMessage.Status(PresentationStatus.Empty));
};
server.MessageReceived += (peer, message) => Console.WriteLine($"{peer.DeviceName}: {message}");
server.Disconnected += peer => Console.WriteLine($"{peer.DeviceName} disconnected");
server.Log += Console.WriteLine;

server.Start();
Console.WriteLine($"listening on port {server.Port}, host id {server.MacID}");
using var advertiser = new DnsSdToolAdvertiser();
advertiser.Start(server.MacName, server.Port, Advertising.Txt(server.MacID));

// Runs until the console's input ends; each line answers the pairing request waiting.
while (Console.ReadLine() is { } line)
    Interlocked.Exchange(ref pending, null)?.Answer(line.Trim() == "y");
