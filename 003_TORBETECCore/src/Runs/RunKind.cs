namespace TORBETEC.Core.Runs;

/// <summary>
/// The training stage a run performs; the names match the checkpoint kind strings ("pretrain",
/// "sft", "dpo", "orpo"). Pretrain is zero and so the default.
/// </summary>
public enum RunKind
{
    Pretrain,
    Sft,
    Dpo,
    Orpo,
}
