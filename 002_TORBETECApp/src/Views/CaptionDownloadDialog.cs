/*
 * Shows a modal confirmation for downloading one catalogue entry and returns whether the user
 * agreed. The method builds a panel with the summary, source, size, destination, free space,
 * licence text and links, then wraps it in a ContentDialog whose Download button starts disabled.
 * The button is re-enabled only while the consent box is checked and the remaining bytes fit in
 * the free space. The consent box is unlocked through the licence link. The returned value checks
 * the pressed button, the space check and the box state again.
 */
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Models;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace TORBETEC.App.Views;

/// <summary>Modal confirmation for one captioner checkpoint.
/// The user sees what is fetched, from where and under which licence before a byte moves, and the download stays locked until
/// they open the licence and accept it.</summary>
internal sealed class CaptionDownloadDialog(XamlRoot root, StringCatalogue strings)
{
    public async Task<bool> ConfirmAsync(CaptionCatalogEntry entry, string destination, long? freeBytes)
    {
        // Bytes still to fetch, clamped at zero: size 5,000 and downloaded 2,000 give 3,000, and
        // an over-counted download of 6,000 gives 0 rather than a negative need.
        long need = Math.Max(0, entry.SizeBytes - entry.DownloadedBytes);
        // Unknown free space (null) counts as fitting, so the space check can only block when a
        // figure was supplied.
        bool fits = freeBytes is null || freeBytes.Value >= need;

        StackPanel panel = new() { Spacing = 10, MaxWidth = 560 };
        panel.Children.Add(new TextBlock { Text = entry.SummaryFor(strings.Language), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(
            new TextBlock
            {
                IsTextSelectionEnabled = true,
                TextWrapping = TextWrapping.Wrap,
                Text = string.Join("\n",
                [
                    strings.Format("Models.Catalog.Source", entry.Repo, entry.ShortRevision),
                    strings.Format("Models.Catalog.Size", entry.SizeLabel, strings.Format("Vision.CatalogFiles", entry.Files.Length)),
                    strings.Format("Models.Catalog.Destination", Path.Combine(destination, entry.FolderName)),
                    freeBytes is { } free ? strings.Format("Models.Catalog.Free", VisionCatalogModel.Bytes(free)) : "",
                ]).TrimEnd(),
            });
        panel.Children.Add(new TextBlock { Text = strings.Format("Models.Catalog.Licence", entry.Licence), TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold });

        // The caution line appears only for dataset entries that carry non-empty image-licence
        // text.
        if (entry.ImageLicence.Length > 0 && entry.IsDataset)
            panel.Children.Add(new TextBlock { Text = strings.Format("Vision.Captioner.ImageLicence", entry.ImageLicence), TextWrapping = TextWrapping.Wrap, Foreground = ThemeSwatch.For("SystemFillColorCautionBrush") });

        StackPanel links = new() { Orientation = Orientation.Horizontal, Spacing = 12 };
        HyperlinkButton licence = new() { Content = strings["Models.Catalog.ReadLicence"], NavigateUri = new(entry.LicenceUrl), Padding = new(0) };
        links.Children.Add(licence);
        links.Children.Add(new HyperlinkButton { Content = strings["Vision.Captioner.Card"], NavigateUri = new(entry.CardUrl), Padding = new(0) });
        // The source link is added only for an absolute https address; anything else silently
        // drops the link.
        if (Uri.TryCreate(entry.SourceUrl, UriKind.Absolute, out Uri? source) && source.Scheme == Uri.UriSchemeHttps)
            links.Children.Add(new HyperlinkButton { Content = strings["Models.Catalog.SourceLink"], NavigateUri = source, Padding = new(0) });
        panel.Children.Add(links);

        TextBlock confirmation = new() { Text = strings.Format("Models.Catalog.Accept", entry.Licence), TextWrapping = TextWrapping.Wrap };
        LicenceConsent consent = new(confirmation, strings["Models.Catalog.OpenLicenceFirst"]);
        // The licence hyperlink is handed to the consent helper, which is what lets the box be
        // ticked once that link has been opened.
        consent.UnlockWith(licence);
        panel.Children.Add(consent.Box);
        panel.Children.Add(consent.Hint);
        // The warning shows the bytes still needed, not the full size, so a partly fetched entry
        // asks for less.
        if (!fits)
            panel.Children.Add(new TextBlock { Text = strings.Format("Models.Catalog.NoSpace", VisionCatalogModel.Bytes(need)), TextWrapping = TextWrapping.Wrap, Foreground = ThemeSwatch.For("SystemFillColorCriticalBrush") });
        panel.Children.Add(new TextBlock { Text = strings["Vision.Captioner.Direct"], TextWrapping = TextWrapping.Wrap, Foreground = ThemeSwatch.For("TextFillColorSecondaryBrush") });

        ContentDialog dialog = new()
        {
            XamlRoot = root,
            Title = strings.Format("Models.Catalog.Title", entry.Name),
            Content = new ScrollViewer { MaxHeight = 520, Content = panel },
            PrimaryButtonText = strings["Models.Catalog.Download"],
            CloseButtonText = strings["Common.Cancel"],
            DefaultButton = ContentDialogButton.Close,
            IsPrimaryButtonEnabled = false,
        };
        // Both handlers compute the same expression; fits is fixed when the dialog opens and is
        // not recomputed while it is shown.
        consent.Box.Checked += (_, _) => dialog.IsPrimaryButtonEnabled = fits && consent.Box.IsChecked == true;
        consent.Box.Unchecked += (_, _) => dialog.IsPrimaryButtonEnabled = fits && consent.Box.IsChecked == true;

        ContentDialogResult result = await dialog.ShowAsync();
        // True only when Download was pressed and both conditions still hold at that moment.
        return result == ContentDialogResult.Primary && fits && consent.Box.IsChecked == true;
    }
}
