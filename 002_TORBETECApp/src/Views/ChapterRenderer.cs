/*
 * Converts a list of parsed lesson blocks into WinUI elements and puts them into a panel the
 * caller supplies, one element per block kind, and drops kinds it does not know. Render resets the
 * state for a pass and drives Build, which hands each block to its own builder. Prose and
 * BuildInline then turn spans into runs and hyperlinks. Link clicks, and panels the renderer
 * cannot build, are not handled here: they surface as events for the host to subscribe to. Wiki
 * anchors collect in one shared list during a pass, and elements with themed runs rebuild
 * themselves when their actual theme changes.
 */
using TORBETEC.App.Localisation;
using TORBETEC.Core.Learn;
using TORBETEC.Core.Wiki;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Block = TORBETEC.Core.Learn.Block;
using Inline = TORBETEC.Core.Learn.Inline;
using Paragraph = TORBETEC.Core.Learn.Paragraph;

namespace TORBETEC.App.Views;

/// <summary>
/// Renders parsed lesson prose into native WinUI blocks. <see cref="RichTextBlock"/> carries
/// the real reader: selectable, with accessibility exposed by the framework.
///
/// <para>The palette is fixed in <see cref="ThemeSwatch"/> rather than flipped per
/// <c>RequestedTheme</c>: tokens resolve through <see cref="Application.Current"/> and are
/// per-element, so an element's own theme never reaches them, and an article printed on
/// its matching card must read the same whichever way the shell is switched.</para>
/// </summary>
public sealed class ChapterRenderer
{
    /// <summary>
    /// Column width in device-independent pixels, shared by prose, headings, lists, code, callouts,
    /// quotes, tables and playground hosts. Indented containers subtract their indent from it; a
    /// list item's prose, for example, gets 680 - 28 - 10 = 642.
    /// </summary>
    public const double ProseWidth = 680;

    /// <summary>
    /// Filled while prose is built and exposed through WikiLinks. It is cleared at the start of
    /// each Render, and one RichTextBlock's entries are pruned whenever that block rebuilds its
    /// spans.
    /// </summary>
    private readonly List<WikiInlineAnchor> _wikiLinks = [];
    /// <summary>
    /// Set by Render for the length of a pass. Only BuildHeading reads it, to decide whether
    /// level-2 headings get the concept accent.
    /// </summary>
    private bool _articleStyle;

    /// <summary>
    /// Turns eligible terms into wiki links as prose is built; off everywhere but the
    /// wiki document. Chapter text may spell the same term elsewhere, so each topic
    /// links once per paragraph.
    /// </summary>
    public bool WikiModeEnabled { get; set; }

    /// <summary>Matcher handed in by the caller so it is built once, not per block.</summary>
    public WikiTermMatcher? WikiMatcher { get; set; }

    /// <summary>
    /// Term occurrences this pass turned into wiki hyperlinks, in document order, with the
    /// run and paragraph that own them. The reader highlights from these: it matched the
    /// same term list the renderer linked from, so the two cannot disagree about a term's
    /// boundaries. Empty unless a <see cref="Render"/> ran with
    /// <see cref="WikiModeEnabled"/> true.
    /// </summary>
    public IReadOnlyList<WikiInlineAnchor> WikiLinks => _wikiLinks;

    /// <param name="Host">The paragraph rendering this unit — the unit a highlight is
    /// repainted on.</param>
    /// <param name="Link">The hyperlink wearing the highlight.</param>
    public sealed record WikiInlineAnchor(
        string Id,
        string Text,
        RichTextBlock Host,
        Hyperlink Link);

    /// <summary>A wiki term activated. The handler navigates and reports what it did.</summary>
    public event EventHandler<string>? WikiRequested;

    /// <summary>An in-document chapter link (e.g. a path mapping to another chapter).</summary>
    public event EventHandler<string>? ChapterRequested;

    /// <summary>In-document page link (e.g. an article cross-link), processed by the context.</summary>
    public event EventHandler<string>? PageRequested;

    /// <summary>Navigation into the explorer.</summary>
    public event EventHandler<string>? ExplorerRequested;

