/*
 * Immutable record describing the model behind one comparison side, stored as
 * AnswerComparisonResult.Model; all eight members are required strings, so every initializer must
 * set each one.
 */
namespace TORBETEC.Core.Models;

public sealed record AnswerComparisonModel
{
    public required string SourceKind { get; init; }
    public required string SourceId { get; init; }
    public required string Name { get; init; }
    public required string SourcePath { get; init; }
    public required string SourceFingerprint { get; init; }
    public required string FileCheck { get; init; }
    public required string Architecture { get; init; }
    public required string TokenizerIdentity { get; init; }
}
