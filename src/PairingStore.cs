using System.Text.Json;

namespace Pointer.Core;

/// <summary>
/// The iPhones paired with this Mac, and the secret each one shares. How a
/// secret looks on disk is up to the protector the caller hands in.
/// </summary>
/// <remarks>
/// Re-pairing a device replaces its record rather than adding a second one, so
/// a rotated secret never leaves the old pair usable. Everything here is
/// synchronous and guarded by one lock.
/// </remarks>
public sealed class PairingStore
{
    /// <param name="path">Where the records live.</param>
    /// <param name="protector">Decides what a secret looks like on disk.</param>
    public PairingStore(string path, ISecretProtector protector)
    {
        this.path = path;
        this.protector = protector;
        gate = new object();
    }

    string path;
    ISecretProtector protector;
    readonly object gate;

    /// <summary>
    /// Every paired device, most recently paired first. What is stored on disk
    /// arrives in whatever order the platform wrote it, and this is the only
    /// way the order becomes defined.
    /// </summary>
    public IReadOnlyList<Peer> Peers
    {
        get
        {
            lock (gate)
            {
                return Entries
                    .OrderByDescending(e => e.PairedAt)
                    .Select(e => new Peer(e.Id, e.Name, e.PairedAt))
                    .ToList();
            }
        }
    }

    /// <summary>
    /// The secret this device pairs with, or <c>null</c> when it has never
    /// been paired or its record will not open, in which case the honest
    /// answer is to pair again.
    /// </summary>
    public byte[]? SecretFor(string id)
    {
        lock (gate)
        {
            var entry = Entries.FirstOrDefault(e => e.Id == id);
            if (entry is null) return null;

            try
            {
                var secret = protector.Unprotect(entry.Secret);
                return secret.Length == 32 ? secret : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>Stores a device's secret, replacing any record it already had.</summary>
    public void Save(byte[] secret, string id, string name)
    {
        lock (gate)
        {
            Entries.RemoveAll(e => e.Id == id);
            Entries.Add(new Entry(id, name, DateTimeOffset.Now, protector.Protect(secret)));
            Write();
        }
    }

    public void Remove(string id)
    {
        lock (gate)
        {
            Entries.RemoveAll(e => e.Id == id);
            Write();
        }
    }

    /// <summary>
    /// Records are read lazily, and a broken file is a list nobody can pair
    /// with, never a crash.
    /// </summary>
    List<Entry>? entries;

    List<Entry> Entries
    {
        get
        {
            if (entries is not null) return entries;
            try
            {
                entries = File.Exists(path)
                    ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllBytes(path)) ?? []
                    : [];
            }
            catch (JsonException)
            {
                entries = [];
            }
            return entries;
        }
    }

    void Write()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(Entries));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>One paired device, without its secret.</summary>
    public sealed record Peer(string Id, string Name, DateTimeOffset PairedAt);

    /// <summary>One record on disk: the device and its secret sealed.</summary>
    sealed record Entry(string Id, string Name, DateTimeOffset PairedAt, byte[] Secret);
}
