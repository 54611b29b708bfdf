/*
 * Reads a pip requirements lock, hashes its raw bytes with SHA-256, and parses its lines into
 * pinned packages and index URLs. Each package collects the hash lines that follow its pin until
 * the next pin starts a new package. Load is the entry point for a file on disk, while Parse takes
 * lines and a precomputed hash. Validate then reports an empty lock, packages whose IsVerifiable
 * is false, and names that appear more than once, and Find looks up a package by name without
 * regard to case.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using TORBETEC.Core.Validation;

namespace TORBETEC.Bootstrap.Provisioning;

/// <summary>
/// The engine's fully pinned, hash-locked dependency set: the pip requirements
/// lock. A package may be pinned with or without a hash; only a hashed pin is
/// verifiable rather than merely pinned, so the two are reported separately.
/// </summary>
public sealed partial class RequirementsLock
{
    /// <summary>
    /// Matches only a line that is wholly one hash option: "--hash=sha256:" followed by exactly 64
    /// hex digits. A hash therefore has to sit on its own line.
    /// </summary>
    [GeneratedRegex(@"^--hash=sha256:([0-9a-fA-F]{64})$", RegexOptions.CultureInvariant)]
    private static partial Regex HashPattern();

    /// <summary>
    /// A pin is name==version with no whitespace, for example "numpy==2.1.0" gives name "numpy" and
    /// version "2.1.0". Lines carrying markers or options after the version do not match and are
    /// ignored.
    /// </summary>
    [GeneratedRegex(@"^([A-Za-z0-9][A-Za-z0-9._-]*)==(\S+)$", RegexOptions.CultureInvariant)]
    private static partial Regex PinPattern();

    private RequirementsLock(
        string path,
        string sha256,
        IReadOnlyList<PinnedPackage> packages,
        IReadOnlyList<string> indexUrls)
    {
        Path = path;
        Sha256 = sha256;
        Packages = packages;
        IndexUrls = indexUrls;
    }

    public string Path { get; }

    public string Sha256 { get; }

    public IReadOnlyList<PinnedPackage> Packages { get; }

    public IReadOnlyList<string> IndexUrls { get; }

    public static RequirementsLock Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!File.Exists(path))
            throw new FileNotFoundException($"Requirements lock not found: {path}", path);

        // The digest covers the exact bytes, so any edit, even to a comment or whitespace, changes
        // Sha256. It is rendered as lowercase hex.
        var sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
        return Parse(path, File.ReadAllLines(path), sha);
    }

    internal static RequirementsLock Parse(string path, IReadOnlyList<string> lines, string sha256)
    {
        var packages = new List<PinnedPackage>();
        var indexUrls = new List<string>();

        string? currentName = null;
        string? currentVersion = null;
        var currentHashes = new List<string>();

        // Closes the package being built. It is added only once both name and version are set, so
        // hashes seen before the first pin are dropped. A fresh list is assigned rather than
        // cleared because the old one now belongs to the added package.
        void Flush()
        {
            if (currentName is not null && currentVersion is not null)
                packages.Add(new PinnedPackage(currentName, currentVersion, currentHashes));

            currentName = null;
            currentVersion = null;
            currentHashes = [];
        }

        foreach (var raw in lines)
        {
            // Removes a trailing line-continuation backslash, so "  --hash=sha256:ab… \" becomes
            // "--hash=sha256:ab…".
            var line = raw.TrimEnd().TrimEnd('\\').Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;

            if (line.StartsWith("--index-url", StringComparison.Ordinal) ||
                line.StartsWith("--extra-index-url", StringComparison.Ordinal))
            {
                // --index-url accepts both `--index-url URL` and `--index-url=URL`.
                var parts = line.Split([' ', '='], 2, StringSplitOptions.TrimEntries);
                // An option with no value after the separator adds nothing.
                if (parts.Length == 2 && parts[1].Length > 0)
                    indexUrls.Add(parts[1]);
                continue;
            }

            var hashMatch = HashPattern().Match(line);
            if (hashMatch.Success)
            {
                // The hash belongs to the most recent pin.
                currentHashes.Add(hashMatch.Groups[1].Value);
                continue;
            }

            var pinMatch = PinPattern().Match(line);
            if (pinMatch.Success)
            {
                // A new pin finishes the previous package before this one starts.
                Flush();
                currentName = pinMatch.Groups[1].Value;
                currentVersion = pinMatch.Groups[2].Value;
            }
        }

        // Needed so that the last package in the file is also added.
        Flush();
        return new RequirementsLock(path, sha256, packages, indexUrls);
    }

    /// <summary>
    /// The lock is installable only if every package is pinned and carries at
    /// least one hash: pip's <c>--require-hashes</c> rejects anything else.
    /// </summary>
    public ValidationResult Validate()
    {
        var result = new ValidationResult();

        // An empty lock returns at once, so no per-package messages follow.
        if (Packages.Count == 0)
        {
            result.Add("packages", "The lock file names no packages.");
            return result;
        }

        foreach (var package in Packages.Where(p => !p.IsVerifiable))
        {
            result.Add(package.Name, "Pinned without a hash, so --require-hashes would reject the install.");
        }

        // Names are compared without case, so "Requests" and "requests" collide. Each duplicated
        // name is reported once.
        foreach (var group in Packages.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                                      .Where(group => group.Count() > 1))
        {
            result.Add(group.Key, "Appears more than once in the lock file.");
        }

        return result;
    }

    /// <summary>
    /// Returns the first package whose name matches without regard to case, or null if none does.
    /// </summary>
    public PinnedPackage? Find(string name) =>
        Packages.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
}
