using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using TORBETEC.Core.Sampling;

namespace TORBETEC.Core.Trace;

/// <summary>
/// One word the model was allowed to look at, and how much it looked.
/// </summary>
public sealed record TraceAttentionWeight
{
    public int Position { get; init; }
    public int TokenId { get; init; }
    public string Text { get; init; } = string.Empty;

    /// <summary>
    /// How much this word contributed. A column sums to one over whatever was allowed here.
    /// </summary>
    public double Weight { get; init; }

    /// <summary>
    /// Display-only, rebuilt from Text on each read, and never written to JSON.
    /// </summary>
    [JsonIgnore] public string Visible
    {
        get
        {
            // Carriage returns are dropped rather than marked, so "\r\n" shows as a single ↵. Text
            // that is empty, or only "\r", becomes "·" so the cell is never blank.
            var visible = Text.Replace(" ", "␣")
                               .Replace("\n", "↵")
                               .Replace("\t", "⇥")
                               .Replace("\r", string.Empty);
            return string.IsNullOrEmpty(visible) ? "·" : visible;
        }
    }

    [JsonIgnore]
    public string WeightLabel => !(Weight >= 0.001) ? "<0.1%" : $"{Weight * 100:0.0}%";
}

/// <summary>
/// How the next token was chosen, from this position's numbers. Nothing here changes what the
/// model scores - switching temperature moves this while the prediction stays put, which is the
/// whole point of keeping the two apart.
/// </summary>
public sealed record TraceSampling
{
    public string SnapshotId { get; init; } = string.Empty;
    public int Position { get; init; }
    public IReadOnlyList<TraceCandidate> Candidates { get; init; } = Array.Empty<TraceCandidate>();
    public SamplingOptions Options { get; init; }
    public int RemovedByFilter { get; init; }
    public int InPlay { get; init; }
    public int VocabSize { get; init; }
    public int GreedyTokenId { get; init; }

    [JsonIgnore]
    public string FilterLabel => InPlay < VocabSize
        ? $"{InPlay:N0} of {VocabSize:N0} tokens are in play; the rest cannot be chosen"
        : $"all {VocabSize:N0} tokens are in play";

    [JsonIgnore]
    public TraceCandidate? MostLikely => Candidates.Count > 0 ? Candidates[0] : null;
}

/// <summary>
/// One token the model scored, and what your settings did to it. Greedy and sample are kept
/// side by side because the choice between them is the whole of sampling - everything else is
/// detail about how to take a chance on a probability.
/// </summary>
public sealed record TraceCandidate
{
    public int TokenId { get; init; }
    public string Text { get; init; } = string.Empty;

    /// <summary>
    /// The probability the model gave it, before any filter. Sums to one over the vocabulary.
    /// </summary>
    public double ModelProbability { get; init; }

    /// <summary>
    /// The probability after the filter. Zero for anything the filter removed, so a column is
    /// a real distribution rather than the model's opinion.
    /// </summary>
    public double SamplingProbability { get; init; }

    public double Logit { get; init; }
    public bool SurvivesFilter { get; init; }

    /// <summary>
    /// Marks must match TraceAttentionWeight.Visible so the same token looks the same in both
    /// panels.
    /// </summary>
    [JsonIgnore] public string Visible
    {
        get
        {
            var visible = Text.Replace(" ", "␣")
                               .Replace("\n", "↵")
                               .Replace("\t", "⇥")
                               .Replace("\r", string.Empty);
            return string.IsNullOrEmpty(visible) ? "·" : visible;
        }
    }

    [JsonIgnore]
    public string ModelLabel => !(ModelProbability >= 0.001) ? "<0.1%" : $"{ModelProbability * 100:0.0}%";

    [JsonIgnore]
    public string SamplingLabel => !SurvivesFilter
        ? "removed"
        : !(SamplingProbability >= 0.001) ? "<0.1%" : $"{SamplingProbability * 100:0.0}%";
}

/// <summary>
/// One place forwarding can stop, in the order the computation runs.
/// </summary>
public sealed record TraceStation(
    string Id,
    string Title,
    string See,
    string Happens,
    string Try)
{
    /// <summary>
    /// List order is the order the computation runs, and For falls back to the first entry.
    /// Reordering changes both the sequence shown and the default station. The ids below are
    /// constants, so referencing them before their declaration is fine.
    /// </summary>
    public static readonly IReadOnlyList<TraceStation> All =
    [
        new TraceStation(Tokens, "Text becomes tokens",
            "Your text, split into the pieces the model was given, each with the number that " +
            "stands for it.",
            "The model has no words and no dictionary. It reads a list of numbered pieces, and " +
            "the split comes from the tokenizer you trained - which is why an unusual word " +
            "breaks into several pieces and a common one does not.",
            "Type a word your training text never contained and watch it break apart."),

        new TraceStation(Embedding, "A token becomes numbers",
            "Two rows of numbers for the token you picked: one for which token it is, one for " +
            "where it sits.",
            "Each token number points at a row in a table the training filled in. A second table " +
            "adds where in the text the token appeared, because otherwise the same words in a " +
            "different order would look identical.",
            "Pick the same word at two different places. The first row is identical; the second is not."),

        new TraceStation(Layers, "The numbers pass through the blocks",
            "A grid of the whole pass - one row per block, one square per token - and below it " +
            "the position you picked, before and after a block.",
            "Every block reads the whole allowed context and adds something to each position's " +
            "numbers. Nothing is replaced - each block adds to what arrived, which is why the " +
            "numbers grow as they go.",
            "Switch the grid to \u201chow different it is from its neighbour\u201d and check whether the " +
            "bright columns line up with where your words and sentences end. Sometimes they do " +
            "and sometimes they do not - the grid shows you where to look, not what to " +
            "conclude. Then keep the recording, record an earlier checkpoint of the same run, " +
            "and see whether the pattern changed as the model learned."),

        new TraceStation(Prediction, "The model scores every possible next token",
            "The tokens the model thinks are most likely to come next, and how sure it is.",
            "The last position's numbers are multiplied out to one score per token in the " +
            "vocabulary. This is the model's own answer, before any of your settings.",
            "Look at how much of the probability the top few tokens hold. Sometimes almost all " +
            "of it sits on one token, sometimes it is spread thinly over many. That is about " +
            "how many continuations fit here, not about whether the model is right - where " +
            "twenty words would all read perfectly well, none of them can score high."),

        new TraceStation(Selection, "One token is chosen, and the text grows",
            "The same prediction, filtered by your settings, and which token would be picked.",
            "Temperature and top-k decide how the choice is made from the scores. They do not " +
            "change the scores - the model has already given its answer.",
            "Move the temperature and watch the left column stay still while the right one " +
            "moves. That is the difference between what the model learned and how you sample it."),
    ];

    /// <summary>
    /// These strings are what For matches against. Renaming one makes any stored or linked id fall
    /// back to the first station.
    /// </summary>
    public const string Tokens = "tokens";
    public const string Embedding = "embedding";
    public const string Layers = "layers";
    public const string Prediction = "prediction";
    public const string Selection = "selection";

    /// <summary>
    /// Looks a station up by id, falling back to the first rather than throwing - rendering
    /// has no channel to return an error through and a survivable default is what the page does.
    /// </summary>
    public static TraceStation For(string id) =>
        All.FirstOrDefault(station => station.Id == id) ?? All[0];
}
