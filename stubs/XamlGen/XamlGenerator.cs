// Stand-in for the Xamarin.Forms XAML build tooling: writes InitializeComponent and the x:Name fields of each .xaml
// (an AdditionalFiles item) and reports unknown types, members and event handlers as build errors.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;

namespace XamlGen
{
    [Generator(LanguageNames.CSharp)]
    public sealed class XamlGenerator : IIncrementalGenerator
    {
        const string XamlNs = "http://schemas.microsoft.com/winfx/2009/xaml";
        const string FormsNs = "http://xamarin.com/schemas/2014/forms";

        static readonly DiagnosticDescriptor InvalidXaml = new DiagnosticDescriptor(
            "XG0001", "Invalid XAML", "{0}", "XamlGen", DiagnosticSeverity.Error, true);
        static readonly DiagnosticDescriptor UnknownType = new DiagnosticDescriptor(
            "XG0002", "Unknown XAML type", "Type {0} not found in xmlns {1}", "XamlGen", DiagnosticSeverity.Error, true);
        static readonly DiagnosticDescriptor UnknownMember = new DiagnosticDescriptor(
            "XG0003", "Unknown XAML member", "No property, bindable property, or event found for '{0}' on {1}", "XamlGen", DiagnosticSeverity.Error, true);
        static readonly DiagnosticDescriptor MissingHandler = new DiagnosticDescriptor(
            "XG0004", "Missing event handler", "No method {0} with {1} parameter(s) found on {2} for the event {3}", "XamlGen", DiagnosticSeverity.Error, true);

        static readonly Dictionary<string, SpecialType> xamlTypes = new Dictionary<string, SpecialType>
        {
            { "Object", SpecialType.System_Object }, { "String", SpecialType.System_String }, { "Boolean", SpecialType.System_Boolean },
            { "Char", SpecialType.System_Char }, { "Byte", SpecialType.System_Byte }, { "Int16", SpecialType.System_Int16 },
            { "Int32", SpecialType.System_Int32 }, { "Int64", SpecialType.System_Int64 }, { "Single", SpecialType.System_Single },
            { "Double", SpecialType.System_Double }, { "Decimal", SpecialType.System_Decimal }, { "DateTime", SpecialType.System_DateTime }
        };

        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            var files = context.AdditionalTextsProvider
                .Where(file => file.Path.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
                .Select((file, cancellationToken) => (file.Path, Text: file.GetText(cancellationToken)?.ToString()));
            context.RegisterSourceOutput(files.Combine(context.CompilationProvider),
                (output, pair) => new FileGenerator(output, pair.Right, pair.Left.Path).Run(pair.Left.Text));
        }

        sealed class Field
        {
            public string Name;
            public string Type;
            public string Modifier;
        }

        sealed class FileGenerator
        {
            readonly SourceProductionContext output;
            readonly Compilation compilation;
            readonly string path;
            readonly List<Field> fields = new List<Field>();
            INamedTypeSymbol codeBehind;

            internal FileGenerator(SourceProductionContext output, Compilation compilation, string path)
            {
                this.output = output;
                this.compilation = compilation;
                this.path = path;
            }

            internal void Run(string text)
            {
                if (text == null)
                {
                    return;
                }
                XDocument document;
                try
                {
                    document = XDocument.Parse(text, LoadOptions.SetLineInfo);
                }
                catch (XmlException ex)
                {
                    output.ReportDiagnostic(Diagnostic.Create(InvalidXaml, At(ex.LineNumber, ex.LinePosition), ex.Message));
                    return;
                }
                var root = document.Root;
                string className = root.Attribute(XName.Get("Class", XamlNs))?.Value;
                if (string.IsNullOrWhiteSpace(className))
                {
                    return;
                }
                className = className.Trim();
                codeBehind = compilation.GetTypeByMetadataName(className);
                var baseType = Resolve(root);
                Walk(root, false);
                if (baseType == null)
                {
                    return;
                }
                output.AddSource(className + ".xaml.g.cs", SourceText.From(Emit(className, baseType, text), Encoding.UTF8));
            }

