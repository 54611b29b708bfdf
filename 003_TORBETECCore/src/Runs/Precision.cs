/*
 * Lists the three precision values a run can use.
 */
namespace TORBETEC.Core.Runs;

public enum Precision
{
    Float32,
    Float16,
    Bfloat16,
}
