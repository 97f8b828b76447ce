// Stand-in for SharpDX.Direct2D1 and SharpDX.DirectWrite (they need Windows' native Direct2D and
// DirectWrite): a render target that records what is drawn instead of drawing it.
using System;
using System.Collections.Generic;

namespace SharpDX.Direct2D1
{
    public enum FigureBegin { Filled }

    public enum FigureEnd { Closed }

    public class Factory : IDisposable
    {
        public void Dispose() { }
    }

    /// <summary>One recorded call: Kind is DrawText, FillRectangle, DrawRectangle or FillGeometry.</summary>
    public class DrawCall
    {
        public string Kind;
        public string Text;
        public float FontSize;
        public RectangleF Rectangle;
        public Vector2[] Points;
        public Brush Brush;
    }

    /// <summary>
    /// Nothing is drawn: each call only appends a DrawCall to Calls, whereas SharpDX's RenderTarget
    /// draws through Direct2D.
    /// </summary>
    public class RenderTarget
    {
        public readonly List<DrawCall> Calls = new List<DrawCall>();

        public Factory Factory { get; } = new Factory();

        public void DrawText(string text, DirectWrite.TextFormat textFormat, RectangleF layoutRect, Brush brush)
        {
            Calls.Add(new DrawCall { Kind = "DrawText", Text = text, FontSize = textFormat.FontSize, Rectangle = layoutRect, Brush = brush });
        }

        public void FillRectangle(RectangleF rect, Brush brush)
        {
            Calls.Add(new DrawCall { Kind = "FillRectangle", Rectangle = rect, Brush = brush });
        }

        /// <summary>
        /// strokeWidth is dropped here; Direct2D draws the outline with that width.
        /// </summary>
        public void DrawRectangle(RectangleF rect, Brush brush, float strokeWidth)
        {
            Calls.Add(new DrawCall { Kind = "DrawRectangle", Rectangle = rect, Brush = brush });
        }

        public void FillGeometry(PathGeometry geometry, Brush brush)
        {
            Calls.Add(new DrawCall { Kind = "FillGeometry", Points = geometry.Points.ToArray(), Brush = brush });
        }
    }

    public abstract class Brush : IDisposable
    {
        public void Dispose() { }
    }

    public class SolidColorBrush : Brush
    {
        public Color4 Color { get; private set; }

        public SolidColorBrush(RenderTarget renderTarget, Color4 color) { Color = color; }
    }

    public struct GradientStop
    {
        public Color4 Color;
        public float Position;
    }

    public class GradientStopCollection : IDisposable
    {
        public GradientStop[] Stops { get; private set; }

        public GradientStopCollection(RenderTarget renderTarget, GradientStop[] gradientStops) { Stops = gradientStops; }

        public void Dispose() { }
    }

    public struct LinearGradientBrushProperties
    {
        public Vector2 StartPoint;
        public Vector2 EndPoint;
    }

    public class LinearGradientBrush : Brush
    {
        public GradientStopCollection GradientStops { get; private set; }

        public LinearGradientBrush(RenderTarget renderTarget, LinearGradientBrushProperties properties, GradientStopCollection gradientStops)
        {
            GradientStops = gradientStops;
        }
    }

    public class PathGeometry : IDisposable
    {
        internal readonly List<Vector2> Points = new List<Vector2>();

        public PathGeometry(Factory factory) { }

        public GeometrySink Open() { return new GeometrySink(this); }

        public void Dispose() { }
    }

    public class GeometrySink : IDisposable
    {
        private readonly PathGeometry geometry;

        internal GeometrySink(PathGeometry geometry) { this.geometry = geometry; }

        /// <summary>
        /// Only points are kept; the figure flags, EndFigure and Close do nothing here, so several
        /// figures run into one point list, unlike Direct2D, which keeps each figure separate.
        /// </summary>
        public void BeginFigure(Vector2 startPoint, FigureBegin figureBegin) { geometry.Points.Add(startPoint); }

        public void AddLine(Vector2 point) { geometry.Points.Add(point); }

        public void EndFigure(FigureEnd figureEnd) { }

        public void Close() { }

        public void Dispose() { }
    }
}

namespace SharpDX.DirectWrite
{
    public class Factory : IDisposable
    {
        public void Dispose() { }
    }

    public class TextFormat : IDisposable
    {
        public float FontSize { get; private set; }

        public TextFormat(Factory factory, string fontFamilyName, float fontSize) { FontSize = fontSize; }

        public void Dispose() { }
    }

    public struct TextMetrics
    {
        public float Width;
    }

    public class TextLayout : IDisposable
    {
        public TextMetrics Metrics { get; private set; }

        /// <summary>The width is an estimate: half the font size a character, at most maxWidth.</summary>
        public TextLayout(Factory factory, string text, TextFormat textFormat, float maxWidth, float maxHeight)
        {
            Metrics = new TextMetrics { Width = Math.Min(maxWidth, text.Length * textFormat.FontSize * 0.5f) };
        }

        public void Dispose() { }
    }
}
