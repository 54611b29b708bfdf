namespace TORBETEC.Core.Chat;

/// Who a turn is from.
public static class ChatRole
{
    /// <summary>
    /// Constants are copied into callers at compile time; changing one needs rebuilding them.
    /// </summary>
    public const string System = "system";
    public const string User = "user";
    public const string Assistant = "assistant";
}
