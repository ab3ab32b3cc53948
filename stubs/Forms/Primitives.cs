// Stand-in for Xamarin.Forms (headless): value types and enums (Color, Thickness, LayoutOptions, GridLength, Keyboard...).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [Flags]
    public enum FontAttributes
    {
        None = 0,
        /// <summary>
        /// Italic is missing here, though Xamarin.Forms defines it as 2.
        /// </summary>
        Bold = 1
    }

    public enum NamedSize
    {
        Default,
        Micro,
        Small,
        Medium,
        Large,
        Body,
        Header,
        Title,
        Subtitle,
        Caption
    }

    public enum TextAlignment
    {
        Start,
        Center,
        End
    }

    public enum LineBreakMode
    {
        /// <summary>
        /// The numbering differs from Xamarin.Forms, where NoWrap is 0 and WordWrap is 1. The other
        /// wrap and truncation modes are missing.
        /// </summary>
        WordWrap,
        TailTruncation
    }

    public enum StackOrientation
    {
        Vertical,
        Horizontal
    }

    public enum SeparatorVisibility
    {
        Default,
        None
    }

    public enum FlowDirection
    {
        MatchParent,
        /// <summary>
        /// RightToLeft, which Xamarin.Forms has, is missing.
        /// </summary>
        LeftToRight
    }

    public enum LayoutAlignment
    {
        Start,
        Center,
        End,
        Fill
    }

    public enum GridUnitType
    {
        Absolute,
        Star,
        Auto
    }

    public struct Color : IEquatable<Color>
    {
        readonly bool hasValue;

        public Color(double r, double g, double b, double a)
        {
            R = Clamp(r);
            G = Clamp(g);
            B = Clamp(b);
            A = Clamp(a);
            hasValue = true;
        }

        public Color(double r, double g, double b)
            : this(r, g, b, 1)
        {
        }

        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double A { get; }

        public bool IsDefault
        {
            get { return !hasValue; }
        }

        /// <summary>
        /// Default is the zeroed struct, so R, G, B and A all read 0 here. Xamarin.Forms gives -1
        /// for each.
        /// </summary>
        public static Color Default
        {
            get { return default(Color); }
        }

        public static readonly Color Transparent = new Color(1, 1, 1, 0);
        public static readonly Color Black = FromRgb(0, 0, 0);
        public static readonly Color White = FromRgb(255, 255, 255);
        public static readonly Color Red = FromRgb(255, 0, 0);
        public static readonly Color Green = FromRgb(0, 128, 0);
        public static readonly Color Blue = FromRgb(0, 0, 255);
        public static readonly Color Yellow = FromRgb(255, 255, 0);
        public static readonly Color Orange = FromRgb(255, 165, 0);
        public static readonly Color Gray = FromRgb(128, 128, 128);
        public static readonly Color LightGray = FromRgb(211, 211, 211);
        public static readonly Color LightGreen = FromRgb(144, 238, 144);
        public static readonly Color LightBlue = FromRgb(173, 216, 230);
        public static readonly Color RoyalBlue = FromRgb(65, 105, 225);

        public static Color FromRgb(int r, int g, int b)
        {
            return new Color(r / 255.0, g / 255.0, b / 255.0, 1);
        }

        public static Color FromRgba(int r, int g, int b, int a)
        {
            return new Color(r / 255.0, g / 255.0, b / 255.0, a / 255.0);
        }

        public static Color FromHex(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
            {
                return Default;
            }
            string h = hex.Trim().TrimStart('#');
            if (h.Length == 3 || h.Length == 4)
            {
                h = string.Concat(h.Select(c => new string(c, 2)));
            }
            if ((h.Length != 6 && h.Length != 8) || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
            {
                return Default;
            }
            int a = h.Length == 8 ? (int)(v >> 24) & 0xFF : 255;
            return FromRgba((int)(v >> 16) & 0xFF, (int)(v >> 8) & 0xFF, (int)v & 0xFF, a);
        }

        internal static Color Parse(string text)
        {
            string s = text.Trim();
            if (s.StartsWith("Color.", StringComparison.Ordinal))
            {
                s = s.Substring(6);
            }
            if (s.StartsWith("#", StringComparison.Ordinal))
            {
                var color = FromHex(s);
                if (color.IsDefault)
                {
                    throw new FormatException("Invalid color: " + text);
                }
                return color;
            }
            if (s.Equals("Default", StringComparison.OrdinalIgnoreCase))
            {
                return Default;
            }
            var field = typeof(Color).GetFields(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(f => f.FieldType == typeof(Color) && f.Name.Equals(s, StringComparison.OrdinalIgnoreCase));
            if (field == null)
            {
                throw new FormatException("Unknown color name: " + text);
            }
            return (Color)field.GetValue(null);
        }

        static double Clamp(double v)
        {
            return v < 0 ? 0 : v > 1 ? 1 : v;
        }

        public bool Equals(Color other)
        {
            return hasValue == other.hasValue && R == other.R && G == other.G && B == other.B && A == other.A;
        }

        public override bool Equals(object obj)
        {
            return obj is Color other && Equals(other);
        }

        public override int GetHashCode()
        {
            return hasValue ? (R, G, B, A).GetHashCode() : -1;
        }

        public static bool operator ==(Color a, Color b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(Color a, Color b)
        {
            return !a.Equals(b);
        }

        /// <summary>
        /// Gives "#AARRGGBB" or "Default". In Xamarin.Forms, ToString instead lists A, R, G and B
        /// along with hue, saturation and luminosity.
        /// </summary>
        public override string ToString()
        {
            return IsDefault ? "Default" : string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}",
                (int)(A * 255), (int)(R * 255), (int)(G * 255), (int)(B * 255));
        }
    }

    public struct Thickness : IEquatable<Thickness>
    {
        public Thickness(double uniformSize)
            : this(uniformSize, uniformSize, uniformSize, uniformSize)
        {
        }

        public Thickness(double horizontalSize, double verticalSize)
            : this(horizontalSize, verticalSize, horizontalSize, verticalSize)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }

        public static implicit operator Thickness(double uniformSize)
        {
            return new Thickness(uniformSize);
        }

        internal static Thickness Parse(string text)
        {
            double[] v = text.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => double.Parse(p, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
            switch (v.Length)
            {
                case 1:
                    return new Thickness(v[0]);
                case 2:
                    return new Thickness(v[0], v[1]);
                case 4:
                    return new Thickness(v[0], v[1], v[2], v[3]);
                default:
                    throw new FormatException("Invalid thickness: " + text);
            }
        }

        public bool Equals(Thickness other)
        {
            return Left == other.Left && Top == other.Top && Right == other.Right && Bottom == other.Bottom;
        }

        public override bool Equals(object obj)
        {
            return obj is Thickness other && Equals(other);
        }

        public override int GetHashCode()
        {
            return (Left, Top, Right, Bottom).GetHashCode();
        }
    }

    public struct LayoutOptions
    {
        public LayoutOptions(LayoutAlignment alignment, bool expands)
        {
            Alignment = alignment;
            Expands = expands;
        }

        public LayoutAlignment Alignment { get; set; }
        public bool Expands { get; set; }

        public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
        public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
        public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
        public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
        public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);

        internal static LayoutOptions Parse(string text)
        {
            string s = text.Trim();
            if (s.StartsWith("LayoutOptions.", StringComparison.Ordinal))
            {
                s = s.Substring(14);
            }
            var field = typeof(LayoutOptions).GetField(s, BindingFlags.Public | BindingFlags.Static);
            if (field == null)
            {
                throw new FormatException("Invalid LayoutOptions: " + text);
            }
            return (LayoutOptions)field.GetValue(null);
        }
    }

    public struct GridLength
    {
        public GridLength(double value)
            : this(value, GridUnitType.Absolute)
        {
        }

        public GridLength(double value, GridUnitType type)
        {
            Value = value;
            GridUnitType = type;
        }

        public double Value { get; }
        public GridUnitType GridUnitType { get; }

        public static readonly GridLength Auto = new GridLength(1, GridUnitType.Auto);
        public static readonly GridLength Star = new GridLength(1, GridUnitType.Star);

        public static implicit operator GridLength(double absoluteValue)
        {
            return new GridLength(absoluteValue);
        }

        internal static GridLength Parse(string text)
        {
            string s = text.Trim();
            if (s.Equals("Auto", StringComparison.OrdinalIgnoreCase))
            {
                return Auto;
            }
            if (s.EndsWith("*", StringComparison.Ordinal))
            {
                string n = s.TrimEnd('*');
                return new GridLength(n.Length == 0 ? 1 : double.Parse(n, CultureInfo.InvariantCulture), GridUnitType.Star);
            }
            return new GridLength(double.Parse(s, CultureInfo.InvariantCulture));
        }
    }

    public sealed class RowDefinition
    {
        public GridLength Height { get; set; } = GridLength.Star;
    }

    public sealed class ColumnDefinition
    {
        public GridLength Width { get; set; } = GridLength.Star;
    }

    /// <summary>
    /// A plain List, so adding definitions or changing their sizes raises no change notice, unlike
    /// the Xamarin.Forms collection.
    /// </summary>
    public sealed class RowDefinitionCollection : List<RowDefinition>
    {
    }

    public sealed class ColumnDefinitionCollection : List<ColumnDefinition>
    {
    }

    public class Keyboard
    {
        readonly string name;

        Keyboard(string name)
        {
            this.name = name;
        }

        public static Keyboard Default { get; } = new Keyboard(nameof(Default));
        public static Keyboard Email { get; } = new Keyboard(nameof(Email));
        public static Keyboard Text { get; } = new Keyboard(nameof(Text));

        /// <summary>
        /// Only Default, Email and Text resolve. Other names that Xamarin.Forms accepts, such as
        /// Numeric, Telephone, Url, Chat or Plain, throw FormatException here.
        /// </summary>
        internal static Keyboard Parse(string text)
        {
            string s = text.Trim();
            if (s.StartsWith("Keyboard.", StringComparison.Ordinal))
            {
                s = s.Substring(9);
            }
            var property = typeof(Keyboard).GetProperty(s, BindingFlags.Public | BindingFlags.Static);
            if (property == null)
            {
                throw new FormatException("Invalid Keyboard: " + text);
            }
            return (Keyboard)property.GetValue(null);
        }

        public override string ToString()
        {
            return name;
        }
    }
}
