/*
 * Picks a template per item: a ChatBubble whose Role is exactly "user" gets User; anything else,
 * including system turns and non-bubble items, gets Assistant.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace TORBETEC.App.Views;

/// <summary>Picks the user vs assistant bubble template by <see cref="ChatBubble.Role"/>.</summary>
public sealed class ChatBubbleTemplateSelector : DataTemplateSelector
{
    public DataTemplate? User { get; set; }
    public DataTemplate? Assistant { get; set; }

    protected override DataTemplate? SelectTemplateCore(object item)
        => item is ChatBubble { Role: "user" } ? User : Assistant;

    /// <summary>
    /// Ignores the container and defers to the item-only overload, so both lookups choose alike.
    /// </summary>
    protected override DataTemplate? SelectTemplateCore(object item, DependencyObject container)
        => SelectTemplateCore(item);
}
