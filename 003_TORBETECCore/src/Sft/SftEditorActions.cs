namespace TORBETEC.Core.Sft;

/// <summary>
/// Which editor toolbar actions are available for a document and lock state.
/// </summary>
public readonly record struct SftEditorActions
{
    /// <summary>Whether the locked state allows creating a new document.</summary>
    public bool CanNew { get; init; }

    /// <summary>Whether the locked state allows opening a dataset file.</summary>
    public bool CanOpen { get; init; }

    /// <summary>Whether the locked state allows adding a new empty row.</summary>
    public bool CanAdd { get; init; }

    /// <summary>Whether the document contains enough changes to save.</summary>
    public bool CanSave { get; init; }

    /// <summary>Whether the document can be saved to a new path.</summary>
    public bool CanSaveAs { get; init; }

    /// <summary>Whether the selected row can be edited.</summary>
    public bool CanEdit { get; init; }

    /// <summary>Whether the locked state allows duplicating the selected row.</summary>
    public bool CanDuplicate { get; init; }

    /// <summary>Whether the selected row can be deleted.</summary>
    public bool CanDelete { get; init; }

    /// <summary>Whether a clean file-backed document may be handed to Fine-Tune.</summary>
    public bool CanUseForFineTune { get; init; }

    /// <summary>
    /// Computes action availability from the current editor document.
    /// </summary>
    /// <param name="document">The document being edited.</param>
    /// <param name="locked">Whether the editor is temporarily locked by host policy.</param>
    /// <returns>The actions enabled for the current state.</returns>
    public static SftEditorActions For(SftDocument document, bool locked)
    {
        if (locked)
        {
            // default sets every flag to false, so a lock disables even New and Open.
            return default;
        }

        var hasSelection = document.Selected != null;
        // IsModified counts as content. A document whose rows were all deleted (Rows.Count 0,
        // modified) can still be saved, writing out the emptied dataset.
        var hasContent = document.Rows.Count > 0 || document.IsModified;
        // Fine-Tune needs a file on disk with no unsaved edits and a nonzero ValidCount. A saved
        // file where ValidCount is 0 stays unusable.
        var usableForFineTune = document.FilePath != null
            && !document.IsModified
            && document.ValidCount > 0;

        return new SftEditorActions
        {
            CanNew = true,
            CanOpen = true,
            CanAdd = true,
            CanSave = hasContent,
            CanSaveAs = hasContent,
            CanEdit = hasSelection,
            CanDuplicate = hasSelection,
            CanDelete = hasSelection,
            CanUseForFineTune = usableForFineTune,
        };
    }
}
