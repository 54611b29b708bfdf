/*
 * Records describing a caption-model catalog and run results, plus the fixed arm names and their
 * chart colours. A run summary holds one arm summary per arm name in its dictionary. Tone maps an
 * arm name to a hex colour for comparison charts.
 */
using System.Collections.Generic;

namespace TORBETEC.Core.Models;

public sealed record CaptionCatalogListing
{
    /// <summary>
    /// Defaults to an empty array, so a listing with no entries enumerates as zero items instead of
    /// throwing on null.
    /// </summary>
    public CaptionCatalogEntry[] Entries { get; init; } = System.Array.Empty<CaptionCatalogEntry>();
}

public sealed record CaptionArmSummary
{
    /// <summary>
    /// Null means the metric was not recorded, which is different from a real value of zero.
    /// </summary>
    public double? FinalValLoss { get; init; }
    public double? BestValLoss { get; init; }
    public double? Seconds { get; init; }
    public string DecoderInitSha256 { get; init; } = "";
    public long? PeakVramBytes { get; init; }
    public int? StoppedAt { get; init; }
}

public sealed record CaptionRunSummary
{
    public string PlanSha256 { get; init; } = "";
    public string Device { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public bool Completed { get; init; }
    public bool PairedDecoderInit { get; init; }
    /// <summary>
    /// The dictionary is keyed by arm name, but nothing here limits the keys to the CaptionArms
    /// constants.
    /// </summary>
    public Dictionary<string, CaptionArmSummary> Arms { get; init; } = new Dictionary<string, CaptionArmSummary>();
}

/// <summary>Comparison-chart styling per arm (encoder steel blue,
/// encoder-free amber, causal encoder-free slate purple).</summary>
public static class CaptionArms
{
    public const string Encoder = "encoder";
    public const string EncoderFree = "encoder-free";
    public const string EncoderFreeCausal = "encoder-free-causal";

    /// <summary>Every arm.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> All { get; } =
    [
        Encoder,
        EncoderFree,
        EncoderFreeCausal,
    ];

    public static string Tone(string arm)
    {
        // The string switch matches exactly and is case-sensitive, so "Encoder" or any unknown arm
        // falls back to grey "#888888".
        return arm switch
        {
            Encoder => "#3A86D1",
            EncoderFree => "#D19A2A",
            EncoderFreeCausal => "#9B59B6",
            _ => "#888888",
        };
    }
}
