/*
 * Fixed protocol constants: label strings, the protocol version, the DNS-SD service type, the TXT
 * record keys and platform value, and a frame size limit.
 */
namespace Pointer.Core;

static class Labels
{
  public const string Server = "mouse-server";
  public const string Client = "mouse-client";
  public const string PhoneConfirm = "mouse-pair-phone";
  public const string MacConfirm = "mouse-pair-mac";
}

public static class PointerProtocol
{
  public const int Version = 1;
  public const string ServiceType = "_prespointer._tcp";
  public const string TxtMacIdKey = "id";
  public const string TxtVersionKey = "v";
  public const string TxtPlatformKey = "os";
  public const string WindowsPlatform = "windows";
  /// <summary>
  /// 1048576 bytes is 1 MiB (1024 × 1024).
  /// </summary>
  public const int MaxFrameLength = 1048576;
}
