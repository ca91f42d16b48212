using System.Text.Json.Serialization;

namespace Pointer.Core;

/// <summary>
/// Things the Mac sends to the iPhone after the handshake. Every message is a
/// JSON object with a single property named after the case.
/// </summary>
public abstract record ServerMessage
{
    /// <summary>Handed over once the iPhone has proved the shared secret.</summary>
    [SwiftCase("welcome")]
    public sealed record Welcome([property: JsonPropertyName("_0")] HostInfo Value) : ServerMessage;

    /// <summary>A coarse picture of the Mac, sent when the iPhone connects.</summary>
    [SwiftCase("status")]
    public sealed record Status([property: JsonPropertyName("_0")] PresentationStatus Value) : ServerMessage;

    /// <summary>Something worth showing the presenter.</summary>
    [SwiftCase("notice")]
    public sealed record Notice([property: JsonPropertyName("_0")] string Value) : ServerMessage;

    /// <summary>Answers a ping.</summary>
    [SwiftCase("pong")]
    public sealed record Pong : ServerMessage;
}