            string Emit(string className, ITypeSymbol baseType, string xaml)
            {
                int dot = className.LastIndexOf('.');
                string ns = dot > 0 ? className.Substring(0, dot) : null;
                string name = dot > 0 ? className.Substring(dot + 1) : className;
                string indent = ns == null ? "" : "    ";
                var code = new StringBuilder();
                code.AppendLine("// <auto-generated>XamlGen: InitializeComponent and x:Name fields of " + System.IO.Path.GetFileName(path) + "</auto-generated>");
                code.AppendLine("#pragma warning disable");
                if (ns != null)
                {
                    code.AppendLine("namespace " + ns);
                    code.AppendLine("{");
                }
                code.AppendLine(indent + "partial class " + name + " : " + baseType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat));
                code.AppendLine(indent + "{");
                foreach (var field in fields)
                {
                    code.AppendLine(indent + "    " + field.Modifier + " " + field.Type + " " + field.Name + ";");
                }
                code.AppendLine();
                code.AppendLine(indent + "    private void InitializeComponent()");
                code.AppendLine(indent + "    {");
                code.AppendLine(indent + "        global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, @\"" + xaml.Replace("\"", "\"\"") + "\");");
                foreach (var field in fields)
                {
                    code.AppendLine(indent + "        " + field.Name + " = global::Xamarin.Forms.NameScopeExtensions.FindByName<" + field.Type + ">(this, \"" + field.Name + "\");");
                }
                code.AppendLine(indent + "    }");
                code.AppendLine(indent + "}");
                if (ns != null)
                {
                    code.AppendLine("}");
                }
                return code.ToString();
            }

            // An object element: its field (outside templates), its attributes, then its children.
            void Walk(XElement element, bool inTemplate)
            {
                var type = Resolve(element);
                var name = element.Attribute(XName.Get("Name", XamlNs));
                if (name != null && !inTemplate && type != null)
                {
                    fields.Add(new Field
                    {
                        Name = name.Value,
                        Type = type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat),
                        Modifier = Modifier(element.Attribute(XName.Get("FieldModifier", XamlNs))?.Value)
                    });
                }
                if (type is INamedTypeSymbol named && element.Name.NamespaceName != XamlNs)
                {
                    CheckAttributes(element, named);
                }
                bool template = type != null && type.Name == "DataTemplate" && type.ContainingNamespace.ToDisplayString() == "Xamarin.Forms";
                foreach (var child in element.Elements())
                {
                    string local = child.Name.LocalName;
                    int dot = local.IndexOf('.');
                    if (dot > 0)
                    {
                        string property = local.Substring(dot + 1);
                        if (type is INamedTypeSymbol owner && !(owner.Name == "Setter" && property == "Value") && property != "Resources"
                            && !HasMember(owner, property))
                        {
                            output.ReportDiagnostic(Diagnostic.Create(UnknownMember, At(child), property, owner.Name));
                        }
                        foreach (var value in child.Elements())
                        {
                            Walk(value, inTemplate || template);
                        }
                    }
                    else
                    {
                        Walk(child, inTemplate || template);
                    }
                }
            }

            void CheckAttributes(XElement element, INamedTypeSymbol type)
            {
                foreach (var attribute in element.Attributes())
                {
                    string ns = attribute.Name.NamespaceName;
                    string local = attribute.Name.LocalName;
                    if (attribute.IsNamespaceDeclaration || ns == XamlNs || (type.Name == "Setter" && (local == "Property" || local == "Value")))
                    {
                        continue;
                    }
                    int dot = local.IndexOf('.');
                    if (dot > 0)
                    {
                        var owner = Resolve(ns == "" ? element.GetDefaultNamespace().NamespaceName : ns, local.Substring(0, dot), null, attribute) as INamedTypeSymbol;
                        if (owner != null && FindBindableField(owner, local.Substring(dot + 1)) == null)
                        {
                            output.ReportDiagnostic(Diagnostic.Create(UnknownMember, At(attribute), local, owner.Name));
                        }
                        continue;
                    }
                    if (ns != "")
                    {
                        continue;
                    }
                    var eventSymbol = FindMembers(type, local).OfType<IEventSymbol>().FirstOrDefault();
                    if (eventSymbol != null && !attribute.Value.StartsWith("{", StringComparison.Ordinal))
                    {
                        CheckHandler(attribute, eventSymbol);
                        continue;
                    }
                    if (!HasMember(type, local) && !IsConstructorArgument(type, local))
                    {
                        output.ReportDiagnostic(Diagnostic.Create(UnknownMember, At(attribute), local, type.Name));
                    }
                }
            }

            void CheckHandler(XAttribute attribute, IEventSymbol eventSymbol)
            {
                if (codeBehind == null)
                {
                    return;
                }
                int count = (eventSymbol.Type as INamedTypeSymbol)?.DelegateInvokeMethod?.Parameters.Length ?? 2;
                for (var t = codeBehind; t != null; t = t.BaseType)
                {
                    if (t.GetMembers(attribute.Value).OfType<IMethodSymbol>().Any(m => m.Parameters.Length == count))
                    {
                        return;
                    }
                }
                output.ReportDiagnostic(Diagnostic.Create(MissingHandler, At(attribute), attribute.Value, count, codeBehind.Name, eventSymbol.Name));
            }

