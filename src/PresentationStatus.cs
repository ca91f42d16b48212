/*
 * Immutable record of a presentation's state, where null fields mean the value is unknown.
 */
namespace Pointer.Core;

public sealed record PresentationStatus(
    PresentationApp? App,
    string? AppName,
    bool IsPlaying,
    int? Slide,
    int? SlideCount,
    string? Notes,
    BlankScreen Blank,
    PresentationApp? AppOverride)
{
    /// <summary>
    /// Shared default instance: every optional field null, not playing, no blank screen.
    /// </summary>
    public static readonly PresentationStatus Empty = new(
        null, null, false, null, null, null, BlankScreen.None, null);
}
