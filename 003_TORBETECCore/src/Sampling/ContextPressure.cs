/*
 * Names the three context pressure levels a sample can report.
 */
namespace TORBETEC.Core.Sampling;

public enum ContextPressure
{
    Fits,
    WillSlide,
    AlreadySliding,
}
