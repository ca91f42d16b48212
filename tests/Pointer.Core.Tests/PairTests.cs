using System.Text.RegularExpressions;

namespace Pointer.Core.Tests;

/// <summary>Job 2: pair a new phone.</summary>
public class PairTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task CodeAndSecretMatchOnBothSides(bool answerFirst)
    {
        using var host = new Host();
        var requested = Host.Next<PairingRequest>(out var onRequest);
        var paired = Host.Next<(string Id, string Name, byte[] Secret)>(out var onPaired);
        host.Server.PairingRequested += onRequest;
        host.Server.Paired += (id, name, secret) => onPaired((id, name, secret));
        using var phone = new Phone(host.Server.Port);
        var handshake = new ClientHandshake("new-phone", "New Phone");

        var shown = Assert.IsType<ClientHandshakeEvent.ShowCode>(Assert.Single(await phone.Run(handshake)));
        var request = await requested;
        Assert.Matches(new Regex(@"^\d{6}$"), shown.Code);
        Assert.Equal(shown.Code, request.Code);
        Assert.Equal((Host.MacId, "Test Mac", "New Phone"), (shown.MacID, shown.MacName, request.DeviceName));

        if (answerFirst) request.Answer(true);
        phone.Send(handshake.ConfirmCode()!);
        if (!answerFirst) request.Answer(true);

        var phonePaired = Assert.IsType<ClientHandshakeEvent.Paired>(Assert.Single(handshake.Handle(await phone.Receive())));
        var (id, name, secret) = await paired;
        Assert.Equal(("new-phone", "New Phone"), (id, name));
        Assert.Equal(32, secret.Length);
        Assert.Equal(secret, phonePaired.Secret);
    }

    [Fact]
    public async Task DeniedAnswerIsRejected()
    {
        using var host = new Host();
        var requested = Host.Next<PairingRequest>(out var onRequest);
        host.Server.PairingRequested += onRequest;
        using var phone = new Phone(host.Server.Port);
        var handshake = new ClientHandshake("new-phone", "New Phone");
        await phone.Run(handshake);

        (await requested).Answer(false);

        Assert.Equal(new ClientHandshakeEvent.Rejected(RejectReason.Denied), Assert.Single(handshake.Handle(await phone.Receive())));
    }

    [Fact]
    public async Task ServerThatAllowsNoPairingRejectsThePairHello()
    {
        using var host = new Host();
        host.Server.AllowsPairing = () => false;
        using var phone = new Phone(host.Server.Port);

        var events = await phone.Run(new ClientHandshake("new-phone", "New Phone"));

        Assert.Equal(new ClientHandshakeEvent.Rejected(RejectReason.Denied), Assert.Single(events));
        Assert.True(await phone.Closed());
    }

    [Fact]
    public async Task PhoneThatDropsBeforeTheAnswerCancelsTheRequest()
    {
        using var host = new Host();
        var requested = Host.Next<PairingRequest>(out var onRequest);
        var cancelled = Host.Next<PairingRequest>(out var onCancel);
        host.Server.PairingRequested += onRequest;
        host.Server.PairingCancelled += onCancel;
        var phone = new Phone(host.Server.Port);
        await phone.Run(new ClientHandshake("new-phone", "New Phone"));
        var request = await requested;

        phone.Dispose();

        Assert.Same(request, await cancelled);
    }
}
