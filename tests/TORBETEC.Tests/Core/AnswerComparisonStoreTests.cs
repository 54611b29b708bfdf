/*
 * Tests AnswerComparisonStore over a temporary AppPaths root. Saving assigns an id and a time, and
 * listing puts the newest first and skips unreadable files. Reading checks both the requested id
 * and the id inside the file, and invalid documents are refused before anything is written.
 */
using TORBETEC.Core;
using TORBETEC.Core.Models;
using TORBETEC.Core.Sampling;

namespace TORBETEC.Tests.Core;

public class AnswerComparisonStoreTests
{
    /// <summary>
    /// One fully filled valid result. The refusal cases change a single field of it with a
    /// with-expression.
    /// </summary>
    private static AnswerComparisonResult Result(string side, string model) => new()
    {
        Side = side,
        Model = new AnswerComparisonModel
        {
            SourceKind = "checkpoint", SourceId = model, Name = model, SourcePath = "/m/" + model,
            SourceFingerprint = "f-" + model, FileCheck = "quick", Architecture = "gpt2", TokenizerIdentity = "t",
        },
        RenderedInput = "Once", Template = "none", Options = new SamplingOptions(), Answer = "upon a time",
        StopReason = "max_tokens", PromptTokens = 1, GeneratedTokens = 3, Backend = "torch", BackendVersion = "2",
        Device = "cpu", WeightDtype = "f32", ComputeDtype = "f32", CacheDtype = "f32", ContextLimit = 64,
        LoadSeconds = 0.5, GenerationSeconds = 1.5, Partial = false, Error = null,
    };

    /// <summary>
    /// Id and CreatedUtc are left empty so that Save has to fill them in.
    /// </summary>
    private static AnswerComparisonDocument Document(params AnswerComparisonResult[] results) => new()
    {
        Id = "", CreatedUtc = default, Input = "Once", Results = results,
    };

    [Fact]
    public void ASavedComparisonIsListedNewestFirstAndReadsBack()
    {
        using var temp = new TempFolder();
        var store = new AnswerComparisonStore(AppPaths.WithOverride(temp.Path));

        // The older document carries a time a day back, and the list order below relies on that
        // time being kept.
        var older = store.Save(Document(Result("A", "base"), Result("B", "tuned")) with { CreatedUtc = DateTimeOffset.UtcNow.AddDays(-1) });
        var newer = store.Save(Document(Result("A", "only")) with { Status = "partial" });
        // A truncated JSON file in the comparisons folder must be left out of List rather than
        // break it.
        File.WriteAllText(Path.Combine(temp.Path, "library", "comparisons", Guid.NewGuid().ToString("N") + ".json"), "{");

        Assert.Matches("^[0-9a-f]{32}$", newer.Id);
        Assert.NotEqual(default, newer.CreatedUtc);
        // A document with a single result shows — in place of ModelB.
        Assert.Equal(new[] { (newer.Id, "only", "—"), (older.Id, "base", "tuned") },
            store.List().Select(item => (item.Id, item.ModelA, item.ModelB)));
        var read = store.Read(older.Id);
        Assert.Equal("upon a time", read.Results[1].Answer);
        Assert.Equal(older.CreatedUtc, read.CreatedUtc);
        // Saving under an id that already exists throws IOException instead of overwriting the
        // earlier file.
        Assert.Throws<IOException>(() => store.Save(older));
    }

    /// <summary>
    /// Each case breaks one rule: one result without partial status, a repeated side, a side other
    /// than A or B, an unknown mode, blank input, a NaN duration, an out-of-range temperature, or
    /// an id with path segments.
    /// </summary>
    public static TheoryData<AnswerComparisonDocument> Refused() => new()
    {
        Document(Result("A", "x")),
        Document(Result("A", "x"), Result("A", "y")),
        Document(Result("A", "x"), Result("C", "y")) with { Status = "partial" },
        Document(Result("A", "x"), Result("B", "y")) with { Mode = "poem" },
        Document(Result("A", "x"), Result("B", "y")) with { Input = " " },
        Document(Result("A", "x"), Result("B", "y") with { GenerationSeconds = double.NaN }),
        Document(Result("A", "x"), Result("B", "y") with { Options = new SamplingOptions { Temperature = 9 } }),
        Document(Result("A", "x"), Result("B", "y")) with { Id = "../escape" },
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public void AnInvalidComparisonIsNeverWritten(AnswerComparisonDocument document)
    {
        using var temp = new TempFolder();
        var store = new AnswerComparisonStore(AppPaths.WithOverride(temp.Path));

        Assert.Throws<InvalidDataException>(() => store.Save(document));
        Assert.Empty(store.List());
    }

    [Fact]
    public void ReadRefusesABadIdAndAFileThatClaimsAnotherId()
    {
        using var temp = new TempFolder();
        var store = new AnswerComparisonStore(AppPaths.WithOverride(temp.Path));
        var saved = store.Save(Document(Result("A", "x"), Result("B", "y")));
        var other = Guid.NewGuid().ToString("N");
        var folder = Path.Combine(temp.Path, "library", "comparisons");
        File.Copy(Path.Combine(folder, saved.Id + ".json"), Path.Combine(folder, other + ".json"));

        // A path-like id is refused outright, and a well-formed unknown id gives
        // FileNotFoundException. A file copied under another id is refused because its content
        // still names the original.
        Assert.Throws<InvalidDataException>(() => store.Read("../" + saved.Id));
        Assert.Throws<FileNotFoundException>(() => store.Read(Guid.NewGuid().ToString("N")));
        Assert.Throws<InvalidDataException>(() => store.Read(other));
    }
}
