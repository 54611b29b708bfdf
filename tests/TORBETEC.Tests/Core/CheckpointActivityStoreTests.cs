/*
 * Checks a journal that records checkpoint activity under the key "checkpoint:" plus the
 * upper-cased full directory. Observe records a checkpoint only the first time it is seen and
 * returns it with any renames applied. Catalog folds the journal into per-key state such as
 * metadata and a deleted flag. ForOperation turns an operation's JSON parameters into an activity
 * record, or returns null when the operation names no checkpoint.
 */
using System.Text.Json;
using TORBETEC.Core;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Models;

namespace TORBETEC.Tests.Core;

public class CheckpointActivityStoreTests
{
    [Fact]
    public void ScansAreJournalledOnceAndNamesFollowTheLatestRename()
    {
        using var temp = new TempFolder();
        // WithOverride roots the store's files in the temp folder, so each test starts with an
        // empty journal.
        var store = new CheckpointActivityStore(AppPaths.WithOverride(temp.Path));
        var directory = Path.Combine(temp.Path, "projects", "p1", "run", "checkpoints", "step-100");
        var checkpoint = new CheckpointInfo { Directory = directory, RunId = "r1", Step = 100, TrainLoss = 2.25, IsBest = true };
        // The store's key upper-cases the full directory, so two paths that differ only in letter
        // case share one key.
        var key = "checkpoint:" + directory.ToUpperInvariant();

        store.Observe([checkpoint]);
        // The repeat Observe adds no entry: the journal read at the end holds a single
        // "discovered".
        store.Observe([checkpoint]);
        store.Rename(key, "first");
        // Surrounding spaces are trimmed before the name is stored, so the checkpoint shows as
        // "second".
        store.Rename(key, " second ");
        // This run key uses "p1", the folder under projects in the checkpoint path, and the run id
        // "r1". Renaming it changes RunName on every checkpoint of that run.
        store.Rename("run:p1:r1", "Long run");
        // Observe returns one result per input. The latest checkpoint rename and run rename are
        // applied to it.
        var seen = Assert.Single(store.Observe([checkpoint]));

        Assert.Equal(("second", "Long run"), (seen.DisplayName, seen.RunName));
        Assert.Equal(new[] { "discovered", "rename", "rename", "rename" }, store.Read().Select(item => item.Action));
        // The catalog keeps the metrics captured when the checkpoint was first discovered.
        Assert.Equal(2.25, store.Catalog()[key].Metadata.TrainLoss);

        // A completed "delete" entry in the journal is enough to mark the catalog entry as
        // deleted.
        store.Append(new CheckpointActivity { Checkpoint = key, Action = "delete", Status = "completed" });
        Assert.True(store.Catalog()[key].Deleted);
        // The `with` copy equals the original checkpoint. Seeing it on disk again clears Deleted.
        store.Observe([checkpoint with { Step = 100 }]);
        Assert.False(store.Catalog()[key].Deleted);
        // A name that is only whitespace is refused rather than stored as empty.
        Assert.Throws<ArgumentException>(() => store.Rename(key, "  "));
    }

    [Fact]
    public void AnOperationIsRecordedAgainstTheCheckpointItStartsFrom()
    {
        using var temp = new TempFolder();
        // These files in the dataset folder feed the manifest hash checked below.
        File.WriteAllText(temp.File("b.json"), "{}");
        File.WriteAllText(temp.File("a.json"), "[]");
        // The keys are snake_case because ForOperation reads them by those exact names.
        using var parameters = JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            checkpoint_dir = "/runs/r1/step-5/", init_from = "", output_dir = "/runs/r2", dataset_dir = temp.Path,
            run_id = "r2", optimizer = new { lr = 1 }, secret = "not kept",
        }));

        var activity = CheckpointActivityStore.ForOperation("run.sft", parameters.RootElement)!;

        // The trailing slash is dropped and the path made full before upper-casing. The status
        // starts as "requested", and output_dir becomes Output.
        Assert.Equal(("checkpoint:" + Path.GetFullPath("/runs/r1/step-5").ToUpperInvariant(), "requested", "/runs/r2"),
            (activity.Checkpoint, activity.Status, activity.Output));
        // The manifest hash is 64 upper-case hex characters.
        Assert.Matches("^[0-9A-F]{64}$", activity.DatasetManifestHash);
        // Of all the parameters, only the optimizer block is kept as Configuration.
        Assert.Equal("{\"optimizer\":{\"lr\":1}}", activity.Configuration!.Value.GetRawText());
        using var empty = JsonDocument.Parse("{\"name\":\"x\"}");
        // Without checkpoint_dir, a training operation gives null, but "model.import" still yields
        // an activity.
        Assert.Null(CheckpointActivityStore.ForOperation("run.sft", empty.RootElement));
        Assert.NotNull(CheckpointActivityStore.ForOperation("model.import", empty.RootElement));
    }
}
