/*
 * Checks the guide that suggests each page's next step. WorkflowMatrix collects page visits, draft
 * field values and action statuses; Snapshot freezes them, and WorkflowGuidePolicy.Select turns
 * one page's snapshot into a message key. A separate policy picks the overall next step from
 * onboarding state, reading progress and the chapter catalogue.
 */
using TORBETEC.Core;
using TORBETEC.Core.Learn;
using TORBETEC.Core.Settings;
using TORBETEC.Core.Workflow;

namespace TORBETEC.Tests.Core;

public class WorkflowTests
{
    private static PageDraftDocument Draft(string page, params (string Field, string Kind, string Value)[] values) => new()
    {
        Page = page,
        Values = values.ToDictionary(value => value.Field, value => new PageDraftValue(value.Kind, value.Value)),
    };

    /// <summary>
    /// Reads the suggestion the way a page would: snapshot first, then select for that page.
    /// </summary>
    private static string Next(WorkflowMatrix matrix, string page) =>
        WorkflowGuidePolicy.Select(page, matrix.Snapshot().Page(page)!).MessageKey;

    [Fact]
    public void TheTokenizerPageGuideFollowsFieldsAndTheTrainingAction()
    {
        var matrix = new WorkflowMatrix();
        matrix.Visit("tokenizer");
        Assert.Equal("Workflow.Next.Tokenizer.Source", Next(matrix, "tokenizer"));

        // An empty path list still counts as no source.
        matrix.ObserveDraft(Draft("tokenizer", ("extra:selected_paths", "extra", "[]")));
        Assert.Equal("Workflow.Next.Tokenizer.Source", Next(matrix, "tokenizer"));

        matrix.ObserveDraft(Draft("tokenizer", ("extra:selected_paths", "extra", "[\"a.txt\"]"), ("tokenizer_name_box", "text", "mine")));
        Assert.Equal("Workflow.Next.Tokenizer.Start", Next(matrix, "tokenizer"));

        // Action statuses move the guide from waiting on a requested run to reviewing a completed
        // one.
        matrix.RecordAction("tokenizer", "tokenizer.train", "requested");
        Assert.Equal("Workflow.Next.Tokenizer.Wait", Next(matrix, "tokenizer"));
        matrix.RecordAction("tokenizer", "tokenizer.train", "completed");
        Assert.Equal("Workflow.Next.Tokenizer.Review", Next(matrix, "tokenizer"));

        // The same fields again keep the result current; a changed name makes it stale.
        matrix.ObserveDraft(Draft("tokenizer", ("extra:selected_paths", "extra", "[\"a.txt\"]"), ("tokenizer_name_box", "text", "mine")));
        Assert.Equal("Workflow.Next.Tokenizer.Review", Next(matrix, "tokenizer"));
        matrix.ObserveDraft(Draft("tokenizer", ("extra:selected_paths", "extra", "[\"a.txt\"]"), ("tokenizer_name_box", "text", "other")));
        // The completed run now belongs to older field values, so the guide goes back to Start.
        Assert.Equal("Workflow.Next.Tokenizer.Start", Next(matrix, "tokenizer"));

        var page = matrix.Snapshot().Page("tokenizer")!;
        // FieldRevision counts draft changes, not calls: the empty list, then a.txt with "mine",
        // then "other" make 3, and the two repeats add nothing.
        Assert.Equal((1, 3L, 1), (page.Visits, page.FieldRevision, page.Action("tokenizer.train")!.Count));
    }

