/*
 * Tests ContactAnchors.Load, which reads per-clip contact data (hand, contact time and scene
 * position) from a JSON file. Each test writes its JSON into a temporary folder that is deleted on
 * Dispose. The cases cover defaults, skipped and repeated entries, a missing file and an entry
 * with no position.
 */
using System.Numerics;
using Mascot.Overlay.Render;

namespace TORBETEC.Tests.Mascot;

public sealed class ContactAnchorsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("anchors-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Writes the JSON to a file with a GUID name and returns its path. The method name hides
    /// System.IO.File, so the body has to qualify it.
    /// </summary>
    private string File(string json)
    {
        var path = Path.Combine(_folder, Guid.NewGuid() + ".json");
        System.IO.File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public void Load_reads_hand_time_and_position_per_clip()
    {
        // Five entries give three anchors: the entry with an empty clip name is skipped and the
        // two point_up_left entries collapse into one.
        var anchors = ContactAnchors.Load(File("""
            { "sourceSha256": "abc", "anchors": [
              { "clip": "point_left", "hand": "R", "contactTimeSeconds": 0.9, "scenePositionXYZ": [1, 2, 3] },
              { "clip": "point_right", "hand": "r", "scenePositionXYZ": [0, 0, 0] },
              { "clip": "", "scenePositionXYZ": [0, 0, 0] },
              { "clip": "point_up_left", "contactTimeSeconds": 0.5, "scenePositionXYZ": [0, 0, 0] },
              { "clip": "point_up_left", "contactTimeSeconds": 0.7, "scenePositionXYZ": [0, 0, 0] } ] }
            """))!;

        Assert.Equal("abc", anchors.SourceSha256);
        Assert.Equal(3, anchors.Count);
        Assert.True(anchors.TryGet("point_left", out var left));
        Assert.Equal(new ContactAnchors.Anchor("point_left", true, 0.9f, new Vector3(1, 2, 3)), left);
        Assert.True(anchors.TryGet("point_right", out var right));
        Assert.False(right.RightHand);                 // only an exact "R" is the right hand
        Assert.Equal(1.24f, right.ContactTime);        // default contact time
        Assert.True(anchors.TryGet("point_up_left", out var repeated));
        Assert.Equal(0.7f, repeated.ContactTime);      // the last entry wins
    }

    [Fact]
    public void Load_gives_null_for_a_missing_file_and_throws_on_an_entry_without_position()
    {
        // A file that does not exist gives null rather than an exception.
        Assert.Null(ContactAnchors.Load(Path.Combine(_folder, "none.json")));
        // An entry without scenePositionXYZ throws KeyNotFoundException instead of being skipped.
        Assert.Throws<KeyNotFoundException>(() => ContactAnchors.Load(File("""{ "anchors": [ { "clip": "idle" } ] }""")));
    }
}
