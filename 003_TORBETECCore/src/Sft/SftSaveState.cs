/*
 * Tracks the three save states an SFT document can be in.
 */
namespace TORBETEC.Core.Sft;

public enum SftSaveState
{
    NeverSaved,
    Modified,
    Saved,
}
