namespace TORBETEC.App.Services;

/// <summary>One inference device worth offering in a window's own menu: a GPU or DirectML.</summary>
/// <param name="Id">The device's identifier</param>
/// <param name="Name">The adapter's description</param>
/// <param name="IsGpu">A GPU, not DirectML</param>
/// <param name="FreeBytes">Bytes free, if known</param>
/// <param name="TotalBytes">The adapter's full capacity, if known</param>
public sealed record VisionDevice(string Id, string Name, bool IsGpu, long? FreeBytes, long? TotalBytes);
