// Stand-in for NinjaTrader 8's drawing tools (the host is not available here): each Draw call puts
// an object on the owner's chart under its tag, replacing one with the same tag.
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript.DrawingTools
{
    /// <summary>Bars are absolute indexes of the owner's bars; a horizontal line has none (-1).</summary>
    public class DrawObject
    {
        public string Kind;
        public string Tag;
        public int StartBar;
        public double StartY;
        public int EndBar;
        public double EndY;
        public Brush Brush;
        public string Text;
    }

    public static class Draw
    {
        private static DrawObject Add(Indicator owner, string kind, string tag, int startBar, double startY, int endBar, double endY, Brush brush, string text)
        {
            var drawObject = new DrawObject { Kind = kind, Tag = tag, StartBar = startBar, StartY = startY, EndBar = endBar, EndY = endY, Brush = brush, Text = text };
            owner.DrawObjects[tag] = drawObject;
            return drawObject;
        }

        private static DrawObject AddAt(Indicator owner, string kind, string tag, int barsAgo, double y, Brush brush, string text)
        {
            int bar = owner.CurrentBar - barsAgo;
            return Add(owner, kind, tag, bar, y, bar, y, brush, text);
        }

        public static DrawObject Text(Indicator owner, string tag, string text, int barsAgo, double y, Brush textBrush)
        {
            return AddAt(owner, "Text", tag, barsAgo, y, textBrush, text);
        }

        /// <summary>
        /// isAutoScale, yPixelOffset, font, alignment, outlineBrush, areaBrush and areaOpacity are
        /// ignored here, while NinjaTrader uses them to lay out and draw the text.
        /// </summary>
        public static DrawObject Text(Indicator owner, string tag, bool isAutoScale, string text, int barsAgo, double y, int yPixelOffset,
            Brush textBrush, SimpleFont font, TextAlignment alignment, Brush outlineBrush, Brush areaBrush, int areaOpacity)
        {
            return AddAt(owner, "Text", tag, barsAgo, y, textBrush, text);
        }

        /// <summary>
        /// dashStyle and width are dropped here, whereas NinjaTrader draws the line with them.
        /// </summary>
        public static DrawObject Line(Indicator owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY,
            Brush brush, DashStyleHelper dashStyle, int width)
        {
            return Add(owner, "Line", tag, owner.CurrentBar - startBarsAgo, startY, owner.CurrentBar - endBarsAgo, endY, brush, null);
        }

        public static DrawObject Diamond(Indicator owner, string tag, bool isAutoScale, int barsAgo, double y, Brush brush)
        {
            return AddAt(owner, "Diamond", tag, barsAgo, y, brush, null);
        }

        public static DrawObject Dot(Indicator owner, string tag, bool isAutoScale, int barsAgo, double y, Brush brush)
        {
            return AddAt(owner, "Dot", tag, barsAgo, y, brush, null);
        }

        public static DrawObject ArrowUp(Indicator owner, string tag, bool isAutoScale, int barsAgo, double y, Brush brush)
        {
            return AddAt(owner, "ArrowUp", tag, barsAgo, y, brush, null);
        }

        public static DrawObject ArrowDown(Indicator owner, string tag, bool isAutoScale, int barsAgo, double y, Brush brush)
        {
            return AddAt(owner, "ArrowDown", tag, barsAgo, y, brush, null);
        }

        public static DrawObject HorizontalLine(Indicator owner, string tag, double y, Brush brush, DashStyleHelper dashStyle, int width)
        {
            return Add(owner, "HorizontalLine", tag, -1, y, -1, y, brush, null);
        }
    }
}
