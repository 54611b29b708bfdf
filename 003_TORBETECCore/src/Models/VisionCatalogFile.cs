namespace TORBETEC.Core.Models;

/// <summary>The repository listing records what the page records, per file.</summary>
public sealed record VisionCatalogFile(string Name, long SizeBytes, string Sha256);
