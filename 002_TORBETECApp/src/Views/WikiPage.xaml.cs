/*
 * Shows a two-pane browser of wiki topics: a category button bar and a search box filter the
 * repository into a bound list, and the selected topic fills a detail pane with its texts,
 * keywords, related links and reference link. ApplyFilter is the hub: category clicks, search
 * edits, reloads and outside selection requests each set state and then call it, and it restores
 * the remembered selection or falls back to the first hit. Selection changes flow through
 * OnTopicChanged into ShowTopic. Below 720 pixels wide only one pane shows at a time, chosen by
 * _showDetail and laid out by ArrangePanes; otherwise the divider resizes the list column.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using TORBETEC.App.Localisation;
using TORBETEC.App.Services;
using TORBETEC.Core.Wiki;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Windows.System;

namespace TORBETEC.App.Views;

public sealed partial class WikiPage : Page
{
    /// <summary>
    /// Tag of the all-categories button, compared against _category; ApplyFilter turns it into a
    /// null category before searching.
    /// </summary>
    private const string AllCategoriesTag = "\0all";

    // Selection survives navigating away and back (PageSession keeps the page alive).
    private static string? _selectedId;

    private readonly WikiService _wiki;
    /// <summary>
    /// Bound to Topics once in the constructor; ApplyFilter clears and refills this same collection
    /// instead of replacing it.
    /// </summary>
    private readonly ObservableCollection<WikiTopic> _visible = new();

    private string _category = AllCategoriesTag;
    /// <summary>
    /// Requested list width in pixels; ArrangePanes and the divider handlers clamp it to at least
    /// 260 and at most the pane width minus 380.
    /// </summary>
    private double _listWidth = 360;
    private bool _narrow;
    private bool _showDetail;
    /// <summary>
    /// OnPageSizeChanged returns early until the constructor sets this at its end.
    /// </summary>
    private bool _ready;

    public WikiPage()
    {
        InitializeComponent();
        PageSession.Keep(this);

        _wiki = App.Services.GetRequiredService<WikiService>();
        _wiki.Reloaded += OnWikiReloaded;

        Topics.ItemsSource = _visible;
        // The category bar and filter must fill _visible before SelectInitial picks from it.
        BuildCategoryBar();
        ApplyFilter();
        SelectInitial();

        _ready = true;

        // The search screen's "Open topic" arrives here whether the page is being created now or recreated later;
        // the service holds the request, which is taken once.
        Loaded += (_, _) =>
        {
            var id = App.Services.GetRequiredService<NavigationService>().TakeWikiTopicRequest();
            if (id != null)
            {
                SelectTopic(id);
            }
        };
    }

    /// <summary>Selects the topic with the given id from outside the page (search, pathway links). Returns false for unknown ids.</summary>
    public bool SelectTopic(string id)
    {
        var topic = Repository.Find(id);
        if (topic == null)
        {
            return false;
        }

        // Clear the filters so the topic certainly appears.
        _category = AllCategoriesTag;
        // _category changed without a button click, so the highlighting is refreshed by hand.
        UpdateCategoryButtonStates();
        // OnSearchChanged ignores programmatic text changes, so this does not filter on its own;
        // ApplyFilter runs explicitly below.
        SearchBox.Text = string.Empty;

        _selectedId = topic.Id;
        ApplyFilter();

        if (_narrow)
        {
            _showDetail = true;
            ArrangePanes();
        }

        // True only when the list actually ended up selecting this topic; a topic that Find knows
        // but Search does not list gives false.
        return (Topics.SelectedItem as WikiTopic)?.Id == topic.Id;
    }

    private void OnWikiReloaded(object? sender, EventArgs e)
    {
        UiThread.Post(() =>
        {
            // The category is reset before the bar is rebuilt, so the highlighted button and the
            // filter agree with the rebuilt set.
            _category = AllCategoriesTag;
            BuildCategoryBar();
            ApplyFilter();
        });
    }

    private WikiRepository Repository => _wiki.Repository;

    private void BuildCategoryBar()
    {
        CategoryBar.Children.Clear();
        CategoryBar.Children.Add(MakeCategoryButton(LanguageService.Get("Wiki.AllCategories"), AllCategoriesTag));
        foreach (var category in Repository.Categories)
        {
            CategoryBar.Children.Add(MakeCategoryButton(category, category));
        }

        UpdateCategoryButtonStates();
    }

    private Button MakeCategoryButton(string label, string tag)
    {
        var button = new Button { Content = label, Tag = tag, Padding = new Thickness(12, 6, 12, 6) };
        button.Click += (_, _) =>
        {
            // Each button's lambda captures its own tag.
            _category = tag;
            UpdateCategoryButtonStates();
            ApplyFilter();
        };
        return button;
    }

    private void UpdateCategoryButtonStates()
    {
        foreach (var child in CategoryBar.Children)
        {
            if (child is Button button)
            {
                // Equals(object, object) dispatches to string equality, so tags match by value.
                var selected = Equals(button.Tag, _category);
                button.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
                button.BorderBrush = selected ? ThemeSwatch.For("AccentFillColorDefaultBrush") : ThemeSwatch.For("ControlStrokeColorDefaultBrush");
            }
        }
    }

    private void ApplyFilter()
    {
        // A null category means no category restriction.
        var category = _category == AllCategoriesTag ? null : _category;
        var filtered = Repository.Search(SearchBox?.Text, category);

        _visible.Clear();
        foreach (var topic in filtered)
        {
            _visible.Add(topic);
        }

        ResultCount.Text = LanguageService.Get("Wiki.Results", _visible.Count);

        // Keep the remembered selection when it still matches; otherwise take the first hit.
        if (_selectedId != null && _visible.Any(t => t.Id == _selectedId))
        {
            // Setting SelectedItem raises SelectionChanged, which reaches ShowTopic through
            // OnTopicChanged.
            Topics.SelectedItem = _visible.First(t => t.Id == _selectedId);
        }
        else if (_visible.Count > 0)
        {
            // For example, if the search filters out the remembered topic, the first hit is
            // selected and OnTopicChanged then replaces _selectedId with its id.
            Topics.SelectedIndex = 0;
        }
        else
        {
            // Nothing to select, so the detail pane switches to the empty state.
            ShowTopic(null);
        }
    }

    private void SelectInitial()
    {
        // Falls back to the first listed topic when the remembered id is not in the list.
        var pick = _visible.FirstOrDefault(t => t.Id == _selectedId) ?? _visible.FirstOrDefault();
        if (pick != null)
        {
            Topics.SelectedItem = pick;
        }
    }

    private void OnSearchChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // SelectTopic and OnRelatedClicked clear the box from code and call ApplyFilter
        // themselves, so skipping here avoids a second pass.
        if (args.Reason == AutoSuggestionBoxTextChangeReason.ProgrammaticChange)
        {
            return;
        }

        ApplyFilter();
    }

    private void OnTopicChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, such as while _visible is cleared, is ignored, so _selectedId survives
        // the refill.
        if (Topics.SelectedItem is WikiTopic topic)
        {
            _selectedId = topic.Id;
            ShowTopic(topic);
        }
    }

    private void OnTopicClicked(object sender, ItemClickEventArgs e)
    {
        // In wide mode both panes are already visible and the selection change alone updates the
        // detail.
        if (_narrow)
        {
            _showDetail = true;
            ArrangePanes();
            BackButton.Focus(FocusState.Programmatic);
        }
    }

    private void ShowTopic(WikiTopic? topic)
    {
        var hasTopic = topic != null;
        DetailContent.Visibility = hasTopic ? Visibility.Visible : Visibility.Collapsed;
        EmptyState.Visibility = hasTopic ? Visibility.Collapsed : Visibility.Visible;
        if (topic == null)
        {
            return;
        }

        DetailCategory.Text = topic.Category;
        DetailTitle.Text = topic.Title;
        DetailSummary.Text = topic.Summary;
        DetailDefinition.Text = topic.Definition;
        DetailImportance.Text = topic.Importance;
        DetailBoundary.Text = topic.Boundary;

        BuildKeywords(topic);
        BuildRelated(topic);

        // The link shows only for a reference that parses as an absolute URI; a blank or relative
        // value hides it.
        if (!string.IsNullOrWhiteSpace(topic.Reference) && Uri.TryCreate(topic.Reference, UriKind.Absolute, out var uri))
        {
            ReferenceLink.NavigateUri = uri;
            ReferenceLink.Visibility = Visibility.Visible;
        }
        else
        {
            ReferenceLink.Visibility = Visibility.Collapsed;
        }

        // Jumps to the top without animation, so a newly shown topic does not open at the previous
        // scroll offset.
        DetailScroll.ChangeView(null, 0, null, true);
    }

    private void BuildKeywords(WikiTopic topic)
    {
        DetailKeywords.Text = string.Join("  ·  ", topic.Keywords);
        // An empty keyword list leaves empty text and hides the whole section.
        KeywordsSection.Visibility = topic.Keywords.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BuildRelated(WikiTopic topic)
    {
        RelatedList.Children.Clear();
        var related = Repository.RelatedTo(topic);
        RelatedSection.Visibility = related.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (var other in related)
        {
            // The Tag carries the id that OnRelatedClicked reads back.
            var link = new HyperlinkButton { Content = other.Title, Padding = new Thickness(0), Tag = other.Id };
            link.Click += OnRelatedClicked;
            RelatedList.Children.Add(link);
        }
    }

    private void OnRelatedClicked(object sender, RoutedEventArgs e)
    {
        // Related pathways must remain navigable regardless of the active category or search filter, so clear
        // both before selecting — otherwise the target could fall outside the filtered list and fail to appear.
        if (sender is HyperlinkButton { Tag: string id } && Repository.Find(id) is { } topic)
        {
            _category = AllCategoriesTag;
            UpdateCategoryButtonStates();
            if (SearchBox.Text.Length > 0)
            {
                SearchBox.Text = string.Empty;
            }

            _selectedId = topic.Id;
            ApplyFilter();

            if (_narrow)
            {
                _showDetail = true;
                ArrangePanes();
            }
        }
    }

    private void OnPageSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }

        // Crossing 720 switches between single-pane and side-by-side layouts; _showDetail is kept,
        // so the narrow view resumes on the pane last shown.
        _narrow = e.NewSize.Width < 720;
        ArrangePanes();
    }

    private void ArrangePanes()
    {
        // Narrow: exactly one of list and detail is visible, picked by _showDetail. Wide: both are
        // visible.
        ListPane.Visibility = _narrow && _showDetail ? Visibility.Collapsed : Visibility.Visible;
        DetailPane.Visibility = _narrow && !_showDetail ? Visibility.Collapsed : Visibility.Visible;
        Divider.Visibility = _narrow ? Visibility.Collapsed : Visibility.Visible;
        BackButton.Visibility = _narrow ? Visibility.Visible : Visibility.Collapsed;

        // For example, with Panes 1000 wide and _listWidth 700 the column is 620; with Panes 500
        // wide the upper bound becomes Math.Max(260, 120), so the column is 260.
        ListColumn.Width = _narrow ? new GridLength(0) : new GridLength(Math.Clamp(_listWidth, 260, Math.Max(260, Panes.ActualWidth - 380)));
        DividerColumn.Width = new GridLength(_narrow ? 0 : 16);

        // In narrow mode the list column collapses, so the list moves into the detail column.
        Grid.SetColumn(ListPane, _narrow ? 2 : 0);
    }

    private void OnBack(object sender, RoutedEventArgs e)
    {
        _showDetail = false;
        ArrangePanes();
        // Returns focus to the list that the back step revealed.
        Topics.Focus(FocusState.Programmatic);
    }

    private void OnDividerDragged(object sender, DragDeltaEventArgs e)
    {
        // The drag delta is added and clamped to the same bounds ArrangePanes uses, so the stored
        // width never drifts beyond what is shown.
        _listWidth = Math.Clamp(_listWidth + e.HorizontalChange, 260, Math.Max(260, Panes.ActualWidth - 380));
        ArrangePanes();
    }

    private void OnDividerKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key is not (VirtualKey.Left or VirtualKey.Right))
        {
            return;
        }

        // Each arrow press moves the divider 16 pixels; marking the key handled keeps it from
        // being processed further.
        _listWidth = Math.Clamp(_listWidth + (e.Key == VirtualKey.Left ? -16 : 16), 260, Math.Max(260, Panes.ActualWidth - 380));
        ArrangePanes();
        e.Handled = true;
    }
}
