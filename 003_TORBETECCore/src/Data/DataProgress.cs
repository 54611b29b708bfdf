namespace TORBETEC.Core.Data;

/// <summary>
/// Which of the Data page's outputs exist - what its subtitle and its step enablement draw on.
/// </summary>
/// <param name="HasFiles">Source files exist.</param>
/// <param name="HasTokenizer">A tokenizer has been trained.</param>
/// <param name="HasDataset">A dataset has been prepared.</param>
public readonly record struct DataProgress(bool HasFiles, bool HasTokenizer, bool HasDataset);
