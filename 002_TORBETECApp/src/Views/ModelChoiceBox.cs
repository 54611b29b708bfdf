/*
 * Wraps a ComboBox so that the row naming the model the engine reports as resident gets an accent
 * colour, a bold name and a caption supplied by the caller, and the closed box's shown item gets
 * the same marking. The constructor installs the row templates, the header style and the panel,
 * then wires the events. RefreshAsync asks the engine with a two-second timeout, stores the answer
 * in _resident and queues Apply on the UI dispatcher. Apply then calls Mark on each realized row.
 * Refreshes follow the drop-down opening, the box loading and change events from three services,
 * which are subscribed only between Loaded and Unloaded.
 */
using TORBETEC.App.Services;
using TORBETEC.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace TORBETEC.App.Views;

/// <summary>
/// <c>Checkpoint · [Loaded]</c> choice box that marks the model the engine holds.
/// The engine keeps ≤1 model, so only one entry may show as loaded.
///
/// Rows are drawn from label properties, never from the items' <c>ToString</c>.
/// </summary>
internal sealed class ModelChoiceBox
{
    /// <summary>
    /// XAML namespace attribute spliced into every string given to XamlReader.Load, which needs it
    /// to resolve the element names.
    /// </summary>
    private const string Ns = "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"";

    private readonly ComboBox _box;
    private readonly Func<string> _loadedText;
    /// <summary>
    /// Resolved from the app container when the object is constructed; GetRequiredService throws if
    /// a service is not registered.
    /// </summary>
    private readonly EngineService _engine = App.Services.GetRequiredService<EngineService>();
    private readonly ExternalModelService _external = App.Services.GetRequiredService<ExternalModelService>();
    private readonly SampleService _sampling = App.Services.GetRequiredService<SampleService>();
    /// <summary>
    /// Last engine answer; null when nothing is loaded or the read failed or timed out, and then no
    /// row is marked.
    /// </summary>
    private string? _resident;
    /// <summary>
    /// Count of reads started; each read keeps its own number to detect a newer one.
    /// </summary>
    private int _reads;

    private ModelChoiceBox(ComboBox box, Func<string> loadedText)
    {
        _box = box;
        _loadedText = loadedText;
        box.ItemTemplateSelector = new Templates();
        box.ItemContainerStyleSelector = new HeaderStyle();
        // StackPanel does not virtualize, so once the drop-down has opened every item has a
        // container for Apply to find.
        box.ItemsPanel = (ItemsPanelTemplate)XamlReader.Load(
            $"<ItemsPanelTemplate {Ns}><StackPanel/></ItemsPanelTemplate>");

        box.DropDownOpened += async (_, _) => await RefreshAsync();
        box.SelectionChanged += (_, _) => Apply();
        // Handlers are added here and removed on Unloaded so the services' event lists do not hold
        // this box after it leaves the tree.
        box.Loaded += (_, _) =>
        {
            _external.LoadedChanged += OnModelChanged;
            _sampling.SelectedChanged += OnModelChanged;
            _engine.StatusChanged += OnStatus;
            _ = RefreshAsync();
        };
        box.Unloaded += (_, _) =>
        {
            _external.LoadedChanged -= OnModelChanged;
            _sampling.SelectedChanged -= OnModelChanged;
            _engine.StatusChanged -= OnStatus;
        };
    }

    /// <summary>
    /// The box's event handlers capture the instance, so callers need not keep the returned value.
    /// </summary>
    public static ModelChoiceBox Attach(ComboBox box, Func<string> loadedText) => new(box, loadedText);

    /// <summary>
    /// The task is discarded; RefreshAsync catches engine errors itself.
    /// </summary>
    private void OnModelChanged(object? sender, EventArgs e) => _ = RefreshAsync();

    private void OnStatus(object? sender, EngineStatus e) => _ = RefreshAsync();

