using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using TORBETEC.Core;

namespace TORBETEC.Bootstrap.Provisioning;

public sealed record UvLocation(string ExecutablePath, string Version, UvSource Source);

/// <summary>
/// uv is the installer the provisioning layer drives: fast, resolver-enforced,
/// and able to pin a managed interpreter.
/// </summary>
public static partial class UvTool
{
    /// <summary>The uv release the environment pins.</summary>
    public const string PinnedVersion = "0.12.10";

    /// <summary>
    /// The SHA-256 of the only uv build the environment will download: the
    /// Windows AMD64 zip. It is checked before it is unpacked.
    /// </summary>
    public const string ArchiveSha256 =
        "f65744f94072152b1f86ba2aace4d01f1124d9a8ecb235805039e3718c36cac2";

    /// <summary>
    /// Also the file name the archive is saved under inside the tool directory before it is
    /// extracted and deleted.
    /// </summary>
    public const string ArchiveFileName = "uv-x86_64-pc-windows-msvc.zip";

    /// <summary>The lowest supported uv version.</summary>
    public static readonly Version MinimumVersion = new(0, 9, 0);

    public static string DownloadUrl =>
        "https://github.com/astral-sh/uv/releases/download/" +
        PinnedVersion + "/" + ArchiveFileName;

    /// <summary>
    /// Use the cached uv when it is the pinned build; otherwise fetch the pinned
    /// build into the tool cache and verify it before it is used.
    /// </summary>
    public static async Task<UvLocation> EnsureAsync(
        AppPaths paths,
        HttpClient? httpClient = null,
        Action<string>? onProgress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(paths);

        var toolDirectory = Path.Combine(paths.Tools, "uv");
        var cached = Path.Combine(toolDirectory, "uv.exe");

        string? cachedVersion = null;
        if (File.Exists(cached))
            cachedVersion = await TryVersionAsync(cached, cancellationToken).ConfigureAwait(false);
        // Any other cached version, or one that will not report its version, is replaced by a
        // fresh download rather than used.
        if (cachedVersion is not null && cachedVersion == PinnedVersion)
            return new UvLocation(cached, cachedVersion, UvSource.Cached);

        onProgress?.Invoke($"Downloading uv {PinnedVersion}...");

        var executable = await DownloadAsync(toolDirectory, httpClient, cancellationToken).ConfigureAwait(false);
        // The downloaded binary must also run and report a version before it is returned.
        var version = await TryVersionAsync(executable, cancellationToken).ConfigureAwait(false) ??
            throw new InvalidOperationException("uv was downloaded but would not report its version.");

        return new UvLocation(executable, version, UvSource.Downloaded);
    }

    private static async Task<string> DownloadAsync(
        string toolDirectory,
        HttpClient? httpClient,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(toolDirectory);

        // A caller-supplied client is left open; only a client created here is disposed.
        var ownsClient = httpClient is null;
        var client = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        var archivePath = Path.Combine(toolDirectory, ArchiveFileName);

        try
        {
            var bytes = await client.GetByteArrayAsync(DownloadUrl, cancellationToken).ConfigureAwait(false);
            var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
            // The hash is checked on the in-memory bytes, so a mismatching download never reaches
            // disk.
            if (!string.Equals(hash, ArchiveSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"The uv download does not match its pinned hash. Expected {ArchiveSha256}, got {hash}. " +
                    "Nothing was installed.");
            }

            await File.WriteAllBytesAsync(archivePath, bytes, cancellationToken).ConfigureAwait(false);

            ExtractExecutables(archivePath, toolDirectory);
        }
        finally
        {
            if (ownsClient)
                client.Dispose();
            // The archive is deleted on success and failure alike; only the extracted executables
            // remain.
            if (File.Exists(archivePath))
                File.Delete(archivePath);
        }

        var executable = Path.Combine(toolDirectory, "uv.exe");
        if (!File.Exists(executable))
            throw new InvalidOperationException("The uv archive did not contain uv.exe.");

        return executable;
    }

    /// <summary>
    /// Keep whatever executables the archive ships rather than hard-coding their
    /// names. Only the .exe entries are taken, by file name; nothing in the zip
    /// is executed.
    /// </summary>
    private static void ExtractExecutables(string archivePath, string targetDirectory)
    {
        var destination = Path.GetFullPath(targetDirectory);

        using var archive = ZipFile.OpenRead(archivePath);
        foreach (var entry in archive.Entries)
        {
            // Entry names are data, and Path.Combine discards everything before
            // a rooted second argument: entry.FullName is never safe to join
            // against raw. Honour only the file's own name, and check that it
            // actually lands inside the chosen directory.
            var name = Path.GetFileName(entry.FullName);
            if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                continue;

            var fullName = Path.GetFullPath(Path.Combine(destination, name));
            // Rejects any name that resolves outside the tool directory after normalisation.
            if (!fullName.StartsWith(destination, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"The uv archive contains an unsafe entry: {entry.FullName}");

            // Overwrites a stale uv.exe left by an earlier pinned version.
            entry.ExtractToFile(fullName, overwrite: true);
        }
    }

    private static async Task<string?> TryVersionAsync(
        string executable,
        CancellationToken cancellationToken)
    {
        try
        {
            var result = await ProcessRunner.RunAsync(
                executable,
                ["--version"],
                timeout: TimeSpan.FromSeconds(30),
                cancellationToken: cancellationToken).ConfigureAwait(false);

            if (!result.Ok)
                return null;

            var match = VersionPattern().Match(result.StandardOutput);
            return match.Success ? match.Groups[1].Value : null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return null;
        }
    }

    private static string? FindOnPath(string fileName)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path))
            return null;

        foreach (var directory in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            string candidate;
            try
            {
                candidate = Path.Combine(directory.Trim('"'), fileName);
            }
            catch (ArgumentException)
            {
                continue;
            }

            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// Captures the version after the leading "uv" token, keeping any suffix such as a pre-release
    /// tag.
    /// </summary>
    [GeneratedRegex(@"uv\s+(\d+\.\d+\.\d+\S*)", RegexOptions.CultureInvariant)]
    private static partial Regex VersionPattern();
}
