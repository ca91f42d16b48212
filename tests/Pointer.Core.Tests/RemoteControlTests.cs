namespace Pointer.Core.Tests;

/// <summary>Job 4: remote control.</summary>
public class RemoteControlTests
{
    [Fact]
    public async Task SealedMessagesArriveInOrderAndPingIsAnswered()
    {
        using var host = new Host();
        var (phone, peer) = await host.Reconnect();
        using var _ = phone;
        ClientMessage[] sent =
        [
            new ClientMessage.Slide(SlideCommand.Next),
            new ClientMessage.GoToSlide(7),
            new ClientMessage.Blank(BlankScreen.Black),
            new ClientMessage.PointerStart(new ToolStyle(PointerTool.Pen, PointerColor.Blue, 2, false), 0.1, 0.2),
            new ClientMessage.PointerMove(0.3, 0.4),
            new ClientMessage.PointerEnd(),
            new ClientMessage.ClearDrawings(),
            new ClientMessage.SelectDisplay(2),
            new ClientMessage.SetApp(PresentationApp.Impress),
        ];

        phone.Seal(new ClientMessage.Ping());
        foreach (var message in sent) phone.Seal(message);

        Assert.IsType<ServerMessage.Pong>(await phone.Open());
        foreach (var message in sent)
            Assert.Equal((peer, message), await host.Messages.Reader.ReadAsync().AsTask().WaitAsync(Phone.Timeout));
    }

    [Fact]
    public async Task FrameThatDoesNotOpenDropsTheConnectionAndSaysWhy()
    {
        using var host = new Host();
        using var phone = (await host.Reconnect()).Phone;
        var log = Host.Next<string>(out var onLog);
        host.Server.Log += onLog;
        var sealedFrame = phone.Channel!.Seal(PointerJson.Encode(new ClientMessage.ClearDrawings()));
        sealedFrame[0] ^= 1;

        phone.Write(sealedFrame);

        Assert.Contains("decryption failed", await log);
        Assert.True(await phone.Closed());
    }
}
