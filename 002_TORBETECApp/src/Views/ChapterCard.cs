using TORBETEC.Core.Learn;
using TORBETEC.Core.Localisation;

using Microsoft.UI.Xaml;

namespace TORBETEC.App.Views;

/// <summary>
/// One chapter of the guide, ready to show: the <see cref="Chapter"/> with whether it has been read,
/// laid out for the list. The application model for `LearnListPane`'s rows, as <c>OnboardingRow</c>
/// is for its own.
/// </summary>
public sealed record ChapterCard
  {
  /// <summary>The chapter's id.</summary>
  public required string Id { get; init; }

  /// <summary>"Chapter 10", or "Prologue" and "Epilogue" — the words the chapter itself gives.</summary>
  public required string Number { get; init; }

  /// <summary>The chapter's own title.</summary>
  public required string Title { get; init; }

  /// <summary>One sentence, when the chapter gives one; otherwise empty.</summary>
  public required string Summary { get; init; }

  /// <summary>
  /// Whether the chapter can be opened: <see cref="Chapter.IsReady"/>, on the row itself.
  /// </summary>
  public bool CanOpen { get; init; }

  /// <summary>`Visible` once the chapter has been read — the row's bookmark mark.</summary>
  public Visibility IsRead { get; init; } = Visibility.Collapsed;

  /// <summary>
  /// How long the chapter is to read, or — for one still to be written — that it is not here yet.
  /// The second line of the row.
  /// </summary>
  public required string Status { get; init; }

  /// <summary>An unwritten chapter stands down.</summary>
  public double RowOpacity => CanOpen ? 1 : 0.5;

  /// <summary>
  /// What a screen reader reads for the row — the number, the title and the status on one
  /// announcement, then that it has been read.
  /// </summary>
  public required string AccessibleName { get; init; }

  /// <summary>
  /// <paramref name="strings"/> supplies the words built here — the reading time and the spoken name.
  /// </summary>
  public static ChapterCard From(Chapter chapter, bool read, StringCatalogue strings, string? summary = null)
    {
    // The status is worked out once so the visible second line and the spoken name cannot
    // disagree.
    string status = chapter.IsReady ? ReadingTime(chapter, strings) : strings["Learn.ChapterNotReady"];

    // A chapter that is not ready cannot be opened and is drawn at half opacity, yet its number,
    // title and summary are still shown.
    return new ChapterCard
      {
      Id        = chapter.Id,
      Number    = chapter.Number,
      Title     = chapter.Title,
      Summary   = summary ?? chapter.Summary,

      CanOpen = chapter.IsReady,
      IsRead  = read ? Visibility.Visible : Visibility.Collapsed,
      Status  = status,

      AccessibleName = strings.Format("Learn.A11y.Chapter", chapter.Number, chapter.Title, status) +
                       (read ? " " + strings["Learn.A11y.Read"] : string.Empty),
      };
    }

  /// <summary>
  /// How long a chapter is to read, in minutes, or a short read when it has none.
  /// </summary>
  public static string ReadingTime(Chapter chapter, StringCatalogue strings) => chapter.Minutes > 0 ? strings.Format("Learn.ReadingMinutes", chapter.Minutes) : strings["Learn.ReadingShort"];
  }
