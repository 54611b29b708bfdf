using System.IO;

namespace TORBETEC.Core.Data;

/// <summary>
/// The dataset identity carried by a training job.
/// Datasets can reuse an ID under different roots, so the directory is part of identity;
/// <c>TokenizerId</c> is present because a run is tied to one tokenised dataset.
/// </summary>
public sealed record TrainingDatasetRequest(string DatasetId, string Directory, string TokenizerId, string Name)
{
    /// <summary>
    /// Freeze an already-loaded dataset. The directory is the fully-qualified path
    /// that is later checked against its manifest, with any trailing separator removed.
    /// </summary>
    public static TrainingDatasetRequest From(DatasetInfo dataset)
    {
        // Blank identity parts are rejected here, so a frozen request never matches on an empty
        // ID, directory or tokeniser.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataset.DatasetId);
        ArgumentException.ThrowIfNullOrWhiteSpace(dataset.Directory);
        ArgumentException.ThrowIfNullOrWhiteSpace(dataset.TokenizerId);

        // Resolve never compares Name. The directory is normalised exactly as in Resolve, so "x/"
        // and "x" compare equal.
        return new TrainingDatasetRequest(
            dataset.DatasetId,
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataset.Directory)),
            dataset.TokenizerId,
            dataset.DisplayName);
    }

    /// <summary>
    /// Find exactly one dataset for the frozen identity. Zero means it is
    /// unavailable; two means the loader presented ambiguous state and the caller
    /// must not choose either copy invisibly.
    /// </summary>
    public DatasetInfo? Resolve(IEnumerable<DatasetInfo> datasets)
    {
        var matches = datasets.Where(d =>
        {
            // Cheap string checks run first, so paths are normalised only for candidates. The ID
            // and tokeniser compare ordinally, while the directory ignores case.
            if (d.DatasetId != DatasetId || d.TokenizerId != TokenizerId || string.IsNullOrWhiteSpace(d.Directory)) return false;
            try
            {
                var directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(d.Directory));
                return string.Equals(directory, Directory, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // An unusable loader entry cannot match the frozen request;
                // matching scans every entry and the uniqueness rule reports
                // the ambiguity without this infrastructure exception.
                return false;
            }
        }).Take(2).ToArray();
        // Take(2) stops at the second match, which is enough to tell unique from ambiguous. Zero
        // and two both yield null.
        return matches.Length == 1 ? matches[0] : null;
    }
}
