// Stand-in for Xamarin.Forms (headless): Binding (paths, modes, converters, StringFormat), value conversion and Command.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public abstract class BindingBase
    {
        public BindingMode Mode { get; set; }
        public string StringFormat { get; set; }
    }

    public sealed class Binding : BindingBase
    {
        public Binding()
        {
        }

        /// <summary>
        /// A null or blank path is accepted here and read as "." (the source itself). Xamarin.Forms
        /// throws ArgumentNullException for a null path and ArgumentException for a whitespace one.
        /// </summary>
        public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null,
            object converterParameter = null, string stringFormat = null, object source = null)
        {
            Path = path;
            Mode = mode;
            Converter = converter;
            ConverterParameter = converterParameter;
            StringFormat = stringFormat;
            Source = source;
        }

        public string Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public object Source { get; set; }
    }

    // One binding applied to one target property: follows the path, listens to INotifyPropertyChanged along it,
    // pushes values to the target and (TwoWay / OneWayToSource) target changes back to the source.
    internal sealed class BindingExpression
    {
        readonly BindableObject target;
        readonly BindableProperty property;
        readonly Binding binding;
        readonly string[] parts;
        readonly List<Action> unsubscribe = new List<Action>();
        object source;
        bool detached;

        internal BindingExpression(BindableObject target, BindableProperty property, Binding binding)
        {
            this.target = target;
            this.property = property;
            this.binding = binding;
            string path = (binding.Path ?? "").Trim();
            parts = path == "" || path == "."
                ? new string[0]
                : path.Replace("[", ".[").Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
        }

        BindingMode Mode
        {
            get { return binding.Mode == BindingMode.Default ? property.DefaultBindingMode : binding.Mode; }
        }

        internal void Apply(object context)
        {
            lock (unsubscribe)
            {
                source = binding.Source ?? context;
            }
            if (Mode == BindingMode.OneWayToSource)
            {
                OnTargetChanged(target.GetValue(property));
                return;
            }
            Refresh();
        }

        internal void Detach()
        {
            lock (unsubscribe)
            {
                detached = true;
                Unsubscribe();
            }
        }

        void Unsubscribe()
        {
            foreach (var action in unsubscribe)
            {
                action();
            }
            unsubscribe.Clear();
        }

        void Refresh()
        {
            object value;
            bool resolved = true;
            lock (unsubscribe)
            {
                if (detached)
                {
                    return;
                }
                Unsubscribe();
                bool listen = Mode == BindingMode.OneWay || Mode == BindingMode.TwoWay;
                object current = source;
                if (current == null)
                {
                    resolved = false;
                }
                for (int i = 0; i < parts.Length && resolved; i++)
                {
                    if (listen && current is INotifyPropertyChanged npc)
                    {
                        Listen(npc, parts[i]);
                    }
                    if (!TryRead(current, parts[i], out current))
                    {
                        resolved = false;
                    }
                    else if (current == null && i < parts.Length - 1)
                    {
                        resolved = false;
                    }
                }
                value = current;
            }
            if (!resolved)
            {
                value = property.DefaultValue;
            }
            else
            {
                if (binding.Converter != null)
                {
                    value = binding.Converter.Convert(value, property.ReturnType, binding.ConverterParameter, CultureInfo.CurrentUICulture);
                }
                if (binding.StringFormat != null && value != null)
                {
                    value = string.Format(CultureInfo.CurrentCulture, binding.StringFormat, value);
                }
            }
            if (!ValueConversion.TryConvertTo(value, property.ReturnType, out value))
            {
                value = property.DefaultValue;
            }
            target.SetValueCore(property, value, true);
        }

        void Listen(INotifyPropertyChanged npc, string part)
        {
            string name = part.StartsWith("[") ? "Item[]" : part;
            PropertyChangedEventHandler handler = (s, e) =>
            {
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name || (name == "Item[]" && e.PropertyName.StartsWith("Item[")))
                {
                    Refresh();
                }
            };
            npc.PropertyChanged += handler;
            unsubscribe.Add(() => npc.PropertyChanged -= handler);
        }

        internal void OnTargetChanged(object value)
        {
            if ((Mode != BindingMode.TwoWay && Mode != BindingMode.OneWayToSource) || parts.Length == 0)
            {
                return;
            }
            object current;
            lock (unsubscribe)
            {
                current = source;
            }
            for (int i = 0; i < parts.Length - 1 && current != null; i++)
            {
                if (!TryRead(current, parts[i], out current))
                {
                    return;
                }
            }
            if (current == null)
            {
                return;
            }
            string last = parts[parts.Length - 1];
            PropertyInfo info = last.StartsWith("[") ? null : FindProperty(current.GetType(), last);
            if (info == null || !info.CanWrite)
            {
                return;
            }
            if (binding.Converter != null)
            {
                value = binding.Converter.ConvertBack(value, info.PropertyType, binding.ConverterParameter, CultureInfo.CurrentUICulture);
            }
            if (!ValueConversion.TryConvertTo(value, info.PropertyType, out value))
            {
                return;
            }
            try
            {
                info.SetValue(current, value);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        static bool TryRead(object obj, string part, out object value)
        {
            value = null;
            if (part.StartsWith("["))
            {
                string key = part.Trim('[', ']').Trim();
                if (obj is IList list && int.TryParse(key, out int index))
                {
                    if (index < 0 || index >= list.Count)
                    {
                        return false;
                    }
                    value = list[index];
                    return true;
                }
                if (obj is IDictionary dictionary)
                {
                    value = dictionary.Contains(key) ? dictionary[key] : null;
                    return true;
                }
                var indexer = obj.GetType().GetProperties().FirstOrDefault(p => p.GetIndexParameters().Length == 1);
                if (indexer == null)
                {
                    return false;
                }
                var parameterType = indexer.GetIndexParameters()[0].ParameterType;
                if (!ValueConversion.TryConvertTo(key, parameterType, out object converted))
                {
                    return false;
                }
                value = indexer.GetValue(obj, new[] { converted });
                return true;
            }
            PropertyInfo info = FindProperty(obj.GetType(), part);
            if (info == null)
            {
                Console.WriteLine($"Binding: '{part}' property not found on '{obj.GetType().FullName}'");
                return false;
            }
            try
            {
                value = info.GetValue(obj);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
            return true;
        }

        internal static PropertyInfo FindProperty(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                var info = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (info != null && info.GetIndexParameters().Length == 0)
                {
                    return info;
                }
            }
            return null;
        }
    }

    // Conversions between a value and the type a property wants (used by bindings, SetValue and the XAML loader).
    internal static class ValueConversion
    {
        internal static object ConvertTo(object value, Type type)
        {
            if (TryConvertTo(value, type, out object result))
            {
                return result;
            }
            throw new InvalidCastException($"Cannot convert '{value}' ({value?.GetType().Name}) to {type.Name}");
        }

        internal static bool TryConvertTo(object value, Type type, out object result)
        {
            result = value;
            if (type == null || type == typeof(object))
            {
                return true;
            }
            Type underlying = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null)
            {
                result = type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
                return true;
            }
            if (type.IsInstanceOfType(value))
            {
                return true;
            }
            try
            {
                if (underlying == typeof(string))
                {
                    result = System.Convert.ToString(value, CultureInfo.CurrentCulture);
                    return true;
                }
                if (value is string text)
                {
                    return TryFromString(text, underlying, out result);
                }
                if (TryImplicit(value, underlying, out result))
                {
                    return true;
                }
                if (underlying.IsEnum)
                {
                    result = Enum.ToObject(underlying, value);
                    return true;
                }
                if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(underlying))
                {
                    result = System.Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException)
            {
            }
            result = null;
            return false;
        }

        static bool TryImplicit(object value, Type to, out object result)
        {
            result = null;
            Type from = value.GetType();
            foreach (var declaring in new[] { to, from })
            {
                foreach (var method in declaring.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    if (method.Name != "op_Implicit" || method.ReturnType != to || method.GetParameters().Length != 1)
                    {
                        continue;
                    }
                    Type parameter = method.GetParameters()[0].ParameterType;
                    if (parameter.IsAssignableFrom(from))
                    {
                        result = method.Invoke(null, new[] { value });
                        return true;
                    }
                    if (parameter == typeof(double) && from.IsPrimitive && value is IConvertible)
                    {
                        result = method.Invoke(null, new object[] { System.Convert.ToDouble(value, CultureInfo.InvariantCulture) });
                        return true;
                    }
                }
            }
            return false;
        }

        internal static bool TryFromString(string text, Type type, out object result)
        {
            result = null;
            string s = text.Trim();
            if (type == typeof(string))
            {
                result = text;
                return true;
            }
            if (type.IsEnum)
            {
                try
                {
                    result = Enum.Parse(type, s.Replace("|", ","), true);
                    return true;
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }
            if (type == typeof(bool))
            {
                if (bool.TryParse(s, out bool b))
                {
                    result = b;
                    return true;
                }
                return false;
            }
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal) || type == typeof(int) || type == typeof(long)
                || type == typeof(short) || type == typeof(byte) || type == typeof(uint))
            {
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                {
                    result = System.Convert.ChangeType(d, type, CultureInfo.InvariantCulture);
                    return true;
                }
                return false;
            }
            if (type == typeof(Color))
            {
                result = Color.Parse(s);
                return true;
            }
            if (type == typeof(Thickness))
            {
                result = Thickness.Parse(s);
                return true;
            }
            if (type == typeof(LayoutOptions))
            {
                result = LayoutOptions.Parse(s);
                return true;
            }
            if (type == typeof(GridLength))
            {
                result = GridLength.Parse(s);
                return true;
            }
            if (type == typeof(RowDefinitionCollection))
            {
                var rows = new RowDefinitionCollection();
                foreach (var item in s.Split(','))
                {
                    rows.Add(new RowDefinition { Height = GridLength.Parse(item) });
                }
                result = rows;
                return true;
            }
            if (type == typeof(ColumnDefinitionCollection))
            {
                var columns = new ColumnDefinitionCollection();
                foreach (var item in s.Split(','))
                {
                    columns.Add(new ColumnDefinition { Width = GridLength.Parse(item) });
                }
                result = columns;
                return true;
            }
            if (type == typeof(ImageSource))
            {
                result = (ImageSource)s;
                return true;
            }
            if (type == typeof(Keyboard))
            {
                result = Keyboard.Parse(s);
                return true;
            }
            if (type == typeof(IList<string>))
            {
                result = s.Split(',').Select(p => p.Trim()).ToList();
                return true;
            }
            if (type == typeof(TimeSpan))
            {
                result = TimeSpan.Parse(s, CultureInfo.InvariantCulture);
                return true;
            }
            if (type == typeof(Uri))
            {
                result = new Uri(s, UriKind.RelativeOrAbsolute);
                return true;
            }
            var parse = type.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), typeof(IFormatProvider) }, null);
            if (parse != null)
            {
                result = parse.Invoke(null, new object[] { s, CultureInfo.InvariantCulture });
                return true;
            }
            return false;
        }
    }

    public class Command : ICommand
    {
        readonly Action<object> execute;
        readonly Func<object, bool> canExecute;

        public Command(Action<object> execute)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public Command(Action execute)
            : this(o => execute())
        {
            if (execute == null)
            {
                throw new ArgumentNullException(nameof(execute));
            }
        }

        public Command(Action<object> execute, Func<object, bool> canExecute)
            : this(execute)
        {
            this.canExecute = canExecute ?? throw new ArgumentNullException(nameof(canExecute));
        }

        public Command(Action execute, Func<bool> canExecute)
            : this(o => execute(), o => canExecute())
        {
            if (execute == null || canExecute == null)
            {
                throw new ArgumentNullException(execute == null ? nameof(execute) : nameof(canExecute));
            }
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }

    public sealed class Command<T> : Command
    {
        /// <summary>
        /// A null execute is not rejected here and fails only when a valid parameter is executed.
        /// Xamarin.Forms throws ArgumentNullException from this constructor.
        /// </summary>
        public Command(Action<T> execute)
            : base(o =>
            {
                if (IsValid(o))
                {
                    execute((T)o);
                }
            })
        {
        }

        /// <summary>
        /// Neither a null execute nor a null canExecute is rejected here: a null canExecute fails
        /// on the first CanExecute with a valid parameter. Xamarin.Forms throws
        /// ArgumentNullException for either.
        /// </summary>
        public Command(Action<T> execute, Func<T, bool> canExecute)
            : base(o =>
            {
                if (IsValid(o))
                {
                    execute((T)o);
                }
            }, o => IsValid(o) && canExecute((T)o))
        {
        }

        static bool IsValid(object o)
        {
            if (o == null)
            {
                return !typeof(T).IsValueType || Nullable.GetUnderlyingType(typeof(T)) != null;
            }
            return o is T;
        }
    }
}