    /// <summary>
    /// A panel the renderer has no element for. The handler claims it and builds
    /// whatever the kind means — an unclaimed request falls through to a notice, so a
    /// topic's own panel is reachable from any topic without this class knowing the kind.
    /// </summary>
    public event EventHandler<PlaygroundRequest>? PlaygroundRequested;

    /// <summary>
    /// Replaces the target's children with one element per block, in order. WikiModeEnabled and
    /// WikiMatcher should be set before the call, because they are read while each paragraph is
    /// built. Blocks that Build maps to null are skipped, so an empty or fully unknown list leaves
    /// the panel empty.
    /// </summary>
    public void Render(
        Panel target,
        IReadOnlyList<Block> blocks,
        bool articleStyle = false)
    {
        _articleStyle = articleStyle;
        // Anchors from the previous pass refer to elements that are about to be removed, so the
        // list is emptied before anything new is built.
        _wikiLinks.Clear();
        target.Children.Clear();
        foreach (Block block in blocks)
        {
            // Build may return null for a block type it does not recognise; such a block simply
            // leaves no trace in the panel.
            FrameworkElement? element = Build(block);
            if (element is not null)
            {
                target.Children.Add(element);
            }
        }
    }

    /// <summary>
    /// Dispatches on the block's runtime type, and the first matching arm wins. Any type not listed
    /// returns null. BuildCallout calls back into this method for its nested body, so the dispatch
    /// is recursive.
    /// </summary>
    private FrameworkElement? Build(Block block) => block switch
    {
        Heading heading => BuildHeading(heading),
        Figure figure => new ChapterFigureView(figure),
        Paragraph paragraph => BuildParagraph(paragraph),
        BulletList list => BuildList(list),
        CodeListing code => BuildCode(code),
        Callout callout => BuildCallout(callout),
        Quotation quotation => BuildQuote(quotation),
        Table table => BuildTable(table),
        Playground playground => BuildPlayground(playground),
        Divider => BuildDivider(),
        _ => null
    };

    /// <summary>
    /// Only levels 2 and 3 get their own size and spacing. Every other level, including 1 and
    /// anything deeper than 3, falls through to the 16px, Medium-weight, small-margin arm. A
    /// level-3 heading, for example, comes out at 18px with 24 above and 6 below.
    /// </summary>
    private FrameworkElement BuildHeading(Heading heading)
    {
        // Editorial hierarchy: one clear step up per level, and the concept heading gets an
        // accent colour so each section reads as a distinct unit on a long page.
        TextBlock block = new()
        {
            Text = heading.Text,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = ProseWidth,
            HorizontalAlignment = HorizontalAlignment.Left,
            FontSize = heading.Level switch { 2 => 22, 3 => 18, _ => 16 },
            FontWeight = heading.Level == 2 ? FontWeights.SemiBold : FontWeights.Medium,
            Margin = heading.Level switch
            {
                2 => new Thickness(0, 32, 0, 8),
                3 => new Thickness(0, 24, 0, 6),
                _ => new Thickness(0, 16, 0, 4),
            },
        };
        // The heading's anchor is stored in the element's Tag, which is the only place it is
        // carried into the visual tree.
        block.Tag = heading.Anchor;

        // The concept accent is reserved for the editorial track's own sections; on the
        // technical pages it stays neutral.
        if (_articleStyle && heading.Level == 2)
        {
            block.Foreground = Brush("ArticleconceptBrush");
            // The brush is looked up once now and again whenever the block's actual theme changes.
            // The colour therefore follows whatever ThemeSwatch returns for the key at that
            // moment.
            block.ActualThemeChanged += (_, _) => block.Foreground = Brush("ArticleconceptBrush");
        }

        return block;
    }

    private FrameworkElement BuildParagraph(Paragraph paragraph) =>
        Prose(paragraph.Spans);

