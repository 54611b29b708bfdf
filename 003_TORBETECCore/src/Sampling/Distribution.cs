using System.Text.Json.Serialization;

namespace TORBETEC.Core.Sampling;

/// <summary>
/// One plausible next token - the unit the Prediction panel renders. Built by the host, not the
/// model, so this one type carries both the engine path (logits) and the friendly path
/// (probabilities) - see <see cref="SamplingProbability"/> for the fields only one of them sets.
/// </summary>
public sealed record TokenCandidate
{
    /// <summary>
    /// This candidate's probability once the active sampling settings have been applied - the same
    /// pass the sampler runs - or <c>null</c> when the settings are neutral or produce no default
    /// ordering, so there is no cutoff to show.
    /// </summary>
    public double? SamplingProbability { get; init; }

    /// <summary>
    /// Whether this candidate survives the active sampling settings, or <c>null</c> when that was
    /// not determined.
    /// </summary>
    public bool? SurvivesFilter { get; init; }

    /// <summary>
    /// Whether <see cref="Text"/> was cut off at <c>PredictionPanel</c>'s display cap, so its length
    /// no longer predicts how many characters the appended text runs to.
    /// </summary>
    public bool TextTruncated { get; init; }

    /// <summary>
    /// Record equality compares this along with every other init property, so two candidates that
    /// share Text but carry different ids stay unequal.
    /// </summary>
    public int TokenId { get; init; }
    /// <summary>
    /// Empty is the only value CanAppend refuses and the only one Display shows as ∅. A lone space,
    /// newline or tab gets its own glyph. Longer text has its spaces and newlines swapped but any
    /// tab left as is, so " the\n" displays as "␣the↵".
    /// </summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>
    /// The token's exact spelling in the model's own vocabulary alphabet - the raw bytes the
    /// tokenizer holds for it, before any byte-fallback decoding kicks in.
    /// Equal to <see cref="Text"/> whenever the token is ordinary UTF-8 text; differs for
    /// the spliced halves of a single multi-byte rune, whose <see cref="Text"/> would otherwise be
    /// a U+FFFD that hides which byte of the rune this is. Empty, not <see langword="null"/>, when
    /// every step of the tokenize chain could not supply the tokenizer alphabet:
    /// the honest "we don't know" is an empty string, never a fabricated copy of
    /// <see cref="Text"/>.
    /// </summary>
    public string Raw { get; init; } = string.Empty;

    /// <summary>
    /// The probability rendered for this exact token.
    /// </summary>
    public double Probability { get; init; }
    /// <summary>
    /// ProbabilityLabel formats Probability, giving "12.3%" for 0.1234 and "&lt;0.1%" for anything
    /// under 0.001. Nothing in this type reads or formats this raw score, and it is not bound to a
    /// 0-1 range.
    /// </summary>
    public double Logit { get; init; }

    /// <summary>
    /// <see cref="Text"/> with the model's own spacing marks visible (a space rendered as
    /// <c>␣</c>, a newline as <c>↵</c>), so leading-space tokens read honestly. The remaining
    /// unfixable lie - a bare space separating two tokens, as many SentencePiece models emit it -
    /// is knowingly accepted.
    /// </summary>
    [JsonIgnore]
    public string Display => Text switch
    {
        " " => "␣",
        "\n" => "↵",
        "\t" => "⇥",
        "" => "∅", // an empty chip is invisible - make the gap in the rendering visible
        _ => Text.Replace(" ", "␣").Replace("\n", "↵"),
    };

    /// <summary>
    /// <see cref="Raw"/> as a tooltip shows it when <see cref="RawDiffers"/> is <see langword="true"/>,
    /// falling back to <see cref="Display"/> when <see cref="Raw"/> is empty.
    /// </summary>
    [JsonIgnore]
    public string RawDisplay => Raw.Length > 0 ? Raw : Display;

    /// <summary>
    /// True when <see cref="Raw"/> is known and spells the token differently from <see cref="Text"/>.
    /// </summary>
    [JsonIgnore]
    public bool RawDiffers => Raw.Length > 0 && Raw != Text;

    /// <summary>
    /// True when <see cref="Text"/> carries the tokenizer's own word-boundary marker (a real
    /// space, or the SentencePiece <c>▁</c> <see cref="Display"/> already converts for the same
    /// reason). Drives both the chip's boundary treatment and the Sentence preview's mid-word
    /// elision marker - one shared definition, not two copies of the check.
    /// </summary>
    [JsonIgnore]
    public bool StartsWithSpace => TokenSpelling.CarriesLeadingSpace(Text);

    /// <summary>
    /// <see cref="Display"/>, but with the boundary marker dropped rather than made visible: the
    /// chip shows the bare characters and draws the marked-off edge from <see cref="StartsWithSpace"/>
    /// instead (<c>ChipBoundary</c>) - see <see cref="TokenSpelling.Chip"/>. Kept alongside
    /// <see cref="Display"/> rather than replacing it: the Sentence preview and the
    /// <c>try again?</c> hint line tokens up in prose where "this one starts a new word" is
    /// exactly the point, not noise to remove.
    /// </summary>
    [JsonIgnore]
    public string ChipText => TokenSpelling.Chip(Text);

