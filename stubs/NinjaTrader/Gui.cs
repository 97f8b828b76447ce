// Stand-in for NinjaTrader 8's GUI helpers, globals and resource strings (the host is not
// available here): strokes, dash styles, fonts and the brush <-> string conversion.
using System;
using System.Globalization;
using System.Windows.Media;

namespace NinjaTrader.Gui
{
    public enum DashStyleHelper { Solid, Dash, DashDot }

    /// <summary>Only the brush is kept: dash style and width are the renderer's, which is not rebuilt.</summary>
    public class Stroke
    {
        public Brush Brush { get; set; }

        public Stroke(Brush brush, float width) { Brush = brush; }

        public Stroke(Brush brush, DashStyleHelper dashStyleHelper, float width) { Brush = brush; }
    }

    /// <summary>Brushes are saved as #AARRGGBB; a colour name of Brushes is read as well.</summary>
    public static class Serialize
    {
        public static string BrushToString(Brush brush)
        {
            return ((SolidColorBrush)brush).Color.ToString();
        }

        public static Brush StringToBrush(string text)
        {
            if (!text.StartsWith("#"))
                return (Brush)(typeof(Brushes).GetProperty(text) ?? throw new FormatException("Unknown colour: " + text)).GetValue(null);
            uint argb = uint.Parse(text.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        }
    }
}

namespace NinjaTrader.Gui.Tools
{
    /// <summary>A font for drawn text; the renderer that would use it is not rebuilt.</summary>
    public class SimpleFont
    {
        public SimpleFont(string family, double size) { }
    }
}

namespace NinjaTrader.Core
{
    public static class Globals
    {
        public static readonly string InstallDir = AppContext.BaseDirectory;
        public static readonly SharpDX.DirectWrite.Factory DirectWriteFactory = new SharpDX.DirectWrite.Factory();
    }
}

namespace NinjaTrader.Custom
{
    public static class Resource
    {
        public static string NinjaScriptIndicatorNameATR { get { return "ATR"; } }
        public static string NinjaScriptIndicatorDescriptionATR { get { return "Average true range"; } }
        public static string NinjaScriptIndicatorNameSMA { get { return "SMA"; } }
        public static string NinjaScriptIndicatorDescriptionSMA { get { return "Simple moving average"; } }
        public static string NinjaScriptIndicatorNameEMA { get { return "EMA"; } }
        public static string NinjaScriptIndicatorDescriptionEMA { get { return "Exponential moving average"; } }
    }
}

namespace NinjaTrader.Cbi
{
    // The indicators import this namespace but use none of its types; this only makes it exist.
    internal static class NamespaceAnchor { }
}
