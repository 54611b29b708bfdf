// A stand-in for the WinUI XAML compiler's first pass, which needs Windows (it reads metadata
// through a Windows-only COM API). Off Windows the app feeds its .xaml files to this source
// generator as AdditionalFiles (metadata XamlPath: the path under ms-appx:///). For each x:Class
// it writes a partial class with: the root element's type as base; a field per x:Name outside
// templates, typed by the element; InitializeComponent(), which loads the XAML with
// Application.LoadComponent, assigns the fields and hooks up the events of named elements;
// IComponentConnector.Connect, a type-checked subscription of every event attribute to its
// handler (template content included; #line points errors at the .xaml); for an Application,
// Main. Members the class already declares are left out. x:Bind is not compiled.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;

namespace TORBETEC.XamlCompiler;

[Generator(LanguageNames.CSharp)]
public sealed class XamlStandInGenerator : IIncrementalGenerator
{
    private static readonly string[] PresentationNamespaces =
    {
        "Microsoft.UI.Xaml.Controls", "Microsoft.UI.Xaml.Controls.Primitives", "Microsoft.UI.Xaml.Shapes",
        "Microsoft.UI.Xaml.Documents", "Microsoft.UI.Xaml.Media", "Microsoft.UI.Xaml.Media.Animation",
        "Microsoft.UI.Xaml.Media.Imaging", "Microsoft.UI.Xaml",
    };

    private static readonly DiagnosticDescriptor UnreadableXaml = new(
        "XAMLSTANDIN001", "XAML file cannot be read", "{0}", "XamlCompiler", DiagnosticSeverity.Error, true);

    private static readonly DiagnosticDescriptor UnknownType = new(
        "XAMLSTANDIN002", "Unknown XAML type", "The type '{0}' was not found in '{1}'", "XamlCompiler",
        DiagnosticSeverity.Error, true);

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        var files = context.AdditionalTextsProvider
            .Where(file => file.Path.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
            .Combine(context.AnalyzerConfigOptionsProvider)
            .Select((pair, cancel) =>
            {
                var options = pair.Right.GetOptions(pair.Left);
                options.TryGetValue("build_metadata.AdditionalFiles.XamlPath", out var xamlPath);
                return (File: pair.Left, XamlPath: xamlPath);
            });
        context.RegisterSourceOutput(files.Combine(context.CompilationProvider),
            (production, pair) => Generate(production, pair.Left.File, pair.Left.XamlPath, pair.Right));
    }

