using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace TORBETEC.App.Services;

/// <summary>
/// Keeps one instance of a page alive across navigations, so its input, running jobs and
/// subscriptions survive leaving it. The navigation service releases every kept page when it
/// rebuilds the pages (after a language change).
/// </summary>
public static class PageSession
{
    private static readonly HashSet<Page> Kept = new(ReferenceEqualityComparer.Instance);

    /// <summary>Called from a page's constructor: the frame reuses this instance on every visit.</summary>
    public static void Keep(Page page)
    {
        page.NavigationCacheMode = NavigationCacheMode.Required;
        Kept.Add(page);
    }

    /// <summary>Whether the page is still kept; a page's Unloaded handler unsubscribes only when it is not.</summary>
    public static bool IsKept(Page page) => Kept.Contains(page);

    /// <summary>Lets every kept page go, so the next visit builds a new one.</summary>
    internal static void ReleaseAll()
    {
        foreach (var page in Kept) page.NavigationCacheMode = NavigationCacheMode.Disabled;
        Kept.Clear();
    }
}
