using TORBETEC.Core.Data;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace TORBETEC.App.Views;

/// <summary>
/// A reusable empty-state panel: title, message, optional action.
/// Shows an explanation and a way forward instead of a blank area.
/// </summary>
public sealed partial class EmptyState : UserControl
{
    /// <summary>Raised when the action button is invoked.</summary>
    public event RoutedEventHandler? ActionRequested;

    public EmptyState()
    {
        InitializeComponent();
    }

    /// <summary>The action button, exposed to the panel's owner.</summary>
    public Button Action => ActionButton;

    /// <summary>
    /// Shows the panel built from the core's plain-text advice, resolving
    /// each string through the language service. A null advice hides it.
    /// </summary>
    public void Show(EmptyStateAdvice? advice)
    {
        if (advice is null)
        {
            // Only the panel is hidden; its text and button keep whatever the last advice set.
            Visibility = Visibility.Collapsed;
            return;
        }

        TitleText.Text = Localisation.LanguageService.Get(advice.Title);
        MessageText.Text = Localisation.LanguageService.Get(advice.Message);

        // Clearing the content when there is no action keeps a label from an earlier advice out of
        // the button, since the same panel may be shown again with different advice.
        ActionButton.Content = advice.HasAction
            ? Localisation.LanguageService.Get(advice.ActionLabel)
            : string.Empty;
        ActionButton.Visibility =
            advice.HasAction ? Visibility.Visible : Visibility.Collapsed;

        // Set last, and always when advice is given, so a panel hidden by an earlier null call
        // reappears with its text already in place.
        Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The button is passed on as sender, so a handler sees the button rather than this panel.
    /// </summary>
    private void OnAction(object sender, RoutedEventArgs e) =>
        ActionRequested?.Invoke(sender, e);
}
