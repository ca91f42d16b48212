using System.Text;
using System.Text.Json;

namespace Pointer.Core.Tests;

/// <summary>Job 10: wire format.</summary>
public class WireFormatTests
{
    public static TheoryData<ClientMessage, string> Shapes => new()
    {
        { new ClientMessage.Slide(SlideCommand.StartFromBeginning), """{"slide":{"_0":"startFromBeginning"}}""" },
        { new ClientMessage.PointerStart(new ToolStyle(PointerTool.Laser, PointerColor.Red, 1.5, true), 0.25, 0.5),
          """{"pointerStart":{"style":{"tool":"laser","color":"red","size":1.5,"trail":true},"x":0.25,"y":0.5}}""" },
        { new ClientMessage.PointerEnd(), """{"pointerEnd":{}}""" },
        { new ClientMessage.SetApp(null), """{"setApp":{}}""" },
    };

    [Theory]
    [MemberData(nameof(Shapes))]
    public void MessagesTakeSwiftCodablesShape(ClientMessage message, string json)
    {
        Assert.Equal(json, Encoding.UTF8.GetString(PointerJson.Encode(message)));
        Assert.Equal(message, PointerJson.Decode<ClientMessage>(Encoding.UTF8.GetBytes(json)));
    }

    [Theory]
    [InlineData("""{"warp":{}}""")]
    [InlineData("""{"pointerEnd":{},"ping":{}}""")]
    [InlineData("""{"slide":{"_0":0}}""")]
    public void UnknownCaseExtraKeyOrNumberedEnumIsRefused(string json) =>
        Assert.ThrowsAny<JsonException>(() => PointerJson.Decode<ClientMessage>(Encoding.UTF8.GetBytes(json)));

    [Fact]
    public async Task FramesCarryABigEndianLengthAndEndCleanlyOnlyBetweenFrames()
    {
        byte[] wire = [.. Framing.Frame([1, 2, 3]), .. Framing.Frame([])];
        Assert.Equal(new byte[] { 0, 0, 0, 3, 1, 2, 3, 0, 0, 0, 0 }, wire);

        var stream = new MemoryStream(wire);
        Assert.Equal(new byte[] { 1, 2, 3 }, await Framing.ReadAsync(stream, default));
        Assert.Equal(new byte[0], await Framing.ReadAsync(stream, default));
        Assert.Null(await Framing.ReadAsync(stream, default));

        await Assert.ThrowsAsync<InvalidDataException>(() => Framing.ReadAsync(new MemoryStream([0, 0x10, 0, 1]), default));
        await Assert.ThrowsAnyAsync<EndOfStreamException>(() => Framing.ReadAsync(new MemoryStream([0, 0, 0, 3, 1]), default));
        await Assert.ThrowsAnyAsync<EndOfStreamException>(() => Framing.ReadAsync(new MemoryStream([0, 0]), default));
    }

    [Fact]
    public void ChannelKeepsAKeyAndACounterForEachDirection()
    {
        var (c2s, s2c) = (MouseCrypto.RandomBytes(), MouseCrypto.RandomBytes());
        var phone = new SecureChannel(c2s, s2c);
        var mac = new SecureChannel(s2c, c2s);
        byte[] text = [42];

        var first = phone.Seal(text);
        var second = phone.Seal(text);

        Assert.NotEqual(first, second);
        Assert.Throws<MouseCryptoException>(() => mac.Open(second));
        Assert.Equal(text, mac.Open(first));
        Assert.Equal(text, mac.Open(second));
        Assert.Throws<MouseCryptoException>(() => phone.Open(phone.Seal(text)));
        Assert.Equal(text, phone.Open(mac.Seal(text)));
    }
}
