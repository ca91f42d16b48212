/*
 * Models the set of messages a client can send as nested sealed records, each tagged with a case
 * name through SwiftCase. Cases with one payload rename it to the JSON key "_0", multi-value cases
 * keep their named parameters, and empty cases carry no data.
 */
using System.Text.Json.Serialization;

namespace Pointer.Core;

public abstract record ClientMessage
{
    [SwiftCase("slide")]
    public sealed record Slide([property: JsonPropertyName("_0")] SlideCommand Value) : ClientMessage;

    [SwiftCase("goToSlide")]
    public sealed record GoToSlide([property: JsonPropertyName("_0")] int Value) : ClientMessage;

    [SwiftCase("blank")]
    public sealed record Blank([property: JsonPropertyName("_0")] BlankScreen Value) : ClientMessage;

    /// <summary>
    /// Coordinates keep their own property names rather than "_0".
    /// </summary>
    [SwiftCase("pointerStart")]
    public sealed record PointerStart(ToolStyle Style, double X, double Y) : ClientMessage;

    [SwiftCase("pointerMove")]
    public sealed record PointerMove(double X, double Y) : ClientMessage;

    [SwiftCase("pointerEnd")]
    public sealed record PointerEnd : ClientMessage;

    [SwiftCase("clearDrawings")]
    public sealed record ClearDrawings : ClientMessage;

    [SwiftCase("selectDisplay")]
    public sealed record SelectDisplay([property: JsonPropertyName("_0")] uint Value) : ClientMessage;

    /// <summary>
    /// The payload is nullable, so null is a valid app value.
    /// </summary>
    [SwiftCase("setApp")]
    public sealed record SetApp([property: JsonPropertyName("_0")] PresentationApp? Value) : ClientMessage;

    [SwiftCase("ping")]
    public sealed record Ping : ClientMessage;
}
