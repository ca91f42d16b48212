/*
 * Immutable record of a host's identity, its displays and missing permissions.
 */
namespace Pointer.Core;

public sealed record HostInfo(
    string Name,
    string Platform,
    string AppVersion,
    DisplayInfo[] Displays,
    uint PresentationDisplay,
    HostPermission[] MissingPermissions);
