namespace Pointer.Core.Tests;

/// <summary>Job 6: disconnect.</summary>
public class DisconnectTests
{
    [Theory]
    [InlineData("peer")]
    [InlineData("server")]
    [InlineData("phone")]
    public async Task EveryWayOfEndingRaisesDisconnected(string who)
    {
        using var host = new Host();
        var (phone, peer) = await host.Reconnect();
        var disconnected = Host.Next<RemotePeer>(out var onDisconnected);
        host.Server.Disconnected += onDisconnected;

        if (who == "peer") peer.Disconnect();
        if (who == "server") host.Server.Disconnect(peer.DeviceID);
        if (who == "phone") phone.Dispose();

        Assert.Same(peer, await disconnected);
        if (who != "phone") Assert.True(await phone.Closed());
        phone.Dispose();
    }
}
