namespace TORBETEC.Core.Settings;

/// <summary>System is zero and so the default: the operating system's theme is followed.</summary>
public enum ThemePreference
{
    System,
    Light,
    Dark,
}
