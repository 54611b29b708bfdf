namespace TORBETEC.Bootstrap.Gpu;

/// <summary>The host's memory in bytes; either reading is null when the system would not say.</summary>
public sealed record SystemMemory(long? Total, long? Available);
