/*
 * Plots a momentum line in its own panel and colours it by sign and direction. Momentum is the
 * fitted value at the current bar of a least-squares line through the last few close-minus-SMA
 * deviations, averaged over a few bars. Each bar is also rated chop, caution or clear by dividing
 * the slope of a baseline EMA by a smoothed ATR, and the rating is shown as diamond markers.
 * OnStateChange picks lengths and thresholds from Sensitivity at Configure and builds the series
 * and child indicators at DataLoaded. OnBarUpdate fills momSmoothed and the table fields, which
 * OnRender reads to draw gradient fills and a summary table using brushes from
 * OnRenderTargetChanged.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public class EvriVikRush : Indicator
    {
        /// <summary>
        /// Supplies the mean that each close is compared with, so momentum measures distance from a
        /// momLength-bar average.
        /// </summary>
        private SMA smaIndicator;
        /// <summary>
        /// Its change over slopeLen bars is the trend measure in the chop ratio.
        /// </summary>
        private EMA baseline;
        private ATR atrIndicator;
        /// <summary>
        /// A 10-bar EMA of the 21-bar ATR, used as the divisor that scales baseline slope into a
        /// volatility-relative ratio.
        /// </summary>
        private EMA atrSmooth;
        
        private Series<double> momentum;
        /// <summary>
        /// The plotted value; OnRender also reads it by absolute bar index, and the alerts compare
        /// it with the previous bar's value.
        /// </summary>
        private Series<double> momSmoothed;
        private Series<double> zeroSeries;
        private Series<double> positiveMom;
        private Series<double> negativeMom;
        
        /// <summary>
        /// Set only in the Configure state from Sensitivity; the child indicators are created later
        /// at DataLoaded, so those lengths are already known then.
        /// </summary>
        private int momLength;
        private int smoothing;
        private int baselineLen;
        private int slopeLen;
        private double chopThreshold;
        private double cautionThreshold;
        
        // Table variables
        private string tableDirText;
        /// <summary>
        /// Written by OnBarUpdate only while ShowTable is on and read by OnRender; until the first
        /// bar past warm-up they stay null and the table shows "---".
        /// </summary>
        private string tableMomText;
        private string tableStrText;
        private string tableMktText;
        private bool tableIsBull;
        private bool tableIsRising;
        private bool tableIsChop;
        private bool tableIsCaution;
        
        // Rendering resources
        private TextFormat textFormat;
        /// <summary>
        /// Device-dependent brushes owned by this indicator; they belong to one render target and
        /// are rebuilt whenever it changes.
        /// </summary>
        private SharpDX.Direct2D1.SolidColorBrush cyanBrush;
        private SharpDX.Direct2D1.SolidColorBrush magentaBrush;
        private SharpDX.Direct2D1.SolidColorBrush goldBrush;
        private SharpDX.Direct2D1.SolidColorBrush orangeBrush;
        private SharpDX.Direct2D1.SolidColorBrush blackBrush;
        private SharpDX.Direct2D1.SolidColorBrush whiteBrush;
        
        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Description = "EvriVik Rush - Momentum Visualization";
                Name = "EvriVikRush";
                // OnBarUpdate runs once per closed bar, so index 0 always refers to the bar that
                // just closed.
                Calculate = Calculate.OnBarClose;
                IsOverlay = false;
                DisplayInDataBox = true;
                DrawOnPricePanel = false;
                PaintPriceMarkers = true;
                ScaleJustification = NinjaTrader.Gui.Chart.ScaleJustification.Right;
                IsSuspendedWhileInactive = true;
                
                // Default properties
                Sensitivity = EvriVikSensitivity.Normal;
                ShowChopDots = true;
                ShowCaution = false;
                ShowZeroLine = true;
                ShowTable = true;
                
                // Add plot - single line with color changes
                AddPlot(new Stroke(Brushes.White, 2), PlotStyle.Line, "Momentum");
                // Added first, so it is Lines[0], the index the Configure branch uses to hide it.
                AddLine(Brushes.DimGray, 0, "Zero");
            }
            else if (State == State.Configure)
            {
                // A hidden zero line keeps its place among the lines and is drawn transparent.
                if (!ShowZeroLine) Lines[0].Brush = Brushes.Transparent;
                // Normal falls through to default. Low uses longer lengths and lower chop
                // thresholds, High shorter ones and higher thresholds, so High marks more bars as
                // chop for the same slope-to-ATR ratio.
                switch (Sensitivity)
                {
                    case EvriVikSensitivity.Low:
                        momLength = 26;
                        smoothing = 5;
                        baselineLen = 50;
                        slopeLen = 5;
                        chopThreshold = 0.08;
                        cautionThreshold = 0.15;
                        break;
                    case EvriVikSensitivity.High:
                        momLength = 14;
                        smoothing = 2;
                        baselineLen = 26;
                        slopeLen = 2;
                        chopThreshold = 0.15;
                        cautionThreshold = 0.25;
                        break;
                    default:
                        momLength = 20;
                        smoothing = 3;
                        baselineLen = 34;
                        slopeLen = 3;
                        chopThreshold = 0.10;
                        cautionThreshold = 0.20;
                        break;
                }
            }
            else if (State == State.DataLoaded)
            {
                // Infinite lookback lets OnRender's GetValueAt reach any visible bar, however far
                // back the chart is scrolled.
                momentum = new Series<double>(this, MaximumBarsLookBack.Infinite);
                momSmoothed = new Series<double>(this, MaximumBarsLookBack.Infinite);
                zeroSeries = new Series<double>(this, MaximumBarsLookBack.Infinite);
                positiveMom = new Series<double>(this, MaximumBarsLookBack.Infinite);
                negativeMom = new Series<double>(this, MaximumBarsLookBack.Infinite);
                
                // Built here rather than in SetDefaults because momLength and baselineLen are only
                // known after Configure.
                smaIndicator = SMA(Close, momLength);
                baseline = EMA(Close, baselineLen);
                atrIndicator = ATR(21);
                atrSmooth = EMA(atrIndicator, 10);
            }
        }
        
        protected override void OnBarUpdate()
        {
            // Skips bars until the longest lookback plus smoothing/slope length is covered, with
            // 100 extra bars; with Normal settings that is 34 + 3 + 100 = 137 bars. Momentum is
            // written from then on, so the smoothing and the alerts read no earlier slot.
            int warmUp = Math.Max(momLength, baselineLen) + Math.Max(smoothing, slopeLen) + 100;
            if (CurrentBar < warmUp)
                return;
            
            // Calculate linear regression slope
            double sumX = 0, sumY = 0, sumXY = 0, sumXX = 0;
            // Regresses y = close minus SMA on x = bars ago, with x = 0 at the current bar. For
            // Normal, n = 20, sumX = 190 and sumXX = 2470.
            for (int i = 0; i < momLength; i++)
            {
                double x = i;
                double y = Close[i] - smaIndicator[i];
                sumX += x;
                sumY += y;
                sumXY += x * y;
                sumXX += x * x;
            }
            
            double n = momLength;
            // The denominator depends only on n. For Normal it is 20 × 2470 − 190² = 13300, and it
            // is non-zero for any n of 2 or more.
            double slope = (n * sumXY - sumX * sumY) / (n * sumXX - sumX * sumX);
            double intercept = (sumY - slope * sumX) / n;
            // At x = 0 the intercept is the regression line's value at the current bar, a
            // noise-reduced estimate of how far the close sits from its SMA.
            momentum[0] = intercept;  // Use intercept for better positioning
            
            // Apply smoothing
            double smoothed = 0;
            // The sum is a plain average of the last 'smoothing' momentum values written since the
            // warm-up, e.g. Normal averages 3 bars.
            int momCount = Math.Min(smoothing, CurrentBar - warmUp + 1);
            // momCount ramps up after warm-up. With Normal it is 1 on the first bar, 2 on the next
            // and 3 from then on, so the average never reads unwritten momentum slots.
            for (int k = 0; k < momCount; k++)
                smoothed += momentum[k];
            momSmoothed[0] = smoothed / momCount;
            zeroSeries[0] = 0;
            // Positive/Negative values
            positiveMom[0] = momSmoothed[0] > 0 ? momSmoothed[0] : 0;
            negativeMom[0] = momSmoothed[0] < 0 ? momSmoothed[0] : 0;
            // Rising compares against the previous bar's smoothed value, not against zero.
            bool risingNow = momSmoothed[0] > momSmoothed[1];
            bool bullNow = momSmoothed[0] > 0;
            
            // Market condition
            double baselineSlope = baseline[0] - baseline[slopeLen];
            double atrVal = atrSmooth[0];
            // For example, a slope of 0.5 with a smoothed ATR of 5 gives a ratio of 0.10, which is
            // chop under Normal (at most 0.10). A zero ATR gives 0 and so also counts as chop.
            double chopRatio = Math.Abs(atrVal != 0 ? baselineSlope / atrVal : 0);
            bool isChop = chopRatio <= chopThreshold;
            // Ratios above cautionThreshold are neither chop nor caution and show as clear.
            bool isCaution = chopRatio > chopThreshold && chopRatio <= cautionThreshold;
            
            double maxMom = 0;
            // Scans the most recent min(100, CurrentBar) smoothed values, including the current
            // one, so |normMom| is at most 1. For example, 0.6 against a peak of 1.5 gives 0.4.
            for (int m = 0; m < Math.Min(100, CurrentBar); m++)
                maxMom = Math.Max(maxMom, Math.Abs(momSmoothed[m]));
            double normMom = maxMom != 0 ? momSmoothed[0] / maxMom : 0;
            
            // Single plot - always show the momentum value
            Values[0][0] = momSmoothed[0];
            // Single plot - cyan line when bullish, magenta when bearish
            if (bullNow)
                PlotBrushes[0][0] = risingNow ? Brushes.Cyan : Brushes.DarkCyan;
            else
                PlotBrushes[0][0] = risingNow ? Brushes.DeepPink : Brushes.Magenta;
            
            // Market condition dots
            if (ShowChopDots)
            {
                // Chop takes precedence (gold). Caution shows orange only when ShowCaution is on.
                // Every other bar gets cyan.
                System.Windows.Media.Brush dotColor = isChop ? Brushes.Gold : 
                    (isCaution && ShowCaution ? Brushes.Orange : Brushes.Cyan);
                // The tag includes CurrentBar so each bar keeps its own diamond. It sits at value
                // 0 on the zero line, and false keeps it out of auto-scaling.
                Draw.Diamond(this, "Dot" + CurrentBar, false, 0, 0, dotColor);
            }
            
            // Table data
            if (ShowTable)
            {
                double strength = Math.Abs(normMom) * 100;
                // Uses strict thresholds. A normalised 0.4 gives 40, which is above 30 but not
                // above 60, so the text reads "MOD (40%)".
                tableStrText = (strength > 60 ? "STRONG" : strength > 30 ? "MOD" : "WEAK") + 
                           " (" + strength.ToString("0") + "%)";
                tableDirText = bullNow ? "BULLISH ▲" : "BEARISH ▼";
                tableMomText = risingNow ? "RISING ↑" : "FALLING ↓";
                tableMktText = isChop ? "CHOP ●" : (isCaution && ShowCaution ? "CAUTION ●" : "CLEAR ●");
                tableIsBull = bullNow;
                tableIsRising = risingNow;
                tableIsChop = isChop;
                // Stored as the combined flag so the renderer's orange matches the "CAUTION" text,
                // which also requires ShowCaution.
                tableIsCaution = isCaution && ShowCaution;
            }
            
            // Alerts
            if (CurrentBar > warmUp)
            {
                // Fires on the bar where the sign flips from zero or below to above zero. The 10
                // passed below is the rearm time in seconds, so repeat crossings within it stay
                // quiet.
                if (momSmoothed[0] > 0 && momSmoothed[1] <= 0)
                    Alert("Up", Priority.Medium, "Momentum Bullish", NinjaTrader.Core.Globals.InstallDir + @"\sounds\Alert1.wav", 10, Brushes.Cyan, Brushes.Black);
                
                if (momSmoothed[0] < 0 && momSmoothed[1] >= 0)
                    Alert("Down", Priority.Medium, "Momentum Bearish", NinjaTrader.Core.Globals.InstallDir + @"\sounds\Alert2.wav", 10, Brushes.Magenta, Brushes.Black);
            }
        }
        
        /// <summary>
        /// Disposes every device resource before recreating it against the new target. When
        /// RenderTarget is null all fields stay null, which the textFormat check in OnRender relies
        /// on.
        /// </summary>
        public override void OnRenderTargetChanged()
        {
            if (cyanBrush != null) { cyanBrush.Dispose(); cyanBrush = null; }
            if (magentaBrush != null) { magentaBrush.Dispose(); magentaBrush = null; }
            if (goldBrush != null) { goldBrush.Dispose(); goldBrush = null; }
            if (orangeBrush != null) { orangeBrush.Dispose(); orangeBrush = null; }
            if (blackBrush != null) { blackBrush.Dispose(); blackBrush = null; }
            if (whiteBrush != null) { whiteBrush.Dispose(); whiteBrush = null; }
            if (textFormat != null) { textFormat.Dispose(); textFormat = null; }
            
            if (RenderTarget != null)
            {
                cyanBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color(0, 255, 255, 255));
                magentaBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color(255, 0, 150, 255));
                goldBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color(255, 200, 0, 255));
                orangeBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color(255, 165, 0, 255));
                blackBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color(0, 0, 0, 255));
                whiteBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color(255, 255, 255, 255));
                textFormat = new TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Consolas", 25f);
            }
        }
        
        protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
            base.OnRender(chartControl, chartScale);
            
            // Rendering can run before chart data or the target exist; returning here avoids null
            // dereferences.
            if (RenderTarget == null || Bars == null || chartControl == null || ChartBars == null)
                return;

            int startIdx = ChartBars.FromIndex;
            int endIdx = ChartBars.ToIndex;
            float zeroY = chartScale.GetYByValue(0);

            // Draw filled area under curve
            for (int i = startIdx; i < endIdx; i++)
            {
                if (i < 0 || i + 1 >= momSmoothed.Count)
                    continue;

                double val1 = momSmoothed.GetValueAt(i);
                double val2 = momSmoothed.GetValueAt(i + 1);
                
                // A pair where both values are zero would enclose no area.
                if (val1 == 0 && val2 == 0)
                    continue;

                float x1 = chartControl.GetXByBarIndex(ChartBars, i);
                float x2 = chartControl.GetXByBarIndex(ChartBars, i + 1);
                float y1 = chartScale.GetYByValue(val1);
                float y2 = chartScale.GetYByValue(val2);
                // Widening each quad by one pixel on both sides makes neighbouring segments
                // overlap and leaves no gaps between them.
                float barW = 1f;

                // Color based on bullish/bearish
                bool bullish = (val1 + val2) / 2 >= 0;
                SharpDX.Color fillTop = bullish ? new SharpDX.Color(0, 255, 255, 100) : new SharpDX.Color(255, 0, 150, 100);
                SharpDX.Color fillBottom = bullish ? new SharpDX.Color(0, 255, 255, 0) : new SharpDX.Color(255, 0, 150, 0);

                // Draw filled area
                using (var path = new SharpDX.Direct2D1.PathGeometry(RenderTarget.Factory))
                using (var sink = path.Open())
                {
                    // The quad runs from the two curve points straight down or up to the zero
                    // line, filling the area between the curve and zero.
                    sink.BeginFigure(new Vector2(x1 - barW, y1), FigureBegin.Filled);
                    sink.AddLine(new Vector2(x2 + barW, y2));
                    sink.AddLine(new Vector2(x2 + barW, zeroY));
                    sink.AddLine(new Vector2(x1 - barW, zeroY));
                    sink.EndFigure(FigureEnd.Closed);
                    sink.Close();

                    // Screen Y grows downward, so the smallest Y is the highest point on the
                    // panel.
                    float gTopY = Math.Min(y1, Math.Min(y2, zeroY));
                    float gBottomY = Math.Max(y1, Math.Max(y2, zeroY));

                    SharpDX.Direct2D1.GradientStop[] stops = new SharpDX.Direct2D1.GradientStop[]
                    {
                        new SharpDX.Direct2D1.GradientStop { Color = fillTop, Position = 0f },
                        new SharpDX.Direct2D1.GradientStop { Color = fillBottom, Position = 1f }
                    };

                    using (var stopCollection = new SharpDX.Direct2D1.GradientStopCollection(RenderTarget, stops))
                    {
                        Vector2 startPt, endPt;
                        // The gradient runs from the curve's far edge (alpha 100) to the zero line
                        // (alpha 0). That is the top for bullish fills above zero and the bottom
                        // for bearish fills below.
                        if (bullish)
                        {
                            startPt = new Vector2((x2 + x1) / 2, gTopY);
                            endPt = new Vector2((x2 + x1) / 2, zeroY);
                        }
                        else
                        {
                            startPt = new Vector2((x2 + x1) / 2, gBottomY);
                            endPt = new Vector2((x2 + x1) / 2, zeroY);
                        }
                        // A new gradient brush is made and disposed for each segment because its
                        // start and end points differ from one segment to the next.
                        using (var gBrush = new SharpDX.Direct2D1.LinearGradientBrush(RenderTarget, new LinearGradientBrushProperties { StartPoint = startPt, EndPoint = endPt }, stopCollection))
                        {
                            RenderTarget.FillGeometry(path, gBrush);
                        }
                    }
                }
            }

            // Draw table
            if (ShowTable && textFormat != null)
            {
                float padding = 20;
                float lineH = 40;
                float tableW = 380;
                // Five rows of 40 plus 20 padding top and bottom gives a height of 240. The table
                // is anchored 10 pixels in from the panel's top-right corner.
                float tableH = lineH * 5 + padding * 2;
                float tX = ChartPanel.X + ChartPanel.W - tableW - 10;
                float tY = ChartPanel.Y + 10;

                var rect = new SharpDX.RectangleF(tX, tY, tableW, tableH);
                RenderTarget.FillRectangle(rect, blackBrush);
                RenderTarget.DrawRectangle(rect, cyanBrush, 1);

                float tx = tX + padding;
                float ty = tY + padding;
                
                RenderTarget.DrawText("EvriVik Rush", textFormat, new SharpDX.RectangleF(tx, ty, tableW - padding * 2, lineH), whiteBrush);
                ty += lineH;
                
                // Strength reuses the direction brush, so it turns cyan or magenta with the sign
                // of momentum.
                var dirBr = tableIsBull ? cyanBrush : magentaBrush;
                RenderTarget.DrawText("Direction: " + (tableDirText ?? "---"), textFormat, new SharpDX.RectangleF(tx, ty, tableW - padding * 2, lineH), dirBr);
                ty += lineH;
                
                RenderTarget.DrawText("Strength: " + (tableStrText ?? "---"), textFormat, new SharpDX.RectangleF(tx, ty, tableW - padding * 2, lineH), dirBr);
                ty += lineH;
                
                var momBr = tableIsRising ? cyanBrush : magentaBrush;
                RenderTarget.DrawText("Momentum: " + (tableMomText ?? "---"), textFormat, new SharpDX.RectangleF(tx, ty, tableW - padding * 2, lineH), momBr);
                ty += lineH;
                
                // Follows the same precedence as the dots: gold for chop, orange for caution, cyan
                // for clear.
                var mktBr = tableIsChop ? goldBrush : (tableIsCaution ? orangeBrush : cyanBrush);
                RenderTarget.DrawText("Market: " + (tableMktText ?? "---"), textFormat, new SharpDX.RectangleF(tx, ty, tableW - padding * 2, lineH), mktBr);
            }
        }
        
        #region Properties

        /// <summary>
        /// Read only in the Configure state, so a change takes effect when the indicator is
        /// reconfigured.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Sensitivity", Order = 1, GroupName = "Parameters")]
        public EvriVikSensitivity Sensitivity { get; set; }
        
        [NinjaScriptProperty]
        [Display(Name = "Show Chop Dots", Order = 2, GroupName = "Parameters")]
        public bool ShowChopDots { get; set; }
        
        [NinjaScriptProperty]
        [Display(Name = "Show Caution", Order = 3, GroupName = "Parameters")]
        public bool ShowCaution { get; set; }
        
        [NinjaScriptProperty]
        [Display(Name = "Show Zero Line", Order = 4, GroupName = "Parameters")]
        public bool ShowZeroLine { get; set; }
        
        [NinjaScriptProperty]
        [Display(Name = "Show Table", Order = 5, GroupName = "Parameters")]
        public bool ShowTable { get; set; }
        
        #endregion
    }
}
