namespace TORBETEC.Core.Sft;

/// <summary>
/// File size and last-write time of <b>a file on disk</b>, sampled without reading its bytes: the
/// editor takes one when a document is read or saved, and a later save refuses to overwrite a
/// file whose sample has changed since. An approximation with known holes - two writes in the
/// filesystem's time granularity, or one that restores both values, leave it equal - and always
/// toward "no conflict": the check guards against clobbering an edit made elsewhere, it is not
/// version tracking. <see cref="Of"/> returns null when there is no file, which is likewise
/// never a conflict.
/// </summary>
public readonly record struct SftFileSignature(DateTimeOffset LastWriteUtc, long Length)
{
    /// <returns>The signature of the file at <paramref name="path"/>, or null when there is
    /// no file there.</returns>
    public static SftFileSignature? Of(string path)
    {
        // FileInfo reads only metadata. A directory at the path also reports Exists as false, so
        // it yields null, just like a missing file.
        var info = new FileInfo(path);
        return info.Exists ? new SftFileSignature(info.LastWriteTimeUtc, info.Length) : null;
    }
}
