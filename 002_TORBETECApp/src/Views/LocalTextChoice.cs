using System.ComponentModel;

using TORBETEC.Core.Data;
using TORBETEC.Core.Localisation;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace TORBETEC.App.Views;

/// <summary>
/// One selectable local text source in the index pane.
/// </summary>
public sealed class LocalTextChoice : INotifyPropertyChanged
  {
  /// <summary>
  /// Holds the selection state so the setter can skip a notification when the value does not
  /// change.
  /// </summary>
  bool _isSelected;

  /// <summary>
  /// Initialises the source plus its one-line class/language description.
  /// </summary>
  /// <param name="source">Catalogue entry being shown.</param>
  /// <param name="detail">Pre-composed one-line "Class, Language" string.</param>
  public LocalTextChoice(LocalTextSource source, string detail)
    {
    Source = source;
    Detail = detail;
    }

  /// <summary>
  /// Text catalogue entry for this choice.
  /// </summary>
  public LocalTextSource Source { get; }

  /// <summary>
  /// User-facing text source name.
  /// </summary>
  public string Name => Source.Name;

  /// <summary>
  /// Pre-composed "Class, Language" description shown beneath <see cref="Name"/>.
  /// </summary>
  public string Detail { get; }

  /// <summary>
  /// Path of the text source.
  /// </summary>
  public string Path => Source.Path;

  /// <summary>
  /// Whether this choice is currently selected.
  /// </summary>
  public bool IsSelected
    {
    get => _isSelected;
    set
      {
      // Setting the same value raises nothing, so bindings are not refreshed for a no-op.
      if (_isSelected == value)
        return;

      _isSelected = value;
      // Only IsSelected notifies; Name, Detail and Path are read once from the source and never
      // announce changes.
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
      }
    }

  /// <summary>
  /// Raised when <see cref="IsSelected"/> changes.
  /// </summary>
  public event PropertyChangedEventHandler? PropertyChanged;
  }
