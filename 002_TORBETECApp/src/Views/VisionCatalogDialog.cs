/*
 * Shows one confirmation dialog before a catalogue vision model is downloaded and returns the
 * user's consents, or null when the download should not go ahead. ConfirmAsync first works out how
 * many bytes are still to fetch and whether they fit. It then stacks the model summary, source
 * details, optional runtime and safety warnings, the licence links and the accept checkbox into a
 * scrollable panel. Checkbox events keep the Download button's state in step with those
 * conditions. After the dialog closes, the same conditions are tested again before a Consent is
 * built.
 */
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Models;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;

namespace TORBETEC.App.Views;

/// <summary>
/// One plain <see cref="ContentDialog"/> asks for both consents: that the
/// licence is accepted on the user's behalf, and - when the model ships
/// without its safety checker - that this is understood. The second is a
/// checkbox, never a second dialog.
///
/// The accept box stays disabled until the licence link has been
/// followed, and the primary button mirrors every condition, free disk
/// space included.
/// </summary>
internal sealed class VisionCatalogDialog(XamlRoot root, StringCatalogue strings) {
    private readonly XamlRoot xamlRoot = root;
    private readonly StringCatalogue catalogue = strings;

    /// <summary>
    /// Resolves to null on cancel or when any condition fails; otherwise the licence flag is always
    /// true and the safety flag records the second checkbox.
    /// </summary>
    public async Task<Consent?> ConfirmAsync(
        VisionCatalogModel entry, string destination,
        long? freeBytes, bool runtimeMissing) {
        // Only the unfetched remainder must fit: a 5,000-byte model with 1,200 bytes already
        // partial needs 3,800, and the Max clamps to zero if the partial data exceeds the size.
        long missing = Math.Max(0L, entry.SizeBytes - entry.PartialBytes);
        // Unknown free space counts as fitting, so a null freeBytes never blocks the download.
        bool fits = !freeBytes.HasValue || freeBytes.Value >= missing;

        var content = new StackPanel { Spacing = 10, MaxWidth = 560 };
        content.Children.Add(new TextBlock {
            Text = entry.SummaryFor(catalogue.Language),
            TextWrapping = TextWrapping.Wrap,
        });
        // Lines for absent free space or resume data are empty strings; TrimEnd strips the
        // newlines they leave at the end of the joined block.
        content.Children.Add(new TextBlock {
            IsTextSelectionEnabled = true,
            TextWrapping = TextWrapping.Wrap,
            Text = string.Join("\n", [
                catalogue.Format("Models.Catalog.Source", entry.Repo, entry.ShortRevision),
                catalogue.Format("Vision.CatalogBase", entry.BaseModel, entry.Scheduler,
                    entry.NativeSize),
                catalogue.Format("Models.Catalog.Size", entry.SizeLabel,
                    catalogue.Format("Vision.CatalogFiles", entry.Files.Length)),
                catalogue.Format("Models.Catalog.Destination",
                    Path.Combine(destination, entry.FolderName)),
                freeBytes is null ? "" : catalogue.Format("Models.Catalog.Free",
                    VisionCatalogModel.Bytes(freeBytes.Value)),
                entry.PartialBytes > 0
                    ? catalogue.Format("Models.Catalog.Resume",
                        VisionCatalogModel.Bytes(entry.PartialBytes))
                    : "",
            ]).TrimEnd(),
        });
        if (runtimeMissing) {
            content.Children.Add(new TextBlock {
                Text = catalogue["Vision.CatalogRuntime"],
                TextWrapping = TextWrapping.Wrap,
            });
        }

        // Stays null when the model ships with its safety checker, and Allowed then treats the
        // safety condition as met.
        CheckBox? safety = null;
        if (!entry.SafetyChecker) {
            content.Children.Add(new TextBlock {
                Text = catalogue["Vision.NoSafetyWarning"],
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeSwatch.For("SystemFillColorCautionBrush"),
            });
            safety = new CheckBox {
                Content = new TextBlock {
                    Text = catalogue["Vision.NoSafetyAccept"],
                    TextWrapping = TextWrapping.Wrap,
                },
            };
            content.Children.Add(safety);
        }

        content.Children.Add(new TextBlock {
            Text = catalogue.Format("Models.Catalog.Licence", entry.Licence),
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold,
        });
        var links = new StackPanel {
            Orientation = Orientation.Horizontal, Spacing = 12,
        };
        // The licence link must be the first hyperlink added, because the accept box is unlocked
        // by the first HyperlinkButton in this row.
        links.Children.Add(new HyperlinkButton {
            Content = catalogue["Models.Catalog.ReadLicence"],
            NavigateUri = new Uri(entry.LicenceUrl),
            Padding = new Thickness(0),
        });
        links.Children.Add(new HyperlinkButton {
            Content = catalogue["Models.Catalog.ModelCard"],
            NavigateUri = new Uri(entry.CardUrl),
            Padding = new Thickness(0),
        });
        // The source link is optional and appears only for an absolute https address; the licence
        // and card links above use the Uri constructor, which throws on a malformed string.
        if (Uri.TryCreate(entry.SourceUrl, UriKind.Absolute, out Uri? sourceUri)
            && sourceUri.Scheme == Uri.UriSchemeHttps) {
            links.Children.Add(new HyperlinkButton {
                Content = catalogue["Models.Catalog.SourceLink"],
                NavigateUri = sourceUri,
                Padding = new Thickness(0),
            });
        }
        content.Children.Add(links);
        var consent = new TextBlock {
            Text = catalogue.Format("Models.Catalog.Accept", entry.Licence),
            TextWrapping = TextWrapping.Wrap,
        };
        // The accept box stays off until the licence link has been opened.
        var gated = new LicenceConsent(
            consent, catalogue["Models.Catalog.OpenLicenceFirst"]);
        // First() relies on the licence link being added before the card and source links.
        gated.UnlockWith(links.Children.OfType<HyperlinkButton>().First());
        CheckBox accepted = gated.Box;
        content.Children.Add(accepted);
        content.Children.Add(gated.Hint);
        // This warning is the only visible reason for a disabled button when space runs short,
        // since Allowed also requires fits.
        if (!fits) {
            content.Children.Add(new TextBlock {
                Text = catalogue.Format("Models.Catalog.NoSpace",
                    VisionCatalogModel.Bytes(missing)),
                TextWrapping = TextWrapping.Wrap,
                Foreground = ThemeSwatch.For("SystemFillColorCriticalBrush"),
            });
        }
        content.Children.Add(new TextBlock {
            Text = catalogue["Vision.CatalogDirect"],
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeSwatch.For("TextFillColorSecondaryBrush"),
        });

        // Close is the default button, so pressing Enter cancels. The primary button starts
        // disabled to match Allowed while the boxes are unchecked.
        var dialog = new ContentDialog {
            XamlRoot = xamlRoot,
            Title = catalogue.Format("Models.Catalog.Title", entry.Name),
            Content = new ScrollViewer { MaxHeight = 520, Content = content },
            PrimaryButtonText = catalogue["Models.Catalog.Download"],
            CloseButtonText = catalogue["Common.Cancel"],
            DefaultButton = ContentDialogButton.Close,
            IsPrimaryButtonEnabled = false,
        };

        // The primary button is re-decided on every change rather than
        // once when the dialog opens, so accepting never strands it.
        bool Allowed() => fits && accepted.IsChecked == true
            && (safety is null || safety.IsChecked == true);
        // Each checkbox toggle reruns the full test, so unchecking either box disables Download
        // again.
        void Recompute() => dialog.IsPrimaryButtonEnabled = Allowed();
        accepted.Checked += (_, _) => Recompute();
        accepted.Unchecked += (_, _) => Recompute();
        // Without a safety box only the accept box drives the button.
        if (safety is not null) {
            safety.Checked += (_, _) => Recompute();
            safety.Unchecked += (_, _) => Recompute();
        }

        // Allowed is tested again after the dialog closes, so a primary result only yields consent
        // if every condition still holds at that moment.
        return await dialog.ShowAsync() != ContentDialogResult.Primary || !Allowed()
            ? null
            : new Consent(true, safety?.IsChecked == true);
    }

    /// <summary>The two boxes the dialog resolves to.</summary>
    public sealed record Consent(bool Licence, bool SafetyNotice);
}
