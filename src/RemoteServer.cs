using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;

namespace Pointer.Core;

/// <summary>
/// The transport a presentation remote platform is built on, written once.
/// Everything between the network and the people: accepting iPhones,
/// presenting a pairing and a connection as one event each, raising events
/// anywhere but the caller's thread.
/// </summary>
/// <remarks>
/// <para>
/// Events are delivered through the channel below, so they can never arrive
/// in a different order from the one they were raised in, however the machine
/// schedules the threads raising them.
/// </para>
/// <para>
/// Events are raised on a thread pool thread reading them off an internal
/// channel, in the order the moments they describe happened. A handler is
/// therefore in no context's isolation; the native wrapper hops from it to
/// its own main actor.
/// </para>
/// </remarks>
public sealed class RemoteServer : IDisposable
{
    /// <summary>Whether a new iPhone may be offered pairing.</summary>
    public Func<bool> AllowsPairing { get; set; } = () => true;

    readonly int requestedPort;
    readonly Func<string, byte[]?> secretForDevice;
    TcpListener? listener;
    readonly List<ServerSession> sessions = [];
    readonly Channel<Action> notifications = Channel.CreateUnbounded<Action>(
        new UnboundedChannelOptions { SingleReader = true });
    CancellationTokenSource stopping = new();

    /// <param name="macId">Stable across launches; a device pairs with it, not with what it is called.</param>
    /// <param name="secretForDevice">The shared secret for a device that is already paired.</param>
    /// <param name="port">Zero takes any free port.</param>
    public RemoteServer(string macId, string macName, Func<string, byte[]?> secretForDevice, int port = 0)
    {
        this.MacID = macId;
        this.MacName = macName;
        this.secretForDevice = secretForDevice;
        this.requestedPort = port;

        _ = Task.Run(DeliverNotificationsAsync);
    }

    /// <summary>Stable across launches.</summary>
    public string MacID { get; }

    public string MacName { get; }

    /// <summary>The port actually in use; 0 until <see cref="Start"/> is called.</summary>
    public int Port { get; private set; }

    public event Action<PairingRequest>? PairingRequested;
    public event Action<PairingRequest>? PairingCancelled;
    public event Action<string, string, byte[]>? Paired;
    public event Action<RemotePeer>? Connected;
    public event Action<RemotePeer>? Disconnected;
    public event Action<RemotePeer, ClientMessage>? MessageReceived;
    public event Action<string>? Log;

    /// <summary>Binds and starts accepting connections.</summary>
    public void Start()
    {
        if (listener is not null)
            return;

        if (stopping.IsCancellationRequested)
            stopping = new();

        // Dual-mode, so one IPv6 wildcard takes iPhones reaching this Mac
        // over IPv4 as well as those arriving on the Mac's IPv6 addresses.
        // Without it the IPv4 ones do not connect at all.
        var socket = new TcpListener(IPAddress.IPv6Any, requestedPort);
        socket.Server.DualMode = true;
        socket.Start();

        listener = socket;

        Port = ((IPEndPoint)socket.LocalEndpoint).Port;
        _ = AcceptAsync(socket);
    }

    public void Stop()
    {
        stopping.Cancel();
        listener?.Stop();
        listener = null;

        ServerSession[] open;

        lock (sessions)
            open = sessions.ToArray();

        foreach (var session in open)
            session.Close();
    }

    public void Dispose() => Stop();

    /// <summary>Drops every open connection for a device. Its record is unchanged, so it may connect again.</summary>
    public void Disconnect(string deviceId)
    {
        ServerSession[] open;

        lock (sessions)
            open = sessions.ToArray();

        foreach (var session in open.Where(s => s.Peer?.DeviceID == deviceId))
            session.Close();
    }

    /// <summary>
    /// Takes connections until stopped. An accept that fails is ended quietly:
    /// the listener throwing means <see cref="Stop"/> has run, or the network
    /// stack has, and either way there is nothing left to accept.
    /// </summary>
    async Task AcceptAsync(TcpListener socket)
    {
        while (!stopping.IsCancellationRequested)
        {
            TcpClient client;

            try
            {
                client = await socket.AcceptTcpClientAsync(stopping.Token);
            }
            catch (Exception error) when (
                error is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                break;
            }

            ServerSession session;

            try
            {
                Configure(client);

                session = new ServerSession(this, client, new ServerHandshake(MacID, MacName, secretForDevice));
            }
            catch (Exception error) when (error is SocketException or InvalidOperationException)
            {
                // The connection was reset before it could be set up; only it is dropped.
                client.Dispose();
                continue;
            }

            lock (sessions)
                sessions.Add(session);

            session.Start();
        }
    }

    static void Configure(TcpClient client)
    {
        client.NoDelay = true;

        // Keepalive notices the connections that wander off: without it, a
        // dead link waits in TCP's retry schedule, which is minutes, and a
        // receive on it would then sit there, the session un-removed.
        try
        {
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

            client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 10);
            client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 5);
        }
        catch (SocketException)
        {
            // Best effort: a platform without these options still serves.
        }
    }

    internal void Removed(ServerSession session)
    {
        lock (sessions)
            sessions.Remove(session);
    }

    /// <summary>
    /// Runs an event's handler next, in raising order, and without the caller
    /// waiting for it: the network loops behind this must never be the ones
    /// waiting.
    /// </summary>
    internal void Notify(Action action) => notifications.Writer.TryWrite(action);

    internal void RaisePairingRequested(PairingRequest request) => Notify(() => PairingRequested?.Invoke(request));
    internal void RaisePairingCancelled(PairingRequest request) => Notify(() => PairingCancelled?.Invoke(request));
    internal void RaisePaired(string deviceId, string name, byte[] secret) => Notify(() => Paired?.Invoke(deviceId, name, secret));
    internal void RaiseConnected(RemotePeer peer) => Notify(() => Connected?.Invoke(peer));
    internal void RaiseDisconnected(RemotePeer peer) => Notify(() => Disconnected?.Invoke(peer));
    internal void RaiseMessage(RemotePeer peer, ClientMessage message) => Notify(() => MessageReceived?.Invoke(peer, message));
    internal void RaiseLog(string text) => Notify(() => Log?.Invoke(text));

    /// <summary>
    /// Delivers events one at a time, in the order they were raised, and on a
    /// thread that is in no context: a handler must not be able to take one
    /// for granted.
    /// </summary>
    async Task DeliverNotificationsAsync()
    {
        await foreach (var notification in notifications.Reader.ReadAllAsync())
        {
            try
            {
                notification();
            }
            catch (Exception error)
            {
                try
                {
                    Log?.Invoke($"event handler failed: {error}");
                }
                catch
                {
                    // The Log handler failed as well; there is nowhere left to report it.
                }
            }
        }
    }
}
