namespace Pointer.Core;

public enum HelloMode { Pair, Reconnect }

public sealed record ClientHello(
    int Version,
    HelloMode Mode,
    string DeviceID,
    string DeviceName,
    byte[] Key,
    byte[] Nonce);
