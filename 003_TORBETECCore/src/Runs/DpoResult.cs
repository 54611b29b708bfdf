namespace TORBETEC.Core.Runs;

/// <summary>
/// Outcome of a DPO fine-tuning run.
/// </summary>
public sealed record DpoResult
{
    /// <summary>Optimiser steps actually taken.</summary>
    public int Steps { get; init; }

    /// <summary>Preference pairs seen, counting repeats.</summary>
    public long PairsSeen { get; init; }

    /// <summary>PairsSeen divided by the pair count.</summary>
    public double Passes { get; init; }

    /// <summary>Training preference accuracy when the run stopped, if measured.</summary>
    public double? PreferenceAccuracy { get; init; }

    /// <summary>Training reward margin when the run stopped, if measured.</summary>
    public double? RewardMargin { get; init; }

    /// <summary>Mean chosen reward at the end of the run, if measured.</summary>
    public double? ChosenReward { get; init; }

    /// <summary>Mean rejected reward at the end of the run, if measured.</summary>
    public double? RejectedReward { get; init; }

    /// <summary>Held-back preference accuracy when the run stopped, if measured.</summary>
    public double? ValidationAccuracy { get; init; }

    /// <summary>Best held-back DPO loss seen during the run, if measured.</summary>
    public double? BestValLoss { get; init; }

    /// <summary>DPO settings the run used.</summary>
    public required DpoSettings Dpo { get; init; }

    /// <summary>Dataset the run trained on.</summary>
    public required PreferenceDatasetInfo Dataset { get; init; }

    /// <summary>One-line description for the notes panel.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Summary =>
        $"{Steps:N0} steps over {PairsSeen:N0} pairs ({Passes:0.#} passes). " +
        $"{(PreferenceAccuracy is { } a ? $"The model prefers the chosen answer {a * 100:0}% of the time" : "No preference measured")}" +
        $"{(RewardMargin is { } m ? $", margin {m:0.000}" : string.Empty)}" +
        $"{(ValidationAccuracy is { } v ? $", {v * 100:0}% on held-back pairs" : string.Empty)}.";
}
