using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using TORBETEC.App.Localisation;
using TORBETEC.App.Services;
using TORBETEC.Core.Wiki;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;

namespace TORBETEC.App.Views;

/// <summary>The shipped wiki.</summary>
public sealed partial class WikiPage : Page
{
    // Sentinel for the "All" filter (the label is translated, a category name isn't).
    private const string AllCategoriesTag = "\0all";

    private readonly ObservableCollection<WikiTopic> _visible = [];
    private readonly WikiService _wiki;
    private string _category = AllCategoriesTag; // default to "All" so a returning view shows everything
    private double _listWidth = 360;
    private bool _narrow;
    private bool _showDetail;
    private bool _ready;
    // The topic open in the detail pane — shared, not cached per instance, so a rebuilt page opens on the same
    // topic; re-resolved by id against the current catalogue.
    private static string _selectedId;

    public WikiPage()
    {
        InitializeComponent();
        PageSession.Keep(this);
        _wiki = App.Services.GetRequiredService<WikiService>();
        _wiki.Reloaded += OnWikiReloaded;
        Topics.ItemsSource = _visible;
        BuildCategoryBar();
        ApplyFilter();
        SelectInitial();
        // Set last, so size changes are handled only once the panes are filled.
        _ready = true;
        // A pending request to open a topic, made elsewhere in the app.
        Loaded += (_, _) =>
        {
            if (App.Services.GetRequiredService<NavigationService>().TakeWikiTopicRequest() is { } topicId)
                SelectTopic(topicId);
        };
    }

    /// <summary>Selects a topic by id — opens the wiki on it; false when the id has no topic row.</summary>
    public bool SelectTopic(string id)
    {
        if (Repository.Find(id) is not { } topic)
            return false;
        // The bar may filter the topic out — clear it and the search first, or the selection never reaches the panel.
        _category = AllCategoriesTag;
        UpdateCategoryButtonStates();
        // This raises TextChanged as a programmatic change, which OnSearchChanged skips. The
        // ApplyFilter below does the refilter.
        SearchBox.Text = string.Empty;
        _selectedId = topic.Id;
        ApplyFilter();
        if (_narrow) { _showDetail = true; ArrangePanes(); }
        // True only if the refilled list actually selected the topic.
        return Topics.SelectedItem is WikiTopic { Id: var selectedTopicId } && selectedTopicId == topic.Id;
    }

    // A repository reload (e.g. a language switch) rebuilds the bar + panel; posted to the UI thread.
    private void OnWikiReloaded(object sender, EventArgs e) => UiThread.Post(() =>
    {
        // Category names are translated and may differ after a reload, so the old filter could
        // name a category that no longer exists.
        _category = AllCategoriesTag;
        BuildCategoryBar();
        ApplyFilter();
    });

    private WikiRepository Repository => _wiki.Repository;

    // -- Category bar (buttons, not radios: filter choice ≠ selection) -------

    private void BuildCategoryBar()
    {
        CategoryBar.Children.Clear();
        CategoryBar.Children.Add(MakeCategoryButton(LanguageService.Get("Wiki.AllCategories"), AllCategoriesTag));
        foreach (var category in Repository.Categories)
            CategoryBar.Children.Add(MakeCategoryButton(category, category));
        UpdateCategoryButtonStates();
    }

    private Button MakeCategoryButton(string label, string tag)
    {
        var button = new Button { Content = label, Tag = tag, Padding = new Thickness(12, 6, 12, 6) };
        button.Click += (_, _) => { _category = tag; UpdateCategoryButtonStates(); ApplyFilter(); };
        return button;
    }

    private void UpdateCategoryButtonStates()
    {
        foreach (var element in CategoryBar.Children)
        {
            if (element is not Button button) continue;
            // Tag is typed as object, so == would compare references; Equals compares the two
            // strings by value.
            var selected = Equals(button.Tag, _category);
            button.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
            button.BorderBrush = ThemeSwatch.For(selected ? "AccentFillColorDefaultBrush" : "ControlStrokeColorDefaultBrush");
        }
    }

    // -- List -----------------------------------------------------------------

