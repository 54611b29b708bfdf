/*
 * Maps each Vision profile to its own lock file and loads it through RequirementsLock, rejecting a
 * lock that fails validation or names torch. It builds the uv pip install arguments that install
 * that lock into a target directory. Afterwards it checks each pinned version against the
 * installed dist-info METADATA files. WriteReceiptAsync records a verified install as a
 * per-profile JSON receipt in the target, and Ready later accepts the install only if that receipt
 * still matches the current lock's hash and the metadata still matches. InvalidateReceipts clears
 * the receipts for all profiles.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace TORBETEC.Bootstrap.Provisioning;

/// <summary>The three mutually exclusive, fully hashed Vision companion envelopes.</summary>
public static class VisionRuntimeLock
{
    /// <summary>Materialized optional-runtime lock filename for a profile.</summary>
    public static string FileName(VisionRuntimeProfile profile) => profile switch
    {
        VisionRuntimeProfile.Training => "requirements-vision-training.lock",
        VisionRuntimeProfile.Generation => "requirements-vision-generation.lock",
        VisionRuntimeProfile.Captions => "requirements-vision-captions.lock",
        _ => throw new ArgumentOutOfRangeException(nameof(profile)),
    };

    /// <summary>Loads and verifies a materialized overlay; Torch is forbidden.</summary>
    public static RequirementsLock Load(string engineRoot, VisionRuntimeProfile profile)
    {
        var locked = RequirementsLock.Load(Path.Combine(engineRoot, FileName(profile)));
        // The torch check ignores case, so "Torch" is rejected as well.
        if (!locked.Validate().IsValid || locked.Packages.Any(p =>
                p.Name.Equals("torch", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("Invalid Vision lock; Torch must remain in the engine environment.");
        }

        return locked;
    }

    /// <summary>The exact uv argument sequence, bound to the Vision target and engine interpreter.</summary>
    public static IReadOnlyList<string> InstallArguments(
        RequirementsLock requirements,
        string target,
        string python) =>
    [
        "pip", "install", "--target", target, "--python", python,
        "--require-hashes", "--only-binary", ":all:", "--reinstall",
        "--index-url", "https://pypi.org/simple", "-r", requirements.Path
    ];

    /// <summary>
    /// The profile name is lowercased, so Training gives ".torbetec-vision-training.json" inside
    /// the target.
    /// </summary>
    private static string Receipt(string target, VisionRuntimeProfile profile) =>
        Path.Combine(target, ".torbetec-vision-" + profile.ToString().ToLowerInvariant() + ".json");

    /// <summary>True when every locked package version is present in the supplied path.</summary>
    public static bool PackagesMatch(RequirementsLock requirements, string target)
    {
        foreach (var package in requirements.Packages)
        {
            // Hyphens become underscores and the result is lowercased, for example "scikit-image"
            // at "0.24.0" gives "scikit_image-0.24.0.dist-info".
            var distInfo = package.Name.Replace('-', '_').ToLowerInvariant() + "-" +
                package.Version + ".dist-info";
            var metadata = Path.Combine(target, distInfo, "METADATA");
            // The METADATA file must contain a line exactly equal to "Version: " plus the pinned
            // version.
            if (!File.Exists(metadata) ||
                !File.ReadLines(metadata).Any(line => line == "Version: " + package.Version))
            {
                // Stops at the first package that is missing or carries a different version.
                return false;
            }
        }

        // Returns true for an empty package list, though Load never returns such a lock because
        // Validate rejects it.
        return true;
    }

    /// <summary>Requires both this profile's receipt and the metadata of every pin in its lock.</summary>
    public static bool Ready(string engineRoot, string target, VisionRuntimeProfile profile)
    {
        try
        {
            // A missing lock or receipt raises FileNotFoundException, an IOException, so Ready
            // returns false. The InvalidDataException from Load is not in the caught list and
            // propagates.
            var expected = Load(engineRoot, profile);
            using var document = JsonDocument.Parse(File.ReadAllText(Receipt(target, profile)));
            // The receipt must have schema 1 and the hash of the lock as it is now. Any change to
            // the lock file makes an older receipt stale.
            return document.RootElement.GetProperty("schema").GetInt32() == 1 &&
                document.RootElement.GetProperty("lock_sha256").GetString() == expected.Sha256 &&
                PackagesMatch(expected, target);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException or
            KeyNotFoundException or InvalidOperationException)
        {
            // A missing key or a wrong JSON value kind surfaces as KeyNotFoundException or
            // InvalidOperationException and counts as not ready.
            return false;
        }
    }

    /// <summary>Removes every profile receipt.</summary>
    public static void InvalidateReceipts(string target)
    {
        // A receipt that does not exist is skipped without error, since File.Delete does not throw
        // for a missing file.
        foreach (var profile in Enum.GetValues<VisionRuntimeProfile>())
            File.Delete(Receipt(target, profile));
    }

    /// <summary>True when the installed lock covers every package the required lock names.</summary>
    public static bool CoveredBy(RequirementsLock required, RequirementsLock installed) =>
        required.Packages.All(p => installed.Packages.Any(c =>
            c.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase) &&
            c.Version == p.Version));

    /// <summary>Writes this profile's complete cleanup manifest after successful verification.</summary>
    public static async Task WriteReceiptAsync(
        RequirementsLock requirements,
        string target,
        VisionRuntimeProfile profile,
        CancellationToken ct)
    {
        // Refuses to record a receipt unless every pin is confirmed in the installed metadata.
        if (!PackagesMatch(requirements, target))
        {
            throw new InvalidDataException(
                "Installed Vision package metadata does not match the lock.");
        }

        var final = Receipt(target, profile);
        // Writes the JSON to a side file first and then moves it over the final name. The receipt
        // name is thus only replaced once the content is complete.
        var temporary = final + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(new
        {
            schema = 1,
            lock_sha256 = requirements.Sha256,
            packages = requirements.Packages.Select(p =>
                new { name = p.Name, version = p.Version })
        }), ct);
        File.Move(temporary, final, overwrite: true);
    }
}
