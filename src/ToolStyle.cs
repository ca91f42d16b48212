/*
 * Immutable record pairing a pointer tool with its color, size and trail flag.
 */
namespace Pointer.Core;

public sealed record ToolStyle(PointerTool Tool, PointerColor Color, double Size, bool Trail);
