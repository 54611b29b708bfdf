namespace TORBETEC.Core.Runs;

/// <summary>
/// Only the major compute-capability number decides anything here, so 7.5 counts as 7.0 and 8.9 as
/// 8.0. BestFor never returns a precision that IsSupportedOn refuses.
/// </summary>
public static class PrecisionExtensions
{
    /// <summary>
    /// Whether autocast can mean something on this GPU at all.
    ///
    /// A precondition, not a preference: training in a precision the device
    /// does not support fails silently, which is why it has to be refused
    /// up front.
    ///
    /// <list type="bullet">
    /// <item>fp16 from Volta (7.0). Pascal, at 6.x, is out.</item>
    /// <item>bf16 from Ampere (8.0). It has the range of fp32 so it does not
    /// need <c>GradScaler</c>, but it is not available below 8.0.</item>
    /// <item>fp32 is supported everywhere.</item>
    /// </list>
    /// </summary>
    public static bool IsSupportedOn(this Precision precision, int computeMajor, int computeMinor)
        => precision switch
        {
            Precision.Bfloat16 => computeMajor >= 8,
            Precision.Float16 => computeMajor >= 7,
            Precision.Float32 => true,
            _ => false,
        };

    /// <summary>
    /// The best precision this device can run, fastest supported preferred.
    ///
    /// Used to pick a default rather than to override a choice the user made.
    /// </summary>
    public static Precision BestFor(int computeMajor, int computeMinor)
        => computeMajor >= 8 ? Precision.Bfloat16 : computeMajor >= 7 ? Precision.Float16 : Precision.Float32;

    /// <summary>
    /// fp16's narrow exponent range lets small gradients underflow, so only fp16 needs loss
    /// scaling.
    /// </summary>
    public static bool RequiresGradScaler(this Precision precision)
        => precision == Precision.Float16;
}
