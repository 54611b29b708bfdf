namespace TORBETEC.App.Views;

/// <summary>A Shapes combo-box entry: what the person reads and the value behind it.</summary>
public sealed record ShapesChoice(string Label, string Value)
{
    public override string ToString() => Label;
}

/// <summary>A scene of the shapes dataset offered as an example, with its caption.</summary>
public sealed record ShapesExample(string Label, string Id, string Caption)
{
    public override string ToString() => Label;
}
