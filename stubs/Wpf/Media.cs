// Stand-in for the WPF brush and colour types NinjaTrader hands to indicators (WPF does not run
// here). A frozen brush can no longer be changed, as in WPF.
using System;

namespace System.Windows
{
    public enum TextAlignment { Center }
}

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A, R, G, B;

        public static Color FromRgb(byte r, byte g, byte b) { return FromArgb(255, r, g, b); }

        public static Color FromArgb(byte a, byte r, byte g, byte b) { return new Color { A = a, R = r, G = g, B = b }; }

        public override string ToString() { return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B); }
    }

    public abstract class Brush
    {
        private double opacity = 1.0;

        public bool IsFrozen { get; private set; }

        public double Opacity
        {
            get { return opacity; }
            set
            {
                if (IsFrozen)
                    throw new InvalidOperationException("Cannot set a property on a frozen brush.");
                opacity = value;
            }
        }

        public void Freeze() { IsFrozen = true; }

        /// <summary>A modifiable copy, never frozen.</summary>
        public Brush Clone()
        {
            Brush copy = (Brush)MemberwiseClone();
            copy.IsFrozen = false;
            return copy;
        }
    }

    public class SolidColorBrush : Brush
    {
        public Color Color { get; private set; }

        public SolidColorBrush(Color color) { Color = color; }

        public override string ToString() { return Color.ToString(); }
    }

    /// <summary>
    /// Only these colours exist here, while WPF's Brushes has the full set of named colours, so a
    /// lookup of any other colour name finds no property.
    /// </summary>
    public static class Brushes
    {
        private static SolidColorBrush Frozen(byte a, byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            brush.Freeze();
            return brush;
        }

        public static Brush Black { get; } = Frozen(255, 0, 0, 0);
        public static Brush Cyan { get; } = Frozen(255, 0, 255, 255);
        public static Brush DarkCyan { get; } = Frozen(255, 0, 139, 139);
        public static Brush DeepPink { get; } = Frozen(255, 255, 20, 147);
        public static Brush DimGray { get; } = Frozen(255, 105, 105, 105);
        public static Brush Gold { get; } = Frozen(255, 255, 215, 0);
        public static Brush Goldenrod { get; } = Frozen(255, 218, 165, 32);
        public static Brush Gray { get; } = Frozen(255, 128, 128, 128);
        public static Brush Green { get; } = Frozen(255, 0, 128, 0);
        public static Brush Magenta { get; } = Frozen(255, 255, 0, 255);
        public static Brush Orange { get; } = Frozen(255, 255, 165, 0);
        public static Brush Red { get; } = Frozen(255, 255, 0, 0);
        public static Brush Transparent { get; } = Frozen(0, 255, 255, 255);
        public static Brush White { get; } = Frozen(255, 255, 255, 255);
    }
}
