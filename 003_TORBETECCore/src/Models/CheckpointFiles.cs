namespace TORBETEC.Core.Models;

public static class CheckpointFiles
{
    /// <summary>
    /// A checkpoint lies inside the managed library and is not reached
    /// through a link. <paramref name="imported"/> selects the expected metadata.
    /// </summary>
    public static void ValidateOwned(string target, string root, bool imported)
    {
        // GetFullPath resolves ".." segments before the prefix test.
        target = Path.GetFullPath(target);
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // The added separator keeps a sibling such as "library2" from matching "library", and
        // rejects the root itself.
        if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Checkpoint is outside the managed library.");
        // Every ancestor is checked, including those above the root, so a linked library root is
        // refused too.
        for (var current = new DirectoryInfo(target); current is not null; current = current.Parent)
            if (current.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Linked checkpoint paths are protected.");
        RejectLinks(target);
        var metadata = imported ? "manifest.json" : "trainer.json";
        if (!File.Exists(Path.Combine(target, metadata)))
            throw new IOException("Checkpoint metadata is missing.");
    }

    private static void RejectLinks(string directory)
    {
        // A linked entry is rejected anywhere inside a checkpoint so its
        // contents cannot be repointed elsewhere.
        foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos())
        {
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Linked checkpoint contents are protected.");
            // Recursion never enters a link, because a link throws before descending.
            if (entry is DirectoryInfo child) RejectLinks(child.FullName);
        }
    }
}
