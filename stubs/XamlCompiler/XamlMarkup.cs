// A stand-in for the WinUI XAML compiler's first pass, which needs Windows (it reads metadata
// through a Windows-only COM API). This part reads one .xaml file into the object elements the
// generator needs: their XML names, x:Name, x:FieldModifier and plain attributes, with lines.
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

namespace TORBETEC.XamlCompiler;

internal static class XamlNamespaces
{
    public const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
    public const string Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
}

internal sealed class XamlAttribute
{
    public XamlAttribute(string name, string value, int line, int column)
    {
        Name = name;
        Value = value;
        Line = line;
        Column = column;
    }

    public string Name { get; }
    public string Value { get; }
    public int Line { get; }
    public int Column { get; }
}

/// <summary>An object element (not a property element such as Grid.RowDefinitions).</summary>
internal sealed class XamlObject
{
    public XamlObject(string xmlNamespace, string typeName, int line, int column, XamlObject? parent)
    {
        XmlNamespace = xmlNamespace;
        TypeName = typeName;
        Line = line;
        Column = column;
        Parent = parent;
    }

    public string XmlNamespace { get; }
    public string TypeName { get; }
    public int Line { get; }
    public int Column { get; }
    public XamlObject? Parent { get; }
    public string? Name { get; set; }
    public string? FieldModifier { get; set; }
    public string? Class { get; set; }
    public List<XamlAttribute> Attributes { get; } = new List<XamlAttribute>();
}

internal static class XamlMarkup
{
    /// <summary>The object elements of the file in document order; the root comes first.</summary>
    public static List<XamlObject> Read(string text)
    {
        var document = XDocument.Parse(text, LoadOptions.SetLineInfo);
        var objects = new List<XamlObject>();
        if (document.Root is { } root)
            Walk(root, null, objects);
        return objects;
    }

    private static void Walk(XElement element, XamlObject? parent, List<XamlObject> objects)
    {
        var owner = parent;
        // "Owner.Property" elements only hold values for a property of the enclosing object.
        if (!element.Name.LocalName.Contains("."))
        {
            var line = (IXmlLineInfo)element;
            owner = new XamlObject(element.Name.NamespaceName, element.Name.LocalName,
                line.LineNumber, line.LinePosition, parent);
            foreach (var attribute in element.Attributes())
            {
                if (attribute.IsNamespaceDeclaration)
                    continue;
                var at = (IXmlLineInfo)attribute;
                if (attribute.Name.NamespaceName == XamlNamespaces.Xaml)
                {
                    switch (attribute.Name.LocalName)
                    {
                        case "Name": owner.Name = attribute.Value; break;
                        case "FieldModifier": owner.FieldModifier = attribute.Value; break;
                        case "Class": owner.Class = attribute.Value; break;
                    }
                }
                else if (attribute.Name.NamespaceName.Length == 0)
                {
                    owner.Attributes.Add(new XamlAttribute(attribute.Name.LocalName, attribute.Value,
                        at.LineNumber, at.LinePosition));
                }
            }
            objects.Add(owner);
        }
        foreach (var child in element.Elements())
            Walk(child, owner, objects);
    }
}