    /// <summary>
    /// Asks the engine which model it holds, then marks the rows. Never throws and
    /// never waits past a timeout: the box stays usable without the marker.
    /// </summary>
    public async Task RefreshAsync()
    {
        // Example: read 1 starts, then read 2, so _reads is 2. When read 1 returns, 1 != 2 and its
        // answer is dropped, so only read 2 writes _resident.
        int read = ++_reads;
        string? resident;
        try
        {
            // Cancellation after two seconds surfaces as an exception, which the catch below
            // treats like any failure.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            resident = await _engine.ReadResidentModelAsync(timeout.Token);
        }
        catch (Exception)
        {
            resident = null;
        }

        if (read != _reads)
        {
            return;
        }

        _resident = resident;
        // Apply touches UI elements, so it runs on the box's dispatcher, at low priority behind
        // pending higher-priority work.
        _box.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, Apply);
    }

    /// <summary>
    /// Marks the agreeing row(s), including the closed box. Touches only loaded
    /// containers, so pages that were never opened cost nothing.
    /// </summary>
    private void Apply()
    {
        // Null sources, and sources that are not IEnumerable<object>, leave the rows as they are.
        if (_box.ItemsSource is not IEnumerable<object> items)
        {
            return;
        }

        foreach (object? item in items)
        {
            if (item is ModelGroupHeader)
            {
                continue;
            }

            // Items with no realized container give null here and are skipped; ContentTemplateRoot
            // is the StackPanel built by Templates.
            if (_box.ContainerFromItem(item) is ComboBoxItem container
                && container.ContentTemplateRoot is StackPanel row)
            {
                Mark(row, ModelChoiceList.IsResident(item, _resident));
            }
        }

        // The closed box shows the selected item through its own presenter, not an item container,
        // so it is marked separately.
        ContentPresenter? presenter = FindPresenter(_box);
        object? closed = presenter?.Content;
        if (presenter is not null && closed is not null and not ModelGroupHeader
            && VisualTreeHelper.GetChildrenCount(presenter) > 0
            && VisualTreeHelper.GetChild(presenter, 0) is StackPanel shown)
        {
            Mark(shown, ModelChoiceList.IsResident(closed, _resident));
        }
    }

    private void Mark(StackPanel row, bool loaded)
    {
        // Expects the rows Templates builds: name first, then a loaded caption.
        if (row.Children.Count < 2
            || row.Children[0] is not TextBlock label
            || row.Children[1] is not TextBlock note)
        {
            return;
        }

        if (loaded)
        {
            Brush color = ThemeSwatch.For("AccentTextFillColorPrimaryBrush");
            label.Foreground = color;
            label.FontWeight = FontWeights.SemiBold;
            note.Foreground = color;
            note.Text = "· " + _loadedText();
            note.Visibility = Visibility.Visible;
        }
        else
        {
            // ClearValue drops the local values set above, so a reused container loses an earlier
            // mark.
            label.ClearValue(TextBlock.ForegroundProperty);
            label.ClearValue(TextBlock.FontWeightProperty);
            note.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Depth-first search for the presenter named "ContentPresenter", skipping Popup subtrees so
    /// presenters inside the drop-down are not matched; returns the first match or null.
    /// </summary>
    private static ContentPresenter? FindPresenter(DependencyObject parent)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is ContentPresenter { Name: "ContentPresenter" } presenter)
            {
                return presenter;
            }
            if (child is Popup)
            {
                continue;
            }

            if (FindPresenter(child) is ContentPresenter found)
            {
                return found;
            }
        }

        return null;
    }

    private sealed class Templates : DataTemplateSelector
    {
        // Name, then one caption. Both lines always exist so a reused container is
        // fully rewritten, and Mark can find the markers by position.
        private static DataTemplate Row(string label) => (DataTemplate)XamlReader.Load(
            $"<DataTemplate {Ns}><StackPanel Orientation=\"Horizontal\" Spacing=\"6\">" +
            $"<TextBlock Text=\"{{Binding {label}}}\" TextTrimming=\"CharacterEllipsis\"/>" +
            "<TextBlock Visibility=\"Collapsed\"/></StackPanel></DataTemplate>");

        private readonly DataTemplate _checkpoint = Row("SelectionLabel");
        private readonly DataTemplate _linked = Row("NameLabel");
        private readonly DataTemplate _header = (DataTemplate)XamlReader.Load(
            $"<DataTemplate {Ns}><TextBlock Text=\"{{Binding Title}}\" FontWeight=\"SemiBold\" " +
            "Style=\"{ThemeResource CaptionTextBlockStyle}\" Margin=\"0,6,0,0\"/></DataTemplate>");

        /// <summary>
        /// Chosen by runtime type: headers get the bold caption, ExternalModelChoice binds
        /// NameLabel, and every other item binds SelectionLabel.
        /// </summary>
        protected override DataTemplate SelectTemplateCore(object item) => item is ModelGroupHeader
            ? _header
            : item is ExternalModelChoice ? _linked : _checkpoint;

        /// <summary>
        /// The container overload forwards so both lookups give the same template.
        /// </summary>
        protected override DataTemplate SelectTemplateCore(object item, DependencyObject container)
            => SelectTemplateCore(item);
    }

    /// <summary>
    /// Header items get disabled, non-tab-stop containers, so they cannot be selected or focused;
    /// other items get null and keep the default style.
    /// </summary>
    private sealed class HeaderStyle : StyleSelector
    {
        private readonly Style _header;

        protected override Style? SelectStyleCore(object item, DependencyObject container)
            => item is ModelGroupHeader ? _header : null;

        public HeaderStyle()
        {
            var style = new Style(typeof(ComboBoxItem));
            style.Setters.Add(new Setter(Control.IsEnabledProperty, false));
            style.Setters.Add(new Setter(UIElement.IsTabStopProperty, false));
            _header = style;
        }
    }
}
