/*
 * Names one external catalog file with its byte size and SHA-256.
 */
namespace TORBETEC.Core.Models;

using System.IO.Enumeration;
using System.Text.Json;

public sealed record ExternalCatalogFile(string Name, long SizeBytes, string Sha256);
