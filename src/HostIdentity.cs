namespace Pointer.Core;


/// <summary>
/// This Mac's stable identity, which the iPhone keeps next to the pairing so
/// it recognises the Mac.
/// </summary>
/// <remarks>
/// The ID is generated once and never changes, even when the Mac's name does.
/// No secret lives here; pairing records are unrelated.
/// </remarks>
public static class HostIdentity
{
    /// <param name="path">One line: the ID's canonical spelling, upper-case.</param>
    /// <returns>The ID, generated and stored first if there is none.</returns>
    public static string LoadOrCreate(string path)
    {
        if (File.Exists(path))
        {
            var existing = File.ReadAllText(path).Trim();

            if (existing.Length > 0)
                return existing;
        }

        var id = Guid.NewGuid().ToString().ToUpperInvariant();

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, id);

        return id;
    }
}