    /// <summary>
    /// The first three cases differ by one field each: dropping preference_objective_box turns
    /// Review into Start despite the completed run, and dropping extra:mode as well gives Examples.
    /// </summary>
    [Theory]
    [InlineData("fine-tuning", "extra:base_model_dir=m;extra:mode=1;extra:dpo_files=x;preference_objective_box=1", "run.orpo", "completed", "Workflow.Next.FineTuning.Review")]
    [InlineData("fine-tuning", "extra:base_model_dir=m;extra:mode=1;extra:dpo_files=x", "run.orpo", "completed", "Workflow.Next.FineTuning.Start")]
    [InlineData("fine-tuning", "extra:base_model_dir=m;extra:dpo_files=x", "", "", "Workflow.Next.FineTuning.Examples")]
    [InlineData("sample", "extra:checkpoint_dir=c;prompt_box=Once", "external.generate", "failed", "Workflow.Next.Sample.Retry")]
    [InlineData("trace", "extra:model_key=k", "", "", "Workflow.Next.Trace.Input")]
    [InlineData("chat", "extra:checkpoint_dir=c;message_box=hi", "", "", "Workflow.Next.Chat.Model")]
    [InlineData("chat", "extra:model_key=k", "external.chat", "completed", "Workflow.Next.Chat.Again")]
    [InlineData("answer-comparison", "extra:model_a=a;extra:model_b=b;input_box=x", "compare.run", "completed", "Workflow.Next.Comparison.Review")]
    [InlineData("data", "seed_box=https://x;extra:dataset_tokenizer_id=t;dataset_name_box=d", "dataset.tokenize", "cancelled", "Workflow.Next.Data.Retry")]
    [InlineData("raw-data", "extra:selected_paths=[\"a\"]", "corpus.crawl", "started", "Workflow.Next.RawData.Wait")]
    [InlineData("models", "extra:external_id=e", "", "", "Workflow.Next.Models.Use")]
    public void EachPageSuggestsItsNextStep(string page, string fields, string action, string status, string expected)
    {
        var matrix = new WorkflowMatrix();
        // Each "field=value" pair becomes a draft value of kind "extra" when the name has the
        // "extra:" prefix and "text" otherwise; Split with a limit of 2 keeps any further "=" in
        // the value.
        matrix.ObserveDraft(Draft(page, fields.Split(';').Select(pair => pair.Split('=', 2))
            .Select(pair => (pair[0], pair[0].StartsWith("extra:") ? "extra" : "text", pair[1])).ToArray()));
        if (action.Length > 0) matrix.RecordAction(page, action, status);

        Assert.Equal(expected, Next(matrix, page));
    }

    [Fact]
    public void UnknownPagesAndBadNamesAreRefused()
    {
        var matrix = new WorkflowMatrix();

        // An unknown page gets no guide even without a snapshot, whereas runs still has a
        // suggestion with a null snapshot.
        Assert.Null(WorkflowGuidePolicy.Select("elsewhere", null!));
        Assert.Equal("Workflow.Next.Runs.Dataset", WorkflowGuidePolicy.Select("runs", null!).MessageKey);
        // Uppercase and action names are refused as page names, and "done" is not an accepted
        // status.
        Assert.Throws<ArgumentException>(() => matrix.Visit("Runs"));
        Assert.Throws<ArgumentException>(() => matrix.Visit("run.pretrain"));
        Assert.Throws<ArgumentException>(() => matrix.RecordAction("runs", "run.pretrain", "done"));
    }

    /// <summary>
    /// An index field counts only for a parsable, non-negative number.
    /// </summary>
    [Theory]
    [InlineData("0", true)]
    [InlineData("-1", false)]
    [InlineData("x", false)]
    public void AnIndexFieldCountsOnlyWhenSomethingIsPicked(string value, bool present) =>
        Assert.Equal(present, new WorkflowFieldState("index", value).IsPresent);

    /// <summary>
    /// The planned chapter "two" sits between two ready ones.
    /// </summary>
    private static readonly ChapterCatalogue Catalogue = new()
    {
        Chapters =
        [
            new Chapter { Id = "one", Status = ChapterStatus.Ready },
            new Chapter { Id = "two", Status = ChapterStatus.Planned },
            new Chapter { Id = "three", Status = ChapterStatus.Ready },
        ],
    };

    [Fact]
    public void TheGuidedNextStepMovesFromTheSpineToReadingToChat()
    {
        // The two states differ only in their last two flags.
        var unfinished = OnboardingPlan.For(new OnboardingState(true, true, true, 1, 1, false, false));
        var finished = OnboardingPlan.For(new OnboardingState(true, true, true, 1, 1, true, true));
        var reading = new ReadingProgress().WithRead("one", true);

        Assert.Equal(new GuidedNextStep(GuidedNextStepKind.Onboarding, "runs", StepId: "train"),
            GuidedNextStepPolicy.Select(unfinished, reading, Catalogue));
        // Reading skips the planned chapter and resumes at "three".
        Assert.Equal(new GuidedNextStep(GuidedNextStepKind.ContinueReading, "learn", ChapterId: "three"),
            GuidedNextStepPolicy.Select(finished, reading, Catalogue));
        // With every ready chapter read, the next step is chat.
        Assert.Equal(new GuidedNextStep(GuidedNextStepKind.Chat, "chat"),
            GuidedNextStepPolicy.Select(finished, reading.WithRead("three", true), Catalogue));
        Assert.Throws<ArgumentNullException>(() => GuidedNextStepPolicy.Select(finished, reading, null!));
    }
}
