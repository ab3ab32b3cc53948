// Stand-in for Xamarin.Forms.Xaml (headless): builds the elements of a XAML text on its root object at run time.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace Xamarin.Forms.Xaml
{
    public enum XamlCompilationOptions
    {
        Skip = 1,
        Compile = 2
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class, Inherited = false)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        /// <summary>
        /// The option is only stored. Compile causes no precompilation, since LoadFromXaml parses
        /// the text at run time whatever the option says, whereas Xamarin.Forms compiles such XAML
        /// at build time.
        /// </summary>
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions)
        {
            XamlCompilationOptions = xamlCompilationOptions;
        }

        public XamlCompilationOptions XamlCompilationOptions { get; set; }
    }

    public class XamlParseException : Exception
    {
        public XamlParseException(string message, IXmlLineInfo lineInfo, Exception innerException = null)
            : base(Position(lineInfo) + message, innerException)
        {
        }

        static string Position(IXmlLineInfo lineInfo)
        {
            return lineInfo != null && lineInfo.HasLineInfo() ? $"Position {lineInfo.LineNumber}:{lineInfo.LinePosition}. " : "";
        }
    }

    public static class Extensions
    {
        // Called by the InitializeComponent that the XAML build step (stubs/XamlGen) writes for each page and cell.
        public static TXaml LoadFromXaml<TXaml>(this TXaml view, string xaml)
        {
            XDocument document;
            try
            {
                document = XDocument.Parse(xaml, LoadOptions.SetLineInfo);
            }
            catch (XmlException ex)
            {
                throw new XamlParseException(ex.Message, null, ex);
            }
            var loader = new XamlLoader(view, new Dictionary<string, object>(), new List<object>(), new List<Dictionary<string, object>>());
            if (view is Element element)
            {
                element.NameScope = loader.Scope;
            }
            loader.Populate(view, document.Root, new HashSet<string>());
            loader.Finish();
            return view;
        }
    }

    sealed class XamlLoader
    {
        /// <summary>
        /// Only the 2009 XAML namespace is recognised. Xamarin.Forms also accepts the 2006 one;
        /// here, attributes in that namespace without a dot are skipped, so an x:Name written with
        /// it is ignored.
        /// </summary>
        const string XamlNs = "http://schemas.microsoft.com/winfx/2009/xaml";
        const string FormsNs = "http://xamarin.com/schemas/2014/forms";
        static readonly string[] FormsNamespaces = { "Xamarin.Forms", "Xamarin.Forms.Maps" };
        static readonly ConcurrentDictionary<string, Type> typeCache = new ConcurrentDictionary<string, Type>();

        static readonly Dictionary<string, Type> xamlTypes = new Dictionary<string, Type>
        {
            { "Object", typeof(object) }, { "String", typeof(string) }, { "Boolean", typeof(bool) }, { "Char", typeof(char) },
            { "Byte", typeof(byte) }, { "Int16", typeof(short) }, { "Int32", typeof(int) }, { "Int64", typeof(long) },
            { "Single", typeof(float) }, { "Double", typeof(double) }, { "Decimal", typeof(decimal) },
            { "TimeSpan", typeof(TimeSpan) }, { "DateTime", typeof(DateTime) }, { "Uri", typeof(Uri) }
        };

        readonly object root;
        readonly List<object> outerAncestors;
        readonly List<Dictionary<string, object>> outerScopes;
        readonly List<object> ancestors = new List<object>();
        readonly List<Action> deferred = new List<Action>();
        readonly List<VisualElement> created = new List<VisualElement>();

        internal XamlLoader(object root, Dictionary<string, object> scope, List<object> outerAncestors, List<Dictionary<string, object>> outerScopes)
        {
            this.root = root;
            Scope = scope;
            this.outerAncestors = outerAncestors;
            this.outerScopes = outerScopes;
        }

        internal Dictionary<string, object> Scope { get; }

        sealed class ReferenceNotFound : Exception
        {
        }

        // x:Reference to later elements, then implicit styles.
        internal void Finish()
        {
            foreach (var action in deferred)
            {
                action();
            }
            deferred.Clear();
            // Implicit styles are looked up once, and only for elements this loader built.
            // Xamarin.Forms also applies them to elements made in code and follows later changes
            // to the resources.
            foreach (var element in created)
            {
                if (!element.IsSet(VisualElement.StyleProperty))
                {
                    var style = FindImplicitStyle(element);
                    style?.Apply(element);
                }
            }
        }

        internal void Populate(object target, XElement element, HashSet<string> consumed)
        {
            ancestors.Insert(0, target);
            try
            {
                var name = element.Attribute(XName.Get("Name", XamlNs));
                if (name != null)
                {
                    if (Scope.ContainsKey(name.Value))
                    {
                        throw new XamlParseException($"An element with the name \"{name.Value}\" already exists in this NameScope", element);
                    }
                    Scope[name.Value] = target;
                }
                var children = element.Elements().ToList();
                foreach (var child in children.Where(c => IsPropertyElement(c, out _, out string p) && p == "Resources"))
                {
                    PropertyElement(target, "Resources", child);
                }
                if (target is Setter setter)
                {
                    PopulateSetter(setter, element);
                }
                else
                {
                    foreach (var attribute in element.Attributes())
                    {
                        Attribute(target, attribute, element, consumed);
                    }
                }
                foreach (var child in children)
                {
                    if (IsPropertyElement(child, out _, out string property))
                    {
                        if (property != "Resources" && !(target is Setter && property == "Value"))
                        {
                            PropertyElement(target, property, child);
                        }
                        continue;
                    }
                    Content(target, child);
                }
                string text = string.Concat(element.Nodes().OfType<XText>().Select(t => t.Value)).Trim();
                if (text.Length > 0 && children.Count == 0 && !(target is string))
                {
                    string contentProperty = ContentPropertyName(target.GetType())
                        ?? throw new XamlParseException($"{target.GetType().Name} has no content property for the text \"{text}\"", element);
                    SetMember(target, contentProperty, text, element);
                }
            }
            catch (Exception ex) when (!(ex is XamlParseException) && !(ex is ReferenceNotFound))
            {
                throw new XamlParseException($"{ex.GetType().Name}: {ex.Message}", element, ex);
            }
            finally
            {
                ancestors.RemoveAt(0);
            }
        }

        void Attribute(object target, XAttribute attribute, XElement element, HashSet<string> consumed)
        {
            if (attribute.IsNamespaceDeclaration || consumed.Contains(attribute.Name.LocalName))
            {
                return;
            }
            string ns = attribute.Name.NamespaceName;
            string local = attribute.Name.LocalName;
            if (ns == XamlNs)
            {
                return;
            }
            if (local.Contains("."))
            {
                // Attached property: Grid.Row="1", local:Owner.Property="x".
                string typeName = local.Substring(0, local.IndexOf('.'));
                string propertyName = local.Substring(local.IndexOf('.') + 1);
                var ownerType = ResolveType(ns == "" ? element.GetDefaultNamespace() : attribute.Name.Namespace, typeName, null, element);
                var property = FindBindableProperty(ownerType, propertyName)
                    ?? throw new XamlParseException($"No attached property {propertyName} on {ownerType.Name}", attribute);
                Assign(target, attribute, () => SetAttached((BindableObject)target, property, attribute.Value, element));
                return;
            }
            if (ns != "")
            {
                return;
            }
            Assign(target, attribute, () =>
            {
                var eventInfo = target.GetType().GetEvent(local);
                if (eventInfo != null && !IsMarkup(attribute.Value))
                {
                    WireEvent(target, eventInfo, attribute.Value, attribute);
                    return;
                }
                SetMember(target, local, attribute.Value, element);
            });
        }

        void Assign(object target, IXmlLineInfo lineInfo, Action assign)
        {
            try
            {
                assign();
            }
            catch (ReferenceNotFound)
            {
                var snapshot = ancestors.ToList();
                deferred.Add(() =>
                {
                    ancestors.InsertRange(0, snapshot);
                    try
                    {
                        assign();
                    }
                    catch (ReferenceNotFound)
                    {
                        throw new XamlParseException("x:Reference to a name that is not in the name scope", lineInfo);
                    }
                    finally
                    {
                        ancestors.RemoveRange(0, snapshot.Count);
                    }
                });
            }
            catch (Exception ex) when (!(ex is XamlParseException))
            {
                throw new XamlParseException($"{ex.GetType().Name}: {ex.Message}", lineInfo, ex);
            }
        }

        void SetAttached(BindableObject target, BindableProperty property, string text, XElement element)
        {
            if (IsMarkup(text))
            {
                object value = Markup(text, element, property.ReturnType);
                if (value is BindingBase binding)
                {
                    target.SetBinding(property, binding);
                    return;
                }
                target.SetValue(property, Convert(value, property.ReturnType, element, property.PropertyName, target));
                return;
            }
            target.SetValue(property, Convert(text, property.ReturnType, element, property.PropertyName, target));
        }

        // Sets a property from attribute text: a markup extension or a string converted to the property's type.
        void SetMember(object target, string name, string text, XElement element)
        {
            object value = text;
            if (IsMarkup(text))
            {
                var propertyType = BindingExpression.FindProperty(target.GetType(), name)?.PropertyType
                    ?? FindBindableProperty(target.GetType(), name)?.ReturnType;
                value = Markup(text, element, propertyType);
                if (value is BindingBase binding && !(propertyType != null && typeof(BindingBase).IsAssignableFrom(propertyType)))
                {
                    var property = FindBindableProperty(target.GetType(), name);
                    if (property == null || !(target is BindableObject bindable))
                    {
                        throw new XamlParseException($"Cannot bind {name}: it is not a bindable property of {target.GetType().Name}", element);
                    }
                    bindable.SetBinding(property, binding);
                    return;
                }
            }
            else if (text.StartsWith("{}", StringComparison.Ordinal))
            {
                value = text.Substring(2);
            }
            SetValue(target, name, value, element);
        }

        void SetValue(object target, string name, object value, XElement element)
        {
            var type = target.GetType();
            var clrProperty = BindingExpression.FindProperty(type, name);
            var bindableProperty = FindBindableProperty(type, name);
            if (clrProperty == null && bindableProperty == null)
            {
                throw new XamlParseException($"No property, bindable property, or event found for '{name}' on {type.Name}", element);
            }
            var propertyType = clrProperty?.PropertyType ?? bindableProperty.ReturnType;
            if (clrProperty != null && !clrProperty.CanWrite && (bindableProperty == null || !(target is BindableObject)))
            {
                if (clrProperty.GetValue(target) is IList list && value is IEnumerable items && !(value is string))
                {
                    foreach (var item in items)
                    {
                        list.Add(item);
                    }
                    return;
                }
                throw new XamlParseException($"The property {name} of {type.Name} is read-only", element);
            }
            value = Convert(value, propertyType, element, name, target);
            if (clrProperty != null && clrProperty.CanWrite)
            {
                try
                {
                    clrProperty.SetValue(target, value);
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    throw new XamlParseException($"Setting {name}: {ex.InnerException.Message}", element, ex.InnerException);
                }
            }
            else
            {
                ((BindableObject)target).SetValue(bindableProperty, value);
            }
        }

        object Convert(object value, Type type, XElement element, string name, object target)
        {
            if (value is string text)
            {
                if (type == typeof(Type))
                {
                    return ResolveTypeName(text, element);
                }
                if (name == "FontSize" && type == typeof(double)
                    && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                    && Enum.TryParse(text.Trim(), out NamedSize size))
                {
                    return Device.GetNamedSize(size, target?.GetType());
                }
            }
            if (ValueConversion.TryConvertTo(value, type, out object result))
            {
                return result;
            }
            throw new XamlParseException($"Cannot convert \"{value}\" into {type.Name} for {name}", element);
        }

        void PopulateSetter(Setter setter, XElement element)
        {
            var style = ancestors.OfType<Style>().FirstOrDefault()
                ?? throw new XamlParseException("A Setter must be inside a Style", element);
            string propertyName = element.Attribute("Property")?.Value
                ?? throw new XamlParseException("A Setter needs a Property", element);
            BindableProperty property;
            if (propertyName.Contains("."))
            {
                var parts = propertyName.Split('.');
                var ownerType = ResolveTypeName(parts[0], element);
                property = FindBindableProperty(ownerType, parts[1]);
            }
            else
            {
                property = FindBindableProperty(style.TargetType, propertyName);
            }
            setter.Property = property ?? throw new XamlParseException($"No bindable property {propertyName} on {style.TargetType.Name}", element);
            var valueAttribute = element.Attribute("Value");
            var valueElement = element.Elements().FirstOrDefault(e => e.Name.LocalName.EndsWith(".Value", StringComparison.Ordinal));
            if (valueAttribute != null)
            {
                object value = IsMarkup(valueAttribute.Value) ? Markup(valueAttribute.Value, element, property.ReturnType) : valueAttribute.Value;
                setter.Value = value is BindingBase ? value : Convert(value, property.ReturnType, element, property.PropertyName, null);
            }
            else if (valueElement != null)
            {
                var child = valueElement.Elements().FirstOrDefault()
                    ?? throw new XamlParseException("Setter.Value is empty", valueElement);
                setter.Value = Convert(Create(child), property.ReturnType, child, property.PropertyName, null);
            }
        }

        void WireEvent(object target, EventInfo eventInfo, string handlerName, IXmlLineInfo lineInfo)
        {
            int parameterCount = eventInfo.EventHandlerType.GetMethod("Invoke").GetParameters().Length;
            for (Type t = root.GetType(); t != null; t = t.BaseType)
            {
                var method = t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == handlerName && m.GetParameters().Length == parameterCount);
                if (method != null)
                {
                    var handler = method.IsStatic
                        ? Delegate.CreateDelegate(eventInfo.EventHandlerType, method)
                        : Delegate.CreateDelegate(eventInfo.EventHandlerType, root, method);
                    eventInfo.AddEventHandler(target, handler);
                    return;
                }
            }
            throw new XamlParseException($"No method {handlerName} with correct signature found on type {root.GetType().FullName}", lineInfo);
        }

        bool IsPropertyElement(XElement element, out string typeName, out string property)
        {
            string local = element.Name.LocalName;
            int dot = local.IndexOf('.');
            typeName = dot > 0 ? local.Substring(0, dot) : null;
            property = dot > 0 ? local.Substring(dot + 1) : null;
            return dot > 0;
        }

        // <Type.Property> children: one value to set, or items to add to a collection property.
        void PropertyElement(object target, string property, XElement element)
        {
            var children = element.Elements().ToList();
            if (property == "Resources")
            {
                var resources = target is Application application ? application.Resources
                    : target is VisualElement visual ? visual.Resources
                    : throw new XamlParseException($"{target.GetType().Name} has no Resources", element);
                if (children.Count == 1 && ResolveElementType(children[0]) == typeof(ResourceDictionary))
                {
                    Populate(resources, children[0], new HashSet<string>());
                    return;
                }
                ancestors.Insert(0, resources);
                try
                {
                    foreach (var child in children)
                    {
                        Content(resources, child);
                    }
                }
                finally
                {
                    ancestors.RemoveAt(0);
                }
                return;
            }
            if (children.Count == 0)
            {
                SetMember(target, property, element.Value, element);
                return;
            }
            var clrProperty = BindingExpression.FindProperty(target.GetType(), property);
            var values = children.Select(Create).ToList();
            var propertyType = clrProperty?.PropertyType ?? FindBindableProperty(target.GetType(), property)?.ReturnType;
            bool settable = clrProperty == null || clrProperty.CanWrite;
            if (values.Count == 1 && settable && propertyType != null && (values[0] == null || propertyType.IsInstanceOfType(values[0])
                || ValueConversion.TryConvertTo(values[0], propertyType, out _)))
            {
                SetValue(target, property, values[0], children[0]);
                return;
            }
            if (clrProperty?.GetValue(target) is IList list)
            {
                foreach (var value in values)
                {
                    list.Add(value);
                }
                return;
            }
            throw new XamlParseException($"Cannot set {property} of {target.GetType().Name} from {values.Count} elements", element);
        }

        // A child element without a dot: the content of the target (its [ContentProperty], or a resource entry).
        void Content(object target, XElement child)
        {
            if (target is ResourceDictionary resources)
            {
                string key = child.Attribute(XName.Get("Key", XamlNs))?.Value;
                object entry = Create(child);
                if (key != null)
                {
                    resources.Add(key, entry);
                }
                else if (entry is Style style)
                {
                    resources.Add(style);
                }
                else
                {
                    throw new XamlParseException("Resources in a ResourceDictionary need an x:Key", child);
                }
                return;
            }
            string contentProperty = ContentPropertyName(target.GetType())
                ?? throw new XamlParseException($"Can not set the content of {target.GetType().Name} as it doesn't have a ContentPropertyAttribute", child);
            object value = Create(child);
            var clrProperty = BindingExpression.FindProperty(target.GetType(), contentProperty);
            if (clrProperty != null && clrProperty.GetValue(target) is IList list && !(value is IList)
                && !(clrProperty.CanWrite && clrProperty.PropertyType.IsInstanceOfType(value)))
            {
                list.Add(value);
                return;
            }
            SetValue(target, contentProperty, value, child);
        }

        static string ContentPropertyName(Type type)
        {
            return type.GetCustomAttribute<ContentPropertyAttribute>(true)?.Name;
        }

        // Builds the object of an element: its type from the namespace, then its attributes and children.
        internal object Create(XElement element)
        {
            var type = ResolveElementType(element);
            if (element.Name.NamespaceName == XamlNs && element.Name.LocalName == "Static")
            {
                return StaticMember(element.Attribute("Member")?.Value, element);
            }
            if (element.Name.NamespaceName == XamlNs && element.Name.LocalName == "Null")
            {
                return null;
            }
            if (type == typeof(DataTemplate))
            {
                return Template(element);
            }
            string text = string.Concat(element.Nodes().OfType<XText>().Select(t => t.Value));
            bool textOnly = !element.HasElements && !element.Attributes().Any(a => !a.IsNamespaceDeclaration && a.Name.NamespaceName != XamlNs);
            if (textOnly && (type.IsValueType || type == typeof(string) || type == typeof(object) || type.GetConstructor(Type.EmptyTypes) == null))
            {
                return Convert(type == typeof(string) ? text : text.Trim(), type, element, element.Name.LocalName, null);
            }
            var consumed = new HashSet<string>();
            object instance = Construct(type, element, consumed);
            Populate(instance, element, consumed);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(OnPlatform<>))
            {
                var convert = type.GetMethod("op_Implicit", BindingFlags.Public | BindingFlags.Static);
                return convert.Invoke(null, new[] { instance });
            }
            if (instance is VisualElement visual)
            {
                created.Add(visual);
            }
            return instance;
        }

        object Construct(Type type, XElement element, HashSet<string> consumed)
        {
            try
            {
                if (type.GetConstructor(Type.EmptyTypes) != null || type.IsValueType)
                {
                    return Activator.CreateInstance(type);
                }
                // Types such as Style(Type targetType) take attributes as constructor arguments.
                foreach (var constructor in type.GetConstructors())
                {
                    var parameters = constructor.GetParameters();
                    var attributes = parameters.Select(p => element.Attributes().FirstOrDefault(a =>
                        a.Name.NamespaceName == "" && string.Equals(a.Name.LocalName, p.Name, StringComparison.OrdinalIgnoreCase))).ToList();
                    if (parameters.Length == 0 || attributes.Any(a => a == null))
                    {
                        continue;
                    }
                    var arguments = parameters.Select((p, i) => Convert(
                        IsMarkup(attributes[i].Value) ? Markup(attributes[i].Value, element, p.ParameterType) : attributes[i].Value,
                        p.ParameterType, element, p.Name, null)).ToArray();
                    foreach (var attribute in attributes)
                    {
                        consumed.Add(attribute.Name.LocalName);
                    }
                    return constructor.Invoke(arguments);
                }
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                throw new XamlParseException($"Creating {type.Name}: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}", element, ex.InnerException);
            }
            throw new XamlParseException($"No constructor of {type.Name} fits the element", element);
        }

        // A DataTemplate keeps its XML and builds its content afresh, in a name scope of its own, each time it is used.
        DataTemplate Template(XElement element)
        {
            var content = element.Elements().FirstOrDefault(e => !IsPropertyElement(e, out _, out _));
            if (content == null)
            {
                throw new XamlParseException("A DataTemplate needs content", element);
            }
            var context = ancestors.Concat(outerAncestors).ToList();
            var scopes = new[] { Scope }.Concat(outerScopes).ToList();
            var templateRoot = root;
            return new DataTemplate(() =>
            {
                var loader = new XamlLoader(templateRoot, new Dictionary<string, object>(), context, scopes);
                object made = loader.Create(content);
                if (made is Element madeElement && madeElement.NameScope == null)
                {
                    madeElement.NameScope = loader.Scope;
                }
                loader.Finish();
                return made;
            });
        }

        static bool IsMarkup(string text)
        {
            return text != null && text.StartsWith("{", StringComparison.Ordinal) && !text.StartsWith("{}", StringComparison.Ordinal);
        }

        // {Binding ...}, {StaticResource ...}, {x:Static ...}, {x:Type ...}, {x:Reference ...}, {x:Null}, {OnPlatform ...}, {OnIdiom ...} (an Android phone).
        object Markup(string text, XElement element, Type targetType)
        {
            string body = text.Trim();
            if (!body.EndsWith("}", StringComparison.Ordinal))
            {
                throw new XamlParseException("Markup extension not closed: " + text, element);
            }
            body = body.Substring(1, body.Length - 2).Trim();
            int space = body.IndexOfAny(new[] { ' ', '\t', '\r', '\n' });
            string name = space < 0 ? body : body.Substring(0, space);
            string rest = space < 0 ? "" : body.Substring(space + 1).Trim();
            var positional = new List<string>();
            var named = new Dictionary<string, string>();
            foreach (var argument in SplitArguments(rest))
            {
                int equals = IndexOfTopLevel(argument, '=');
                if (equals > 0)
                {
                    named[argument.Substring(0, equals).Trim()] = Unquote(argument.Substring(equals + 1).Trim());
                }
                else
                {
                    positional.Add(Unquote(argument.Trim()));
                }
            }
            string First(string key)
            {
                return named.TryGetValue(key, out string value) ? value : positional.FirstOrDefault();
            }
            object Nested(string value, Type type)
            {
                return IsMarkup(value) ? Markup(value, element, type) : value;
            }
            string prefix = name.Contains(":") ? name.Substring(0, name.IndexOf(':')) : "";
            string local = name.Contains(":") ? name.Substring(name.IndexOf(':') + 1) : name;
            bool isXaml = prefix != "" && element.GetNamespaceOfPrefix(prefix)?.NamespaceName == XamlNs;
            if (prefix == "" || isXaml)
            {
                switch (local)
                {
                    case "Binding":
                    {
                        var binding = new Binding { Path = First("Path") ?? "." };
                        foreach (var pair in named)
                        {
                            switch (pair.Key)
                            {
                                case "Path":
                                    break;
                                case "Mode":
                                    binding.Mode = (BindingMode)Enum.Parse(typeof(BindingMode), pair.Value, true);
                                    break;
                                case "Converter":
                                    binding.Converter = (IValueConverter)Nested(pair.Value, typeof(IValueConverter));
                                    break;
                                case "ConverterParameter":
                                    binding.ConverterParameter = Nested(pair.Value, typeof(object));
                                    break;
                                case "StringFormat":
                                    binding.StringFormat = pair.Value;
                                    break;
                                case "Source":
                                    binding.Source = Nested(pair.Value, typeof(object));
                                    break;
                                // Other Binding settings that Xamarin.Forms accepts, such as
                                // FallbackValue, TargetNullValue or UpdateSourceEventName, raise a
                                // XamlParseException here.
                                default:
                                    throw new XamlParseException($"Binding has no {pair.Key}", element);
                            }
                        }
                        return binding;
                    }
                    case "StaticResource":
                    // DynamicResource is resolved once, like StaticResource, and fails if the key
                    // is missing. In Xamarin.Forms it tracks later changes to the resource and
                    // tolerates a key that is not yet defined.
                    case "DynamicResource":
                        return Resource(First("Key"), element);
                    case "Static":
                        return StaticMember(First("Member"), element);
                    case "Type":
                        return ResolveTypeName(First("TypeName"), element);
                    case "Reference":
                    {
                        string referenceName = First("Name");
                        foreach (var scope in new[] { Scope }.Concat(outerScopes))
                        {
                            if (scope.TryGetValue(referenceName, out object referenced))
                            {
                                return referenced;
                            }
                        }
                        throw new ReferenceNotFound();
                    }
                    case "Null":
                        return null;
                    case "OnPlatform":
                        return Nested(named.TryGetValue("Android", out string android) ? android : named.TryGetValue("Default", out string fallback) ? fallback : null, targetType);
                    case "OnIdiom":
                        return Nested(named.TryGetValue("Phone", out string phone) ? phone : named.TryGetValue("Default", out string other) ? other : null, targetType);
                }
            }
            // Prefixed extensions outside the XAML namespace, such as custom IMarkupExtension
            // classes, and built-ins like TemplateBinding, are rejected here, while Xamarin.Forms
            // supports them.
            throw new XamlParseException("Unknown markup extension " + name, element);
        }

        static IEnumerable<string> SplitArguments(string text)
        {
            int depth = 0;
            bool quoted = false;
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\'' && depth == 0)
                {
                    quoted = !quoted;
                }
                else if (!quoted && c == '{')
                {
                    depth++;
                }
                else if (!quoted && c == '}')
                {
                    depth--;
                }
                else if (!quoted && depth == 0 && c == ',')
                {
                    yield return text.Substring(start, i - start);
                    start = i + 1;
                }
            }
            if (text.Substring(start).Trim().Length > 0)
            {
                yield return text.Substring(start);
            }
        }

        static int IndexOfTopLevel(string text, char wanted)
        {
            int depth = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '{')
                {
                    depth++;
                }
                else if (text[i] == '}')
                {
                    depth--;
                }
                else if (text[i] == '\'' && depth == 0)
                {
                    return -1;
                }
                else if (text[i] == wanted && depth == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        static string Unquote(string text)
        {
            return text.Length >= 2 && text[0] == '\'' && text[text.Length - 1] == '\'' ? text.Substring(1, text.Length - 2) : text;
        }

        // StaticResource: the resources of the enclosing elements, then the application's.
        object Resource(string key, XElement element)
        {
            if (key == null)
            {
                throw new XamlParseException("StaticResource needs a key", element);
            }
            var chain = ancestors.Concat(outerAncestors).ToList();
            for (Element e = root as Element; e != null; e = e.Parent)
            {
                chain.Add(e);
            }
            foreach (var holder in chain)
            {
                if (TryResource(holder, key, out object value))
                {
                    return value;
                }
            }
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out object appValue))
            {
                return appValue;
            }
            throw new XamlParseException($"StaticResource not found for key {key}", element);
        }

        static bool TryResource(object holder, string key, out object value)
        {
            value = null;
            switch (holder)
            {
                case ResourceDictionary dictionary:
                    return dictionary.TryGetValue(key, out value);
                case VisualElement visual:
                    return visual.HasResources && visual.Resources.TryGetValue(key, out value);
                case Application application:
                    return application.Resources.TryGetValue(key, out value);
                default:
                    return false;
            }
        }

        static Style FindImplicitStyle(VisualElement element)
        {
            for (Type type = element.GetType(); type != null && type != typeof(BindableObject); type = type.BaseType)
            {
                var holders = new List<object>();
                for (Element e = element; e != null; e = e.Parent)
                {
                    holders.Add(e);
                }
                if (Application.Current != null)
                {
                    holders.Add(Application.Current);
                }
                foreach (var holder in holders)
                {
                    if (TryResource(holder, type.FullName, out object found) && found is Style style
                        && (type == element.GetType() || style.ApplyToDerivedTypes))
                    {
                        return style;
                    }
                }
            }
            return null;
        }

        object StaticMember(string member, XElement element)
        {
            if (string.IsNullOrEmpty(member) || !member.Contains("."))
            {
                throw new XamlParseException("x:Static needs Type.Member", element);
            }
            int dot = member.LastIndexOf('.');
            var type = ResolveTypeName(member.Substring(0, dot), element);
            string name = member.Substring(dot + 1);
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy;
            var field = type.GetField(name, flags);
            if (field != null)
            {
                return field.GetValue(null);
            }
            var property = type.GetProperty(name, flags);
            if (property != null)
            {
                return property.GetValue(null);
            }
            throw new XamlParseException($"No static member {name} on {type.FullName}", element);
        }

        static BindableProperty FindBindableProperty(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                var field = t.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (field != null && field.GetValue(null) is BindableProperty property)
                {
                    return property;
                }
            }
            return null;
        }

        Type ResolveElementType(XElement element)
        {
            return ResolveType(element.Name.Namespace, element.Name.LocalName, element.Attribute(XName.Get("TypeArguments", XamlNs))?.Value, element);
        }

        // "prefix:Name" (or "Name" in the default namespace) as written in attribute values.
        Type ResolveTypeName(string qualified, XElement element)
        {
            string name = qualified.Trim();
            XNamespace ns = element.GetDefaultNamespace();
            int colon = name.IndexOf(':');
            if (colon > 0)
            {
                ns = element.GetNamespaceOfPrefix(name.Substring(0, colon))
                    ?? throw new XamlParseException("Undeclared prefix in " + qualified, element);
                name = name.Substring(colon + 1);
            }
            return ResolveType(ns, name, null, element);
        }

        Type ResolveType(XNamespace ns, string name, string typeArguments, XElement element)
        {
            string uri = ns.NamespaceName;
            Type type;
            if (uri == XamlNs && xamlTypes.TryGetValue(name, out type))
            {
                return type;
            }
            if (uri == XamlNs && (name == "Static" || name == "Null"))
            {
                return typeof(object);
            }
            Type[] arguments = typeArguments?.Split(',').Select(a => ResolveTypeName(a, element)).ToArray();
            string clrName = arguments == null ? name : name + "`" + arguments.Length;
            string cacheKey = uri + "|" + clrName + "|" + root.GetType().Assembly.FullName;
            if (!typeCache.TryGetValue(cacheKey, out type))
            {
                type = FindType(uri, clrName);
                if (type != null)
                {
                    typeCache[cacheKey] = type;
                }
            }
            if (type == null)
            {
                throw new XamlParseException($"Type {name} not found in xmlns {uri}", element);
            }
            return arguments == null ? type : type.MakeGenericType(arguments);
        }

        Type FindType(string uri, string name)
        {
            string[] namespaces;
            string assemblyName = null;
            if (uri == FormsNs)
            {
                namespaces = FormsNamespaces;
            }
            else if (uri.StartsWith("clr-namespace:", StringComparison.Ordinal) || uri.StartsWith("using:", StringComparison.Ordinal))
            {
                var parts = uri.Substring(uri.IndexOf(':') + 1).Split(';');
                namespaces = new[] { parts[0].Trim() };
                var assemblyPart = parts.Skip(1).FirstOrDefault(p => p.Trim().StartsWith("assembly=", StringComparison.Ordinal));
                assemblyName = assemblyPart?.Trim().Substring("assembly=".Length);
            }
            else
            {
                // Only the Forms URI and clr-namespace or using URIs resolve. Xamarin.Forms also
                // maps other URIs declared with XmlnsDefinitionAttribute, which is never read
                // here.
                return null;
            }
            foreach (var assembly in CandidateAssemblies(assemblyName))
            {
                foreach (var space in namespaces)
                {
                    var type = assembly.GetType(space + "." + name, false);
                    if (type != null)
                    {
                        return type;
                    }
                }
            }
            return null;
        }

        IEnumerable<Assembly> CandidateAssemblies(string assemblyName)
        {
            if (assemblyName != null)
            {
                var named = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName) ?? TryLoad(new AssemblyName(assemblyName));
                if (named != null)
                {
                    yield return named;
                }
            }
            var local = root.GetType().Assembly;
            yield return local;
            yield return typeof(Element).Assembly;
            // The page's references first: loaded in its own load context, where the domain may hold other copies.
            foreach (var reference in local.GetReferencedAssemblies())
            {
                var loaded = TryLoad(reference);
                if (loaded != null)
                {
                    yield return loaded;
                }
            }
            // Searching every loaded assembly is broader than Xamarin.Forms, where a clr-namespace
            // without assembly= refers only to the assembly that holds the XAML.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                yield return assembly;
            }
        }

        static Assembly TryLoad(AssemblyName name)
        {
            try
            {
                return Assembly.Load(name);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is BadImageFormatException)
            {
                return null;
            }
        }
    }
}
