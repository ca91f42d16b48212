namespace Pointer.Core.Tests;

/// <summary>Job 1: serve.</summary>
public class ServeTests
{
    [Fact]
    public async Task OneSocketTakesIPv4AndIPv6AndStopEndsEverySession()
    {
        using var host = new Host();
        Assert.NotEqual(0, host.Server.Port);

        var (v4, _) = await host.Reconnect("phone-v4", "127.0.0.1");
        var (v6, _) = await host.Reconnect("phone-v6", "::1");
        var gone = new List<string>();
        var bothGone = Host.Next<bool>(out var handler);
        host.Server.Disconnected += peer => { lock (gone) { gone.Add(peer.DeviceID); if (gone.Count == 2) handler(true); } };

        host.Server.Stop();

        await bothGone;
        Assert.True(await v4.Closed());
        Assert.True(await v6.Closed());
    }

    [Fact]
    public async Task StartAfterStopTakesConnectionsAgain()
    {
        using var host = new Host();
        host.Server.Stop();
        host.Server.Start();

        var (_, peer) = await host.Reconnect();

        Assert.Equal("phone-1", peer.DeviceID);
    }
}