    private static void Generate(SourceProductionContext production, AdditionalText file, string? xamlPath,
        Compilation compilation)
    {
        var text = file.GetText(production.CancellationToken);
        if (text is null)
            return;
        List<XamlObject> objects;
        try
        {
            objects = XamlMarkup.Read(text.ToString());
        }
        catch (XmlException e)
        {
            production.ReportDiagnostic(Diagnostic.Create(UnreadableXaml, At(file, text, e.LineNumber, e.LinePosition),
                e.Message));
            return;
        }
        if (objects.Count == 0 || objects[0].Class is not { } className)
            return;

        // Resolve every object element; elements under a template are built later, per item.
        var types = new Dictionary<XamlObject, INamedTypeSymbol?>();
        var inTemplate = new HashSet<XamlObject>();
        var frameworkTemplate = compilation.GetTypeByMetadataName("Microsoft.UI.Xaml.FrameworkTemplate");
        foreach (var element in objects)
        {
            var type = Resolve(compilation, element);
            types[element] = type;
            if (type is null && element.XmlNamespace != XamlNamespaces.Xaml)
                production.ReportDiagnostic(Diagnostic.Create(UnknownType,
                    At(file, text, element.Line, element.Column), element.TypeName, element.XmlNamespace));
            if (element.Parent is { } parent
                && (inTemplate.Contains(parent) || DerivesFrom(types[parent], frameworkTemplate)))
                inTemplate.Add(element);
        }

        var root = objects[0];
        var rootType = types[root];
        if (rootType is null)
            return;
        var declared = compilation.GetTypeByMetadataName(className);
        bool Declares(string member) => declared is not null && declared.GetMembers(member).Length > 0;

        var fields = objects.Where(o => o != root && o.Name is not null && !inTemplate.Contains(o) && types[o] is not null)
            .ToList();
        // Connection ids: every element with an event attribute, in document order.
        var connections = new List<(XamlObject Element, List<(IEventSymbol Event, XamlAttribute Attribute)> Events)>();
        foreach (var element in objects)
        {
            if (types[element] is not { } type)
                continue;
            var events = new List<(IEventSymbol, XamlAttribute)>();
            foreach (var attribute in element.Attributes)
            {
                if (attribute.Name.Contains(".") || attribute.Value.TrimStart().StartsWith("{"))
                    continue;
                if (FindEvent(type, attribute.Name) is { } found)
                    events.Add((found, attribute));
            }
            if (events.Count > 0)
                connections.Add((element, events));
        }

        var dot = className.LastIndexOf('.');
        var ns = dot > 0 ? className.Substring(0, dot) : null;
        var name = className.Substring(dot + 1);
        var isApplication = DerivesFrom(rootType, compilation.GetTypeByMetadataName("Microsoft.UI.Xaml.Application"));
        var isWindow = DerivesFrom(rootType, compilation.GetTypeByMetadataName("Microsoft.UI.Xaml.Window"));
        var path = file.Path.Replace("\\", "\\\\").Replace("\"", "\\\"");
        var uri = "ms-appx:///" + (xamlPath ?? System.IO.Path.GetFileName(file.Path)).Replace('\\', '/');

        var code = new StringBuilder();
        code.AppendLine("// <auto-generated/>");
        code.AppendLine("// Written by the stand-in for the WinUI XAML compiler's first pass (stubs/XamlCompiler), from");
        code.AppendLine("// " + uri.Substring("ms-appx:///".Length) + ".");
        code.AppendLine("#nullable disable");
        if (ns is not null)
            code.AppendLine($"namespace {ns}").AppendLine("{");
        code.AppendLine($"    partial class {name} : {Full(rootType)}, global::Microsoft.UI.Xaml.Markup.IComponentConnector");
        code.AppendLine("    {");

        foreach (var element in fields.Where(f => !Declares(f.Name!)))
        {
            var modifier = element.FieldModifier?.ToLowerInvariant() switch
            {
                null or "" => "private",
                "notpublic" => "internal",
                var other => other,
            };
            code.AppendLine($"        {modifier} {Full(types[element]!)} {element.Name};");
        }

        if (!Declares("_contentLoaded"))
            code.AppendLine("        private bool _contentLoaded;");

        if (!Declares("InitializeComponent"))
        {
            code.AppendLine();
            code.AppendLine("        public void InitializeComponent()");
            code.AppendLine("        {");
            code.AppendLine("            if (_contentLoaded)");
            code.AppendLine("                return;");
            code.AppendLine("            _contentLoaded = true;");
            code.AppendLine($"            global::System.Uri resourceLocator = new global::System.Uri(\"{uri}\");");
            code.AppendLine("            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, "
                + "global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);");
            if (fields.Count > 0)
            {
                code.AppendLine(isWindow
                    ? "            var names = (global::Microsoft.UI.Xaml.FrameworkElement)this.Content;"
                    : "            var names = this;");
                foreach (var element in fields)
                    code.AppendLine($"            this.{element.Name} = ({Full(types[element]!)})names.FindName(\"{element.Name}\");");
            }
            // The plain XAML carries no connection ids, so only the root and named elements can be
            // handed to Connect here.
            for (var id = 1; id <= connections.Count; id++)
            {
                var element = connections[id - 1].Element;
                if (element == root)
                    code.AppendLine($"            this.Connect({id}, this);");
                else if (fields.Contains(element))
                    code.AppendLine($"            this.Connect({id}, this.{element.Name});");
            }
            code.AppendLine("        }");
        }

        if (!Declares("Connect"))
        {
            code.AppendLine();
            code.AppendLine("        public void Connect(int connectionId, object target)");
            code.AppendLine("        {");
            code.AppendLine("            switch (connectionId)");
            code.AppendLine("            {");
            for (var id = 1; id <= connections.Count; id++)
            {
                var (element, events) = connections[id - 1];
                code.AppendLine($"                case {id}:");
                code.AppendLine("                {");
                code.AppendLine($"                    var element = ({Full(types[element]!)})target;");
                foreach (var (found, attribute) in events)
                {
                    // The span maps the handler's name onto the attribute's value (Name="Value").
                    var handler = attribute.Value.Trim();
                    var statement = $"                    element.{found.Name} += ";
                    var column = attribute.Column + attribute.Name.Length + 2;
                    code.AppendLine($"#line ({attribute.Line}, {column}) - ({attribute.Line}, {column + handler.Length}) "
                        + $"{statement.Length + 1} \"{path}\"");
                    code.AppendLine(statement + handler + ";");
                    code.AppendLine("#line default");
                }
                code.AppendLine("                    break;");
                code.AppendLine("                }");
            }
            code.AppendLine("                default:");
            code.AppendLine("                    break;");
            code.AppendLine("            }");
            code.AppendLine("        }");
        }

        if (!Declares("GetBindingConnector"))
        {
            code.AppendLine();
            code.AppendLine("        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target) => null;");
        }

        if (isApplication && !Declares("Main"))
        {
            code.AppendLine();
            code.AppendLine("#if !DISABLE_XAML_GENERATED_MAIN");
            code.AppendLine("        [global::System.STAThreadAttribute]");
            code.AppendLine("        static void Main(string[] args)");
            code.AppendLine("        {");
            code.AppendLine("            global::WinRT.ComWrappersSupport.InitializeComWrappers();");
            code.AppendLine("            global::Microsoft.UI.Xaml.Application.Start((p) =>");
            code.AppendLine("            {");
            code.AppendLine("                var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(");
            code.AppendLine("                    global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());");
            code.AppendLine("                global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);");
            code.AppendLine($"                new {name}();");
            code.AppendLine("            });");
            code.AppendLine("        }");
            code.AppendLine("#endif");
        }

        code.AppendLine("    }");
        if (ns is not null)
            code.AppendLine("}");
        production.AddSource(className + ".g.cs", SourceText.From(code.ToString(), Encoding.UTF8));
    }

