using System;
using System.Collections.Generic;
using System.Linq;
using TORBETEC.Core.Learn;

namespace TORBETEC.Core;

/// <summary>One step of the journey from nothing to a working model.</summary>
/// <param name="Id"/><param name="Title">The short heading.</param><param name="Why">One sentence on what the step actually does and why it is the next one.</param>
/// <param name="PageTag">Where the step happens, so the map can take you straight there.</param>
/// <param name="Done">Whether the thing this step produces already exists.</param>
public sealed record OnboardingStep(string Id, string Title, string Why, string PageTag, bool Done);

/// <summary>
/// Where the person is up to, as far as the app can tell on its own.
///
/// The whole journey must not open with a list of options. It opens with ONE sentence
/// and ONE button. This is never computed from what they have clicked: a wrong claim that they have not
/// read a chapter they genuinely have read is worse than an honest blank.
/// </summary>
public sealed record OnboardingPlan
{
    /// <summary>In order, beginner first.</summary>
    public IReadOnlyList<OnboardingStep> Steps { get; init; } = [];

    /// <summary>The first unfinished step, or null when they are done.</summary>
    public OnboardingStep? Next => Steps.FirstOrDefault(step => !step.Done);

    /// <summary>Whether everything is finished.</summary>
    public bool Complete => Next is null;

    /// <summary>How many of them are done.</summary>
    public int DoneCount => Steps.Count(step => step.Done);

    /// <summary>0..1, for a progress bar.</summary>
    public double Fraction => Steps.Count == 0 ? 0 : (double)DoneCount / Steps.Count;

    /// <summary>A one-line count for the front page.</summary>
    public string Summary => Complete ? "You have been through the whole pipeline." : $"{DoneCount} of {Steps.Count} done";

    /// <summary>
    /// Read what already exists, in the order the course teaches it.
    ///
    /// The fine-tuning step stays at the END and is the only step that asks specifically
    /// for a run whose adapter folder holds weights. A base model, a merged model, or an
    /// unreviewed conversation file is not an answering model and must not finish the
    /// onboarding track.
    /// </summary>
    public static OnboardingPlan For(OnboardingState state) => new()
    {
        Steps =
        [
            new OnboardingStep("read", "Read a chapter",
                "Ten minutes on what a language model actually does. The rest makes more sense afterwards.",
                "learn", state.HasRead),
            new OnboardingStep("setup", "Install the training environment",
                "A private Python with CUDA support, about 3 GB, verified against a pinned list of hashes.",
                "setup", state.EnvironmentReady),
            new OnboardingStep("source", "Choose source text",
                "Representative raw text gives the tokenizer and the later dataset something to work from.",
                "raw-data", state.HasSourceText || state.Datasets > 0),
            new OnboardingStep("tokenizer", "Prepare a tokenizer",
                "Train one on your text or download GPT-2's published vocabulary to turn text into token IDs.",
                "tokenizer", state.Tokenizers > 0),
            new OnboardingStep("dataset", "Prepare a dataset",
                "Encodes your text into token shards the training loop can read at full speed.",
                "data", state.Datasets > 0),
            new OnboardingStep("train", "Train a model",
                "A few hundred steps is enough to watch the loss fall and get something that writes.",
                "runs", state.HasModel),
            new OnboardingStep("finetune", "Teach it to answer",
                "A base model continues text. Fine-tuning on conversations is what makes it reply.",
                "fine-tuning", state.HasAnsweringModel),
        ],
    };

    /// <summary>True only while there is something left for the map to point at.</summary>
    public bool WorthShowing => !Complete;

    /// <summary>
    /// Where a given page stands on the spine, or null when that page is not on the spine.
    /// Data, not a view, so it is pinned without a browser and answers "is this page on the way" for
    /// any screen that does not appear in its own step's <see cref="OnboardingStep.PageTag"/> (the
    /// data view, for one).
    /// </summary>
    public CourseFrame? Frame(string pageTag)
    {
        // Numbers are 1-based and count every step, not just this page's, so reordering the steps
        // in For renumbers every page. A page that owns several steps yields several entries here.
        var ours = Steps.Select(static (step, index) => (step, index: index + 1))
            .Where(entry => entry.step.PageTag == pageTag)
            .ToList();
        // A page with no step, such as "chat", gets no frame, and the shell then draws no stepper
        // for it.
        if (ours.Count == 0) return null;
        // The first unfinished step of this page, else its last; never the board's Next, it belongs
        // to a page that may not be this one.
        var mine = ours.FirstOrDefault(entry => !entry.step.Done, ours[^1]);
        // Steps are records, so this comparison is by value. Next is null both when this page
        // holds the spine's first unfinished step and when everything is done. Example: on
        // "tokenizer" with only "read" and "setup" done, the frame is Step 4 of 7. Its Next is
        // "source", so PointsElsewhere is true, and Fraction is 2/7, about 0.29.
        return new CourseFrame(mine.index, Steps.Count, mine.step, Next == mine.step ? null : Next, Fraction);
    }
}

/// <summary>
/// Whether a page is on the spine, and where. Set and cleared by the page itself, read
/// by the shell so the stepper can render without that page knowing anything else is on the way.
/// </summary>
/// <param name="Number">1-based.</param><param name="Total"/><param name="Step">This page's own step.</param>
/// <param name="Next">Present only when the spine has moved on to something else; null when this step is the last.</param>
/// <param name="Fraction">Overall progress, 0..1.</param>
public sealed record CourseFrame(int Number, int Total, OnboardingStep Step, OnboardingStep? Next, double Fraction)
{
    /// <summary>"Step 3 of 8".</summary>
    public string Position => $"Step {Number} of {Total}";

    /// <summary>True when staying here means leaving something undone.</summary>
    public bool PointsElsewhere => Next is not null;
}
