/*
 * Two values, Enter and Exit.
 */
namespace Mascot.Overlay.Motion;

internal enum PresenceKind
{
    Enter,
    Exit,
}