    private void ApplyFilter()
    {
        // AllCategoriesTag means no category filter; everything else is a (translated) category name.
        string category = _category == AllCategoriesTag ? null : _category;
        var topics = Repository.Search(SearchBox?.Text, category);
        _visible.Clear();
        foreach (var topic in topics) _visible.Add(topic);
        ResultCount.Text = LanguageService.Get("Wiki.Results", _visible.Count);

        // Keep the topic selected across filter changes; only fall back to the first item when it no longer qualifies.
        if (_selectedId is not null && _visible.Any(t => t.Id == _selectedId))
            Topics.SelectedItem = _visible.First(t => t.Id == _selectedId);
        else if (_visible.Count > 0)
            Topics.SelectedIndex = 0;
        else
            ShowTopic(null);
    }

    private void SelectInitial()
    {
        var topic = _visible.FirstOrDefault(t => t.Id == _selectedId) ?? _visible.FirstOrDefault();
        if (topic is not null)
            Topics.SelectedItem = topic;
    }

    private void OnSearchChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Programmatic changes are followed by their own refilter — skip them here.
        if (args.Reason == AutoSuggestionBoxTextChangeReason.ProgrammaticChange)
            return;
        ApplyFilter();
    }

    private void OnTopicChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing and refilling _visible leaves nothing selected for a moment; returning here
        // keeps _selectedId, so ApplyFilter can restore the same topic.
        if (Topics.SelectedItem is not WikiTopic topic) return;
        _selectedId = topic.Id;
        ShowTopic(topic);
    }

    private void OnTopicClicked(object sender, ItemClickEventArgs e)
    {
        // When wide, the selection alone drives the detail pane, so a click has nothing more to
        // do.
        if (!_narrow) return;
        _showDetail = true;
        ArrangePanes();
        BackButton.Focus(FocusState.Programmatic); // keyboard users land on the pane they just opened
    }

    // -- Detail panel ---------------------------------------------------------

    private void ShowTopic(WikiTopic topic)
    {
        UpdateContributionLinks(topic);
        var hasTopic = topic is not null;
        DetailContent.Visibility = hasTopic ? Visibility.Visible : Visibility.Collapsed;
        EmptyState.Visibility = hasTopic ? Visibility.Collapsed : Visibility.Visible;
        if (topic is null) return;

        DetailCategory.Text = topic.Category;
        DetailTitle.Text = topic.Title;
        DetailSummary.Text = topic.Summary;
        DetailDefinition.Text = topic.Definition;
        DetailImportance.Text = topic.Importance;
        DetailBoundary.Text = topic.Boundary;
        BuildKeywords(topic);
        BuildRelated(topic);
        BuildMap(topic);
        if (!string.IsNullOrWhiteSpace(topic.Reference) &&
            Uri.TryCreate(topic.Reference, UriKind.Absolute, out var uri))
        { ReferenceLink.NavigateUri = uri; ReferenceLink.Visibility = Visibility.Visible; }
        else
            ReferenceLink.Visibility = Visibility.Collapsed;
        // Scrolls back to the top with no animation, so a new topic does not open at the old
        // scroll offset.
        DetailScroll.ChangeView(null, 0, null, true);
    }

    // Re-targets the contribution links at the shown topic. Unavailable links are disabled, not hidden.
    private void UpdateContributionLinks(WikiTopic topic)
    {
        string language, version, milestone;
        try
        {
            language = Repository.Language;
            // A missing version becomes an ArgumentException, so it falls into the catch below and
            // disables the links.
            version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)
                ?? throw new ArgumentException("App version unavailable.");
            milestone = _wiki.Revision(language);
            NewContributionLink.NavigateUri = WikiContributionLink.Create(language, version, milestone, "", "new");
            NewContributionLink.IsEnabled = true;
            // With no topic, the correction and unclear links keep their old targets but are
            // disabled.
            CorrectionLink.IsEnabled = UnclearLink.IsEnabled = topic is not null;
            if (topic is not null)
            {
                CorrectionLink.NavigateUri = WikiContributionLink.Create(language, version, milestone, topic.Id, "correction");
                UnclearLink.NavigateUri = WikiContributionLink.Create(language, version, milestone, topic.Id, "unclear");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Any failure while building the links disables all three, including the new-topic
            // link.
            NewContributionLink.IsEnabled = CorrectionLink.IsEnabled = UnclearLink.IsEnabled = false;
        }
    }

    private void BuildKeywords(WikiTopic topic)
    {
        // For example, ["a", "b"] becomes "a  ·  b".
        DetailKeywords.Text = string.Join("  ·  ", topic.Keywords);
        KeywordsSection.Visibility = topic.Keywords.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BuildRelated(WikiTopic topic)
    {
        RelatedList.Children.Clear();
        var related = Repository.RelatedTo(topic);
        RelatedSection.Visibility = related.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var other in related)
        {
            var link = new HyperlinkButton { Content = other.Title, Padding = new Thickness(0), Tag = other.Id };
            link.Click += OnRelatedClicked;
            RelatedList.Children.Add(link);
        }
    }

    // The wiki map: the shown topic at the centre, up to ten neighbours around it: solid edges for outgoing links,
    // dashed ones for incoming links; each node opens its topic.
    private const double MapWidth = 600, MapHeight = 360;
    private const double NodeWidth = 176, NodeHeight = 46, CentreWidth = 196, CentreHeight = 50;

    /// <summary>Where the ray from the box's centre along (dx, dy) leaves the box.</summary>
    private static (double X, double Y) Edge(double x, double y, double dx, double dy, double width, double height)
    {
        // The ray leaves through whichever side it reaches first, so take the smaller step. A
        // component near zero never reaches its side. Callers pass a unit direction, so the
        // fraction is a distance: for the 204×58 centre box, (1, 0) gives 102 and (0, 1) gives 29.
        var fraction = Math.Min(
            Math.Abs(dx) < 1e-9 ? double.MaxValue : width / 2 / Math.Abs(dx),
            Math.Abs(dy) < 1e-9 ? double.MaxValue : height / 2 / Math.Abs(dy));
        return (x + dx * fraction, y + dy * fraction);
    }

    private void BuildMap(WikiTopic topic)
    {
        MapCanvas.Children.Clear();
        // At most ten neighbours are placed around the centre.
        var around = Repository.MapAround(topic, 10);
        MapSection.Visibility = around.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (around.Count == 0) return;

        var strings = LanguageService.Current.Strings;
        var lineBrush = ThemeSwatch.For("ControlStrongStrokeColorDefaultBrush");
        double centreX = MapWidth / 2, centreY = MapHeight / 2;
        // The radii keep each node box 4 px inside the canvas: radiusX = 300 - 92 = 208, so the
        // leftmost node centre is at 92 and its left edge at 92 - 176/2 = 4. Likewise 180 - 27 =
        // 153, and 27 - 46/2 = 4.
        double radiusX = MapWidth / 2 - 92, radiusY = MapHeight / 2 - 27; // keep nodes inside the canvas
        var nodes = new List<Button>();

        for (var i = 0; i < around.Count; i++)
        {
            // With 4 neighbours the angles are -90°, 0°, 90° and 180°: top, right, bottom, left.
            var angle = -Math.PI / 2 + 2 * Math.PI * i / around.Count; // evenly spaced, from 12 o'clock
            var nodeX = centreX + radiusX * Math.Cos(angle);
            var nodeY = centreY + radiusY * Math.Sin(angle);
            var neighbour = around[i];

            // The clamp keeps the division below finite.
            var distance = Math.Max(1e-9, Math.Sqrt((nodeX - centreX) * (nodeX - centreX) + (nodeY - centreY) * (nodeY - centreY)));
            var dirX = (nodeX - centreX) / distance;
            var dirY = (nodeY - centreY) / distance;
            // The +8 leaves 4 px of clearance on each side between a line end and its box.
            var from = Edge(centreX, centreY, dirX, dirY, CentreWidth + 8, CentreHeight + 8);
            var to = Edge(nodeX, nodeY, -dirX, -dirY, NodeWidth + 8, NodeHeight + 8); // a little clearance around each box
            var edge = new Line { X1 = from.X, Y1 = from.Y, X2 = to.X, Y2 = to.Y, Stroke = lineBrush, StrokeThickness = 1.5 };
            if (neighbour.Link == WikiMapLink.LinksHere)
                edge.StrokeDashArray = [4, 3]; // dashed reads as "this page links here"
            MapCanvas.Children.Add(edge);

            // The node shows the title only; the relation goes into the tooltip and the accessible name.
            var relation = strings[neighbour.Link == WikiMapLink.Related ? "Wiki.Map.Related" : "Wiki.Map.LinksHere"];
            var node = new Button
            {
                Content = new TextBlock { Text = neighbour.Topic.Title, TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center },
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Width = NodeWidth, Height = NodeHeight, Padding = new Thickness(8, 2, 8, 2),
                Tag = neighbour.Topic.Id,
            };
            ToolTipService.SetToolTip(node, $"{neighbour.Topic.Title} · {relation}");
            AutomationProperties.SetName(node, $"{neighbour.Topic.Title}, {relation}");
            node.Click += OnRelatedClicked;
            Canvas.SetLeft(node, nodeX - NodeWidth / 2);
            Canvas.SetTop(node, nodeY - NodeHeight / 2);
            nodes.Add(node);
        }

        var centre = new Border
        {
            Width = CentreWidth, Height = CentreHeight, Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(2), BorderBrush = ThemeSwatch.For("AccentFillColorDefaultBrush"),
            Background = ThemeSwatch.For("CardBackgroundFillColorDefaultBrush"),
            Child = new TextBlock { Text = topic.Title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center },
        };
        Canvas.SetLeft(centre, centreX - CentreWidth / 2);
        Canvas.SetTop(centre, centreY - CentreHeight / 2);
        // Canvas draws later children on top, so the edges go first, then the centre, then the
        // nodes: the line ends sit under the boxes and every node stays clickable.
        MapCanvas.Children.Add(centre);
        foreach (var node in nodes) MapCanvas.Children.Add(node);
    }

    private void OnRelatedClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string id } || Repository.Find(id) is not { } topic)
            return;
        // If the current filter excludes the target, loosen it rather than leaving the list silent.
        _category = AllCategoriesTag;
        UpdateCategoryButtonStates();
        // Only clear a non-empty box, so no needless TextChanged is raised.
        if (SearchBox.Text.Length > 0) SearchBox.Text = string.Empty;
        _selectedId = topic.Id;
        ApplyFilter();
        if (_narrow) { _showDetail = true; ArrangePanes(); }
    }

    // -- Responsive panes ------------------------------------------------------

    private void OnPageSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Size changes that arrive before the constructor has finished are ignored.
        if (!_ready) return;
        // Below 720 px, list and detail take turns.
        _narrow = e.NewSize.Width < 720;
        ArrangePanes();
    }

    private void ArrangePanes()
    {
        // When wide, both panes show. When narrow, _showDetail picks exactly one.
        ListPane.Visibility = !_narrow || !_showDetail ? Visibility.Visible : Visibility.Collapsed;
        DetailPane.Visibility = !_narrow || _showDetail ? Visibility.Visible : Visibility.Collapsed;
        Divider.Visibility = _narrow ? Visibility.Collapsed : Visibility.Visible;
        BackButton.Visibility = _narrow ? Visibility.Visible : Visibility.Collapsed;
        // The list is at least 260 px wide and leaves at least 380 px for the detail. With Panes
        // at 900 px the width is capped at 520. From 640 px down, it stays at 260.
        ListColumn.Width = _narrow ? new GridLength(0) : new GridLength(Math.Clamp(_listWidth, 260, Math.Max(260, Panes.ActualWidth - 380)));
        DividerColumn.Width = new GridLength(_narrow ? 0 : 16);
        // When narrow, column 0 is zero wide, so the list moves into the star column it shares
        // with the detail. Only one of the two is visible.
        Grid.SetColumn(ListPane, _narrow ? 2 : 0);
    }

    private void OnBack(object sender, RoutedEventArgs e)
    {
        _showDetail = false;
        ArrangePanes();
        // Focus returns to the list the user just went back to.
        Topics.Focus(FocusState.Programmatic);
    }

    private void OnDividerDragged(object sender, DragDeltaEventArgs e)
    {
        _listWidth = Math.Clamp(_listWidth + e.HorizontalChange, 260, Math.Max(260, Panes.ActualWidth - 380));
        ArrangePanes();
    }

    private void OnDividerKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key is VirtualKey.Left or VirtualKey.Right)
        {
            // Each arrow press moves the divider 16 px, within the same bounds as dragging.
            _listWidth = Math.Clamp(_listWidth + (e.Key == VirtualKey.Left ? -16 : 16), 260, Math.Max(260, Panes.ActualWidth - 380));
            ArrangePanes();
            // Marked handled so the arrows do not also move focus or scroll.
            e.Handled = true;
        }
    }
}
