namespace TORBETEC.Core.Learn;

/// <summary>
/// The <c>:::name</c> callouts of the chapter dialect; the lower-cased member names are what
/// authors write.
/// </summary>
public enum CalloutKind
{
    Note,
    Tip,
    Warning,
    Trap,
    Aside,
    Try,
}
