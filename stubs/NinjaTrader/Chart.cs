// Stand-in for a NinjaTrader 8 chart (the host and its renderer are not available here): it runs
// one indicator over the bars, then renders it once on a fixed panel showing the last 100 bars
// into a recording render target.
using System;
using System.Linq;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.Gui.Chart
{
    public enum ScaleJustification { Right }

    public class ChartPanel
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int W { get; set; }
        public int H { get; set; }
    }

    public class ChartBars
    {
        public int FromIndex { get; set; }
        public int ToIndex { get; set; }
    }

    /// <summary>Maps the visible value range onto the panel's height, the highest value at the top.</summary>
    public class ChartScale
    {
        private readonly ChartPanel panel;
        private readonly double min;
        private readonly double max;

        public ChartScale(ChartPanel panel, double min, double max)
        {
            this.panel = panel;
            this.min = min;
            this.max = max > min ? max : min + 1;
        }

        public float GetYByValue(double value)
        {
            return (float)(panel.Y + (max - value) / (max - min) * panel.H);
        }
    }

    public class ChartControl
    {
        public const int VisibleBars = 100;

        public readonly ChartPanel Panel = new ChartPanel { X = 0, Y = 0, W = 1200, H = 600 };

        public float GetXByBarIndex(ChartBars chartBars, int barIndex)
        {
            float barWidth = (float)Panel.W / (chartBars.ToIndex - chartBars.FromIndex + 1);
            return Panel.X + (barIndex - chartBars.FromIndex + 0.5f) * barWidth;
        }

        /// <summary>
        /// Runs the indicator (its SetDefaults and settings already done) over the bars, then calls
        /// OnRenderTargetChanged and OnRender once with CurrentBar at the last bar.
        /// </summary>
        public void Run(Indicator indicator, Bars bars)
        {
            indicator.Start(bars);
            var chartBars = new ChartBars { FromIndex = Math.Max(0, bars.Count - VisibleBars), ToIndex = bars.Count - 1 };
            var visible = Enumerable.Range(chartBars.FromIndex, chartBars.ToIndex - chartBars.FromIndex + 1);
            // Overlays share the price panel's scale; an own panel is scaled to its plots.
            double[] range = indicator.IsOverlay
                ? visible.SelectMany(i => new[] { bars.Lows[i], bars.Highs[i] }).ToArray()
                : visible.SelectMany(i => indicator.Values.Select(v => v.GetValueAt(i))).Where(v => !double.IsNaN(v)).ToArray();
            indicator.ChartPanel = Panel;
            indicator.ChartBars = chartBars;
            indicator.RenderTarget = new SharpDX.Direct2D1.RenderTarget();
            indicator.OnRenderTargetChanged();
            indicator.Render(this, new ChartScale(Panel, range.DefaultIfEmpty(0).Min(), range.DefaultIfEmpty(0).Max()));
        }
    }
}
