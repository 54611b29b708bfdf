/*
 * Shows one chapter figure as an image, a status line, an enlarge button and a caption. Each time
 * the control loads or its theme changes, it reloads the bitmap for the current language and light
 * or dark theme. A version counter ties each load to the latest request: Refresh and Unloaded both
 * bump it, and a load that finishes after a newer bump leaves the view alone. The enlarge button
 * opens a dialog that reuses the loaded image source.
 */
using System;
using System.IO;
using TORBETEC.Core.Learn;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace TORBETEC.App.Views;

public sealed class ChapterFigureView : UserControl
{
    readonly Figure _figure;
    /// <summary>
    /// Bumped by every Refresh and on unload; an async load writes its result only while the value
    /// it captured still matches.
    /// </summary>
    int _version;
    readonly Image _image = new()
    {
        Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
        MaxHeight = 420
    };

    readonly TextBlock _message = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Opacity = 0.75
    };

    readonly Button _enlarge = new();

    public ChapterFigureView(Figure figure)
    {
        _figure = figure;

        var panel = new StackPanel
        {
            Spacing = 8,
            MaxWidth = 680,
            Margin = new Thickness(0, 12, 0, 20)
        };

        panel.Children.Add(_image);
        panel.Children.Add(_message);
        panel.Children.Add(_enlarge);
        panel.Children.Add(new TextBlock
        {
            Text = figure.Caption,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13
        });

        Content = panel;
        Loaded += (_, _) => Refresh();
        ActualThemeChanged += (_, _) => Refresh();
        Unloaded += (_, _) => _version++;
        _enlarge.Click += async (_, _) =>
        {
            // Clicks before a bitmap has loaded do nothing.
            if (_image.Source == null) return;
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = _figure.Caption,
                CloseButtonText = TORBETEC.App.Localisation.LanguageService.Get("Common.Close"),
                Content = new ScrollViewer
                {
                    Content = new Image
                    {
                        Source = _image.Source,
                        Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform
                    }
                }
            };
            await dialog.ShowAsync();
        };
    }

    async void Refresh()
    {
        // Captures this request's number; if a theme change starts a second load while the first
        // is awaiting, the first sees 1 != 2 and drops its bitmap.
        int version = ++_version;
        var definition = FigureCatalogue.Find(_figure.Id);
        // Falls back to "en" when no current language is set.
        string lang = TORBETEC.App.Localisation.LanguageService.Current?.Tag ?? "en";
        string theme = ActualTheme == Microsoft.UI.Xaml.ElementTheme.Dark ? "dark" : "light";

        // Clears the old figure and disables enlarging, so a stale image is not shown or enlarged
        // while the new one loads.
        _image.Source = null;
        _enlarge.IsEnabled = false;
        _enlarge.Content = TORBETEC.App.Localisation.LanguageService.Get("Chapter.Figure.Enlarge");
        AutomationProperties.SetName(_image, definition.Alt[lang]);
        _message.Text = TORBETEC.App.Localisation.LanguageService.Get("Chapter.Figure.Pending") +
            " · " + _figure.Id + " · " + lang + "/" + theme;

        try
        {
            var path = FigureCatalogue.Resolve(definition, lang, theme);
            // With no file for this language and theme, the pending message stays shown.
            if (path == null) return;
            // A null stream becomes an exception carrying the path, so it reaches the Missing
            // message below.
            using var stream = FigureCatalogue.Open(path)
                ?? throw new InvalidDataException(path);
            var bitmap = new BitmapImage();
            await bitmap.SetSourceAsync(stream.AsRandomAccessStream());
            // Re-checked after the await, because another Refresh or an unload may have happened
            // meanwhile.
            if (version != _version) return;
            _image.Source = bitmap;
            _message.Text = definition.Alt[lang];
            _enlarge.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // Only the current request may report a failure.
            if (version == _version)
                _message.Text = TORBETEC.App.Localisation.LanguageService.Get("Chapter.Figure.Missing") + " " + ex.Message;
        }
    }
}
