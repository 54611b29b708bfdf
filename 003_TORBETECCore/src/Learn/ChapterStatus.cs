/*
 * Four publication states for a chapter; catalogue navigation skips all but Ready.
 */
namespace TORBETEC.Core.Learn;

public enum ChapterStatus
{
    Ready,
    Draft,
    Placeholder,
    Planned,
}
