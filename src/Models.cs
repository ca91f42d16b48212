using System.Text.Json.Serialization;

namespace Pointer.Core;

#region Handshake

/// <summary>
/// Handshake message, matching Swift's `HandshakeMessage` enum.
///
/// <para>
/// Single unlabeled case payloads are stored under the Swift key `_0`.
/// </para>
/// </summary>
public abstract record HandshakeMessage
{
    /// <summary>Client's opening hello.</summary>
    [SwiftCase("clientHello")]
    public sealed record Hello([property: JsonPropertyName("_0")] ClientHello Value) : HandshakeMessage;

    /// <summary>Server's reply.</summary>
    [SwiftCase("serverHello")]
    public sealed record ServerHello(string MacID,
                                     string MacName,
                                     byte[] Key,
                                     byte[] Nonce,
                                     byte[] Proof) : HandshakeMessage;

    /// <summary>Client's proof.</summary>
    [SwiftCase("clientFinish")]
    public sealed record ClientFinish(byte[] Proof) : HandshakeMessage;

    // MARK: Pairing

    /// <summary>Pairing commitment.</summary>
    [SwiftCase("pairCommit")]
    public sealed record PairCommit(string MacID,
                                    string MacName,
                                    byte[] Key,
                                    byte[] Commitment) : HandshakeMessage;

    /// <summary>Pairing nonce. Carries the nonce directly.</summary>
    [SwiftCase("pairNonce")]
    public sealed record PairNonce([property: JsonPropertyName("_0")] byte[] Value) : HandshakeMessage;

    /// <summary>Pairing reveal.</summary>
    [SwiftCase("pairReveal")]
    public sealed record PairReveal([property: JsonPropertyName("_0")] byte[] Value) : HandshakeMessage;

    /// <summary>Pairing confirmation proof.</summary>
    [SwiftCase("pairConfirm")]
    public sealed record PairConfirm(byte[] Proof) : HandshakeMessage;

    /// <summary>Pairing acceptance proof.</summary>
    [SwiftCase("pairAccepted")]
    public sealed record PairAccepted(byte[] Proof) : HandshakeMessage;

    /// <summary>Rejection (carries a reason).</summary>
    [SwiftCase("reject")]
    public sealed record Reject([property: JsonPropertyName("_0")] RejectReason Reason) : HandshakeMessage;
}

public sealed class HandshakeException(string message) : Exception(message);

#endregion
