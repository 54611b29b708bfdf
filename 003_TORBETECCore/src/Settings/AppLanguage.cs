namespace TORBETEC.Core.Settings;

/// <summary>System is zero and so the default: the operating system's language is followed.</summary>
public enum AppLanguage
{
    System,
    English,
    German,
    Romanian,
}
