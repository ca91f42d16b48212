/*
 * Runs the client side of a pairing or resume handshake with a computer, and defines how protocol
 * messages map to JSON. The caller sends the result of Start, passes each incoming
 * HandshakeMessage to Handle, and acts on the returned events. During pairing it calls ConfirmCode
 * once the shown code is accepted, and this must happen before PairAccepted arrives. PointerJson
 * encodes with camelCase names and string enums. SwiftEnumConverter writes each message union case
 * as a one-key object named by its SwiftCase attribute.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pointer.Core;

/// Handshake events — what one side's handshake asks its caller to do.
public abstract record ClientHandshakeEvent
{
    public sealed record Send(HandshakeMessage Message) : ClientHandshakeEvent;
    public sealed record ShowCode(string Code, string MacID, string MacName) : ClientHandshakeEvent;
    public sealed record Paired(string MacID, string MacName, byte[] Secret) : ClientHandshakeEvent;
    public sealed record Established(SecureChannel Channel, string MacID, string MacName) : ClientHandshakeEvent;
    public sealed record Rejected(RejectReason Reason) : ClientHandshakeEvent;
}

public sealed class ClientHandshake
{
    private readonly string deviceId;
    private readonly string deviceName;
    private readonly string? resumeMacId;
    private readonly byte[]? resumeSecret;
    /// <summary>
    /// The key pair and nonce are made once per instance, so an instance serves exactly one
    /// handshake attempt.
    /// </summary>
    private readonly X25519KeyPair key = new();
    private readonly byte[] nonce = MouseCrypto.RandomBytes(32);
    private string macId = "";
    private string macName = "";
    private byte[] macKey = [];
    /// <summary>
    /// A non-null value marks that a PairCommit has been received, so a second commit is refused.
    /// </summary>
    private byte[]? commitment;
    /// <summary>
    /// Set only after the reveal matches the commitment; ConfirmCode and FinishPair both depend on
    /// it.
    /// </summary>
    private byte[]? pairingSecret;
    private byte[] pairingTranscript = [];
    private bool confirmed;

    public ClientHandshake(string deviceId, string deviceName, string? resumeMacId = null, byte[]? resumeSecret = null)
    {
        this.deviceId = deviceId;
        this.deviceName = deviceName;
        this.resumeMacId = resumeMacId;
        this.resumeSecret = resumeSecret;
    }

    /// <summary>
    /// Pairing mode is chosen purely by the absence of a resume secret; resumeMacId is ignored
    /// then.
    /// </summary>
    private bool IsPairing => resumeSecret is null;

    /// <summary>
    /// A Pair hello carries an empty nonce. The real nonce goes out in PairNonce only after the
    /// computer's commitment has arrived.
    /// </summary>
    public HandshakeMessage Start() => new HandshakeMessage.Hello(IsPairing
        ? new ClientHello(PointerProtocol.Version, HelloMode.Pair, deviceId, deviceName, key.PublicKey, [])
        : new ClientHello(PointerProtocol.Version, HelloMode.Resume, deviceId, deviceName, key.PublicKey, nonce));

    /// <summary>
    /// Reject is accepted in either mode, ServerHello only when resuming, and the pair messages
    /// only when pairing. Anything else throws, for example a ServerHello during pairing.
    /// </summary>
    public List<ClientHandshakeEvent> Handle(HandshakeMessage message) => (message, resumeSecret) switch
    {
        (HandshakeMessage.Reject reject, _) =>
            [new ClientHandshakeEvent.Rejected(reject.Reason)],
        (HandshakeMessage.ServerHello hello, { } resume) => Resume(hello, resume),
        (HandshakeMessage.PairCommit, _) when IsPairing => BeginPair(message),
        (HandshakeMessage.PairReveal reveal, _) when IsPairing => VerifyReveal(reveal),
        (HandshakeMessage.PairAccepted accepted, _) when IsPairing => FinishPair(accepted),
        _ => throw new HandshakeException("unexpected message"),
    };

    /// <summary>
    /// Returns null if called before the code is shown or a second time, so at most one PairConfirm
    /// is produced.
    /// </summary>
    public HandshakeMessage? ConfirmCode()
    {
        if (pairingSecret is null || confirmed) return null;

        confirmed = true;
        return new HandshakeMessage.PairConfirm(
            MouseCrypto.Proof(Labels.PhoneConfirm, pairingSecret, pairingTranscript));
    }

    private List<ClientHandshakeEvent> Resume(HandshakeMessage.ServerHello hello, byte[] secret)
    {
        // The resume is tied to the computer ID passed to the constructor.
        if (hello.MacID != resumeMacId) throw new HandshakeException("wrong computer");

        var transcript = MouseCrypto.Transcript(
            deviceId, hello.MacID, key.PublicKey, hello.Key, nonce, hello.Nonce);
        // The computer's proof, keyed by the stored secret over the transcript, is checked before
        // any reply is built.
        if (!MouseCrypto.Verify(hello.Proof, Labels.Server, secret, transcript))
            throw new HandshakeException("bad proof");

        // Session keys combine the fresh key agreement with the stored secret and the transcript.
        var (send, receive) = MouseCrypto.SessionKeys(key.SharedSecret(hello.Key), secret, transcript);
        var proof = MouseCrypto.Proof(Labels.Client, secret, transcript);
        return [
            new ClientHandshakeEvent.Send(new HandshakeMessage.ClientFinish(proof)),
            new ClientHandshakeEvent.Established(new SecureChannel(send, receive), hello.MacID, hello.MacName),
        ];
    }

    private List<ClientHandshakeEvent> BeginPair(HandshakeMessage message)
    {
        if (message is not HandshakeMessage.PairCommit commit)
            throw new HandshakeException("unexpected message");
        // A repeated PairCommit is rejected rather than overwriting the stored key and commitment.
        if (commitment is not null) throw new HandshakeException("unexpected message");

        macId = commit.MacID;
        macName = commit.MacName;
        macKey = commit.Key;
        commitment = commit.Commitment;
        return [new ClientHandshakeEvent.Send(new HandshakeMessage.PairNonce(nonce))];
    }

    private List<ClientHandshakeEvent> VerifyReveal(HandshakeMessage.PairReveal reveal)
    {
        // A reveal is valid only after a commit and only once.
        if (commitment is null || pairingSecret is not null)
            throw new HandshakeException("unexpected message");

        // The commitment is recomputed from the revealed value, the computer's key and this side's
        // public key, then compared byte for byte with the stored one.
        var commit = MouseCrypto.Commitment(reveal.Value, macKey, key.PublicKey);
        if (!commit.AsSpan().SequenceEqual(commitment))
            throw new HandshakeException("bad commitment");

        // The secret is bound to the key agreement, both nonces and both IDs.
        pairingSecret = MouseCrypto.PairingSecret(key.SharedSecret(macKey), nonce, reveal.Value, deviceId, macId);
        pairingTranscript = MouseCrypto.Transcript(deviceId, macId, key.PublicKey, macKey, nonce, reveal.Value);
        // The code depends only on the two public keys and the two nonces, so it is shown only
        // after the reveal has checked out.
        return [new ClientHandshakeEvent.ShowCode(
            MouseCrypto.PairingCode(key.PublicKey, macKey, nonce, reveal.Value), macId, macName)];
    }

    private List<ClientHandshakeEvent> FinishPair(HandshakeMessage.PairAccepted accepted)
    {
        // Acceptance requires a prior ConfirmCode and a proof under the MacConfirm label over the
        // same pairing transcript.
        if (!IsPairing || !confirmed || pairingSecret is not { } secret ||
            !MouseCrypto.Verify(accepted.Proof, Labels.MacConfirm, secret, pairingTranscript))
            throw new HandshakeException("bad proof");
        return [new ClientHandshakeEvent.Paired(macId, macName, secret)];
    }
}

/// Declares the wire shape of an enum case: which nested type carries it and the key it travels under.
[AttributeUsage(AttributeTargets.Class)]
public sealed class SwiftCaseAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

/// Swift `Codable` writes enums as one-key objects ({"pointer":{...}}); bridge that to .NET record unions.
public sealed class SwiftEnumConverter<T> : JsonConverter<T> where T : class
{
    /// <summary>
    /// Built once per T in the static constructor and shared by every converter instance.
    /// </summary>
    private static readonly Dictionary<string, Type> TypesByName = [];
    private static readonly Dictionary<Type, string> NamesByType = [];

    static SwiftEnumConverter()
    {
        // Only nested types that carry SwiftCase and derive from T are registered. If two cases
        // share a name, the later one wins.
        foreach (var caseType in typeof(T).GetNestedTypes())
            if (caseType.GetCustomAttribute<SwiftCaseAttribute>() is { } attribute &&
                typeof(T).IsAssignableFrom(caseType))
            {
                TypesByName[attribute.Name] = caseType;
                NamesByType[caseType] = attribute.Name;
            }
    }

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The reader must be at an object whose first token is the case key, as in {"case":{...}}.
        if (reader.TokenType != JsonTokenType.StartObject || !reader.Read() ||
            reader.TokenType != JsonTokenType.PropertyName)
            throw new JsonException($"expected a {typeof(T).Name}");
        var name = reader.GetString()!;
        if (!TypesByName.TryGetValue(name, out var caseType))
            throw new JsonException($"unknown {typeof(T).Name} case '{name}'");

        // Moves from the property name onto the case's value.
        reader.Read();

        // Deserializing as the concrete case type keeps this converter out of the call, since a
        // JsonConverter<T> matches only T itself by default.
        var result = JsonSerializer.Deserialize(ref reader, caseType, options) as T ??
                     throw new JsonException($"empty '{name}'");
        // The wrapper must close right after the single case value; a second key fails.
        if (!reader.Read() || reader.TokenType != JsonTokenType.EndObject)
            throw new JsonException($"extra keys after '{name}'");
        return result;
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // A runtime type with no registered SwiftCase name throws here.
        writer.WritePropertyName(NamesByType[value.GetType()]);
        // Serializing with the runtime type writes the case's own fields and avoids recursing into
        // this converter.
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
        writer.WriteEndObject();
    }
}

/// Writes enums other than flags enums as camelCase strings and refuses integer values.
internal sealed class CamelCaseEnumConverter : JsonConverterFactory
{
    /// <summary>
    /// Flags enums are left to the serializer's default handling.
    /// </summary>
    public override bool CanConvert(Type typeToConvert) =>
        typeToConvert.IsEnum && !typeToConvert.IsDefined(typeof(FlagsAttribute));

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
        inner.CreateConverter(typeToConvert, options);

    private readonly JsonStringEnumConverter inner = new(JsonNamingPolicy.CamelCase, allowIntegerValues: false);
}

public static class PointerJson
{
    public static readonly JsonSerializerOptions Options = CreateOptions();

    private static JsonSerializerOptions CreateOptions() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        // Absent optionals are left out rather than written as null.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new CamelCaseEnumConverter(), new SwiftEnumConverter<ClientMessage>(), new SwiftEnumConverter<ServerMessage>(), new SwiftEnumConverter<HandshakeMessage>() },
    };

    public static byte[] Encode(ClientMessage message) => JsonSerializer.SerializeToUtf8Bytes(message, Options);
    public static byte[] Encode(ServerMessage message) => JsonSerializer.SerializeToUtf8Bytes(message, Options);
    public static byte[] Encode(HandshakeMessage message) => JsonSerializer.SerializeToUtf8Bytes(message, Options);
    /// <summary>
    /// A JSON literal null decodes to null and is turned into an exception.
    /// </summary>
    public static T Decode<T>(byte[] json) where T : class => JsonSerializer.Deserialize<T>(json, Options) ?? throw new JsonException("null message");
}
