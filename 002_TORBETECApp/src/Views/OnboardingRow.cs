using TORBETEC.Core;
using TORBETEC.Core.Localisation;

using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Media;

using Windows.UI.Text;

namespace TORBETEC.App.Views;

/// <summary>
/// One step, ready to show: whether it is done becomes the mark, the row's dim, and the accent on a
/// title. The words come from the catalogue under keys built from the step's id.
/// </summary>
public sealed record OnboardingRow
  {
  /// <summary>What to do, as a verb — the row's primary line.</summary>
  public required string Title { get; init; }

  /// <summary>What the step is worth — why a thing was asked.</summary>
  public required string Why { get; init; }

  /// <summary>
  /// The page the step points at. Not shown, but present, so a row can be traced back.
  /// </summary>
  public required string PageTag { get; init; }

  /// <summary>Whether the step has been done.</summary>
  public bool Done { get; init; }

  /// <summary>
  /// The one not yet done — the eye's place.
  /// </summary>
  public bool IsNext { get; init; }

  /// <summary>The mark: a tick for a step met, an arrow for the one in front, a ring for the rest.</summary>
  public string Glyph => this is { Done: true } ? "\uE73E" : IsNext ? "\uE768" : "\uE9AE";

  /// <summary>Success colour for a step met, the accent for the one in front, a faint colour for the rest.</summary>
  public Brush Accent => ThemeSwatch.For(Done ? "SystemFillColorSuccessBrush" : IsNext ? "AccentTextFillColorPrimaryBrush" : "TextFillColorTertiaryBrush");

  /// <summary>Semi-bold on the one in front, so the accented word lands on it as well.</summary>
  public FontWeight Weight => IsNext ? FontWeights.SemiBold : FontWeights.Normal;

  /// <summary>A met step stands down.</summary>
  public double Dim => Done ? 0.55 : 1;

  /// <summary>
  /// <paramref name="step"/> tells the mark and the dim; <paramref name="strings"/> tells the words
  /// (the keys built from the step's id).
  /// </summary>
  public static OnboardingRow From(OnboardingStep step, bool isNext, StringCatalogue strings) =>
    new()
    {
    Title = strings[OnboardingKeys.For(step.Id, "Title")],
    Why   = strings[OnboardingKeys.For(step.Id, "Why")],

    PageTag = step.PageTag,
    Done    = step.Done,
    IsNext  = isNext,
    };
  }