    /// <summary>
    /// Builds one selectable RichTextBlock that holds a single document paragraph for the given
    /// spans; width overrides ProseWidth for indented containers. A local rebuild routine converts
    /// the spans and records wiki anchors that point at this block. The same routine runs again on
    /// theme changes when coloured runs are present.
    /// </summary>
    private RichTextBlock Prose(IReadOnlyList<Inline> spans, double? width = null)
    {
        RichTextBlock rich = new()
        {
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = width ?? ProseWidth,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsTextSelectionEnabled = true,
            // Standard body leading at 16px; the default 1.55 read noticeably loose.
            LineHeight = 25,
            Margin = new Thickness(0, 0, 0, 12),
        };

        // Created once and reused by every rebuild: the element keeps this one paragraph, and only
        // its inlines are replaced.
        Microsoft.UI.Xaml.Documents.Paragraph paragraph = new();

        // Rebuilt on a theme change so coloured runs pick up the current palette.
        void RebuildSpans()
        {
            // Keyed per element, so a rebuild never deletes another paragraph's anchors.
            _wikiLinks.RemoveAll(anchor => anchor.Host == rich);
            // The old inlines are dropped before the spans are converted again; without this, a
            // rebuild would append a second copy of the text.
            paragraph.Inlines.Clear();

            // Topics the paragraph already links explicitly are not linked again by the
            // matcher.
            HashSet<string> linkedIds = spans.OfType<LinkRun>()
                .Where(link => link.Url.StartsWith("wiki:", StringComparison.Ordinal))
                .Select(link => link.Url["wiki:".Length..])
                .ToHashSet(StringComparer.Ordinal);

            // The id set is created fresh on every rebuild, and BuildWikiText adds to it as it
            // accepts matches. Each topic is therefore linked at most once across all text runs of
            // this paragraph. If two plain runs mention the same term, only the first is linked,
            // and a topic that an explicit wiki: link already carries is never auto-linked.
            foreach (Inline span in spans)
            {
                // Every span yields exactly one inline. The paragraph's inline count therefore
                // equals the span count, even when a text run expands into a Span of several
                // pieces.
                Microsoft.UI.Xaml.Documents.Inline inline = BuildInline(span, rich, linkedIds);
                paragraph.Inlines.Add(inline);

                // The installed occurrence is recorded next to its run, so the reader
                // highlights this exact Hyperlink.
                if (WikiModeEnabled && span is LinkRun link &&
                    link.Url.StartsWith("wiki:", StringComparison.Ordinal) && inline is Hyperlink hyperlink)
                {
                    // Only explicit wiki: links that really became a Hyperlink are recorded here.
                    // Automatic matches are recorded inside BuildWikiText, so no occurrence is
                    // recorded twice.
                    _wikiLinks.Add(new WikiInlineAnchor(
                        link.Url["wiki:".Length..], link.Text, rich, hyperlink));
                }
            }
        }

        // The theme hook is attached only when a ColoredRun is present. Every other run in the
        // paragraph is rebuilt along with it when the hook fires, and paragraphs without one are
        // built exactly once.
        if (spans.Any(span => span is ColoredRun))
        {
            rich.ActualThemeChanged += (_, _) => RebuildSpans();
        }

        // The first build goes through the same routine as later rebuilds, so the initial render
        // and a theme refresh produce the same inlines and anchors.
        RebuildSpans();

        // The paragraph is attached after its inlines are filled; later rebuilds change it in
        // place.
        rich.Blocks.Add(paragraph);
        return rich;
    }

    /// <summary>
    /// Maps one parsed span to a single WinUI inline. Plain text goes through the wiki matcher only
    /// when wiki mode is on and a matcher is set; if either is missing, the text becomes a plain
    /// Run. A ColoredRun's brush key is built from its role, so a role of concept gives
    /// ArticleconceptBrush. Strong emphasis is semibold and upright; other emphasis is normal
    /// weight and italic. Unknown span types become an empty Run.
    /// </summary>
    private Microsoft.UI.Xaml.Documents.Inline BuildInline(Inline span, RichTextBlock host, HashSet<string> linkedIds) => span switch
    {
        TextRun text => WikiModeEnabled && WikiMatcher is { } matcher
            ? BuildWikiText(text.Text, host, linkedIds, matcher)
            : new Run { Text = text.Text },
        ColoredRun colored => new Run
        {
            Text = colored.Text,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("Article" + colored.Role + "Brush"),
        },
        EmphasisRun emphasis => new Run
        {
            Text = emphasis.Text,
            FontWeight = emphasis.Strong ? FontWeights.SemiBold : FontWeights.Normal,
            FontStyle = emphasis.Strong ? Windows.UI.Text.FontStyle.Normal : Windows.UI.Text.FontStyle.Italic,
        },
        CodeRun code => new Run
        {
            Text = code.Code,
            FontFamily = new FontFamily("Consolas"),
            Foreground = Brush("TextFillColorSecondaryBrush"),
        },
        LinkRun link => BuildLink(link),
        _ => new Run(),
    };

