/*
 * Builds and shows a confirmation dialog for downloading a catalogue model, returning true only
 * when the reader pressed Download, ticked the consent box and the outstanding bytes fit in the
 * known free space. The outstanding size and the fit are worked out first. Then the method stacks
 * summary, source, architecture, size, destination and licence text, followed by link buttons and
 * a consent box built by LicenceConsent, which is handed the licence link. The Download button
 * starts disabled and is re-enabled by checkbox events, and the same conditions are checked again
 * after the dialog closes.
 */
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Models;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace TORBETEC.App.Views;

/// <summary>
/// Confirms a downloadable model before anything is fetched.
/// </summary>
internal sealed class ExternalCatalogDialog(XamlRoot root, StringCatalogue strings) {
    /// <summary>True when the reader confirmed a fitting catalogue entry.</summary>
    public async Task<bool> ConfirmAsync(
        ExternalCatalogModel entry, string destination, long? freeBytes) {
        // Bytes already held by a partial download are subtracted, and the result is clamped at
        // zero: a 4 GB model with 1 GB partial leaves 3 GB, and a partial larger than the stated
        // size leaves 0.
        var remaining = Math.Max(0L, entry.SizeBytes - entry.PartialBytes);
        // Unknown free space (null) counts as fitting; otherwise, with 3 GB remaining, 2.5 GB free
        // makes this false.
        var fits = freeBytes is not { } free || free >= remaining;

        var details = new StackPanel { Spacing = 10, MaxWidth = 560 };
        details.Children.Add(new TextBlock { Text = entry.SummaryFor(strings.Language), TextWrapping = TextWrapping.Wrap });
        // The revision is cut to at most 12 characters. The free and resume lines become empty
        // strings when they don't apply, and TrimEnd only removes the trailing newlines these
        // leave behind.
        details.Children.Add(new TextBlock {
            IsTextSelectionEnabled = true,
            TextWrapping = TextWrapping.Wrap,
            Text = string.Join('\n',
                strings.Format("Models.Catalog.Source", entry.Repo,
                    entry.Revision[..Math.Min(12, entry.Revision.Length)]),
                strings.Format("Models.Catalog.Architecture", entry.FamilyLabel, entry.Layers, entry.Heads, entry.KvHeads),
                strings.Format("Models.Catalog.Size", entry.SizeLabel, string.Join(", ", entry.Files.Select(f => f.Name))),
                strings.Format("Models.Catalog.Destination", Path.Combine(destination, entry.FolderName)),
                freeBytes is { } f ? strings.Format("Models.Catalog.Free", ExternalCatalogModel.Bytes(f)) : "",
                entry.PartialBytes > 0
                    ? strings.Format("Models.Catalog.Resume", ExternalCatalogModel.Bytes(entry.PartialBytes))
                    : "").TrimEnd(),
        });
        details.Children.Add(new TextBlock {
            Text = strings.Format("Models.Catalog.Licence", entry.Licence),
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold,
        });

        // The licence and model card are always linked; the source link is only
        // offered for an absolute https address.
        var links = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        // Kept in a variable because the consent helper below is given this exact button.
        var licence = new HyperlinkButton { Content = strings["Models.Catalog.ReadLicence"], NavigateUri = new(entry.LicenceUrl), Padding = new(0) };
        links.Children.Add(licence);
        links.Children.Add(new HyperlinkButton { Content = strings["Models.Catalog.ModelCard"], NavigateUri = new(entry.CardUrl), Padding = new(0) });
        if (Uri.TryCreate(entry.SourceUrl, UriKind.Absolute, out var source) && source.Scheme == Uri.UriSchemeHttps)
            links.Children.Add(new HyperlinkButton { Content = strings["Models.Catalog.SourceLink"], NavigateUri = source, Padding = new(0) });
        details.Children.Add(links);
        var accept = new TextBlock {
            Text = strings.Format("Models.Catalog.Accept", entry.Licence),
            TextWrapping = TextWrapping.Wrap,
        };
        var reading = new LicenceConsent(accept, strings["Models.Catalog.OpenLicenceFirst"]);
        reading.UnlockWith(licence);
        var consent = reading.Box;
        details.Children.Add(consent);
        details.Children.Add(reading.Hint);

        // The warning quotes the bytes still to download, not the full model size.
        if (!fits)
            details.Children.Add(new TextBlock {
                Text = strings.Format("Models.Catalog.NoSpace", ExternalCatalogModel.Bytes(remaining)),
                TextWrapping = TextWrapping.Wrap,
                Foreground = ThemeSwatch.For("SystemFillColorCriticalBrush"),
            });
        details.Children.Add(new TextBlock {
            Text = strings["Models.Catalog.Direct"],
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeSwatch.For("TextFillColorSecondaryBrush"),
        });

        // Close is the default button so Enter cancels, and Download stays disabled until Sync
        // enables it.
        var dialog = new ContentDialog {
            XamlRoot = root,
            Title = strings.Format("Models.Catalog.Title", entry.Name),
            Content = new ScrollViewer { MaxHeight = 520, Content = details },
            PrimaryButtonText = strings["Models.Catalog.Download"],
            CloseButtonText = strings["Common.Cancel"],
            DefaultButton = ContentDialogButton.Close,
            IsPrimaryButtonEnabled = false,
        };
        // The fit is fixed when the dialog opens, so without enough space ticking the box never
        // enables Download.
        void Sync(object? _, RoutedEventArgs _2) => dialog.IsPrimaryButtonEnabled = fits && consent.IsChecked == true;
        consent.Checked += Sync;
        consent.Unchecked += Sync;

        // Consent and fit are checked again here, so the result is true only if all three
        // conditions hold when the dialog closes.
        return await dialog.ShowAsync() == ContentDialogResult.Primary && fits && consent.IsChecked == true;
    }
}
