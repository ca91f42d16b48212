namespace Pointer.Core;

public sealed record ClientHello(
    int Version,
    HelloMode Mode,
    string DeviceID,
    string DeviceName,
    byte[] Key,
    byte[] Nonce);
