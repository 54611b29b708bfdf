using System;
using System.Collections.Generic;

namespace TORBETEC.Engine.Client;

/// <summary>
/// Names a long-running operation for a person, and names the tags that operation produces.
/// </summary>
/// <remarks>
/// The label is for the human; the tags are for the filter bar. Unknown methods fall back to
/// the method name itself rather than to an empty string so a gap is legible.
/// </remarks>
public static class JobLabels
{
    public const string TokenizerTag = "tokenizer";
    public const string DataTag = "data";
    public const string RawDataTag = "raw-data";
    public const string RunsTag = "runs";
    public const string FineTuningTag = "fine-tuning";
    public const string ModelsTag = "models";
    public const string SampleTag = "sample";
    public const string ChatTag = "chat";
    public const string SettingsTag = "settings";

    /// <summary>
    /// Ordinal match; a method name differing only in case gets no label and no owner.
    /// </summary>
    private static readonly Dictionary<string, (string Label, string Owner)> Known = new(StringComparer.Ordinal)
    {
        ["tokenizer.train"] = ("Preparing a tokenizer", TokenizerTag),
        ["dataset.tokenize"] = ("Preparing a dataset", DataTag),
        ["catalog.download"] = ("Downloading a source corpus", RawDataTag),
        ["corpus.crawl"] = ("Crawling pages", RawDataTag),
        ["run.pretrain"] = ("Pre-training a model", RunsTag),
        ["sft.prepare"] = ("Preparing a fine-tuning set", FineTuningTag),
        ["run.sft"] = ("Fine-tuning a model", FineTuningTag),
        ["dpo.prepare"] = ("Preparing a preference set", FineTuningTag),
        ["run.dpo"] = ("Preference optimisation", FineTuningTag),
        ["run.orpo"] = ("ORPO fine-tuning", FineTuningTag),
        ["sample.generate"] = ("Generating text", SampleTag),
        ["trace.generation"] = ("Recording generation", "trace"),
        ["external.brain_record"] = ("Recording an external model for the Brain Explorer", "trace"),
        ["chat.turn"] = ("Writing a reply", ChatTag),
        ["model.export"] = ("Exporting a model", ModelsTag),
        ["model.import"] = ("Importing a model", ModelsTag),
        ["external.load"] = ("Loading an external model", ModelsTag),
        ["external.catalog_download"] = ("Downloading an external model", ModelsTag),
        ["external.generate"] = ("Generating with an external model", SampleTag),
        ["external.chat"] = ("Chatting with an external model", ChatTag),
        ["job.demo"] = ("Running the demo job", SettingsTag),
    };

    /// <summary>Every method this type can label.</summary>
    public static IReadOnlyCollection<string> LongRunningMethods => Known.Keys;

    /// <summary>
    /// An unknown method gives its own name as the label, so the gap shows up in the interface.
    /// </summary>
    public static string LabelFor(string method) =>
        Known.TryGetValue(method, out var entry) ? entry.Label : method;

    /// <summary>
    /// An unknown method gives an empty owner, not null, so callers can compare owners without a
    /// null check.
    /// </summary>
    public static string OwnerOf(string method) =>
        Known.TryGetValue(method, out var entry) ? entry.Owner : string.Empty;
}
