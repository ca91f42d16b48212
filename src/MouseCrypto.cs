using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using ChaCha20Poly1305 = Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305;

namespace Pointer.Core;

public sealed class MouseCryptoException : Exception
{
    public MouseCryptoException(string message) : base(message) { }
}

public sealed class X25519KeyPair
{
    readonly X25519PrivateKeyParameters key;

    public X25519KeyPair() : this(new X25519PrivateKeyParameters(new SecureRandom()))
    {
    }

    private X25519KeyPair(X25519PrivateKeyParameters key)
    {
        this.key = key;
        PublicKey = key.GeneratePublicKey().GetEncoded();
    }

    public static X25519KeyPair FromPrivateKey(byte[] raw) =>
        new(new X25519PrivateKeyParameters(raw, 0));

    public byte[] PublicKey { get; }

    // Returns the 32-byte X25519 shared secret with the peer's public key.
    public byte[] SharedSecret(byte[] peerPublicKey)
    {
        MouseCrypto.CheckPublicKey(peerPublicKey);
        var shared = new byte[32];
        try
        {
            key.GenerateSecret(new X25519PublicKeyParameters(peerPublicKey, 0), shared, 0);
        }
        catch (InvalidOperationException)
        {
            throw new MouseCryptoException("invalid key");
        }
        return shared;
    }
}

public static class MouseCrypto
{
    public static byte[] RandomBytes(int count = 32) => RandomNumberGenerator.GetBytes(count);

    internal static void CheckPublicKey(byte[] key)
    {
        if (key.Length != 32)
            throw new MouseCryptoException("invalid key");
    }

    static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s);

    static byte[] Concat(byte[] a, byte[] b)
    {
        var result = new byte[a.Length + b.Length];
        a.CopyTo(result, 0);
        b.CopyTo(result, a.Length);
        return result;
    }

    // Length-prefixed domain separation. Do not replace with byte concatenation:
    // ("ab","c") vs ("a","bc") would then commit to the same pairing code.
    public static byte[] Sha256(params byte[][] parts)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> length = stackalloc byte[4];
        foreach (var part in parts)
        {
            BinaryPrimitives.WriteUInt32BigEndian(length, (uint)part.Length);
            hash.AppendData(length);
            hash.AppendData(part);
        }
        return hash.GetHashAndReset();
    }

    public static byte[] Commitment(byte[] macNonce, byte[] macKey, byte[] phoneKey) =>
        Sha256(Utf8("mouse-commit"), macNonce, macKey, phoneKey);

    public static string PairingCode(byte[] phoneKey, byte[] macKey, byte[] phoneNonce, byte[] macNonce)
    {
        var value = BinaryPrimitives.ReadUInt32BigEndian(
            Sha256(Utf8("mouse-code"), phoneKey, macKey, phoneNonce, macNonce));
        return (value % 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
    }

    public static byte[] PairingSecret(byte[] shared, byte[] phoneNonce, byte[] macNonce, string deviceId, string macId) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, Concat(phoneNonce, macNonce),
            Utf8("mouse-pairing-v2|" + deviceId + "|" + macId));

    public static byte[] Transcript(string deviceId, string macId, byte[] phoneKey,
        byte[] macKey, byte[] phoneNonce, byte[] macNonce) =>
        Sha256(Utf8("mouse-v2"), Utf8(deviceId), Utf8(macId), phoneKey, macKey, phoneNonce, macNonce);

    public static byte[] Proof(string label, byte[] secret, byte[] transcript) =>
        HMACSHA256.HashData(secret, Concat(Utf8(label), transcript));

    // Constant-time proof verification. Never compare proof bytes with `==`,
    // `memcmp`, or memcmp-equivalent helpers: the timing leak is sufficient for
    // an online oracle attack against the pairing secret.
    public static bool Verify(byte[] proof, string label, byte[] secret, byte[] transcript) =>
        CryptographicOperations.FixedTimeEquals(proof, Proof(label, secret, transcript));

    public static (byte[] CK, byte[] SK) SessionKeys(byte[] shared, byte[] secret, byte[] transcript)
    {
        byte[] Derive(string label) => HKDF.DeriveKey(
            HashAlgorithmName.SHA256, shared, 32, secret, Concat(Utf8(label), transcript));
        return (Derive("mouse-c2s"), Derive("mouse-s2c"));
    }
}

public sealed class SecureChannel
{
    // Two-key, per-direction design: the wire frame carries no counter and no
    // nonce. Each side seals with its own key and counts 0, 1, 2... from zero;
    // the peer opens with the same key and the same implicit counter.
    byte[] sendKey, receiveKey;
    ulong sendCounter, receiveCounter;
    readonly object gate;

    public SecureChannel(byte[] sendKey, byte[] receiveKey)
    {
        this.sendKey = sendKey;
        this.receiveKey = receiveKey;
        gate = new object();
    }

    // Both endpoints must derive the same nonce. Only counter is AEAD input
    // because the two-key channel already accounts for side and direction.
    static byte[] Nonce(ulong counter)
    {
        var nonce = new byte[12];
        // 4 zero bytes, then the 8-byte big-endian counter.
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), counter);
        return nonce;
    }

    public byte[] Seal(byte[] plaintext)
    {
        lock (gate)
        {
            var cipher = new ChaCha20Poly1305();
            cipher.Init(true, new AeadParameters(new KeyParameter(sendKey), 128, Nonce(sendCounter)));
            var output = new byte[cipher.GetOutputSize(plaintext.Length)];
            var produced = cipher.ProcessBytes(plaintext, 0, plaintext.Length, output, 0);
            cipher.DoFinal(output, produced);
            sendCounter++;
            return output;
        }
    }

    // The receive counter advances independently of the send counter and only
    // after a frame has been authenticated.
    public byte[] Open(byte[] frame)
    {
        lock (gate)
        {
            if (frame.Length < 16) throw new MouseCryptoException("decryption failed");
            try
            {
                var cipher = new ChaCha20Poly1305();
                cipher.Init(false, new AeadParameters(new KeyParameter(receiveKey), 128, Nonce(receiveCounter)));
                var output = new byte[cipher.GetOutputSize(frame.Length)];
                var produced = cipher.ProcessBytes(frame, 0, frame.Length, output, 0);
                produced += cipher.DoFinal(output, produced);
                receiveCounter++;
                return produced == output.Length ? output : output[..produced];
            }
            catch (InvalidCipherTextException)
            {
                throw new MouseCryptoException("decryption failed");
            }
        }
    }
}
