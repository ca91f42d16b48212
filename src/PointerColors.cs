namespace Pointer.Core;

/// <summary>
/// The pointer dot's color. The dot renders this RGB; any other color
/// renders white.
/// </summary>
public static class PointerColors
{
    /// <summary>The dot RGB for a color.</summary>
    public static (int R, int G, int B) Rgb(this PointerColor color) => color switch
    {
        PointerColor.Red => (255, 46, 41),
        PointerColor.Green => (51, 255, 89),
        PointerColor.Blue => (64, 153, 255),
        PointerColor.Yellow => (255, 219, 26),
        PointerColor.Magenta => (255, 64, 217),
        _ => (255, 255, 255),
    };
}