    private static INamedTypeSymbol? Resolve(Compilation compilation, XamlObject element)
    {
        if (element.XmlNamespace == XamlNamespaces.Presentation)
        {
            foreach (var ns in PresentationNamespaces)
                if (compilation.GetTypeByMetadataName(ns + "." + element.TypeName) is { } found)
                    return found;
            return null;
        }
        const string usingPrefix = "using:";
        if (element.XmlNamespace.StartsWith(usingPrefix, StringComparison.Ordinal))
            return compilation.GetTypeByMetadataName(
                element.XmlNamespace.Substring(usingPrefix.Length) + "." + element.TypeName);
        return null;
    }

    private static IEventSymbol? FindEvent(INamedTypeSymbol type, string name)
    {
        for (INamedTypeSymbol? t = type; t is not null; t = t.BaseType)
            if (t.GetMembers(name).OfType<IEventSymbol>().FirstOrDefault() is { } found)
                return found;
        return null;
    }

    private static bool DerivesFrom(INamedTypeSymbol? type, INamedTypeSymbol? baseType)
    {
        for (var t = type; t is not null && baseType is not null; t = t.BaseType)
            if (SymbolEqualityComparer.Default.Equals(t, baseType))
                return true;
        return false;
    }

    private static string Full(INamedTypeSymbol type) => type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);

    private static Location At(AdditionalText file, SourceText text, int line, int column)
    {
        var position = new LinePosition(Math.Max(line - 1, 0), Math.Max(column - 1, 0));
        var offset = line - 1 < text.Lines.Count ? text.Lines.GetPosition(position) : 0;
        return Location.Create(file.Path, new TextSpan(offset, 0), new LinePositionSpan(position, position));
    }
}
