/*
 * Enumerations shared across the core: handshake mode, rejection reasons, pointer tools and
 * colors, screen blanking, slide commands, presentation apps and host permissions. Each member
 * carries an explicit integer value, so reordering members leaves every value unchanged.
 */
namespace Pointer.Core;

public enum HelloMode
{
  Resume = 0,
  Pair = 1,
}

public enum RejectReason
{
  UnknownDevice = 0,
  VersionMismatch = 1,
  Denied = 2,
  ProtocolError = 3,
}

public enum PointerTool
{
  Laser = 0,
  Spotlight = 1,
  Magnifier = 2,
  Pen = 3,
}

public enum PointerColor
{
  Red = 0,
  Green = 1,
  Blue = 2,
  Yellow = 3,
  Magenta = 4,
  White = 5,
}

public enum BlankScreen
{
  None = 0,
  Black = 1,
  White = 2,
}

public enum SlideCommand
{
  Next = 0,
  Previous = 1,
  First = 2,
  Last = 3,
  StartFromBeginning = 4,
  StartFromCurrent = 5,
  End = 6,
}

public enum PresentationApp
{
  Keynote = 0,
  PowerPoint = 1,
  GoogleSlides = 2,
  Pdf = 3,
  Impress = 4,
  Other = 5,
}

public enum HostPermission
{
  Accessibility = 0,
  ScreenRecording = 1,
  Automation = 2,
}