            static bool HasMember(INamedTypeSymbol type, string name)
            {
                return FindMembers(type, name).Any(m => m.DeclaredAccessibility == Accessibility.Public && !m.IsStatic
                        && (m is IPropertySymbol || m is IEventSymbol))
                    || FindBindableField(type, name) != null;
            }

            static IEnumerable<ISymbol> FindMembers(INamedTypeSymbol type, string name)
            {
                for (var t = type; t != null; t = t.BaseType)
                {
                    foreach (var member in t.GetMembers(name))
                    {
                        yield return member;
                    }
                }
            }

            static IFieldSymbol FindBindableField(INamedTypeSymbol type, string name)
            {
                return FindMembers(type, name + "Property").OfType<IFieldSymbol>()
                    .FirstOrDefault(f => f.IsStatic && f.DeclaredAccessibility == Accessibility.Public);
            }

            static bool IsConstructorArgument(INamedTypeSymbol type, string name)
            {
                return type.InstanceConstructors.Any(c => c.Parameters.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)));
            }

            static string Modifier(string fieldModifier)
            {
                switch ((fieldModifier ?? "private").Trim().ToLowerInvariant())
                {
                    case "public":
                        return "public";
                    case "internal":
                    case "notpublic":
                        return "internal";
                    case "protected":
                        return "protected";
                    default:
                        return "private";
                }
            }

            ITypeSymbol Resolve(XElement element)
            {
                return Resolve(element.Name.NamespaceName, element.Name.LocalName, element.Attribute(XName.Get("TypeArguments", XamlNs))?.Value, element);
            }

            // Mirrors the run-time loader: the Forms xmlns means Xamarin.Forms (and Xamarin.Forms.Maps), clr-namespace/using a namespace.
            ITypeSymbol Resolve(string ns, string name, string typeArguments, IXmlLineInfo at)
            {
                if (ns == XamlNs)
                {
                    return xamlTypes.TryGetValue(name, out SpecialType special) ? compilation.GetSpecialType(special) : null;
                }
                ITypeSymbol[] arguments = null;
                if (typeArguments != null)
                {
                    arguments = typeArguments.Split(',').Select(a => ResolveQualified(a.Trim(), at as XElement ?? (at as XAttribute)?.Parent, at)).ToArray();
                    if (arguments.Any(a => a == null))
                    {
                        return null;
                    }
                }
                string metadataName = arguments == null ? name : name + "`" + arguments.Length;
                IEnumerable<string> namespaces;
                if (ns == FormsNs)
                {
                    namespaces = new[] { "Xamarin.Forms", "Xamarin.Forms.Maps" };
                }
                else if (ns.StartsWith("clr-namespace:", StringComparison.Ordinal) || ns.StartsWith("using:", StringComparison.Ordinal))
                {
                    namespaces = new[] { ns.Substring(ns.IndexOf(':') + 1).Split(';')[0].Trim() };
                }
                else
                {
                    output.ReportDiagnostic(Diagnostic.Create(UnknownType, At(at), name, ns));
                    return null;
                }
                foreach (var space in namespaces)
                {
                    var type = FindType(space + "." + metadataName);
                    if (type != null)
                    {
                        return arguments == null ? (ITypeSymbol)type : type.Construct(arguments);
                    }
                }
                output.ReportDiagnostic(Diagnostic.Create(UnknownType, At(at), name, ns));
                return null;
            }

            ITypeSymbol ResolveQualified(string qualified, XElement scope, IXmlLineInfo at)
            {
                string ns = scope.GetDefaultNamespace().NamespaceName;
                string name = qualified;
                int colon = qualified.IndexOf(':');
                if (colon > 0)
                {
                    ns = scope.GetNamespaceOfPrefix(qualified.Substring(0, colon))?.NamespaceName ?? "";
                    name = qualified.Substring(colon + 1);
                }
                return Resolve(ns, name, null, at);
            }

            INamedTypeSymbol FindType(string metadataName)
            {
                var type = compilation.GetTypeByMetadataName(metadataName);
                if (type != null)
                {
                    return type;
                }
                foreach (var assembly in compilation.SourceModule.ReferencedAssemblySymbols)
                {
                    type = assembly.GetTypeByMetadataName(metadataName);
                    if (type != null && type.DeclaredAccessibility == Accessibility.Public)
                    {
                        return type;
                    }
                }
                return null;
            }

            Location At(IXmlLineInfo info)
            {
                return info != null && info.HasLineInfo() ? At(info.LineNumber, info.LinePosition) : Location.None;
            }

            Location At(int line, int column)
            {
                var position = new LinePosition(Math.Max(line - 1, 0), Math.Max(column - 1, 0));
                return Location.Create(path, new TextSpan(0, 0), new LinePositionSpan(position, position));
            }
        }
    }
}
