using System.Collections.Generic;

namespace TORBETEC.Core.Learn;

/// <summary>An inline code span rendered literally.</summary>
public sealed record CodeRun(string Code) : Inline;

/// <summary>Hyperlink with literal text.</summary>
public sealed record LinkRun(string Text, string Url) : Inline;

/// <summary>A block-level node in a learning article.</summary>
public abstract record Block;

/// <summary>A figure reference with its caption.</summary>
public sealed record Figure(string Id, string Caption) : Block;

/// <summary>Heading with level, text and anchor.</summary>
public sealed record Heading(int Level, string Text, string Anchor) : Block;

/// <summary>Prose paragraph composed of inline runs.</summary>
public sealed record Paragraph(IReadOnlyList<Inline> Spans) : Block;

/// <summary>Bulleted or ordered list; each item is a sequence of inline runs.</summary>
public sealed record BulletList(IReadOnlyList<IReadOnlyList<Inline>> Items, bool Ordered = false) : Block;

/// <summary>Code block with its language, rendered literally.</summary>
public sealed record CodeListing(string Language, string Code) : Block;

/// <summary>A typed aside with a title and a body of blocks.</summary>
public sealed record Callout(CalloutKind Kind, string Title, IReadOnlyList<Block> Body) : Block;

/// <summary>Quotation, optionally with attribution.</summary>
public sealed record Quotation(IReadOnlyList<Inline> Spans, string Attribution = null) : Block;

/// <summary>Table: header row plus body rows.</summary>
public sealed record Table(IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyList<string>> Rows) : Block;
