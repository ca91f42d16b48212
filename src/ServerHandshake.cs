/*
 * Runs the server side of a device handshake as a state machine. Each incoming HandshakeMessage
 * goes to Handle, which checks it against stored state and returns events for the caller to act
 * on: messages to send, a pairing prompt, a new secret, an established channel, or a finish.
 * Resume mode checks a secret stored for the device. Pair mode commits to the server nonce,
 * reveals it, then needs both the phone's confirmation and PairingDecision, in either order. Once
 * IsFinished is set, any further message throws.
 */
namespace Pointer.Core;

/// <summary>
/// Outcomes handed back to the caller; Finish is only returned after a Send, as the last event of a
/// list.
/// </summary>
public abstract record ServerHandshakeEvent
{
    public sealed record Send(HandshakeMessage Message) : ServerHandshakeEvent;
    public sealed record ApprovePairing(string DeviceID, string DeviceName, string Code) : ServerHandshakeEvent;
    public sealed record Paired(string DeviceID, string DeviceName, byte[] Secret) : ServerHandshakeEvent;
    public sealed record Established(SecureChannel Channel, string DeviceID, string DeviceName)
        : ServerHandshakeEvent;
    public sealed record Finish : ServerHandshakeEvent;
}

public sealed class ServerHandshake
{
    private string macId;
    private string macName;
    private Func<string, byte[]?> secretForDevice;
    /// <summary>
    /// The key pair and nonce are generated once per instance, so every handshake object has its
    /// own.
    /// </summary>
    private readonly X25519KeyPair key = new();
    private readonly byte[] nonce = MouseCrypto.RandomBytes(32);

    private ClientHello? hello;
    private byte[]? resumeSecret;
    /// <summary>
    /// Empty until Hello arrives; PairNonce later rebuilds it with the client's pairing nonce.
    /// </summary>
    private byte[] transcript = [];
    private bool sentReveal;
    private byte[]? pairingSecret;
    private bool phoneConfirmed, userApproved;

    public ServerHandshake(string macId, string macName, Func<string, byte[]?> secretForDevice)
    {
        this.macId = macId;
        this.macName = macName;
        this.secretForDevice = secretForDevice;
    }

    public bool IsFinished { get; private set; }

    /// <summary>
    /// Setting IsFinished here makes any later Handle call throw.
    /// </summary>
    private List<ServerHandshakeEvent> RejectWith(RejectReason reason)
    {
        IsFinished = true;
        return
        [
            new ServerHandshakeEvent.Send(new HandshakeMessage.Reject(reason)),
            new ServerHandshakeEvent.Finish(),
        ];
    }