    /// <summary>
    /// True when this token has any text to append. Gates the whole "Use this word" affordance:
    /// a real <c>"\n"</c> token's chip displays as <c>"↵"</c> (a real boundary, not a broken
    /// fragment) and <see cref="Sampler.SplicePrefix"/> appends the model's actual decoded text -
    /// <c>"\n"</c>, not the glyph - so gating on display text alone wrongly suppressed line breaks too.
    /// </summary>
    [JsonIgnore]
    public bool CanAppend => Text.Length > 0;

    /// <summary>
    /// The spoken form of this chip: its spelled-out token plus its chance, labelled as such - so
    /// it is every bit as informative as a sighted learner's chip - and, for a chip the settings
    /// would discard, a note saying so.
    /// </summary>
    [JsonIgnore]
    public string Reading => IsKept
        ? TokenSpelling.Spoken(Text) + " at " + ProbabilityLabel
        : TokenSpelling.Spoken(Text) + " at " + ProbabilityLabel + ", which your settings would discard";

    /// <summary>
    /// This chip's token sampling chance as a percentage, matching Model detail > Sampling inputs
    /// and <c>LearningPanel</c>'s own <c>"{Probability:0.0%}"</c> convention. A chip too unlikely
    /// to fill a percentage point honestly still gets a visible label - <c>"<0.1%"</c> rather than
    /// <c>"0.0%"</c>, which reads as "essentially impossible" rather than "below the limit this
    /// display measures".
    /// </summary>
    [JsonIgnore]
    public string ProbabilityLabel => Probability >= 0.001 ? $"{Probability * 100:0.0}%" : "<0.1%";

    /// <summary>
    /// Whether this chip survives the active sampling settings - i.e. would actually be picked
    /// next, under the current temperature/top-p/top-k rather than "if none of them existed".
    /// Defaults to <c>true</c>. Excluded from JSON serialization.
    /// </summary>
    [JsonIgnore]
    public bool IsKept { get; init; } = true;

    /// <summary>
    /// 1.0 for a candidate the settings keep, 0.4 for one they would discard - the "Candidates"
    /// list's own redundant visual read, alongside <see cref="IsKept"/>'s plainly-worded label.
    /// </summary>
    [JsonIgnore]
    public double RowOpacity => IsKept ? 1.0 : 0.4;
}

/// <summary>
/// The model's next-token output for one prompt at its current temperature band - the real
/// still-response for the final slice of the parent Docs/architecture.md Model detail page ("top candidates, filtered
/// candidates, entropy", notes.md). Only ever constructed once at each of the start, an Engine
/// refresh (automatic after a response, the manual Engine refresh button, or a temperature
/// band change), so the Slider's own per-tick movement doesn't enumerate the whole vocabulary.
/// See Sampler.cs's own top-p/top-k implementation (which this directly mirrors) for why this
/// lives host-side rather than as a RemoteGenerationEngine call.
/// </summary>
public sealed record NextTokenDistribution
{
    /// <summary>
    /// This and the other stored fields go through JSON serialization. The JsonIgnore labels do
    /// not, and are recomputed from these fields instead.
    /// </summary>
    public int PromptTokens { get; init; }
    /// <summary>
    /// EntropyLabel's bands use strict upper bounds, so a fair choice among four tokens, exactly 2
    /// bits, reads "genuinely uncertain", while 0.49 reads "almost certain". A NaN matches no
    /// relational pattern and falls through to the last band.
    /// </summary>
    public double EntropyBits { get; init; }
    /// <summary>
    /// Defaults to an empty array, never null, so a fresh instance enumerates as empty rather than
    /// throwing. Filtered starts out the same way.
    /// </summary>
    public IReadOnlyList<TokenCandidate> Candidates { get; init; } = Array.Empty<TokenCandidate>();

    /// <summary>
    /// The subset of <see cref="Candidates"/> the active sampling settings actually keep -
    /// exactly what <see cref="Sampler.Pick"/> samples from - or empty when they don't vary from
    /// the defaults, so there's nothing to contrast with.
    /// </summary>
    public IReadOnlyList<TokenCandidate> Filtered { get; init; } = Array.Empty<TokenCandidate>();

    /// <summary>
    /// Honest lineage-plus-state identification of the checkpoint these candidates were predicted
    /// from, surfaced underneath every prediction at any model state.
    /// </summary>
    public LoadedModelInfo Model { get; init; }

    /// <summary>
    /// How spread out this prediction is, in Shannon entropy over the full vocabulary (bits) -
    /// lower is more certain.
    /// </summary>
    [JsonIgnore]
    public string EntropyLabel => EntropyBits switch
    {
        < 0.5 => $"{EntropyBits:0.00} bits - the model is almost certain",
        < 2 => $"{EntropyBits:0.00} bits - a few plausible options",
        < 5 => $"{EntropyBits:0.00} bits - genuinely uncertain",
        _ => $"{EntropyBits:0.00} bits - little idea what comes next",
    };
}
