using Microsoft.UI.Xaml;

namespace TORBETEC.App.Localisation;

/// <summary>
/// Localised text that follows the language. In XAML, <c>LiveStrings.Keys="Header=Settings.Theme.Header;PlaceholderText=..."</c>
/// names, per property, the key whose text it shows; in code, <see cref="Track"/> does the same for
/// one property. The text is set at once and again on every language change.
/// </summary>
public sealed class LiveStrings
{
    public static readonly DependencyProperty KeysProperty = DependencyProperty.RegisterAttached(
        "Keys", typeof(string), typeof(LiveStrings), new PropertyMetadata("", OnKeysChanged));

    /// <summary>Tracked elements are held weakly, so a page that goes away is not kept alive by its strings.</summary>
    private static readonly List<(WeakReference<DependencyObject> Target, DependencyProperty Property, string Key)> Tracked = [];
    private static bool _subscribed;

    public static string GetKeys(DependencyObject target) => (string)target.GetValue(KeysProperty);

    public static void SetKeys(DependencyObject target, string value) => target.SetValue(KeysProperty, value);

    /// <summary>Shows the key's text in the property now and after every language change.</summary>
    public static void Track(DependencyObject target, DependencyProperty property, string key)
    {
        target.SetValue(property, LanguageService.Get(key));
        Subscribe();
        Tracked.RemoveAll(entry => !entry.Target.TryGetTarget(out var alive)
            || ReferenceEquals(alive, target) && entry.Property == property);
        Tracked.Add((new WeakReference<DependencyObject>(target), property, key));
    }

    private static void OnKeysChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        foreach (var pair in ((string?)e.NewValue ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var split = pair.IndexOf('=');
            if (split <= 0 || Property(target, pair[..split]) is not { } property) continue;
            Track(target, property, pair[(split + 1)..]);
        }
    }

    /// <summary>The dependency property a name in Keys stands for: a property of the element's type.</summary>
    private static DependencyProperty? Property(DependencyObject target, string name)
    {
        for (var type = target.GetType(); type is not null; type = type.BaseType)
            if (type.GetProperty(name + "Property", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                ?.GetValue(null) is DependencyProperty property) return property;
        return null;
    }

    private static void Subscribe()
    {
        if (_subscribed || LanguageService.Current is not { } language) return;
        _subscribed = true;
        language.LanguageChanged += (_, _) =>
        {
            Tracked.RemoveAll(entry => !entry.Target.TryGetTarget(out _));
            foreach (var (target, property, key) in Tracked.ToArray())
                if (target.TryGetTarget(out var alive)) alive.SetValue(property, LanguageService.Get(key));
        };
    }
}
