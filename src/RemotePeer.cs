namespace Pointer.Core;

/// <summary>
/// One paired iPhone as the wrapper sees it: who it is, and a way to speak to
/// it. Reference identity is deliberate, like the session behind it; two
/// connections on one iPhone are two of these.
/// </summary>
public sealed class RemotePeer
{
    readonly ServerSession session;

    /// <summary>Identifies this connection.</summary>
    public Guid Id { get; } = Guid.NewGuid();

    internal RemotePeer(string deviceId, string deviceName, ServerSession session)
    {
        this.DeviceID = deviceId;
        this.DeviceName = deviceName;
        this.session = session;
    }

    public string DeviceID { get; }

    public string DeviceName { get; }

    /// <summary>Sends a message.</summary>
    public void Send(ServerMessage message) => session.Send(PointerJson.Encode(message));

    public void Disconnect() => session.Close();
}
