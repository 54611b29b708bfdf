namespace TORBETEC.App.Services;

/// <summary>
/// A compute device the vision model can run on — a graphics adapter or the CPU.
/// </summary>
/// <param name="Id">The device's identifier.</param>
/// <param name="Name">The device's display name.</param>
/// <param name="IsGpu">True for a graphics accelerator, false for the CPU.</param>
/// <param name="FreeBytes">Free memory, or null when there is no figure.</param>
/// <param name="TotalBytes">Total memory, or null when there is no figure.</param>
public sealed record VisionDevice(string Id, string Name, bool IsGpu, long? FreeBytes, long? TotalBytes);
