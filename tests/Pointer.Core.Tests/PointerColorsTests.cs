namespace Pointer.Core.Tests;

/// <summary>Job 11: pointer colours.</summary>
public class PointerColorsTests
{
    [Theory]
    [InlineData(PointerColor.Red, 255, 46, 41)]
    [InlineData(PointerColor.Green, 51, 255, 89)]
    [InlineData(PointerColor.Blue, 64, 153, 255)]
    [InlineData(PointerColor.Yellow, 255, 219, 26)]
    [InlineData(PointerColor.Magenta, 255, 64, 217)]
    [InlineData(PointerColor.White, 255, 255, 255)]
    [InlineData((PointerColor)99, 255, 255, 255)]
    public void EachColourHasItsDot(PointerColor color, int r, int g, int b) =>
        Assert.Equal((r, g, b), color.Rgb());
}
