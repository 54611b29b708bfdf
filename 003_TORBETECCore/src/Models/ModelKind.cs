/*
 * Turns a model's training kind into a fixed three-step progress row, where every stage is marked
 * done, current or ahead relative to that kind's place in Order.
 */
using System.Collections.ObjectModel;

namespace TORBETEC.Core.Models;

public sealed record ModelStage(string Kind, string ShortLabel, string Label, StageState State)
{
    public bool IsDone => State == StageState.Done;

    public bool IsCurrent => State == StageState.Current;

    public bool IsAhead => State == StageState.Ahead;

    public bool IsNotCurrent => !IsCurrent;

    /// <summary>
    /// Dims stages not yet reached.
    /// </summary>
    public double Opacity => IsAhead ? 0.45 : 1.0;
}

public static class ModelStages
{
    public static IReadOnlyList<string> Order { get; } = ["pretrain", "sft", "dpo"];

    public static IReadOnlyList<ModelStage> For(string kind)
    {
        // "orpo" shares the preference stage with "dpo".
        string normalized = kind == "orpo" ? "dpo" : kind;
        // An unknown kind gives -1, which marks all three stages Ahead. For "sft" this is 1, so
        // pretrain is Done, sft Current and dpo Ahead.
        int reached = Order.ToList().IndexOf(normalized);
        List<ModelStage> list = [];

        list.AddRange(Order.Select((stage, index) => new ModelStage(
            stage,
            Short(stage),
            ModelKind.Describe(stage),
            reached < 0 ? StageState.Ahead
            : index < reached ? StageState.Done
            : index == reached ? StageState.Current
            : StageState.Ahead)));

        return new ReadOnlyCollection<ModelStage>(list);
    }

    /// <summary>
    /// Kinds without a short label show as given.
    /// </summary>
    private static string Short(string kind) => kind switch
    {
        "pretrain" => "Base",
        "sft" => "SFT",
        "dpo" => "Preference",
        _ => kind
    };
}
