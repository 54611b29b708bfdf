using System.Reflection;
using TORBETEC.App.Localisation;
using TORBETEC.Core.About;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;

namespace TORBETEC.App.Views;

/// <summary>Lists the bundled components with their copyright, licence and full licence text.</summary>
public sealed partial class AboutPage : Page
{
    /// <summary>
    /// Static, so it outlives this page; it starts null, and the constructor then falls back to the
    /// first component.
    /// </summary>
    static string _selectedId;
    /// <summary>
    /// _ready stays false until the constructor has filled the list, so OnPageSizeChanged ignores
    /// size events raised before then.
    /// </summary>
    bool _narrow, _showDetail, _ready;

    /// <summary>The support contact, shown as text when no mail client opens it.</summary>
    const string ContactAddress = "support@helpdesk.example";

    async void OnContact(object sender, RoutedEventArgs e)
    {
        // Disabled while awaiting so a second click cannot start another launch or dialog; the
        // finally block re-enables it on every path, including the early return after a successful
        // launch.
        ContactLink.IsEnabled = false;
        try
        {
            // mailto: lets the system pick the mail client.
            try
            {
                // A false result or an exception both mean no handler took the mailto link, and
                // both lead to the dialog.
                if (await Launcher.LaunchUriAsync(new Uri("mailto:" + ContactAddress))) { return; }
            }
            catch (Exception)
            {
                // no mail client registered - fall through to showing the address
            }

            // Show the address as text, with a copy button.
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = LanguageService.Get("About.Contact"),
                Content = new TextBlock { Text = LanguageService.Get("About.ContactUnavailable") + "\n\n" + ContactAddress, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
                PrimaryButtonText = LanguageService.Get("About.CopyEmail"),
                CloseButtonText = LanguageService.Get("Common.Cancel"),
            };
            // Only the primary button copies; Cancel closes without any feedback text.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                try
                {
                    var package = new DataPackage();
                    package.SetText(ContactAddress);
                    Clipboard.SetContent(package);
                    ContactFeedback.Text = LanguageService.Get("About.EmailCopied");
                }
                catch (Exception)
                {
                    // If the clipboard call throws, the address itself is shown so the user can
                    // still copy it by hand.
                    ContactFeedback.Text = ContactAddress;
                }
                ContactFeedback.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            ContactLink.IsEnabled = true;
        }
    }
    /// <summary>
    /// Preferred list width, clamped each time it is applied.
    /// </summary>
    double _listWidth = 300;

    public AboutPage()
    {
        InitializeComponent();
        Services.PageSession.Keep(this);
        ProductVersion.Text = "MELSARIX LLM Studio " + Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);
        var components = ComponentCatalogue.Load();
        Components.ItemsSource = components;
        // A stored id that is no longer in the catalogue falls back to the first item; an empty
        // catalogue leaves nothing selected.
        Components.SelectedItem = components.FirstOrDefault(c => c.Id == _selectedId) ?? components.FirstOrDefault();
        if (components.Count == 0)
        {
            ComponentTitle.Text = LanguageService.Get("About.Empty");
        }
        _ready = true;
    }

    void OnComponentChanged(object sender, SelectionChangedEventArgs e)
    {
        // Nothing selected, for example with an empty catalogue, leaves the detail fields
        // unchanged.
        if (Components.SelectedItem is not ComponentCredit component)
        {
            return;
        }
        _selectedId = component.Id;
        ComponentTitle.Text = component.Id + " " + component.Version;
        Purpose.Text = LanguageService.Get(component.PurposeKey);
        CopyrightText.Text = component.Copyright;
        LicenseName.Text = component.License;
        ProjectLink.NavigateUri = new Uri(component.ProjectUrl);
        LicenseLink.NavigateUri = new Uri(component.LicenseUrl);
        LicenseText.Text = ComponentCatalogue.Notices(component);
        // Returns the detail pane to the top without animation, so a new component is not shown
        // scrolled partway down.
        DetailScroll.ChangeView(null, 0, null, true);
    }

    void OnPageSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }
        _narrow = e.NewSize.Width < 680;
        ArrangePanes();
    }

    void ArrangePanes()
    {
        ListPane.Visibility = _narrow && _showDetail ? Visibility.Collapsed : Visibility.Visible;
        DetailPane.Visibility = _narrow && !_showDetail ? Visibility.Collapsed : Visibility.Visible;
        Divider.Visibility = _narrow ? Visibility.Collapsed : Visibility.Visible;
        BackButton.Visibility = _narrow ? Visibility.Visible : Visibility.Collapsed;
        // The upper bound keeps at least 340 pixels for the detail: with Panes at 1000 the range
        // is 220 to 660 and 300 stays 300; at 500 the bound is Max(220, 160) = 220, so the list is
        // 220.
        ListColumn.Width = _narrow ? new GridLength(0) : new GridLength(Math.Clamp(_listWidth, 220, Math.Max(220, Panes.ActualWidth - 340)));
        DividerColumn.Width = new(_narrow ? 0 : 16);
        // Narrow mode gives columns 0 and 1 zero width, so the list moves to column 2.
        Grid.SetColumn(ListPane, _narrow ? 2 : 0);
    }

    void OnComponentClicked(object sender, ItemClickEventArgs e)
    {
        // In wide mode both panes are already visible, so a click only selects.
        if (_narrow)
        {
            _showDetail = true;
            ArrangePanes();
            BackButton.Focus(FocusState.Programmatic);
        }
    }

    void OnBack(object sender, RoutedEventArgs e)
    {
        _showDetail = false;
        ArrangePanes();
        Components.Focus(FocusState.Programmatic);
    }

    void OnDividerDragged(object sender, Microsoft.UI.Xaml.Controls.Primitives.DragDeltaEventArgs e)
    {
        // Storing the clamped value means dragging past a limit does not build up hidden width
        // that must be dragged back first.
        _listWidth = Math.Clamp(_listWidth + e.HorizontalChange, 220, Math.Max(220, Panes.ActualWidth - 340));
        ArrangePanes();
    }

    void OnDividerKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key is not (VirtualKey.Left or VirtualKey.Right))
        {
            return;
        }
        // Each arrow key moves the divider by 16, the same width as the divider column; marking
        // the event handled stops further routing of the key.
        _listWidth = Math.Clamp(_listWidth + (e.Key == VirtualKey.Left ? -16 : 16), 220, Math.Max(220, Panes.ActualWidth - 340));
        ArrangePanes();
        e.Handled = true;
    }
}
