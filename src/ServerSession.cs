/*
 * Runs one client connection on the server: a read loop takes frames from the socket, a write loop
 * drains a single-reader queue onto it, and a timer closes the link if no secure channel appears
 * in time. Until the handshake yields a SecureChannel, frames are plaintext handshake JSON handled
 * by ServerHandshake; afterwards each frame is opened with the channel and passed to the server as
 * a client message. The gate lock serializes the handshake state, the channel, the pending pairing
 * request and sealing. Close can be reached from either loop, the timers or the server, and its
 * teardown runs once.
 */
using System.Net.Sockets;
using System.Threading.Channels;

namespace Pointer.Core;

sealed class ServerSession(
  RemoteServer server,
  TcpClient client,
  ServerHandshake handshake
)
{
  readonly NetworkStream stream = client.GetStream();
  SecureChannel? channel;
  PairingRequest? pendingRequest;
  /// <summary>
  /// Set to 1 by the first Close through Interlocked.Exchange; Send and the pairing callback check
  /// it so they stop producing work.
  /// </summary>
  int closed;
  readonly object gate = new();
  readonly Channel<byte[]> outbox = Channel.CreateUnbounded<byte[]>(
    new UnboundedChannelOptions { SingleReader = true }
  );
  readonly CancellationTokenSource closing = new();

  public RemotePeer? Peer { get; private set; }

  public void Start()
  {
    Read();
    Write();
    // Read and Write start without being awaited. If the session closes first, the closing token
    // cancels the delay, and IsCanceled keeps the timer from calling Close.
    _ = Task.Delay(HandshakeTimeout, closing.Token).ContinueWith(
      task =>
      {
        if (!task.IsCanceled && channel is null) Close();
      },
      TaskScheduler.Default
    );
  }

  public void Send(byte[] plaintext)
  {
    lock (gate)
    {
      // Sealing and queueing under one lock keeps frames queued in the order they were sealed;
      // before the handshake finishes, or after Close, the plaintext is dropped.
      if (channel is null || closed != 0) return;
      _ = outbox.Writer.TryWrite(Framing.Frame(channel.Seal(plaintext)));
    }
  }

  public void Close()
  {
    if (Interlocked.Exchange(ref closed, 1) == 1) return;
    // Cancelling the token and completing the queue ends both loops, and disposing the client
    // breaks any blocked read; the pairing cleanup then takes the lock so it can't race a decision
    // callback.
    closing.Cancel();
    _ = outbox.Writer.TryComplete();
    client.Dispose();
    lock (gate)
    {
      if (pendingRequest is { } request)
      {
        pendingRequest = null;
        request.Cancel();
        server.RaisePairingCancelled(request);
      }
    }
    if (Peer is { } peer) server.RaiseDisconnected(peer);
    server.Removed(this);
  }

  async Task Read()
  {
    try
    {
      // The loop ends when ReadAsync returns null or Received returns false; expected I/O,
      // cancellation and bad-data errors are swallowed, and every exit reaches Close.
      while (await Framing.ReadAsync(stream, closing.Token) is { } frame && Received(frame)) { }
    }
    catch (Exception e) when (
      e is IOException or OperationCanceledException or ObjectDisposedException or InvalidDataException
    )
    { }
    Close();
  }

  async Task Write()
  {
    try
    {
      await foreach (var frame in outbox.Reader.ReadAllAsync(closing.Token))
      {
        await stream.WriteAsync(frame, closing.Token);
      }
    }
    catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
    { }
    Close();
  }

  bool Received(byte[] frame)
  {
    lock (gate)
    {
      if (channel is { } c)
      {
        ClientMessage message;
        try
        {
          message = PointerJson.Decode<ClientMessage>(c.Open(frame));
        }
        catch (Exception e)
        {
          server.RaiseLog($"dropping {Peer?.DeviceName}: {e.Message}");
          // Returning false stops the read loop, so a single frame that fails to open or decode
          // closes the session.
          return false;
        }
        if (message is ClientMessage.Ping)
        {
          // Pings are answered here and never reach the server's message handlers; Send re-enters
          // gate, which Monitor allows on the same thread.
          Send(PointerJson.Encode(new ServerMessage.Pong()));
          return true;
        }
        server.RaiseMessage(Peer, message);
        return true;
      }

      try
      {
        var message = PointerJson.Decode<HandshakeMessage>(frame);
        if (
          message is HandshakeMessage.Hello { Value.Mode: HelloMode.Pair } && !server.AllowsPairing()
        )
        {
          Perform(new List<ServerHandshakeEvent>
          {
            new ServerHandshakeEvent.Send(new HandshakeMessage.Reject(RejectReason.Denied)),
            new ServerHandshakeEvent.Finish(),
          });
          return true;
        }
        Perform(handshake.Handle(message));
        return true;
      }
      catch (Exception e)
      {
        server.RaiseLog($"handshake failed: {e.Message}");
        return false;
      }
    }
  }

  /// <summary>
  /// Every caller holds gate. Handshake Send events skip encryption and go straight into the queue.
  /// The approval callback feeds the decision back into the handshake only while the session is
  /// open, and Established switches Received to encrypted mode.
  /// </summary>
  void Perform(List<ServerHandshakeEvent> events)
  {
    foreach (var ev in events)
    {
      switch (ev)
      {
        case ServerHandshakeEvent.Send s:
          outbox.Writer.TryWrite(Framing.Frame(PointerJson.Encode(s.Message)));
          break;
        case ServerHandshakeEvent.ApprovePairing approve:
          var request = new PairingRequest(
            approve.DeviceName,
            approve.Code,
            approved =>
            {
              lock (gate)
              {
                if (closed == 0) Perform(handshake.PairingDecision(approved));
              }
            }
          );
          pendingRequest = request;
          server.RaisePairingRequested(request);
          break;
        case ServerHandshakeEvent.Paired p:
          pendingRequest = null;
          server.RaisePaired(p.DeviceID, p.DeviceName, p.Secret);
          break;
        case ServerHandshakeEvent.Established established:
          channel = established.Channel;
          Peer = new RemotePeer(established.DeviceID, established.DeviceName, this);
          server.RaiseConnected(Peer);
          break;
        case ServerHandshakeEvent.Finish:
          // The 500 ms delay gives the write loop time to flush a final message, such as a Reject,
          // before Close disposes the socket.
          _ = Task.Delay(500).ContinueWith(
            _ => Close(),
            TaskScheduler.Default
          );
          break;
      }
    }
  }

  /// <summary>
  /// Counted from Start, this covers the whole handshake, including any wait for a pairing
  /// decision.
  /// </summary>
  static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(180);
}
