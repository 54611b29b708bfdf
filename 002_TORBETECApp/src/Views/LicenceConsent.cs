using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using TORBETEC.Core.Localisation;

namespace TORBETEC.App.Views;

/// <summary>
/// The box the user ticks to say it has read the licence, with a hint beneath it. The box stays
/// disabled until the licence link has been clicked.
/// </summary>
internal sealed class LicenceConsent
  {
  /// <summary>The consent box.</summary>
  public CheckBox Box { get; }

  /// <summary>The hint shown until the licence has been opened.</summary>
  public TextBlock Hint { get; }

  /// <summary>
  /// <paramref name="content"/> is what stands beside the box; <paramref name="hint"/> the text beneath it.
  /// </summary>
  public LicenceConsent(object content, string hint)
    {
    // The box starts disabled; only UnlockWith enables it, so a user cannot tick it before opening
    // the licence.
    Box = new CheckBox { IsEnabled = false, Content = content};

    Hint = new TextBlock
      {
      Text       = hint,
      TextWrapping = TextWrapping.Wrap,
      Foreground = ThemeSwatch.For("TextFillColorSecondaryBrush"),
      };
    }

  /// <summary>
  /// Opens the box — the moment the user has opened the licence, which is not the box being ticked.
  /// </summary>
  public void UnlockWith(HyperlinkButton licence) =>
    licence.Click += (_, _) =>
      {
      // Enabling does not tick the box; consent still needs the user's own click.
      Box.IsEnabled   = true;
      Hint.Visibility = Visibility.Collapsed;
      };

  /// <summary>Back to the state the constructor left it in.</summary>
  public void Reset()
    {
    // Unchecking comes first so a reset never leaves a ticked box that is merely disabled.
    Box.IsChecked   = false;
    Box.IsEnabled   = false;
    Hint.Visibility = Visibility.Visible;
    }
  }