    public List<ServerHandshakeEvent> Handle(HandshakeMessage message)
    {
        if (IsFinished) throw new HandshakeException("unexpected message");

        switch (message)
        {
            case HandshakeMessage.Hello(var incoming):
                // A second Hello throws instead of restarting.
                if (hello != null) throw new HandshakeException("unexpected message");
                hello = incoming;
                // The version is compared before the public key is checked.
                if (incoming.Version != PointerProtocol.Version) return RejectWith(RejectReason.VersionMismatch);
                MouseCrypto.CheckPublicKey(incoming.Key);
                transcript = MouseCrypto.Transcript(
                    incoming.DeviceID, macId, incoming.Key, key.PublicKey, incoming.Nonce, nonce);

                switch (incoming.Mode)
                {
                    case HelloMode.Resume:
                        byte[]? secret = secretForDevice(incoming.DeviceID);
                        // An unknown device is rejected; there is no fallback to pairing here.
                        if (secret is null) return RejectWith(RejectReason.UnknownDevice);
                        resumeSecret = secret;
                        byte[] proof = MouseCrypto.Proof(Labels.Server, secret, transcript);
                        return
                        [
                            new ServerHandshakeEvent.Send(new HandshakeMessage.ServerHello(
                                macId, macName, key.PublicKey, nonce, proof)),
                        ];
                    // Any mode other than Resume gets a commitment, but PairNonce accepts only
                    // Pair mode, so another mode cannot get past this step.
                    default:
                        // Only a commitment is sent here; the server nonce itself goes out in
                        // PairReveal, after the client's nonce has arrived.
                        byte[] commitment = MouseCrypto.Commitment(nonce, key.PublicKey, incoming.Key);
                        return
                        [
                            new ServerHandshakeEvent.Send(new HandshakeMessage.PairCommit(
                                macId, macName, key.PublicKey, commitment)),
                        ];
                }

            case HandshakeMessage.ClientFinish(var clientProof):
                // Valid only after a Resume Hello for which a stored secret was found.
                if (hello?.Mode != HelloMode.Resume || resumeSecret is not { } resumeKey)
                    throw new HandshakeException("unexpected message");
                if (!MouseCrypto.Verify(clientProof, Labels.Client, resumeKey, transcript))
                    throw new HandshakeException("bad proof");
                (byte[] inbound, byte[] outbound) = MouseCrypto.SessionKeys(
                    key.SharedSecret(hello.Key), resumeKey, transcript);
                IsFinished = true;
                // SecureChannel takes outbound first, the reverse of the order SessionKeys
                // returns.
                return
                [
                    new ServerHandshakeEvent.Established(new SecureChannel(outbound, inbound), hello.DeviceID, hello.DeviceName),
                ];

            case HandshakeMessage.PairNonce(var clientNonce):
                if (hello?.Mode != HelloMode.Pair || sentReveal)
                    throw new HandshakeException("unexpected message");
                // Set before any work, so a repeated PairNonce throws.
                sentReveal = true;
                byte[] sharedSecret = key.SharedSecret(hello.Key);
                pairingSecret = MouseCrypto.PairingSecret(sharedSecret, clientNonce, nonce, hello.DeviceID, macId);
                // The new transcript uses the client's pairing nonce, and both confirm proofs are
                // checked against it.
                transcript = MouseCrypto.Transcript(
                    hello.DeviceID, macId, hello.Key, key.PublicKey, clientNonce, nonce);
                // The code comes from both public keys and both nonces and is handed to the caller
                // in ApprovePairing.
                string code = MouseCrypto.PairingCode(hello.Key, key.PublicKey, clientNonce, nonce);
                return
                [
                    new ServerHandshakeEvent.Send(new HandshakeMessage.PairReveal(nonce)),
                    new ServerHandshakeEvent.ApprovePairing(hello.DeviceID, hello.DeviceName, code),
                ];

            case HandshakeMessage.PairConfirm(var phoneProof):
                // Needs a prior PairNonce, and only one confirmation is accepted.
                if (pairingSecret is not { } ps || phoneConfirmed)
                    throw new HandshakeException("unexpected message");
                if (!MouseCrypto.Verify(phoneProof, Labels.PhoneConfirm, ps, transcript))
                    throw new HandshakeException("bad proof");
                phoneConfirmed = true;
                // Returns an empty list if the user has not approved yet.
                return FinishPairingIfReady();

            default:
                throw new HandshakeException("unexpected message");
        }
    }

    public List<ServerHandshakeEvent> PairingDecision(bool approved)
    {
        // Calls made before PairNonce, after the handshake has finished, or repeated after
        // approval return nothing.
        if (IsFinished || pairingSecret == null || userApproved) return [];
        // A denial rejects even if the phone has already confirmed.
        if (!approved) return RejectWith(RejectReason.Denied);
        userApproved = true;
        return FinishPairingIfReady();
    }

    private List<ServerHandshakeEvent> FinishPairingIfReady()
    {
        // Whichever of PairConfirm and an approving PairingDecision comes second completes the
        // pairing. For example, if the phone confirms first, this returns empty, and the later
        // approval returns PairAccepted, Paired and Finish.
        if (!phoneConfirmed || !userApproved || pairingSecret is not { } secret || hello == null)
            return [];
        IsFinished = true;
        byte[] macProof = MouseCrypto.Proof(Labels.MacConfirm, secret, transcript);
        return
        [
            new ServerHandshakeEvent.Send(new HandshakeMessage.PairAccepted(macProof)),
            new ServerHandshakeEvent.Paired(hello.DeviceID, hello.DeviceName, secret),
            new ServerHandshakeEvent.Finish(),
        ];
    }
}
