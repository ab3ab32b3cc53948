// Stand-in for Xamarin.Forms (headless): bindable properties, the inherited binding context and SetBinding.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Xamarin.Forms
{
    public enum BindingMode
    {
        Default,
        TwoWay,
        OneWay,
        OneWayToSource
    }

    public sealed class BindableProperty
    {
        public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);

        /// <summary>
        /// This stub checks none of its arguments. Xamarin.Forms throws ArgumentNullException for a
        /// null name, return type or declaring type, and ArgumentException for a default value of
        /// the wrong type.
        /// </summary>
        BindableProperty(string propertyName, Type returnType, Type declaringType, object defaultValue, BindingMode defaultBindingMode,
            BindingPropertyChangedDelegate propertyChanged)
        {
            PropertyName = propertyName;
            ReturnType = returnType;
            DeclaringType = declaringType;
            DefaultBindingMode = defaultBindingMode == BindingMode.Default ? BindingMode.OneWay : defaultBindingMode;
            if (defaultValue == null && returnType.IsValueType && Nullable.GetUnderlyingType(returnType) == null)
            {
                defaultValue = Activator.CreateInstance(returnType);
            }
            DefaultValue = defaultValue;
            PropertyChanged = propertyChanged;
        }

        public string PropertyName { get; }
        public Type ReturnType { get; }
        public Type DeclaringType { get; }
        public object DefaultValue { get; }
        public BindingMode DefaultBindingMode { get; }
        internal BindingPropertyChangedDelegate PropertyChanged { get; }

        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null,
            BindingMode defaultBindingMode = BindingMode.OneWay, BindingPropertyChangedDelegate propertyChanged = null)
        {
            return new BindableProperty(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, propertyChanged);
        }

        public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object defaultValue = null,
            BindingMode defaultBindingMode = BindingMode.OneWay, BindingPropertyChangedDelegate propertyChanged = null)
        {
            return new BindableProperty(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, propertyChanged);
        }

        public override string ToString()
        {
            return DeclaringType.Name + "." + PropertyName;
        }
    }

    public abstract class BindableObject : INotifyPropertyChanged
    {
        public static readonly BindableProperty BindingContextProperty =
            BindableProperty.Create(nameof(BindingContext), typeof(object), typeof(BindableObject));

        sealed class Slot
        {
            public object Value;
            public bool IsSet;
            public BindingExpression Binding;
        }

        readonly Dictionary<BindableProperty, Slot> slots = new Dictionary<BindableProperty, Slot>();
        object inheritedContext;

        public event PropertyChangedEventHandler PropertyChanged;

        public object BindingContext
        {
            get { return GetValue(BindingContextProperty); }
            set { SetValue(BindingContextProperty, value); }
        }

        public object GetValue(BindableProperty property)
        {
            lock (slots)
            {
                if (slots.TryGetValue(property, out var slot) && slot.IsSet)
                {
                    return slot.Value;
                }
            }
            return property == BindingContextProperty ? inheritedContext : property.DefaultValue;
        }

        /// <summary>
        /// A binding on the property stays attached here, so the next source change overwrites the
        /// value set. Xamarin.Forms SetValue removes a OneWay binding from the property.
        /// </summary>
        public void SetValue(BindableProperty property, object value)
        {
            SetValueCore(property, value, false);
        }

        internal bool IsSet(BindableProperty property)
        {
            lock (slots)
            {
                return slots.TryGetValue(property, out var slot) && slot.IsSet;
            }
        }

        internal void SetValueCore(BindableProperty property, object value, bool fromBinding)
        {
            if (property == null)
            {
                throw new ArgumentNullException(nameof(property));
            }
            // A value that cannot be converted throws InvalidCastException here. Xamarin.Forms
            // logs a warning and leaves the property unchanged.
            value = ValueConversion.ConvertTo(value, property.ReturnType);
            object old = GetValue(property);
            BindingExpression binding;
            lock (slots)
            {
                var slot = GetSlot(property);
                slot.Value = value;
                slot.IsSet = true;
                binding = slot.Binding;
            }
            if (property == BindingContextProperty)
            {
                if (!ReferenceEquals(old, value))
                {
                    ContextChanged();
                }
                return;
            }
            if (RaiseIfChanged(property, old, value) && !fromBinding && binding != null)
            {
                binding.OnTargetChanged(value);
            }
        }

        bool RaiseIfChanged(BindableProperty property, object old, object value)
        {
            if (Equals(old, value))
            {
                return false;
            }
            OnPropertyChanged(property.PropertyName);
            property.PropertyChanged?.Invoke(this, old, value);
            return true;
        }

        Slot GetSlot(BindableProperty property)
        {
            if (!slots.TryGetValue(property, out var slot))
            {
                slot = new Slot();
                slots[property] = slot;
            }
            return slot;
        }

        public void SetBinding(BindableProperty targetProperty, BindingBase binding)
        {
            if (targetProperty == null || binding == null)
            {
                throw new ArgumentNullException(targetProperty == null ? nameof(targetProperty) : nameof(binding));
            }
            // Only Binding is supported: any other BindingBase fails this cast with
            // InvalidCastException. Xamarin.Forms also accepts its other binding kinds here.
            var expression = new BindingExpression(this, targetProperty, (Binding)binding);
            BindingExpression old;
            lock (slots)
            {
                var slot = GetSlot(targetProperty);
                old = slot.Binding;
                slot.Binding = expression;
            }
            old?.Detach();
            expression.Apply(targetProperty == BindingContextProperty ? inheritedContext : BindingContext);
        }

        public static void SetInheritedBindingContext(BindableObject bindable, object value)
        {
            BindingExpression contextBinding = null;
            bool local;
            lock (bindable.slots)
            {
                local = bindable.slots.TryGetValue(BindingContextProperty, out var slot) && (slot.IsSet || slot.Binding != null);
                contextBinding = slot?.Binding;
            }
            object old = bindable.BindingContext;
            bindable.inheritedContext = value;
            if (contextBinding != null)
            {
                contextBinding.Apply(value);
                return;
            }
            if (!local && !ReferenceEquals(old, value))
            {
                bindable.ContextChanged();
            }
        }

        void ContextChanged()
        {
            object context = BindingContext;
            List<BindingExpression> bindings = new List<BindingExpression>();
            lock (slots)
            {
                foreach (var pair in slots)
                {
                    if (pair.Key != BindingContextProperty && pair.Value.Binding != null)
                    {
                        bindings.Add(pair.Value.Binding);
                    }
                }
            }
            foreach (var binding in bindings)
            {
                binding.Apply(context);
            }
            OnPropertyChanged(nameof(BindingContext));
            PropagateBindingContext();
            OnBindingContextChanged();
        }

        internal virtual void PropagateBindingContext()
        {
        }

        protected virtual void OnBindingContextChanged()
        {
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public static class BindableObjectExtensions
    {
        public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path,
            BindingMode mode = BindingMode.Default, IValueConverter converter = null, string stringFormat = null)
        {
            self.SetBinding(targetProperty, new Binding(path, mode, converter, null, stringFormat));
        }
    }
}
