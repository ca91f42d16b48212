using System.Net.Sockets;
using System.Threading.Channels;

namespace Pointer.Core.Tests;

/// <summary>
/// The phone's side as its app joins it: ClientHandshake, Framing,
/// SecureChannel and PointerJson on a TcpClient.
/// </summary>
sealed class Phone : IDisposable
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    readonly TcpClient client;
    readonly NetworkStream stream;

    public Phone(int port, string address = "127.0.0.1")
    {
        client = new TcpClient(address, port);
        stream = client.GetStream();
    }

    public SecureChannel? Channel { get; private set; }

    public void Write(byte[] payload) => stream.Write(Framing.Frame(payload));

    public void Send(HandshakeMessage message) => Write(PointerJson.Encode(message));

    public Task<byte[]?> ReadFrame() => Framing.ReadAsync(stream, CancellationToken.None).WaitAsync(Timeout);

    public async Task<HandshakeMessage> Receive() => PointerJson.Decode<HandshakeMessage>((await ReadFrame())!);

    public void Seal(ClientMessage message) => Write(Channel!.Seal(PointerJson.Encode(message)));

    public async Task<ServerMessage> Open() => PointerJson.Decode<ServerMessage>(Channel!.Open((await ReadFrame())!));

    /// <summary>Sends what the handshake asks and hands it what arrives, until it shows a code, ends or is refused.</summary>
    public async Task<List<ClientHandshakeEvent>> Run(ClientHandshake handshake, HandshakeMessage? hello = null)
    {
        Send(hello ?? handshake.Start());
        while (true)
        {
            var events = handshake.Handle(await Receive());
            foreach (var send in events.OfType<ClientHandshakeEvent.Send>())
                Send(send.Message);
            if (events.OfType<ClientHandshakeEvent.Established>().FirstOrDefault() is { } established)
                Channel = established.Channel;
            if (events.Any(e => e is not ClientHandshakeEvent.Send))
                return events;
        }
    }

    /// <summary>True once the server has closed the connection.</summary>
    public async Task<bool> Closed()
    {
        try { return await ReadFrame() is null; }
        catch (IOException) { return true; }
    }

    public void Dispose() => client.Dispose();
}

/// <summary>The wrapper's part: a started RemoteServer that looks secrets up in a PairingStore.</summary>
sealed class Host : IDisposable
{
    public const string MacId = "5A1D3C2B-0000-4000-8000-000000000001";

    public Host()
    {
        Store = new PairingStore(Path.Combine(Directory.CreateTempSubdirectory().FullName, "pairings.json"), new PlainSecretProtector());
        Server = new RemoteServer(MacId, "Test Mac", Store.SecretFor);
        Server.MessageReceived += (peer, message) => Messages.Writer.TryWrite((peer, message));
        Server.Start();
    }

    public PairingStore Store { get; }
    public RemoteServer Server { get; }
    public Channel<(RemotePeer Peer, ClientMessage Message)> Messages { get; } = Channel.CreateUnbounded<(RemotePeer, ClientMessage)>();

    /// <summary>A task for the next call of the handler it hands out.</summary>
    public static Task<T> Next<T>(out Action<T> handler)
    {
        var source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        handler = value => source.TrySetResult(value);
        return source.Task.WaitAsync(Phone.Timeout);
    }

    /// <summary>A paired phone that has reconnected, and the peer the server raised for it.</summary>
    public async Task<(Phone Phone, RemotePeer Peer)> Reconnect(string deviceId = "phone-1", string address = "127.0.0.1")
    {
        var secret = MouseCrypto.RandomBytes();
        Store.Save(secret, deviceId, "Test Phone");
        var connected = Next<RemotePeer>(out var handler);
        Server.Connected += handler;
        var phone = new Phone(Server.Port, address);
        await phone.Run(new ClientHandshake(deviceId, "Test Phone", MacId, secret));
        var peer = await connected;
        Server.Connected -= handler;
        return (phone, peer);
    }

    public void Dispose() => Server.Dispose();
}