    /// <summary>
    /// Walk plain text and wrap every wiki-term occurrence in a <see cref="Hyperlink"/>.
    /// Non-matching stretches are plain runs.
    /// </summary>
    private Microsoft.UI.Xaml.Documents.Inline BuildWikiText(
        string text,
        RichTextBlock host,
        HashSet<string> linkedIds,
        WikiTermMatcher matcher)
    {
        // Matches pass through linkedIds.Add, which returns false for a topic already in the set,
        // so only the first occurrence of each topic in the paragraph survives. ToArray runs the
        // filter once, before any inline is built. The loop below expects matches in ascending
        // start order and without overlap.
        WikiTermMatcher.TermMatch[] eligibleMatches = matcher.FindMatches(text)
            .Where(match => linkedIds.Add(match.TopicId))
            .ToArray();
        // With no eligible match the text stays a single Run, with no wrapping Span.
        if (eligibleMatches.Length == 0)
        {
            return new Run { Text = text };
        }

        Span span = new();
        // index marks the first character not yet emitted. Take the text "use a token here" with
        // one match at 6 of length 5: the loop emits "use a ", then a link reading "token", and
        // sets index to 11; the trailing step then emits " here".
        int index = 0;
        foreach (WikiTermMatcher.TermMatch match in eligibleMatches)
        {
            // A match that starts exactly at index, such as one at position 0 or one right after
            // the previous match, adds no empty gap run.
            if (match.StartIndex > index)
            {
                span.Inlines.Add(new Run { Text = text[index..match.StartIndex] });
            }

            // The link shows the matched substring as the matcher reports it and carries the topic
            // id for the click event.
            Hyperlink link = CreateWikiLink(match.TopicId, match.Text);
            span.Inlines.Add(link);
            // The anchor is recorded at creation, so it refers to the very Hyperlink placed in
            // this span.
            _wikiLinks.Add(new WikiInlineAnchor(match.TopicId, match.Text, host, link));
            index = match.StartIndex + match.Length;
        }

        // Trailing text
        if (index < text.Length)
        {
            span.Inlines.Add(new Run { Text = text[index..] });
        }

        return span;
    }

    /// <summary>
    /// Picks a link form by URL prefix, checking wiki:, explorer:, chapter:, page: and then an
    /// absolute URI, in that order. Every check is ordinal and case-sensitive. The text after a
    /// prefix goes to the matching event unchanged, so chapter:intro raises ChapterRequested with
    /// intro. A URL that matches no prefix and is not an absolute URI is shown as plain text: the
    /// label stays, the target is lost.
    /// </summary>
    private Microsoft.UI.Xaml.Documents.Inline BuildLink(LinkRun link)
    {
        if (link.Url.StartsWith("wiki:", StringComparison.Ordinal))
        {
            if (!WikiModeEnabled)
            {
                // Outside the wiki the label stays plain text.
                return new Run { Text = link.Text };
            }

            // An explicit wiki link is not added to the anchor list here; Prose records it after
            // checking that the returned inline is a Hyperlink.
            string id = link.Url["wiki:".Length..];
            return CreateWikiLink(id, link.Text);
        }

        if (link.Url.StartsWith("explorer:", StringComparison.Ordinal))
        {
            string kind = link.Url["explorer:".Length..];
            Hyperlink entry = new();
            entry.Inlines.Add(new Run { Text = link.Text });
            // Each lambda captures its own payload, so every hyperlink raises the event with its
            // own value. With no subscriber, the click does nothing.
            entry.Click += (_, _) => ExplorerRequested?.Invoke(this, kind);
            return entry;
        }

        if (link.Url.StartsWith("chapter:", StringComparison.Ordinal))
        {
            string id = link.Url["chapter:".Length..];
            Hyperlink entry = new();
            entry.Inlines.Add(new Run { Text = link.Text });
            entry.Click += (_, _) => ChapterRequested?.Invoke(this, id);
            return entry;
        }

        if (link.Url.StartsWith("page:", StringComparison.Ordinal))
        {
            string tag = link.Url["page:".Length..];
            Hyperlink entry = new();
            entry.Inlines.Add(new Run { Text = link.Text });
            entry.Click += (_, _) => PageRequested?.Invoke(this, tag);
            return entry;
        }

        // A relative path, or any string Uri.TryCreate rejects as absolute, keeps only its label.
        if (!Uri.TryCreate(link.Url, UriKind.Absolute, out Uri? target))
        {
            return new Run { Text = link.Text };
        }

        // Setting NavigateUri lets the framework open the target itself; no event from this class
        // is raised for external links.
        Hyperlink hyperlink = new() { NavigateUri = target };
        hyperlink.Inlines.Add(new Run { Text = link.Text });
        return hyperlink;
    }

