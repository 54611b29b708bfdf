namespace TORBETEC.App.Views;

/// <summary>A caption option: the label shown and the value stored.</summary>
public sealed record CaptionChoice(string Label, string Value);
