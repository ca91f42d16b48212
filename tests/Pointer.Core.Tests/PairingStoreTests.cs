using System.Security.Cryptography;

namespace Pointer.Core.Tests;

/// <summary>Job 7: remember pairings.</summary>
public class PairingStoreTests
{
    static string NewPath() => Path.Combine(Directory.CreateTempSubdirectory().FullName, "data", "pairings.json");

    [Fact]
    public void RecordsAreReplacedOrderedRemovedAndKeptAcrossRestarts()
    {
        var path = NewPath();
        var store = new PairingStore(path, new PlainSecretProtector());
        var first = MouseCrypto.RandomBytes();
        var second = MouseCrypto.RandomBytes();
        var rotated = MouseCrypto.RandomBytes();

        store.Save(first, "a", "Phone A");
        store.Save(second, "b", "Phone B");
        store.Save(rotated, "a", "Phone A2");

        var restarted = new PairingStore(path, new PlainSecretProtector());
        Assert.Equal([("a", "Phone A2"), ("b", "Phone B")], restarted.Peers.Select(p => (p.Id, p.Name)));
        Assert.Equal(rotated, restarted.SecretFor("a"));
        Assert.Equal(second, restarted.SecretFor("b"));

        restarted.Remove("a");

        Assert.Null(new PairingStore(path, new PlainSecretProtector()).SecretFor("a"));
        Assert.Equal(["b"], restarted.Peers.Select(p => p.Id));
    }

    [Fact]
    public void SecretIsNullWhenUnknownUnreadableOrNot32Bytes()
    {
        var path = NewPath();
        new PairingStore(path, new PlainSecretProtector()).Save(new byte[16], "short", "Short");
        new PairingStore(path, new PlainSecretProtector()).Save(MouseCrypto.RandomBytes(), "locked", "Locked");

        Assert.Null(new PairingStore(path, new PlainSecretProtector()).SecretFor("nobody"));
        Assert.Null(new PairingStore(path, new PlainSecretProtector()).SecretFor("short"));
        Assert.Null(new PairingStore(path, new RefusingProtector()).SecretFor("locked"));
    }

    [Fact]
    public void BrokenFileIsAnEmptyList()
    {
        var path = NewPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "{ not json");

        var store = new PairingStore(path, new PlainSecretProtector());

        Assert.Empty(store.Peers);
        Assert.Null(store.SecretFor("a"));
    }

    /// <summary>A protector whose key is gone, as a caller's platform store can be.</summary>
    sealed class RefusingProtector : ISecretProtector
    {
        public byte[] Protect(byte[] secret) => secret;
        public byte[] Unprotect(byte[] stored) => throw new CryptographicException("key gone");
    }
}