    /// <summary>
    /// Every wiki hyperlink, explicit or matched, is built here, so all of them share the same look
    /// (no underline) and the same click behaviour.
    /// </summary>
    private Hyperlink CreateWikiLink(string id, string text)
    {
        Hyperlink link = new()
        {
            UnderlineStyle = Microsoft.UI.Xaml.Documents.UnderlineStyle.None,
        };
        link.Inlines.Add(new Run { Text = text });
        link.Click += (_, _) => WikiRequested?.Invoke(this, id);
        return link;
    }

    /// <summary>
    /// Each item is a two-column grid row: a 28px marker column, right-aligned against the text,
    /// then 10px spacing, then prose in the remaining star column. The prose width is reduced by
    /// the same 28 + 10, so no row exceeds ProseWidth. Ordered lists number from 1, so the third
    /// item reads "3.".
    /// </summary>
    private FrameworkElement BuildList(BulletList list)
    {
        StackPanel panel = new()
        {
            // Match paragraph width so wrapped list items keep their hanging indent across
            // the full column instead of reflowing into the marker column.
            MaxWidth = ProseWidth,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 12),
        };

        for (int index = 0; index < list.Items.Count; index++)
        {
            Grid row = new()
            {
                ColumnSpacing = 10,
                Margin = new Thickness(0, 0, 0, 4),
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The marker's LineHeight matches the prose's 25, so it lines up with the item's first
            // line.
            TextBlock marker = new()
            {
                Text = list.Ordered ? $"{index + 1}." : "•",
                Foreground = Brush("TextFillColorTertiaryBrush"),
                HorizontalAlignment = HorizontalAlignment.Right,
                LineHeight = 25,
            };

            // Each item goes through Prose and gets its own id set, so wiki matching and anchor
            // recording apply per item: a topic can be linked once in every item.
            RichTextBlock content = Prose(list.Items[index], width: ProseWidth - 28 - 10);
            // The paragraph's own bottom margin is removed because the row's margin supplies the
            // gap between items.
            content.Margin = new Thickness(0);
            Grid.SetColumn(content, 1);

            row.Children.Add(marker);
            row.Children.Add(content);
            panel.Children.Add(row);
        }

        return panel;
    }

