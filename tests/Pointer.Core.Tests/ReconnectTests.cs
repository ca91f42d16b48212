namespace Pointer.Core.Tests;

/// <summary>Job 3: reconnect a paired phone.</summary>
public class ReconnectTests
{
    [Fact]
    public async Task BothSidesGetAChannelAndTheServerRaisesConnected()
    {
        using var host = new Host();
        var secret = MouseCrypto.RandomBytes();
        host.Store.Save(secret, "phone-1", "Test Phone");
        var connected = Host.Next<RemotePeer>(out var onConnected);
        host.Server.Connected += onConnected;
        using var phone = new Phone(host.Server.Port);

        var events = await phone.Run(new ClientHandshake("phone-1", "Test Phone", Host.MacId, secret));

        var established = Assert.IsType<ClientHandshakeEvent.Established>(events.Last());
        Assert.Equal((Host.MacId, "Test Mac"), (established.MacID, established.MacName));
        var peer = await connected;
        Assert.Equal(("phone-1", "Test Phone"), (peer.DeviceID, peer.DeviceName));
    }

    [Fact]
    public async Task UnknownDeviceAndOtherVersionAreRejected()
    {
        using var host = new Host();
        using var unknown = new Phone(host.Server.Port);
        using var future = new Phone(host.Server.Port);
        var futureHandshake = new ClientHandshake("phone-1", "Test Phone", Host.MacId, MouseCrypto.RandomBytes());
        var hello = (HandshakeMessage.Hello)futureHandshake.Start();

        var unknownEvents = await unknown.Run(new ClientHandshake("nobody", "Test Phone", Host.MacId, MouseCrypto.RandomBytes()));
        var futureEvents = await future.Run(futureHandshake, hello with { Value = hello.Value with { Version = 2 } });

        Assert.Equal(new ClientHandshakeEvent.Rejected(RejectReason.UnknownDevice), Assert.Single(unknownEvents));
        Assert.Equal(new ClientHandshakeEvent.Rejected(RejectReason.VersionMismatch), Assert.Single(futureEvents));
    }

    [Fact]
    public async Task WrongComputerOrWrongSecretFailsTheHandshake()
    {
        using var host = new Host();
        var secret = MouseCrypto.RandomBytes();
        host.Store.Save(secret, "phone-1", "Test Phone");
        using var wrongMac = new Phone(host.Server.Port);
        using var wrongSecret = new Phone(host.Server.Port);

        var macError = await Assert.ThrowsAsync<HandshakeException>(() =>
            wrongMac.Run(new ClientHandshake("phone-1", "Test Phone", "ANOTHER-MAC", secret)));
        var proofError = await Assert.ThrowsAsync<HandshakeException>(() =>
            wrongSecret.Run(new ClientHandshake("phone-1", "Test Phone", Host.MacId, MouseCrypto.RandomBytes())));

        Assert.Equal("wrong computer", macError.Message);
        Assert.Equal("bad proof", proofError.Message);
    }
}
