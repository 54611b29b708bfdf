namespace TORBETEC.Core.Data;

/// <summary>
/// What the Data page's empty state says for the step it is on, and the one action that moves it on.
/// </summary>
public static class DataStepAdvice
{
    /// <summary>The one action the Files step offers - adding files, which is what clears its empty state.</summary>
    public const string AddFilesAction = "Data.Files.AddFiles";

    /// <summary>The one action the Tokenizer step offers - training.</summary>
    public const string TrainTokenizerAction = "Data.Tokenizer.Train";

    /// <summary>The one action the Dataset step offers - preparing.</summary>
    public const string PrepareDatasetAction = "Data.Dataset.Prepare";

    /// <summary>
    /// Built once and shared across calls. Each title and message is a text key, not display text.
    /// </summary>
    private static readonly EmptyStateAdvice NoFiles = new("Data.Empty.FilesTitle", "Data.Empty.FilesMessage", AddFilesAction);
    /// <summary>
    /// This offers no action because the missing files belong to the Files step, so HasAction is
    /// false.
    /// </summary>
    private static readonly EmptyStateAdvice TokenizerWithoutFiles = new("Data.Empty.TokenizerNeedsFilesTitle", "Data.Empty.TokenizerNeedsFilesMessage", null);
    /// <summary>
    /// Own output is checked before the prerequisite, so an existing tokenizer shows no advice even
    /// without files.
    /// </summary>
    private static readonly EmptyStateAdvice NoTokenizer = new("Data.Empty.TokenizerTitle", "Data.Empty.TokenizerMessage", TrainTokenizerAction);
    /// <summary>
    /// This offers no action because preparing needs a tokenizer, which the Tokenizer step makes.
    /// </summary>
    private static readonly EmptyStateAdvice DatasetWithoutTokenizer = new("Data.Empty.DatasetNeedsTokenizerTitle", "Data.Empty.DatasetNeedsTokenizerMessage", null);
    private static readonly EmptyStateAdvice NoDataset = new("Data.Empty.DatasetTitle", "Data.Empty.DatasetMessage", PrepareDatasetAction);

    /// <summary>
    /// The advice for one step, or <c>null</c> when the step's output exists. A step whose prerequisite is missing names that instead and offers no action, so it never invites a click the page would refuse: Files has no prerequisite, Tokenizer needs files, Dataset needs a tokenizer.
    ///
    /// An unknown step throws.
    /// </summary>
    public static EmptyStateAdvice? For(DataStep step, DataProgress progress) => step switch
    {
        DataStep.Files => progress.HasFiles ? null : NoFiles,
        DataStep.Tokenizer => progress.HasTokenizer ? null : progress.HasFiles ? NoTokenizer : TokenizerWithoutFiles,
        DataStep.Dataset => progress.HasDataset ? null : progress.HasTokenizer ? NoDataset : DatasetWithoutTokenizer,
        _ => throw new ArgumentOutOfRangeException(nameof(step), step, "Not one of the Data page's steps."),
    };
}
