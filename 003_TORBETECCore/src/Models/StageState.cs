/*
 * Names the three states a stage can be in.
 */
namespace TORBETEC.Core.Models;

public enum StageState
{
    Done,
    Current,
    Ahead,
}