    /// <summary>
    /// Builds a bordered card with a header row (language label and Copy button) above a listing
    /// that does not wrap and scrolls sideways. Because the method is public, callers can render a
    /// listing outside a chapter, and copyText lets the clipboard receive different content from
    /// what is displayed. JSON listings are coloured per token; other languages stay one plain
    /// text.
    /// </summary>
    public FrameworkElement BuildCode(CodeListing code, string? copyText = null)
    {
        Grid header = new()
        {
            // Clear of the rounded corner so the label and Copy are not cut off.
            Margin = new Thickness(0, 0, 0, 6),
        };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // A null language gives an empty label but keeps the star column, so Copy stays at the
        // right edge.
        header.Children.Add(new TextBlock
        {
            Text = code.Language ?? string.Empty,
            FontSize = 12,
            Foreground = Brush("TextFillColorTertiaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });

        // The sample copies its real content (e.g. minified wire JSON) rather than the
        // displayed listing, which the renderer pretty-prints for readability.
        Button copy = new() { Content = LanguageService.Get("Sample.Copy"), FontSize = 12, Padding = new Thickness(8, 2, 8, 2) };
        // Each click builds a new package and replaces the clipboard content. The caption switches
        // to the copied text, and nothing in this method switches it back.
        copy.Click += (_, _) =>
        {
            DataPackage package = new();
            package.SetText(copyText ?? code.Code);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            copy.Content = LanguageService.Get("Sample.Copied");
        };
        Grid.SetColumn(copy, 1);
        header.Children.Add(copy);

        // NoWrap keeps long lines whole; the ScrollViewer around the listing scrolls them
        // sideways.
        TextBlock listing = new()
        {
            Text = code.Code,
            Margin = new Thickness(0, 0, 18, 18),
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13,
            LineHeight = 20,
            IsTextSelectionEnabled = true,
            TextWrapping = TextWrapping.NoWrap,
        };

        StackPanel body = new();
        // The language check ignores case, so json, JSON and Json all get token colouring.
        if (string.Equals(code.Language, "json", StringComparison.OrdinalIgnoreCase))
        {
            // Tokenisation lives in TORBETEC.Core; the renderer only colours the parts.
            IReadOnlyList<JsonSyntaxPart> tokens = JsonSyntax.Split(code.Code);

            // Text is cleared before the inlines are refilled, because the listing was created
            // with Text set. Each rebuild creates one Run per token from the token list, which is
            // computed only once, above.
            void RebuildLines()
            {
                listing.Text = string.Empty;
                listing.Inlines.Clear();

                foreach (JsonSyntaxPart token in tokens)
                {
                    // Any token kind not listed falls back to the primary text brush.
                    listing.Inlines.Add(new Run
                    {
                        Text = token.Text,
                        Foreground = Brush(token.Kind switch
                        {
                            "property" => "ArticleqBrush",
                            "string" => "ArticlevBrush",
                            "number" => "ArticlekBrush",
                            "literal" => "ArticleconceptBrush",
                            _ => "TextFillColorPrimaryBrush",
                        }),
                    });
                }
            }

            RebuildLines();
            // The listing is coloured right away, again when it loads, and again on every theme
            // change, and each pass looks up the brushes for the token kinds afresh.
            listing.Loaded += (_, _) => RebuildLines();
            listing.ActualThemeChanged += (_, _) => RebuildLines();
        }

        body.Children.Add(header);
        // Vertical scrolling is disabled, so the listing always shows at full height, and only its
        // width is bounded.
        body.Children.Add(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Top,
            Content = listing,
        });

        return new Border
        {
            Background = Brush("CardBackgroundFillColorSecondaryBrush"),
            BorderBrush = Brush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            // The header bar above bleeds through if this top inset is any tighter than
            // the horizontal one, which made the panel look top-cut.
            Padding = new Thickness(12, 8, 12, 12),
            Margin = new Thickness(0, 4, 0, 16),
            MaxWidth = ProseWidth,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = body,
        };
    }

    /// <summary>
    /// Builds a card with a coloured left bar, an icon column and a content column. The header is
    /// the callout's own title when it has one; otherwise it is the localised label for its kind,
    /// in the accent colour. Body blocks go back through Build, so a callout can hold any block
    /// kind, including another callout.
    /// </summary>
    private FrameworkElement BuildCallout(Callout callout)
    {
        (string icon, string accent, string label) = Describe(callout.Kind);

        StackPanel content = new();
        if (callout.Title is { } title)
        {
            content.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6),
            });
        }
        else
        {
            // Untitled callouts open with their kind's label.
            content.Children.Add(new TextBlock
            {
                Text = LanguageService.Get(label),
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = Brush(accent),
                Margin = new Thickness(0, 0, 0, 6),
            });
        }
        // Blocks for which Build returns null are left out of the card, just as at page level.
        foreach (Block body in callout.Body)
        {
            FrameworkElement? element = Build(body);
            if (element is not null)
            {
                // Nested blocks were sized for the page column, not the card: left at their
                // defaults, a RichTextBlock keeps its own ProseWidth reservation and pushes
                // the border beyond the panel.
                element.MaxWidth = double.PositiveInfinity;
                element.HorizontalAlignment = HorizontalAlignment.Stretch;
                content.Children.Add(element);
            }
        }

