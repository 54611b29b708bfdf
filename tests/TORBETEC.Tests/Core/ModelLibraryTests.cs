/*
 * Checks ModelLibrary.Build, which merges trained checkpoints and imported packages into entries
 * sorted newest first. Each entry is linked to its parent through InitFrom, which gives lineage,
 * descendants and provenance labels. It also counts models, checkpoints and entries that can
 * answer.
 */
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Models;

namespace TORBETEC.Tests.Core;

public class ModelLibraryTests
{
    /// <summary>
    /// A fixed UTC base keeps the ordering by creation time deterministic.
    /// </summary>
    private static readonly DateTimeOffset Day = new(2025, 3, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Only run r1 gets a run name. The dataset path ends in a slash to show the dataset name still
    /// comes from its last folder.
    /// </summary>
    private static (CheckpointInfo, string) Trained(string directory, string run, int step, int day, string kind = "pretrain", string initFrom = "") =>
        (new CheckpointInfo
        {
            Directory = directory, TokenizerDir = "/tok", RunId = run, RunName = run == "r1" ? "First" : "",
            Step = step, CreatedUtc = Day.AddDays(day), Kind = kind, InitFrom = initFrom,
            DatasetDir = "/data/stories/",
        }, "project.json");

    [Fact]
    public void TheLibraryListsTrainedAndImportedModelsWithTheirLineage()
    {
        var library = ModelLibrary.Build(
        [
            Trained("/runs/r1/step-100", "r1", 100, 0),
            Trained("/runs/r1/step-200", "r1", 200, 0),
            Trained("/runs/r2/step-50", "r2", 50, 2, kind: "sft", initFrom: "/runs/r1/step-200/"),
            Trained("/runs/r3/step-10", "r3", 10, 3, kind: "dpo", initFrom: "/runs/r2/step-50"),
            Trained("/runs/r4/step-10", "r4", 10, 4, initFrom: "/runs/gone"),
        ],
        [new ImportedModel { Directory = "/models/pkg", Manifest = new ModelPackage { Name = "Shared", Kind = "sft", CreatedUtc = "2025-03-02T00:00:00Z" } }]);

        // Entries are newest first. The imported package falls between r2 and r1, and r1's two
        // same-day checkpoints order by higher step first.
        Assert.Equal(new[] { "/runs/r4/step-10", "/runs/r3/step-10", "/runs/r2/step-50", "/models/pkg", "/runs/r1/step-200", "/runs/r1/step-100" },
            library.Entries.Select(entry => entry.Id));
        // Lineage runs from the root to the entry itself. The parent's trailing slash in InitFrom
        // still resolves.
        Assert.Equal(new[] { "/runs/r1/step-200", "/runs/r2/step-50", "/runs/r3/step-10" },
            library.Lineage("/runs/r3/step-10").Select(entry => entry.Id));
        Assert.Equal("/runs/r2/step-50", Assert.Single(library.Descendants("/runs/r1/step-200")).Id);

        var first = library.Find("/runs/r1/step-200")!;
        // The name joins run name and step, and "stories" is the last folder of the dataset path.
        Assert.Equal(("First - step 200", "stories", "Run First"), (first.Name, first.DatasetName, first.ProvenanceLabel));
        Assert.Equal("Built on a model that is no longer here", library.Find("/runs/r4/step-10")!.ProvenanceLabel);
        Assert.Equal("Imported, self-contained", Assert.Single(library.Imported).ProvenanceLabel);
        // The SFT, the DPO and the imported SFT entries count as able to hold a conversation.
        Assert.Equal(3, library.Answering.Count);
        // r1's two checkpoints count as one model, giving 5 models: four runs plus one import.
        Assert.Equal("5 models, 5 checkpoints, 3 that can hold a conversation, 1 imported.", library.Summary);
    }

    [Fact]
    public void ACycleOfParentsEndsTheLineageWalk()
    {
        // a and b name each other as parent, and c names itself.
        var library = ModelLibrary.Build(
        [
            Trained("/runs/a", "a", 1, 0, initFrom: "/runs/b"),
            Trained("/runs/b", "b", 1, 1, initFrom: "/runs/a"),
            Trained("/runs/c", "", 1, 2, initFrom: "/runs/c"),
        ]);

        // The walk stops when it meets an entry it already visited.
        Assert.Equal(new[] { "/runs/b", "/runs/a" }, library.Lineage("/runs/a").Select(entry => entry.Id));
        // A self-reference is dropped, leaving c without a parent.
        Assert.Null(library.Find("/runs/c")!.ParentId);
        Assert.Equal("3 models, none fine-tuned yet.", library.Summary);
        Assert.Equal("No models yet.", ModelLibrary.Empty.Summary);
    }
}
