namespace Pointer.Core.Tests;

/// <summary>Job 5: talk back.</summary>
public class TalkBackTests
{
    [Fact]
    public async Task PhoneOpensWelcomeStatusAndNotice()
    {
        using var host = new Host();
        var (phone, peer) = await host.Reconnect();
        using var _ = phone;
        var display = new DisplayInfo(3, "Projector", 1920, 1080, false);
        var status = new PresentationStatus(PresentationApp.PowerPoint, "PowerPoint", true, 4, 12, "notes", BlankScreen.None, null);

        peer.Send(new ServerMessage.Welcome(new HostInfo("Test Mac", PointerProtocol.WindowsPlatform, "1.0", [display], 3, [HostPermission.Automation])));
        peer.Send(new ServerMessage.Status(status));
        peer.Send(new ServerMessage.Notice("hello"));

        var welcome = Assert.IsType<ServerMessage.Welcome>(await phone.Open()).Value;
        Assert.Equal(("Test Mac", "windows", "1.0", 3u), (welcome.Name, welcome.Platform, welcome.AppVersion, welcome.PresentationDisplay));
        Assert.Equal([display], welcome.Displays);
        Assert.Equal([HostPermission.Automation], welcome.MissingPermissions);
        Assert.Equal(new ServerMessage.Status(status), await phone.Open());
        Assert.Equal(new ServerMessage.Notice("hello"), await phone.Open());
    }
}
