/*
 * Immutable record describing one display's identifier, name, dimensions and main-display flag.
 */
namespace Pointer.Core;

public sealed record DisplayInfo(uint Id, string Name, double Width, double Height, bool IsMain);
