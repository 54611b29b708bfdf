/*
 * Keeps an editable, ordered list of examples, the current selection, and a baseline of
 * prompt/answer pairs captured at load or save time. Unsaved changes are found by comparing the
 * rows against that baseline, so an edit that restores the earlier text counts as unmodified
 * again. Add, Replace, Duplicate and Remove each move the selection to the affected row or a
 * neighbour. MarkSaved records a new baseline and path, and FromRecovery rebuilds a document from
 * a recovery record after checking its shape.
 */
namespace TORBETEC.Core.Sft;
public sealed class SftDocument {
    private readonly List<SftExample> _rows = new();
    /// <summary>
    /// Only Prompt and Answer are kept, in row order, so changes to any other member of an example
    /// do not make the document count as modified.
    /// </summary>
    private List<(string Prompt,string Answer)> _savedBaseline=new();
    private SftDocument(IEnumerable<SftExample> rows,string? path){_rows.AddRange(rows);FilePath=path;_savedBaseline=_rows.Select(r=>(r.Prompt,r.Answer)).ToList();}
    public static SftDocument Empty()=>new(Array.Empty<SftExample>(),null);
    public static SftDocument FromFile(string path,IEnumerable<SftExample> rows)=>new(rows,path);
    internal static SftDocument FromRecovery(SftDocumentRecovery recovery){
        if(recovery.SchemaVersion!=1||recovery.Rows==null||recovery.SavedBaseline==null||recovery.Rows.Count>SftJsonlStore.MaxExamples||recovery.SavedBaseline.Count>SftJsonlStore.MaxExamples)throw new InvalidDataException("Invalid SFT recovery draft.");
        // The constructor first sets the baseline from the recovered rows, and the initializer
        // then replaces it with the recovered baseline, so a draft that had unsaved edits reopens
        // as Modified.
        var document=new SftDocument(recovery.Rows,recovery.FilePath){_savedBaseline=recovery.SavedBaseline.Select(r=>(r.Prompt,r.Answer)).ToList()};
        // A stored selection is kept only if that id still exists among the recovered rows;
        // otherwise nothing is selected.
        document.SelectedId=recovery.SelectedId is Guid selected&&recovery.Rows.Any(row=>row.Id==selected)?selected:null;return document;
    }
    internal IReadOnlyList<SftSavedPair> SavedBaselineSnapshot()=>_savedBaseline.Select(row=>new SftSavedPair(row.Prompt,row.Answer)).ToArray();
    public IReadOnlyList<SftExample> Rows=>_rows;
    public string? FilePath{get;private set;}
    public Guid? SelectedId{get;set;}
    public bool IsModified=>!CurrentMatchesBaseline();
    /// <summary>
    /// With no path the state is NeverSaved, even for an empty, unchanged document.
    /// </summary>
    public SftSaveState SaveState=>FilePath==null?SftSaveState.NeverSaved:IsModified?SftSaveState.Modified:SftSaveState.Saved;
    public int ValidCount=>_rows.Count(r=>r.IsValid);
    public SftExample? Selected=>SelectedId is Guid id?_rows.FirstOrDefault(r=>r.Id==id):null;
    public void Add(SftExample example){_rows.Add(example);SelectedId=example.Id;}
    public void Replace(SftExample example){int i=_rows.FindIndex(r=>r.Id==example.Id);if(i<0)return;_rows[i]=example;SelectedId=example.Id;}
    /// <summary>
    /// The copy goes directly after its source. For example, duplicating the row at index 1 puts
    /// the copy at index 2.
    /// </summary>
    public SftExample? Duplicate(Guid id){int i=_rows.FindIndex(r=>r.Id==id);if(i<0)return null;var copy=_rows[i].Duplicate();_rows.Insert(i+1,copy);SelectedId=copy.Id;return copy;}
    /// <summary>
    /// The selection moves to whatever now sits at the removed index, or to the last row if the
    /// removed row was last. For example, removing index 2 of three rows selects the new index 1.
    /// </summary>
    public void Remove(Guid id){int i=_rows.FindIndex(r=>r.Id==id);if(i<0)return;_rows.RemoveAt(i);SelectedId=_rows.Count>0?_rows[Math.Min(i,_rows.Count-1)].Id:null;}
    public void MarkSaved(string path)=>MarkSaved(path,_rows);
    /// <summary>
    /// The baseline comes from savedRows, which need not equal the current rows; if they differ,
    /// IsModified stays true after saving.
    /// </summary>
    public void MarkSaved(string path,IReadOnlyList<SftExample> savedRows){FilePath=path;_savedBaseline=savedRows.Select(r=>(r.Prompt,r.Answer)).ToList();}
    /// <summary>
    /// The comparison is positional, so reordering rows with unchanged text still counts as
    /// modified.
    /// </summary>
    private bool CurrentMatchesBaseline(){if(_rows.Count!=_savedBaseline.Count)return false;for(int i=0;i<_rows.Count;i++)if(_rows[i].Prompt!=_savedBaseline[i].Prompt||_rows[i].Answer!=_savedBaseline[i].Answer)return false;return true;}
}
public sealed record SftSavedPair(string Prompt,string Answer);
public sealed record SftDocumentRecovery{
    public int SchemaVersion{get;init;}
    public string? FilePath{get;init;}
    public IReadOnlyList<SftExample> Rows{get;init;}
    public IReadOnlyList<SftSavedPair> SavedBaseline{get;init;}
    public Guid? SelectedId{get;init;}
    public SftFileSignature? LastSeen{get;init;}
    public SftDocumentRecovery(){SchemaVersion=1;Rows=Array.Empty<SftExample>();SavedBaseline=Array.Empty<SftSavedPair>();}
}