        // Nested blocks carry their own vertical margins, and the card adds padding of its
        // own, so unzeroed trailing bottom margins stack into lopsided whitespace below the
        // last line of a callout.
        if (content.Children.Count > 0 && content.Children[^1] is FrameworkElement last)
        {
            // Only the bottom margin changes; the other three sides are copied from the element.
            // The title or label line is the last child when the body is empty, so it is the one
            // trimmed.
            last.Margin = new Thickness(last.Margin.Left, last.Margin.Top, last.Margin.Right, 0);
        }

        // The leading glyph is vertically centred, so with a multi-line body it drifts below
        // the first line and points at the middle of the text. Anchoring it to the top and
        // nudging it down meets the first line's centre.
        Grid row = new() { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(new TextBlock
        {
            // Segoe Fluent Icons keeps the marks the same weight and size as the control
            // glyphs around them.
            Text = icon,
            FontFamily = new FontFamily("Segoe Fluent Icons"),
            FontSize = 16,
            Foreground = Brush(accent),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        });
        Grid.SetColumn(content, 1);
        row.Children.Add(content);

        return new Border
        {
            Background = Brush("CardBackgroundFillColorSecondaryBrush"),
            BorderBrush = Brush(accent),
            BorderThickness = new Thickness(3, 0, 0, 0),
            CornerRadius = new CornerRadius(0, 6, 6, 0),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 8, 0, 20),
            MaxWidth = ProseWidth,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = row,
        };
    }

    /// <returns>Icon glyph, its theme brush key, and the localisation key for its label.</returns>
    private static (string Icon, string Accent, string Label) Describe(CalloutKind kind) => kind switch
    {
        CalloutKind.Warning => ("\uE7BA", "SystemFillColorCautionBrush", "Chapter.Callout.Warning"),
        CalloutKind.Trap => ("\uEA39", "SystemFillColorCriticalBrush", "Chapter.Callout.Trap"),
        CalloutKind.Aside => ("\uE946", "TextFillColorTertiaryBrush", "Chapter.Callout.Aside"),
        // Proactive prompt — success-tones, not warning-tones.
        CalloutKind.Try => ("\uE768", "SystemFillColorSuccessBrush", "Chapter.Callout.Try"),
        _ => ("\uE946", "AccentTextFillColorPrimaryBrush", "Chapter.Callout.Note"),
    };

    /// <summary>
    /// The text is 30 narrower than ProseWidth, which leaves room inside the bordered quote for the
    /// 3px left bar and the 16px left padding (19 together).
    /// </summary>
    private FrameworkElement BuildQuote(Quotation quote)
    {
        StackPanel content = new();
        RichTextBlock text = Prose(quote.Spans, width: ProseWidth - 30);
        // Italic is set on the whole block. Runs that set their own FontStyle keep it, so strong
        // emphasis, which sets Normal, reads upright inside the quote.
        text.FontStyle = Windows.UI.Text.FontStyle.Italic;
        text.Margin = new Thickness(0);
        content.Children.Add(text);
        // Attribution is optional; when present, it is shown below the text, prefixed with an em
        // dash.
        if (quote.Attribution is { } attribution)
        {
            content.Children.Add(new TextBlock
            {
                Text = "— " + attribution,
                Foreground = Brush("TextFillColorTertiaryBrush"),
                FontSize = 13,
                Margin = new Thickness(0, 6, 0, 0),
            });
        }

        return new Border
        {
            BorderBrush = Brush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(16, 4, 0, 4),
            Margin = new Thickness(0, 4, 0, 16),
            MaxWidth = ProseWidth,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = content,
        };
    }

    /// <summary>
    /// Every column is Auto-sized, so each column's width follows its widest cell and the grid
    /// takes its natural width. The ScrollViewer limits the visible width to ProseWidth and scrolls
    /// anything wider. Row 0 holds the headers, and data row r sits in grid row r + 1. The header
    /// count sets the column count, and each data row is read for exactly that many cells.
    /// </summary>
    private FrameworkElement BuildTable(Table table)
    {
        // A Grid rather than tab stops: tab stops cannot represent a wrapped cell or a
        // header-driven width without measuring every row first.
        Grid grid = new() { ColumnSpacing = 0, RowSpacing = 0 };
        // The loop variable is discarded; only the number of headers matters here.
        foreach (string _ in table.Headers)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
        }
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int index = 0; index < table.Rows.Count; index++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        for (int column = 0; column < table.Headers.Count; column++)
        {
            grid.Children.Add(Cell(table.Headers[column], 0, column, header: true));
        }

        for (int row = 0; row < table.Rows.Count; row++)
        {
            for (int column = 0; column < table.Headers.Count; column++)
            {
                grid.Children.Add(Cell(table.Rows[row][column], row + 1, column, header: false));
            }
        }

        ScrollViewer scroll = new()
        {
            // Auto, not Disabled: a wide table scrolls sideways.
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(0, 4, 0, 20),
            MaxWidth = ProseWidth,
            HorizontalAlignment = HorizontalAlignment.Left,
            // The grid is taken at its natural width.
            Content = new Border
            {
                Margin = new Thickness(0, 0, 18, 18),
                BorderBrush = Brush("CardStrokeColorDefaultBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Child = grid,
            },
        };
        return scroll;
    }

    /// <summary>
    /// Cells draw borders only on their left and top, and leave them off in the first column and
    /// the first row. Neighbouring cells therefore share one 1px line, and the outer edge comes
    /// from the table's own border. The cell at row 2, column 0, for example, gets a top line only.
    /// </summary>
    private Border Cell(string text, int row, int column, bool header)
    {
        Border cell = new()
        {
            Padding = new Thickness(12, 8, 12, 8),
            Background = header ? Brush("CardBackgroundFillColorSecondaryBrush") : null,
            BorderBrush = Brush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(column == 0 ? 0 : 1, row == 0 ? 0 : 1, 0, 0),
            Child = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal,
                FontSize = 14,
            },
        };
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, column);
        return cell;
    }

    /// <summary>
    /// A short, left-aligned 120px rule rather than a full-width line.
    /// </summary>
    private static FrameworkElement BuildDivider() => new Border
    {
        Height = 1,
        Background = Brush("CardStrokeColorDefaultBrush"),
        Margin = new Thickness(0, 20, 0, 28),
        MaxWidth = 120,
        HorizontalAlignment = HorizontalAlignment.Left,
    };

    /// <summary>
    /// Offers the host panel to subscribers through PlaygroundRequested before adding anything to
    /// it. When the request reports Handled, the host is returned without any content from this
    /// method. Otherwise an informational bar names the unknown kind, and the optional caption
    /// option is appended after a space.
    /// </summary>
    private FrameworkElement BuildPlayground(Playground playground)
    {
        StackPanel host = new()
        {
            MaxWidth = ProseWidth,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 20),
        };
        PlaygroundRequest request = new(playground, host);
        PlaygroundRequested?.Invoke(this, request);
        if (request.Handled)
        {
            return host;
        }

        // Honest about what the renderer cannot do, which is always better than
        // pretending a panel that has no checker is working.
        host.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Informational,
            Title = LanguageService.Get("Chapter.UnknownPanel"),
            Message = LanguageService.Get("Chapter.UnknownPanelBody", playground.Kind)
                + (playground.Option("caption") is { } explained ? " " + explained : string.Empty),
        });
        return host;
    }

    /// <summary>
    /// Every brush in this class is looked up through this single keyed call to ThemeSwatch.
    /// </summary>
    private static Brush Brush(string key) => ThemeSwatch.For(key);
}
