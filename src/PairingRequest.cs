namespace Pointer.Core;

/// <summary>
/// An iPhone that is waiting for an answer to its pairing request. The
/// wrapper surfaces the request and releases this handle once the presenter
/// has said yes or no.
/// </summary>
public sealed class PairingRequest
{
    /// <summary>Identifies this request.</summary>
    public Guid Id { get; } = Guid.NewGuid();

    public string DeviceName { get; }

    /// <summary>The code the presenter is comparing against their iPhone.</summary>
    public string Code { get; }

    Action<bool>? respond;

    internal PairingRequest(string deviceName, string code, Action<bool> respond)
    {
        this.DeviceName = deviceName;
        this.Code = code;
        this.respond = respond;
    }

    /// <summary>Says yes or no; a second answer is ignored.</summary>
    public void Answer(bool approved)
    {
        Interlocked.Exchange(ref respond, null)?.Invoke(approved);
    }

    /// <summary>Drops the handler, so a later answer is ignored.</summary>
    internal void Cancel() => respond = null;
}
