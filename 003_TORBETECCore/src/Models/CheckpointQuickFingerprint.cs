/*
 * Builds a quick change fingerprint for a checkpoint from file metadata only. It uses the name,
 * length and last-write ticks of each top-level file in the checkpoint and tokenizer folders,
 * joins them and hashes the result with SHA-256 into uppercase hex.
 */
using System.Security.Cryptography;
using System.Text;
using TORBETEC.Core.Checkpoints;

namespace TORBETEC.Core.Models;

public static class CheckpointQuickFingerprint
{
    public static string Create(CheckpointInfo source)
    {
        if (!Directory.Exists(source.Directory) || !Directory.Exists(source.TokenizerDir))
            throw new DirectoryNotFoundException("The checkpoint or tokenizer folder is missing.");
        var lines = new List<string>();
        Add(source.Directory, "checkpoint", lines);
        Add(source.TokenizerDir, "tokenizer", lines);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join("\n", lines))));
    }

    private static void Add(string folder, string prefix, List<string> lines)
    {
        // Sorting ignores case, so the line order, and with it the hash, does not depend on
        // enumeration order.
        foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly)
                     .Order(StringComparer.OrdinalIgnoreCase))
        {
            var info = new FileInfo(file);
            lines.Add($"{prefix}/{info.Name}:{info.Length}:{info.LastWriteTimeUtc.Ticks}");
        }
    }
}
