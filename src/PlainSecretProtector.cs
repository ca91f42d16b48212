namespace Pointer.Core;

/// <summary>
/// Stores secrets unchanged.
/// </summary>
public sealed class PlainSecretProtector : ISecretProtector
{
    public byte[] Protect(byte[] secret) => secret;

    public byte[] Unprotect(byte[] stored) => stored;
}
