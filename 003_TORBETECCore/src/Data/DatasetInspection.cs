using System.Text.Json.Serialization;

namespace TORBETEC.Core.Data;

/// <summary>Everything the verifier learned about one split.</summary>
public sealed record SplitVerification
{
    /// <summary>Every check passed.</summary>
    public bool Ok { get; init; }

    /// <summary>Tokens actually present in the file (0 when the file is missing or short).</summary>
    public long Tokens { get; init; }

    /// <summary>Shards the manifest says this split has (0 when the manifest could not be read).</summary>
    public int Shards { get; init; }

    /// <summary>The first thing that was wrong, in plain language.</summary>
    public string? Reason { get; init; }
}

/// <summary>A dataset plus what verifying it said about whether it is actually usable.</summary>
/// <remarks>
/// Svelak's <c>DatasetListing</c> also carries the <em>dataset metadata directory</em> (where
/// its typed <c>DatasetMetadata</c> records live); ours is itself that directory, with
/// <c>manifest.json</c> inside, so there is nothing separate to remember here.
/// </remarks>
public sealed record DatasetInspection
{
    /// <summary>What the manifest says, on its own evidence.</summary>
    public DatasetInfo Dataset { get; init; } = null!;

    /// <summary>The directory that was verified.</summary>
    public string Directory { get; init; } = "";

    /// <summary>One verdict per split. A missing validation split is not an entry here, because it may not exist; <see cref="IsUsable"/> is then judged on train alone.</summary>
    public IReadOnlyDictionary<string, SplitVerification> Splits { get; init; } = new Dictionary<string, SplitVerification>();

    /// <summary>True when there is at least one split and every present split checks out.</summary>
    [JsonIgnore]
    public bool IsUsable => Splits.Count > 0 && Splits.Values.All(s => s.Ok);

    /// <summary>The first problem, across all splits, or null when there is none.</summary>
    [JsonIgnore]
    public string? FirstProblem => Splits.Values.FirstOrDefault(s => !s.Ok)?.Reason;
}
